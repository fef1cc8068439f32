/*
 * Undoes and redoes a rotation of a job element holder about an axis. Setting Rotation stores the
 * angle and its negation. Each Restore rotates by the stored inverse and then swaps the two, so
 * successive calls undo and redo in turn.
 */
using GlmSharp;
using Prism.Events;
using OBNELIN.Marker.GUI.Common.Mementos;
using OBNELIN.Marker.GUI.Plugin.Mementos;

namespace OBNELIN.Marker.GUI.Renderer2D.Mementos
{
    public class RotateMemento : BaseTransformationMemento
    {
        #region Private Fields

        private double _inverseTransformation;
        private double _transformation;

        /// <summary>
        /// Defaults to the z axis unless Axis is set.
        /// </summary>
        private dvec3 _axis = new dvec3(0, 0, 1);

        #endregion

        #region Public Properties

        public double Rotation
        {
            set
            {
                _transformation = value;
                _inverseTransformation = -value;
            }
        }

        public dvec3 Axis { set => _axis = value; }

        #endregion

        #region Public Constructors

        public RotateMemento(IEventAggregator eventAggregator, MementoJsonContractResolver jsonContractResolver) : base(eventAggregator, jsonContractResolver)
        {
        }

        #endregion

        #region Public Methods

        public override IMemento<Job.JobDefinition> Restore(Job.JobDefinition target)
        {
            // E.g. Rotation 30 makes the first Restore rotate by -30 and the next by 30; without
            // Rotation set, both fields are 0 and nothing turns.
            JobElementHolder.Rotate(_inverseTransformation, _axis);

            var t = _transformation;
            var i = _inverseTransformation;
            _inverseTransformation = t;
            _transformation = i;

            return this;
        }

        #endregion
    }
}

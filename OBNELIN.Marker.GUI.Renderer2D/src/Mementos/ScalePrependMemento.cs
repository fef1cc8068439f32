/*
 * Undoes and redoes a prepended scale of a job element holder. Setting Scale stores the factors
 * and their reciprocals. Each Restore scales by the stored inverse and swaps the two, so calls
 * alternate between undo and redo.
 */
using GlmSharp;
using Prism.Events;
using OBNELIN.Marker.GUI.Common.Mementos;
using OBNELIN.Marker.GUI.Plugin.Mementos;

namespace OBNELIN.Marker.GUI.Renderer2D.Mementos
{
    public class ScalePrependMemento : BaseTransformationMemento
    {
        #region Private Fields

        private dvec3 _inverseTransformation;
        private dvec3 _transformation;

        #endregion

        #region Public Properties

        public dvec3 Scale
        {
            set
            {
                _transformation = value;
                // Reciprocal per component, e.g. (2, 4, 1) gives (0.5, 0.25, 1); a zero component
                // gives infinity.
                _inverseTransformation = 1 / value;
            }
        }

        #endregion

        #region Public Constructors

        public ScalePrependMemento(IEventAggregator eventAggregator, MementoJsonContractResolver jsonContractResolver) : base(eventAggregator, jsonContractResolver)
        {
        }

        #endregion

        #region Public Methods

        public override IMemento<Job.JobDefinition> Restore(Job.JobDefinition target)
        {
            JobElementHolder.ScalePrepend(_inverseTransformation);

            var t = _transformation;
            var i = _inverseTransformation;
            _inverseTransformation = t;
            _transformation = i;

            return this;
        }

        #endregion
    }
}

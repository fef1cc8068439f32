/*
 * Undoes and redoes a translation of a job element holder. Setting Translation stores the vector
 * and its negation. Each Restore translates by the stored inverse and swaps the two, so calls
 * alternate.
 */
using GlmSharp;
using Prism.Events;
using OBNELIN.Marker.GUI.Common.Mementos;
using OBNELIN.Marker.GUI.Plugin.Mementos;

namespace OBNELIN.Marker.GUI.Renderer2D.Mementos
{
    public class TranslateMemento : BaseTransformationMemento
    {
        #region Private Fields

        private dvec3 _inverseTransformation;
        private dvec3 _transformation;

        #endregion

        #region Public Properties

        public dvec3 Translation
        {
            set
            {
                _transformation = value;
                _inverseTransformation = -value;
            }
        }

        #endregion

        #region Public Constructors

        public TranslateMemento(IEventAggregator eventAggregator, MementoJsonContractResolver jsonContractResolver) : base(eventAggregator, jsonContractResolver)
        {
        }

        #endregion

        #region Public Methods

        public override IMemento<Job.JobDefinition> Restore(Job.JobDefinition target)
        {
            // E.g. Translation (3, -2, 0) makes the first Restore translate by (-3, 2, 0) and the
            // next by (3, -2, 0).
            JobElementHolder.Translate(_inverseTransformation);

            var t = _transformation;
            var i = _inverseTransformation;
            _inverseTransformation = t;
            _transformation = i;

            return this;
        }

        #endregion
    }
}

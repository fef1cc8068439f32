/*
 * Undoes and redoes a change to a job element holder's transformation center by swapping it with a
 * stored value. The center present when the holder is first assigned is kept. Each Restore writes
 * it back and stores the center it replaced, so calls alternate between the two.
 */
using GlmSharp;
using Prism.Events;
using OBNELIN.Marker.GUI.Common.Mementos;
using OBNELIN.Marker.GUI.Plugin.Mementos;
using OBNELIN.Marker.JobElement;

namespace OBNELIN.Marker.GUI.Renderer2D.Mementos
{
    public class TransformationCenterMemento : BaseTransformationMemento
    {
        #region Private Fields

        private dvec3 _inverseTransformation;

        #endregion

        #region Public Properties

        public override JobElementHolder JobElementHolder
        {
            get => base.JobElementHolder;
            set
            {
                // Only the first assignment captures the center, so the holder must be assigned
                // before the center is changed.
                if (base.JobElementHolder is null)
                {
                    _inverseTransformation = value.MarkableConfiguration.TransformationCenter;
                }
                base.JobElementHolder = value;
            }
        }

        #endregion

        #region Public Constructors

        public TransformationCenterMemento(IEventAggregator eventAggregator, MementoJsonContractResolver jsonContractResolver) : base(eventAggregator, jsonContractResolver)
        {
        }

        #endregion

        #region Public Methods

        public override IMemento<Job.JobDefinition> Restore(Job.JobDefinition target)
        {
            var curTransformationCenter = JobElementHolder.MarkableConfiguration.TransformationCenter;
            JobElementHolder.MarkableConfiguration.TransformationCenter = _inverseTransformation;
            // IsDirty is set because the property is written directly; e.g. a stored (0,0,0) and a
            // current (4,4,0) trade places on each call.
            JobElementHolder.MarkableConfiguration.IsDirty = true;
            _inverseTransformation = curTransformationCenter;

            return this;
        }

        #endregion
    }
}

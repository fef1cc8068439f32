/*
 * Undoes and redoes a move of a job element holder by swapping its offset with a stored one. The
 * offset present when the holder is first assigned becomes the restore target. Each Restore moves
 * there and keeps the offset it left, so calls alternate between the two positions.
 */
using GlmSharp;
using Prism.Events;
using OBNELIN.Marker.GUI.Common.Mementos;
using OBNELIN.Marker.GUI.Plugin.Mementos;
using OBNELIN.Marker.JobElement;

namespace OBNELIN.Marker.GUI.Renderer2D.Mementos
{
    public class MoveMemento : BaseTransformationMemento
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
                // Only the first assignment captures the offset, so the holder must be assigned
                // before the move is applied; e.g. assigned at (5,0,0), later moved to (10,0,0).
                if (base.JobElementHolder is null)
                {
                    _inverseTransformation = value.MarkableConfiguration.Offset;
                }
                base.JobElementHolder = value;
            }
        }

        #endregion

        #region Public Constructors

        public MoveMemento(IEventAggregator eventAggregator, MementoJsonContractResolver jsonContractResolver) : base(eventAggregator, jsonContractResolver)
        {
        }

        #endregion

        #region Public Methods

        public override IMemento<Job.JobDefinition> Restore(Job.JobDefinition target)
        {
            // Continuing the example, Restore moves to (5,0,0) and stores (10,0,0) for the next
            // call; IsDirty flags the changed configuration.
            var curMoveTo = JobElementHolder.MarkableConfiguration.Offset;
            JobElementHolder.MoveTo(_inverseTransformation);
            JobElementHolder.MarkableConfiguration.IsDirty = true;
            _inverseTransformation = curMoveTo;

            return this;
        }

        #endregion
    }
}

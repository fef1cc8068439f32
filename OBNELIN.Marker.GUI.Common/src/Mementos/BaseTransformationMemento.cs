using Prism.Events;
using OBNELIN.Marker.JobElement;

namespace OBNELIN.Marker.GUI.Common.Mementos
{
    /// <summary>
    /// An undo step of a transformation of one job element. Derived mementos record the value to
    /// go back to when the holder is first assigned.
    /// </summary>
    public abstract class BaseTransformationMemento : BaseMemento
    {
        protected BaseTransformationMemento(IEventAggregator eventAggregator, MementoJsonContractResolver jsonContractResolver)
            : base(eventAggregator, jsonContractResolver)
        {
        }

        public virtual JobElementHolder JobElementHolder { get; set; }
    }
}

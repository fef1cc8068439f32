using Prism.Events;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.UndoRedo;

namespace OBNELIN.Marker.GUI.Common.Mementos
{
    /// <summary>
    /// An undo step of the job editor. It is resolved from the container, so it gets the event
    /// aggregator (to follow replaced job items) and the resolver that serializes the state it
    /// keeps.
    /// </summary>
    public abstract class BaseMemento : IMemento<JobDefinition>
    {
        protected BaseMemento(IEventAggregator eventAggregator, MementoJsonContractResolver jsonContractResolver)
        {
            EventAggregator = eventAggregator;
            JsonContractResolver = jsonContractResolver;
        }

        protected IEventAggregator EventAggregator { get; }

        protected MementoJsonContractResolver JsonContractResolver { get; }

        /// <summary>The text the undo and redo commands show for this step.</summary>
        public string Description { get; set; }

        public abstract IMemento<JobDefinition> Restore(JobDefinition target);

        public virtual long GetWeight() => 1;

        public virtual void Dispose()
        {
        }

        public override string ToString() => Description;
    }
}

using OBNELIN.Marker.Job;
using OBNELIN.Marker.UndoRedo;

namespace OBNELIN.Marker.GUI.Common.Services
{
    /// <summary>
    /// Records the job editor's changes in the active job's undo history. Several changes made
    /// by one operation are recorded as one step.
    /// </summary>
    public class MementoService
    {
        public void AddMemento(IUndoRedoManager<JobDefinition> undoRedoManager, IMemento<JobDefinition> memento)
        {
            undoRedoManager.Add(memento);
        }

        /// <summary>
        /// Records the mementos as one undo step. The actions run before and after each undo or
        /// redo of the step. Nothing is recorded when the list is empty.
        /// </summary>
        public void AddCompoundMemento(IUndoRedoManager<JobDefinition> undoRedoManager, IList<IMemento<JobDefinition>> mementos, string description,
            Action beforeRestore = null, Action afterRestore = null)
        {
            if (mementos.Count == 0)
                return;
            undoRedoManager.Add(new CompoundMemento(mementos, description, beforeRestore, afterRestore));
        }

        /// <summary>
        /// Undoes its mementos from the last to the first and keeps what each returns, so the next
        /// Restore redoes them in the original order.
        /// </summary>
        internal class CompoundMemento : IMemento<JobDefinition>
        {
            private readonly Action _beforeRestore;
            private readonly Action _afterRestore;
            private List<IMemento<JobDefinition>> _mementos;

            public CompoundMemento(IEnumerable<IMemento<JobDefinition>> mementos, string description, Action beforeRestore, Action afterRestore)
            {
                _mementos = mementos.ToList();
                Description = description;
                _beforeRestore = beforeRestore;
                _afterRestore = afterRestore;
            }

            public string Description { get; }

            public IMemento<JobDefinition> Restore(JobDefinition target)
            {
                _beforeRestore?.Invoke();
                var inverses = new List<IMemento<JobDefinition>>(_mementos.Count);
                for (var i = _mementos.Count - 1; i >= 0; i--)
                {
                    var inverse = _mementos[i].Restore(target);
                    if (!ReferenceEquals(inverse, _mementos[i]))
                        _mementos[i].Dispose();
                    inverses.Add(inverse);
                }
                _mementos = inverses;
                _afterRestore?.Invoke();
                return this;
            }

            public long GetWeight() => _mementos.Sum(x => x.GetWeight());

            public void Dispose()
            {
                foreach (var memento in _mementos)
                    memento.Dispose();
                _mementos.Clear();
            }

            public override string ToString() => Description;
        }
    }
}

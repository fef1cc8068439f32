using System;

namespace OBNELIN.Marker.UndoRedo
{
    /// <summary>One recorded change of a T that can be taken back.</summary>
    public interface IMemento<T> : IDisposable
    {
        /// <summary>Takes the change back on the target and returns the memento that redoes it.</summary>
        IMemento<T> Restore(T target);

        /// <summary>Size of the recorded state, for example its point count.</summary>
        long GetWeight();
    }
}

namespace OBNELIN.Marker.UndoRedo
{
    /// <summary>Undo and redo history of changes to a T.</summary>
    public interface IUndoRedoManager<T>
    {
        bool CanUndo { get; }
        bool CanRedo { get; }

        /// <summary>Records a change; what could be redone is given up.</summary>
        void Add(IMemento<T> memento);

        void Undo(T target);
        void Redo(T target);
        void Clear();
    }
}

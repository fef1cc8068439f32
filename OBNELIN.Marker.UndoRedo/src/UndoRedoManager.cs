using System.Collections.Generic;

namespace OBNELIN.Marker.UndoRedo
{
    /// <summary>
    /// Two stacks of mementos: Undo restores the latest change and keeps the memento that redoes
    /// it; Redo does the reverse. Mementos that leave the history are disposed.
    /// </summary>
    public class UndoRedoManager<T> : IUndoRedoManager<T>
    {
        private readonly Stack<IMemento<T>> _undoStack = new Stack<IMemento<T>>();
        private readonly Stack<IMemento<T>> _redoStack = new Stack<IMemento<T>>();

        public bool CanUndo => _undoStack.Count > 0;
        public bool CanRedo => _redoStack.Count > 0;

        public void Add(IMemento<T> memento)
        {
            _undoStack.Push(memento);
            DisposeAll(_redoStack);
        }

        public void Undo(T target) => Move(_undoStack, _redoStack, target);

        public void Redo(T target) => Move(_redoStack, _undoStack, target);

        public void Clear()
        {
            DisposeAll(_undoStack);
            DisposeAll(_redoStack);
        }

        // Does nothing when the source stack is empty.
        private static void Move(Stack<IMemento<T>> from, Stack<IMemento<T>> to, T target)
        {
            if (from.Count == 0)
                return;
            var memento = from.Pop();
            var inverse = memento.Restore(target);
            if (!ReferenceEquals(inverse, memento))
                memento.Dispose();
            to.Push(inverse);
        }

        private static void DisposeAll(Stack<IMemento<T>> stack)
        {
            while (stack.Count > 0)
                stack.Pop().Dispose();
        }
    }
}

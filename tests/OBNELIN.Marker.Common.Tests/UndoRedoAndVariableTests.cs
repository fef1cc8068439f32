/*
 * Tests UndoRedoManager with a memento that sets one list element, the scoped VariableManager, and
 * PropertyNameResolver reading property names from a lambda. In the undo test, each change is made
 * first, then a memento holding the previous value is added. Undo and Redo pass the list to each
 * memento's Restore.
 */
using System;
using System.Collections.Generic;
using OBNELIN.Marker.Common.Serialization;
using OBNELIN.Marker.UndoRedo;
using Xunit;

namespace OBNELIN.Marker.Common.Tests
{
    public class UndoRedoAndVariableTests
    {
        // Sets a value in a list; restoring puts the old value back and returns the redo step.
        private class SetMemento : IMemento<List<int>>
        {
            /// <summary>
            /// The position in the list and the value Restore writes there.
            /// </summary>
            private readonly int _index, _value;
            /// <summary>
            /// Set by Dispose, so the test can see that the manager disposed this memento.
            /// </summary>
            public bool Disposed;
            public SetMemento(int index, int value) { _index = index; _value = value; }
            public IMemento<List<int>> Restore(List<int> target)
            {
                // Captures the current value before overwriting it, so the returned memento undoes
                // this restore. Restoring twice gets back to the start.
                var inverse = new SetMemento(_index, target[_index]);
                target[_index] = _value;
                return inverse;
            }
            public long GetWeight() => 1;
            public void Dispose() => Disposed = true;
        }

        [Fact]
        public void UndoAndRedoWalkTheHistoryAndANewChangeDropsTheRedo()
        {
            var target = new List<int> { 0 };
            var manager = new UndoRedoManager<List<int>>();
            // The first change is 0 -> 5 and its memento records 0; the second is 5 -> 9 and
            // records 5.
            target[0] = 5;
            manager.Add(new SetMemento(0, 0));
            target[0] = 9;
            manager.Add(new SetMemento(0, 5));

            // Two undos go 9 -> 5 -> 0 and leave nothing to undo.
            manager.Undo(target);
            manager.Undo(target);
            Assert.Equal(0, target[0]);
            Assert.False(manager.CanUndo);

            manager.Redo(target);
            Assert.Equal(5, target[0]);

            var replacing = new SetMemento(0, 5);
            // Adding after an undo drops the pending redo. Undoing this memento writes 5 and is
            // followed by its disposal.
            manager.Add(replacing);
            Assert.False(manager.CanRedo);
            manager.Undo(target);
            Assert.Equal(5, target[0]);
            Assert.True(replacing.Disposed);
        }

        [Fact]
        public void VariablesLiveInTheirScopeAndUnknownScopesFail()
        {
            var variables = new VariableManager.VariableManager(slf4net.LoggerFactory.GetLogger("test"));
            variables.RegisterScope("job");
            variables.SetVariable("job", "lot", "A1");

            Assert.Equal("A1", variables.GetVariable("job", "lot"));
            Assert.Null(variables.GetVariable("job", "missing"));
            // Registering a scope twice and reading from an unregistered scope both throw
            // ApplicationException, while an unknown name in a known scope gives null.
            Assert.Throws<ApplicationException>(() => variables.RegisterScope("job"));
            Assert.Throws<ApplicationException>(() => variables.GetVariable("other", "lot"));
        }

        private class Sample { public int Count { get; set; } public string Name { get; set; } }

        [Fact]
        public void PropertyNamesComeFromTheLambda()
        {
            // The names are collected into a set, so the order the resolver returns them in does
            // not matter.
            var set = new HashSet<string> { new PropertyNameResolver().GetPropertyNames<Sample>(s => new object[] { s.Count, s.Name }) };

            Assert.Equal(new HashSet<string> { "Count", "Name" }, set);
        }
    }
}

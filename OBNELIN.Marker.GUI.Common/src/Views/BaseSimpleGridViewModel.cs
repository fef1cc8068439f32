/*
 * Keeps an observable list of rows and a selected index, with Prism commands to insert, delete,
 * clear and reorder rows. New rows come from the factory passed to the constructor. Each mutating
 * method updates SelectedIndex first and then refreshes the CanMove and CanDelete flags and the
 * enabled state of the delete commands. Subclasses customise behaviour through the virtual hooks
 * for adding, deleting, post-add work and selection changes.
 */
using System;
using System.Collections.ObjectModel;
using Prism.Commands;
using Prism.Mvvm;

namespace OBNELIN.Marker.GUI.Common.Views
{
    public class BaseSimpleGridViewModel<T> : BindableBase
    {
        private readonly Func<T> _rowFactory;

        #region Rows and Property Grid

        public ObservableCollection<T> Rows { get; }

        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                // SetProperty's result is ignored, so the hook runs even when the value did not
                // change. An override that skips base leaves the flags stale.
                SetProperty(ref _selectedIndex, value);
                OnSelectedIndexChanged();
            }
        }

        protected virtual void OnSelectedIndexChanged()
        {
            UpdatedIndices();
        }

        /// <summary>
        /// With 3 rows: index 0 gives CanMoveUp false and CanMoveDown true, and index 2 gives the
        /// reverse. Index -1 disables both.
        /// </summary>
        public bool CanMoveUp => Rows.Count >= 1 && SelectedIndex > 0;
        public bool CanMoveDown => Rows.Count >= 1 && SelectedIndex >= 0 && SelectedIndex < Rows.Count - 1;
        public bool CanDelete => Rows.Count >= 1 && SelectedIndex >= 0 && CanDeleteCurrentSelection();
        public bool CanDeleteALl => Rows.Count >= 1;

        #endregion

        #region Commands

        public DelegateCommand AddRowBeforeCommand { get; }
        public DelegateCommand AddRowAfterCommand { get; }
        public DelegateCommand DeleteRowCommand { get; }
        public DelegateCommand DeleteAllRowsCommand { get; }
        public DelegateCommand MoveUpCommand { get; }
        public DelegateCommand MoveDownCommand { get; }

        private int _selectedIndex;

        #endregion

        public BaseSimpleGridViewModel(Func<T> rowFactory)
        {
            _rowFactory = rowFactory;
            Rows = new ObservableCollection<T>();

            // Offset 0 inserts at the selected position, pushing the selection down. Offset 1
            // inserts just after it.
            AddRowBeforeCommand = new DelegateCommand(() => AddRow(0), CanAddRowBefore);
            AddRowAfterCommand = new DelegateCommand(() => AddRow(1), CanAddRowAfter);
            DeleteRowCommand = new DelegateCommand(DeleteRow, CanDeleteRow);
            DeleteAllRowsCommand = new DelegateCommand(DeleteAllRows, CanDeleteAllRows);
            // These two commands have no can-execute predicate. CanMoveUp and CanMoveDown carry
            // that state instead.
            MoveUpCommand = new DelegateCommand(() => MoveRow(-1));
            MoveDownCommand = new DelegateCommand(() => MoveRow(1));
        }

        protected virtual bool CanAddRowBefore() => true;

        protected virtual bool CanAddRowAfter() => true;

        protected bool CanDeleteRow() => CanDelete;

        protected bool CanDeleteAllRows() => Rows.Count > 0;

        protected internal virtual bool CanDeleteCurrentSelection()
        {
            return true;
        }

        protected virtual void PostAddRow(T newRow)
        {
        }

        /// <summary>
        /// Collection.Move throws if either index is out of range, so this relies on the CanMoveUp
        /// and CanMoveDown conditions holding.
        /// </summary>
        private void MoveRow(int offset)
        {
            int fromIndex = SelectedIndex;
            Rows.Move(fromIndex, fromIndex + offset);
            SelectedIndex = fromIndex + offset;
        }

        private void DeleteRow()
        {
            int lastSelectedIndex = SelectedIndex;
            Rows.RemoveAt(SelectedIndex);
            // Keeps the same position, or the new last row if the last row was removed. With 3
            // rows, deleting index 2 selects Min(1, 2) = 1. Deleting the only row selects -1.
            SelectedIndex = Math.Min(Rows.Count - 1, lastSelectedIndex);
            UpdatedIndices();
        }

        private void DeleteAllRows()
        {
            // SelectedIndex is left unchanged, but every CanMove and CanDelete flag reads false
            // because Rows.Count is 0.
            Rows.Clear();
            UpdatedIndices();
        }

        private void AddRow(int offset)
        {
            // A selection of -1 is treated as 0, and the result is clamped to Count. With 3 rows
            // and index 2, "after" gives Min(3, 3) = 3, an append. With no selection, "before"
            // inserts at 0.
            int index = Math.Min(Rows.Count, Math.Max(0, SelectedIndex) + offset);
            T newRow = _rowFactory.Invoke();
            // A null from the factory leaves the rows and the selection unchanged.
            if (newRow is null) return;

            Rows.Insert(index, newRow);
            // Set before PostAddRow, so the hook sees the new row already selected.
            SelectedIndex = index;
            PostAddRow(newRow);
            UpdatedIndices();
        }

        /// <summary>
        /// Only the two delete commands get CanExecuteChanged here. The add commands' predicates
        /// are not re-queried by this method.
        /// </summary>
        private void UpdatedIndices()
        {
            RaisePropertyChanged(nameof(CanMoveUp));
            RaisePropertyChanged(nameof(CanMoveDown));
            RaisePropertyChanged(nameof(CanDelete));
            DeleteRowCommand.RaiseCanExecuteChanged();
            DeleteAllRowsCommand.RaiseCanExecuteChanged();
        }
    }
}

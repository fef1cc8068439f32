/*
 * Wraps a BaseSimpleGridViewModel<T> in a dialog-aware view model. Rows, selection and the move
 * and delete flags are read straight from the inner model. Each of the six commands is a wrapper
 * that runs the inner command and then raises change notifications on this object. The inner
 * model's notifications reach only its own listeners, so without this step, views bound here would
 * miss the changes. Each inner command's CanExecuteChanged is forwarded, so the wrappers' enabled
 * state follows the inner one. Deletion is additionally gated by the overridable
 * CanDeleteCurrentSelection.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using OBNELIN.Marker.GUI.Common.Interactivity;

namespace OBNELIN.Marker.GUI.Common.Views
{
    public class BaseSimpleGridDialogAwareViewModel<T> : BaseDialogAwareViewModel
    {
        private readonly BaseSimpleGridViewModel<T> _simpleGridViewModel;

        public ObservableCollection<T> Rows => _simpleGridViewModel.Rows;

        /// <summary>
        /// Reads and writes go through to the inner model. The setter then re-raises the dependent
        /// properties here, because the inner model's change events fire only on the inner object.
        /// </summary>
        public int SelectedIndex
        {
            get => _simpleGridViewModel.SelectedIndex;
            set
            {
                _simpleGridViewModel.SelectedIndex = value;
                UpdatedIndices();
            }
        }

        public bool CanMoveUp => _simpleGridViewModel.CanMoveUp;
        public bool CanMoveDown => _simpleGridViewModel.CanMoveDown;
        /// <summary>
        /// The inner CanDelete already calls the inner CanDeleteCurrentSelection. ANDing in this
        /// class's override means a subclass can only narrow deletion, never widen it.
        /// </summary>
        public bool CanDelete => _simpleGridViewModel.CanDelete && CanDeleteCurrentSelection();

        public ICommand AddRowBeforeCommand { get; }
        public ICommand AddRowAfterCommand { get; }
        public ICommand DeleteRowCommand { get; }
        public ICommand DeleteAllRowsCommand { get; }
        public ICommand MoveUpCommand { get; }
        public ICommand MoveDownCommand { get; }

        /// <summary>
        /// The inner model must be non-null and must already have built its commands, because every
        /// wrapper and subscription below dereferences them immediately.
        /// </summary>
        protected BaseSimpleGridDialogAwareViewModel(BaseSimpleGridViewModel<T> simpleGridViewModel)
        {
            _simpleGridViewModel = simpleGridViewModel;

            // Executes the inner command, then notifies here. The inner AddRow moves the selection
            // to the new row, but only the inner object announces that move.
            AddRowBeforeCommand = new Prism.Commands.DelegateCommand(
                () =>
                {
                    _simpleGridViewModel.AddRowBeforeCommand.Execute();
                    UpdatedIndices();
                },
                () => _simpleGridViewModel.AddRowBeforeCommand.CanExecute());

            // Forwards enablement changes. Without this, a bound button would keep the enabled
            // state it read when first bound.
            _simpleGridViewModel.AddRowBeforeCommand.CanExecuteChanged += (sender, args) =>
                ((Prism.Commands.DelegateCommand)AddRowBeforeCommand).RaiseCanExecuteChanged();

            AddRowAfterCommand = new Prism.Commands.DelegateCommand(
                () =>
                {
                    _simpleGridViewModel.AddRowAfterCommand.Execute();
                    UpdatedIndices();
                },
                () => _simpleGridViewModel.AddRowAfterCommand.CanExecute());

            _simpleGridViewModel.AddRowAfterCommand.CanExecuteChanged += (sender, args) =>
                ((Prism.Commands.DelegateCommand)AddRowAfterCommand).RaiseCanExecuteChanged();

            DeleteRowCommand = new Prism.Commands.DelegateCommand(
                () =>
                {
                    // Checked again inside Execute, because the command can be invoked directly
                    // without consulting CanExecute first.
                    if (!CanDeleteCurrentSelection())
                        return;
                    _simpleGridViewModel.DeleteRowCommand.Execute();
                    UpdatedIndices();
                },
                () => _simpleGridViewModel.DeleteRowCommand.CanExecute() && CanDeleteCurrentSelection());

            _simpleGridViewModel.DeleteRowCommand.CanExecuteChanged += (sender, args) =>
                ((Prism.Commands.DelegateCommand)DeleteRowCommand).RaiseCanExecuteChanged();

            DeleteAllRowsCommand = new Prism.Commands.DelegateCommand(
                () =>
                {
                    _simpleGridViewModel.DeleteAllRowsCommand.Execute();
                    UpdatedIndices();
                },
                () => _simpleGridViewModel.DeleteAllRowsCommand.CanExecute());

            _simpleGridViewModel.DeleteAllRowsCommand.CanExecuteChanged += (sender, args) =>
                ((Prism.Commands.DelegateCommand)DeleteAllRowsCommand).RaiseCanExecuteChanged();

            MoveUpCommand = new Prism.Commands.DelegateCommand(
                () =>
                {
                    _simpleGridViewModel.MoveUpCommand.Execute();
                    UpdatedIndices();
                },
                () => _simpleGridViewModel.MoveUpCommand.CanExecute());

            _simpleGridViewModel.MoveUpCommand.CanExecuteChanged += (sender, args) =>
                ((Prism.Commands.DelegateCommand)MoveUpCommand).RaiseCanExecuteChanged();

            MoveDownCommand = new Prism.Commands.DelegateCommand(
                () =>
                {
                    _simpleGridViewModel.MoveDownCommand.Execute();
                    UpdatedIndices();
                },
                () => _simpleGridViewModel.MoveDownCommand.CanExecute());

            _simpleGridViewModel.MoveDownCommand.CanExecuteChanged += (sender, args) =>
                ((Prism.Commands.DelegateCommand)MoveDownCommand).RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Defaults to the inner model's rule. Overrides affect both CanDelete and DeleteRowCommand
        /// here.
        /// </summary>
        protected internal virtual bool CanDeleteCurrentSelection()
        {
            return _simpleGridViewModel.CanDeleteCurrentSelection();
        }

        /// <summary>
        /// Raises only property notifications. The wrapper commands' enabled state is refreshed
        /// through the forwarded CanExecuteChanged handlers instead.
        /// </summary>
        private void UpdatedIndices()
        {
            RaisePropertyChanged(nameof(SelectedIndex));
            RaisePropertyChanged(nameof(CanMoveUp));
            RaisePropertyChanged(nameof(CanMoveDown));
            RaisePropertyChanged(nameof(CanDelete));
        }
    }
}

/*
 * Wraps an asynchronous delegate as an ICommand. A running flag, checked by CanExecute, disables
 * bound controls during a run, and CanExecuteChanged is raised each time the flag flips.
 */
using System.Windows.Input;

namespace OBNELIN.Marker.GUI.Common
{
    /// <summary>
    /// A command that runs an asynchronous method. It cannot execute again while a run is still
    /// going on.
    /// </summary>
    public class AsyncCommand : ICommand
    {
        private readonly Func<Task> _execute;
        private readonly Func<bool> _canExecute;
        private bool _isExecuting;

        public AsyncCommand(Func<Task> execute, Func<bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool IsExecuting => _isExecuting;

        /// <summary>
        /// A null canExecute delegate counts as true, so then only the running flag can block.
        /// </summary>
        public bool CanExecute() => !_isExecuting && (_canExecute?.Invoke() ?? true);

        public async Task ExecuteAsync()
        {
            if (!CanExecute())
                return;
            // The flag is set and announced before awaiting, so a second invocation while the task
            // is pending finds CanExecute false and returns.
            _isExecuting = true;
            RaiseCanExecuteChanged();
            try
            {
                await _execute();
            }
            finally
            {
                // This runs even when the delegate throws, so the command never stays stuck as
                // running.
                _isExecuting = false;
                RaiseCanExecuteChanged();
            }
        }

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

        bool ICommand.CanExecute(object parameter) => CanExecute();

        /// <summary>
        /// Being async void, this leaves no task for the caller; an exception from the delegate is
        /// raised on the synchronization context.
        /// </summary>
        async void ICommand.Execute(object parameter) => await ExecuteAsync();
    }
}

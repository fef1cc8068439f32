/*
 * Runs an asynchronous function as a command with at most one run in progress. IsReady combines
 * the enabled flag, the running state and an optional predicate. TryExecute starts a run only when
 * ready and stores its task. If the task has not already finished, TryExecute awaits it in the
 * background so listeners are told again when it ends. Refresh raises the readiness properties and
 * CanExecuteChanged.
 */
using System.Threading.Tasks;
using System.Windows.Input;

namespace OBNELIN.SPICE3.Mvvm.ViewModels;

public class ToggleCommand : ViewModelBase, ICommand
{
	public event EventHandler CanExecuteChanged;

	public string Name { get; }
	public Task Task { get; private set; }
	readonly object TaskLock = new object();
	private Func<Task> AsyncFunc { get; }

	private string _Text;
	public string Text {
		get => _Text;
		set => Set(ref _Text, value);
	}
	private string _Tooltip;
	public string Tooltip {
		get => _Tooltip;
		set => Set(ref _Tooltip, value);
	}
	private bool _IsEnabled;
	public bool IsEnabled {
		get => _IsEnabled;
		set {
			if (Set(ref _IsEnabled, value))
			{
				Refresh();
			}
		}
	}
	public bool IsRunning {
		get => Task?.IsCompleted == false;
		// Any assigned value just attempts a start.
		set => TryExecute();
	}
	private Func<bool> _CanExecute;
	public Func<bool> CanExecute
	{
		get => _CanExecute;
		set => Set(ref _CanExecute, value);
	}
	/// <summary>
	/// A missing predicate counts as allowed; only an explicit false blocks.
	/// </summary>
	public virtual bool IsReady => IsEnabled && !IsRunning && (_CanExecute?.Invoke() == false ? false : true);

	public ToggleCommand(Func<Task> asyncFunc, string name = null)
	{
		AsyncFunc = asyncFunc ?? throw new ArgumentNullException(nameof(asyncFunc));
		Name = name;
		_IsEnabled = true;
	}

	public ToggleCommand(Action func, string name = null) : this(() => Task.Run(func), name) { }

	private void Refresh()
	{
		OnPropertyChanged(nameof(IsReady));
		OnPropertyChanged(nameof(IsRunning));
		Dispatcher.Invoke(() => CanExecuteChanged?.Invoke(this, EventArgs.Empty));
	}

	[Obsolete("Replaced by IsReady")]
	bool ICommand.CanExecute(object parameter) => IsReady;

	public virtual bool TryExecute()
	{
		if (IsReady)
		{
			// The check repeats under the lock so two callers cannot both start a run.
			lock (TaskLock)
			{
				if (IsReady)
				{
					var task = AsyncFunc() ?? throw new InvalidOperationException($"{nameof(AsyncFunc)} must not return a null {nameof(Task)}.");
					Task = task;
					Refresh();
					if (Task.IsCompleted == false)
					{
						// Task.Run prevents a deadlock caused by another
						// Task waiting for a CanExecute that is waiting
						// for that Task to complete.
						Task.Run(async () =>
						{
							try
							{
								await task.ConfigureAwait(false);
							}
							finally
							{
								// Runs whether the task succeeds, faults or is canceled, so
								// IsRunning is re-announced.
								Refresh();
							}
						});
					}

					return true;
				}
			}
		}

		return false;
	}

	[Obsolete("Replaced by TryExecute()")]
	public virtual void Execute(object parameter) => TryExecute();
	public override string ToString() => Text;
}

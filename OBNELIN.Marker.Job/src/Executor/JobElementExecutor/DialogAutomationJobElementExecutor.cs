/*
 * Runs a dialog job element on the host: the element's own Execute runs first, then the dialog
 * service shows it and the thread blocks until the dialog's callback answers or cancellation
 * fires. A variable-bound dialog starts with the variable's current value and writes the answer
 * back. An unbound one turns a decline into cancelling execution.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using OBNELIN.Marker.Common.VariableManager;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.JobElement;

namespace OBNELIN.Marker.Job.Executor.JobElementExecutor
{
    /// <summary>
    /// Executor for dialog automation job elements.
    /// </summary>
    internal class DialogAutomationJobElementExecutor : OnHostAutomationJobElementExecutor
    {
        private IDialogAutomationService _dialogAutomationService;

        /// <summary>
        /// Set by the dialog callback and reused across executions, so it is reset before each
        /// Show.
        /// </summary>
        private readonly ManualResetEventSlim _resetEvent;

        private IVariableManager _variableManager;

        public DialogAutomationJobElementExecutor()
        {
            _resetEvent = new ManualResetEventSlim();

            InjectDependencies();
        }

        private void InjectDependencies()
        {
            _dialogAutomationService = InstanceResolver.Create<IDialogAutomationService>();

            _variableManager = InstanceResolver.Create<IVariableManager>();
        }

        protected override void DoRebuild()
        {
            // A skipped tile item marks the holder ignored; nothing else is rebuilt.
            if (ProcessingHolder.TileItem is { IsSkipped: true })
            {
                ProcessingHolder.IsIgnored = true;
            }
        }

        /// <summary>
        /// Dialogs produce no item lists, so offset and count are unused.
        /// </summary>
        protected override Guid DoPrepareLists(int itemOffset = 0, int itemCount = int.MaxValue)
        {
            return Guid.Empty;
        }

        protected override void DoExecute()
        {
            if (IsSingleList)
            {
                throw new ApplicationException("Invalid job element executor for an on-card execution.");
            }

            var jobElement = ProcessingHolder.JobElementHolder.JobElement;

            if (jobElement is not BaseDialogAutomation dialogAutomation)
            {
                return;
            }

            dialogAutomation.Execute(ProcessingHolder.JobElementHolder);

            // Without a resolved service, only the element's Execute runs and no dialog appears.
            if (_dialogAutomationService != null)
            {
                // Reading the default needs both the variable flag and a non-blank name; otherwise
                // the dialog starts empty.
                var defaultValue =
                    (dialogAutomation.HasVariable && !string.IsNullOrWhiteSpace(dialogAutomation.VariableName)) ?
                        _variableManager.GetVariable(dialogAutomation.VariableScopeName, dialogAutomation.VariableName)
                        :
                        string.Empty;

                // Clears a signal left by an earlier run, so the Wait below cannot return before
                // this dialog answers.
                _resetEvent.Reset();

                _dialogAutomationService.Show(
                    dialogAutomation,
                    defaultValue,
                    (shouldContinue, text) =>
                    {
                        if (dialogAutomation.HasVariable)
                        {
                            if (!string.IsNullOrWhiteSpace(dialogAutomation.VariableName))
                            {
                                // A declined dialog clears the variable to an empty string.
                                _variableManager.SetVariable(dialogAutomation.VariableScopeName, dialogAutomation.VariableName,
                                    shouldContinue ? text : string.Empty);
                            }
                        }
                        else
                        {
                            if (!shouldContinue)
                            {
                                CancelExecutionDelegate?.Invoke();
                            }
                        }

                        // Reached in every branch, so the waiting thread is always released once
                        // the callback runs.
                        _resetEvent.Set();
                    });

                // A cancelled token ends the wait with an OperationCanceledException.
                _resetEvent.Wait(CancellationToken);

                if (!dialogAutomation.IsModal)
                {
                    Task.Delay(150).Wait();
                }
            }
        }
    }
}

using System;
using System.Diagnostics;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using Telerik.Windows.Controls;
using GongSolutions.Wpf.DragDrop;
using Prism.Mvvm;
using Prism.Commands;
using Prism.Services.Dialogs;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Properties;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin.Extensions;
using OBNELIN.Marker.GUI.Plugin.Views;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.LaserController;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.Job.Executor;
using OBNELIN.Marker.Permission;
using OBNELIN.Marker.VectorGraphicElement;
using Action = System.Action;
using GlmSharp;
using Prism.Events;
using Prism.Regions;
using Telerik.Windows;
using Task = System.Threading.Tasks.Task;

namespace OBNELIN.Marker.GUI.Main.Views
{
    /// <summary>
    /// Datacontext for marker window
    /// </summary>
    public partial class MarkingViewModel : BindableBase
    {
        #region Methods
        /// <summary>
        /// Set status text and color
        /// </summary>
        /// <param name="text">Text</param>
        /// <param name="region">Region to display notification</param>
        private void NotifyWarning(string text, string region = GUIConstants.MainWindow.JobsStatusRegion)
        {
            _eventAggregator.GetEvent<NotifyEvent<string>>().Publish(
                new NotifyEventArgs<string>(text, RegionKey: region));
        }

        /// <summary>
        /// Wait for job execution to complete
        /// </summary>
        /// <param name="jobDefinition">Job</param>
        /// <returns>Task</returns>
        private Task WaitForJobExecution(JobDefinition jobDefinition)
        {
            var resetEvent = new ManualResetEventSlim(false);

            void OnProgressed(JobDefinition runningJobDefinition, RunJobStage runJobStage)
            {
                // Progress events arrive for every running job; only the job passed in may release
                // the wait.
                if (runningJobDefinition != jobDefinition) return;
                if (runJobStage == RunJobStage.Finished) resetEvent.Set();
            }

            _markerAPI.JobManager.RunJobProgressed += OnProgressed;
            
            // The wait blocks a pool thread instead of the caller; the handler is detached only
            // after Finished arrives, so a job that never reports Finished keeps both the thread
            // and the subscription alive.
            return Task.Run(() =>
            {
                resetEvent.Wait();
                _markerAPI.JobManager.RunJobProgressed -= OnProgressed;
            });
        }

        /// <summary>
        /// Remove old preview tasks for a JobDefinition
        /// </summary>
        /// <param name="previewJob">JobDefinition</param>
        private void CancelPreviousPreview(JobDefinition previewJob)
        {
            // While the optimizer works on this job its previews are not interrupted.
            if (IsOptimizerActive(previewJob)) return;
            var previewTask = _previewTaskMap.Values.Where(x => x.JobDefinition == previewJob).OrderByDescending(x => x.TimeStamp).FirstOrDefault();
            if (previewTask == null) return;
                
            // Stops every preview of this job started before its newest preview, waiting
            // on each synchronously before turning off its looping.
            foreach (var task in _previewTaskMap.Values.Where(x => x.TimeStamp < previewTask.TimeStamp && x.JobDefinition == previewJob).ToList())
            {
                task.IsStopRequested = true;
                Task.WaitAll(task.Tasks.ToArray());
                StopReArm(task.JobDefinition);
            }
        }

        /// <summary>
        /// Execute job preview
        /// </summary>
        /// <param name="previewStopWatch">Preview Stopwatch</param>
        /// <param name="previewJob">Preview JobDefinition</param>
        /// <param name="previewJobExecutorProfile">Preview job executor</param>
        /// <param name="previousTaskCancellationTokenSource">Preview task cancellation token source</param>
        /// <param name="previousJobDefinition">Previous Job</param>
        private void ExecutePreviewJob(Stopwatch? previewStopWatch, JobDefinition previewJob, BaseJobExecutorProfile previewJobExecutorProfile, CancellationTokenSource previousTaskCancellationTokenSource, JobDefinition? previousJobDefinition)
        {
            // The preview runs on its own task; RunAsync is waited on inside it so the task ends
            // only when the job run ends.
            Task task = Task.Factory.StartNew(() => // run preview on separate thread
            {
                _markerAPI.JobManager.RunAsync(previewJob, previewJobExecutorProfile, previousTaskCancellationTokenSource).Wait();
            });
            
            int taskID = task.Id;
            // The queue check keeps each task id listed once.
            if (!_previewIDs.Contains(taskID)) _previewIDs.Enqueue(taskID);

            if (previousJobDefinition != null)
            {
                // _processingJobs is shared across preview threads, so changes are made under its
                // lock.
                lock (_processingJobs)
                {
                    _processingJobs.Remove(previousJobDefinition);
                }
            }

            // Any map entry under this new task id is dropped right after start.
            _previewTaskMap.TryRemove(taskID, out _);
        }

        /// <summary>
        /// Command to stop modules from re-arm after preview
        /// </summary>
        /// <param name="jobDefinition">Job that stopp modules'rearm</param>
        private void StopReArm(JobDefinition jobDefinition)
        {
            var scanControllers = jobDefinition.GetScanControllers();
            foreach (var scanController in scanControllers)
            {
                scanController.EnableJobLoop(false);
            }
        }

        /// <summary>
        /// Check if optimizer is active
        /// </summary>
        /// <param name="jobDefinition">JobDefinition</param>
        /// <returns>Optimizer active</returns>
        private bool IsOptimizerActive(JobDefinition jobDefinition)
        {
            // When the optimizer is active, thumbPreviews are permanently deleted (RemoveThumbPreviews()).
            // However, since the optimizer is constantly attempting to calculate a new thumbPreview,
            // preventing multiple threads from running at the same time is extremely valuable.
            // Without this check, the preview images will cease to function when the path tracking is also active.
            return Preferences.OptimizerEnabled && _processingJobs.Contains(jobDefinition) && !jobDefinition.GetPluginController<BaseLaserController>().IsHatchingCommandEnabled;
        }

        /// <summary>
        /// Ask user to proceed if there are invalid job definitions.
        /// </summary>
        private bool AskForValidationWarningAndProceed(bool isToExecute = true)
        {
            Action<string> notifyWarning = categorie =>
            {
                var status = GUIResources.Jobsvalidationresults + ": " + GUIResources.ValidationProblemsDetectedConcerning + " " + categorie + ".";
                NotifyWarning(status);
            };

            // Validates every job with the current traverse mode; each invalid category gives one
            // status warning, however many jobs fail it.
            var validations = GetJobDefinitions().Select(x => _markerAPI.JobManager.Validate(x, GetTraverseMode(), true, x.GetScanModules().ToList(), false)).ToList();
            bool anyInvalid = false;
            if (validations.Any(v => v.AreaValidation?.Status == Status.Invalid))
            {
                anyInvalid = true;
                notifyWarning(GUIResources.JobAreaValidationCategory);
            }

            if (validations.Any(v => v.SystemValidation?.Status == Status.Invalid))
            {
                anyInvalid = true;
                notifyWarning(GUIResources.JobSystemValidationCategory);
            }

            if (validations.Any(v => v.TimeAndCountValidation?.Status == Status.Invalid))
            {
                anyInvalid = true;
                notifyWarning(GUIResources.JobTimeAndCountValidationCategory);
            }
            // The dialog also opens with no invalid result when the preference asks for validation
            // before every run, but never when there are no jobs or no dialog callback is set.
            if ((Preferences.ValidateBeforeExecution || anyInvalid) && validations.Any() && _dialogExecutable is not null)
            {
                var dialogParameter = new DialogParameters
                {
                    { "Validations", new ValidationViewModel(_configController, _repository, _markerAPI, _eventAggregator) }
                };
                _dialogExecutable(GUIConstants.RegionNames.ValidationView, dialogResult =>
                {
                    // Execution goes ahead only if the dialog returned action index 0; a missing
                    // index counts as cancel.
                    if (!dialogResult.Parameters.TryGetValue("SelectedActionIndex", out int index) || index != 0)
                    {
                        isToExecute = false;
                    }
                }, dialogParameter);
            }

            // This value is read after the dialog callback, so the decision holds only if the
            // callback has already run.
            return isToExecute;
        }

        /// <summary>
        /// Get traverse mode from preferences
        /// </summary>
        /// <returns>Tranverse mode</returns>
        private TraverseMode GetTraverseMode()
        {
            if (Preferences.TraverseModeActive)
            {
                return TraverseMode.AlwaysEnabled;
            }
            else
            {
                return TraverseMode.AlwaysDisabled;
            }
        }
        #endregion
    }
}

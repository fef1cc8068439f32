using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using GlmSharp;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.LaserController;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Common.Permission;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.GUI.Plugin.Views;
using OBNELIN.Marker.GUI.Renderer2D.Views;
using OBNELIN.Marker.InternalPlugin.JobExecutors;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.Job.Executor;
using JobElementExecutor = OBNELIN.Marker.Job.Executor.JobElementExecutor;
using OBNELIN.Shared;
using Task = System.Threading.Tasks.Task;

namespace OBNELIN.Marker.GUI.Main.Views
{
    /// <summary>
    /// The marking pane's construction, its commands, the execution of jobs through the selected
    /// job executor, laser and pointer control, and the bookkeeping of the running previews.
    /// </summary>
    public partial class MarkingViewModel : BindableBase
    {
        /// <summary>
        /// Preview lists are started on these list ids in turn; a preview takes one and gives it
        /// back when it ends.
        /// </summary>
        private readonly ConcurrentQueue<int> _previewIDs = new ConcurrentQueue<int>(new[] { 0, 1 });
        private readonly ConcurrentDictionary<int, PreviewTaskInfo> _previewTaskMap = new ConcurrentDictionary<int, PreviewTaskInfo>();
        /// <summary>
        /// Armed and pointer state of each scan controller's laser (by the controller's short
        /// label) when the preview started, restored when the preview stops.
        /// </summary>
        private readonly ConcurrentDictionary<string, (bool, bool)> _previewStartStateMap = new ConcurrentDictionary<string, (bool, bool)>();
        private readonly HashSet<ScanControllerViewModel> _lastActiveScanControllerViewModels = new HashSet<ScanControllerViewModel>();
        private readonly HashSet<ScanControllerViewModel> _currentJobScanControllerViewModels = new HashSet<ScanControllerViewModel>();
        private readonly HashSet<LaserControllerViewModel> _currentJobLaserControllerViewModels = new HashSet<LaserControllerViewModel>();
        private bool _previewAll;
        /// <summary>
        /// Click and teach can turn the execution button off, and does so while it tiles or
        /// calibrates.
        /// </summary>
        private bool _isExecutionButtonEnabled = true;
        private bool _isClickAndTeachTilingOrCalibrating;

        public MarkingViewModel(MarkerAPI markerAPI, IEventAggregator eventAggregator, JobDefinitionService jobDefinitionService,
            DeviceControllerService deviceControllerService, ObrotorDialogService dialogService, ObrotorPermissionManager permissionManager,
            slf4net.ILogger logger, MainViewModel mainViewModel)
        {
            _markerAPI = markerAPI;
            _eventAggregator = eventAggregator;
            _jobDefinitionService = jobDefinitionService;
            _deviceControllerService = deviceControllerService;
            _dialogService = dialogService;
            _permissionManager = permissionManager;
            _logger = logger;
            _controllerTaskMap = new ConcurrentDictionary<BaseScanController, (Task, int)>();
            _executingTaskTokens = new ConcurrentDictionary<Task, System.Threading.CancellationTokenSource>();
            _onCardExecutionTimeMap = new ConcurrentDictionary<(JobDefinition, BaseScanController), bool>();
            _processingJobs = new HashSet<JobDefinition>();

            // Changes of speed, mode or selection come in bursts; the timer runs one preview
            // refresh after the last of them.
            _previewTimer = new System.Timers.Timer(300) { AutoReset = false };
            _previewTimer.Elapsed += PreviewTimer_Elapsed;

            MarkCommand = new DelegateCommand<bool?>(repeat =>
            {
                if (CanMarkAndHasUserPermission)
                    Mark(repeat);
            });
            DownloadCommand = new DelegateCommand(() =>
            {
                if (CanDownloadAndHasUserPermission)
                    Upload();
            });
            AbortAllCommand = new DelegateCommand(AbortAll);
            PreviewCommand = new AsyncCommand(TogglePreview, () => CanPreview && HasUserPermission);
            // A mixed (null) state arms or switches on.
            ArmLaserCommand = new DelegateCommand<bool?>(enable =>
            {
                if (HasUserPermission)
                    ArmLaser(enable ?? true);
            });
            EnablePointerCommand = new DelegateCommand<bool?>(enable => EnablePointer(enable ?? true));

            ExecutorType = typeof(QuickJobExecutor);
            OnPreferencesUpdated(true);
            OnUserPermissionsChanged();

            _eventAggregator.GetEvent<PreferencesUpdatedEvent>().Subscribe(() => OnPreferencesUpdated(false), ThreadOption.UIThread);
            _eventAggregator.GetEvent<UserPermissionsChangedEvent>().Subscribe(OnUserPermissionsChanged, ThreadOption.UIThread);
            _eventAggregator.GetEvent<SelectedJobItemChangedEvent>().Subscribe(OnSelectedJobElementsChanged, ThreadOption.UIThread);
            _eventAggregator.GetEvent<ActiveJobChangedEvent>().Subscribe(_ => OnActiveJobChanged(), ThreadOption.UIThread);
            _eventAggregator.GetEvent<JobScanControllerChangedEvent>().Subscribe(() => ChangeAndRefreshDevices(false), ThreadOption.UIThread);
            _eventAggregator.GetEvent<DevicesChangedEvent>().Subscribe(() =>
            {
                // The device service built new view models: the lists are moved onto them first.
                RefreshDeviceViewModels();
                ChangeAndRefreshDevices(false);
            }, ThreadOption.UIThread);

            // Requests of other parts (remote interface, focus finder, click and teach); each is
            // answered by the event the requester waits for.
            _eventAggregator.GetEvent<StartJobEvent>().Subscribe(() => MarkCommand.Execute(false), ThreadOption.UIThread);
            _eventAggregator.GetEvent<DownloadJobEvent>().Subscribe(() => DownloadCommand.Execute(null), ThreadOption.UIThread);
            _eventAggregator.GetEvent<AbortJobEvent>().Subscribe(AbortAll, ThreadOption.UIThread);
            _eventAggregator.GetEvent<ArmLaserEvent>().Subscribe(() => ArmLaserCommand.Execute(true), ThreadOption.UIThread);
            _eventAggregator.GetEvent<DisarmLaserEvent>().Subscribe(() => ArmLaser(false), ThreadOption.UIThread);
            _eventAggregator.GetEvent<EnablePointerEvent>().Subscribe(() => EnablePointer(true), ThreadOption.UIThread);
            _eventAggregator.GetEvent<DisablePointerEvent>().Subscribe(() => EnablePointer(false), ThreadOption.UIThread);
            _eventAggregator.GetEvent<StartPreviewEvent>().Subscribe(() => SetPreview(true, false), ThreadOption.UIThread);
            _eventAggregator.GetEvent<StopPreviewEvent>().Subscribe(() => SetPreview(false, false), ThreadOption.UIThread);
            _eventAggregator.GetEvent<TogglePreviewEvent>().Subscribe(active => SetPreview(active, true), ThreadOption.UIThread);
            _eventAggregator.GetEvent<SetExecutorTypeEvent>().Subscribe(type =>
            {
                ExecutorType = type;
                _eventAggregator.GetEvent<ExecutorTypeSetEvent>().Publish(type);
            }, ThreadOption.UIThread);
            _eventAggregator.GetEvent<RequestExecutorTypeEvent>().Subscribe(callback => callback(ExecutorType));
            _eventAggregator.GetEvent<ExecutorModeSetEvent>().Subscribe(mode =>
            {
                ExecuteAllJobs = mode == (int)ExecutorModeChangedEvent.ExecutorMode.AllJobs;
                _eventAggregator.GetEvent<ExecutorModeChangedEvent>().Publish(mode);
            }, ThreadOption.UIThread);
            _eventAggregator.GetEvent<SetGlobalScalingEvent>().Subscribe(x => SetGlobalScaling(x.PowerScale, x.SpeedScale), ThreadOption.UIThread);
            _eventAggregator.GetEvent<EnableOrDisableExecutionButtonEvent>().Subscribe(isToEnable =>
            {
                _isExecutionButtonEnabled = isToEnable;
                UpdateMarkingCapabilities();
            }, ThreadOption.UIThread);
            _eventAggregator.GetEvent<ClickAndTeachTilingOrCalibratingEvent>().Subscribe(isTilingOrCalibrating =>
            {
                _isClickAndTeachTilingOrCalibrating = isTilingOrCalibrating;
                UpdateMarkingCapabilities();
            }, ThreadOption.UIThread);
            _eventAggregator.GetEvent<SetPreviewParametersEvent>().Subscribe(parameters =>
            {
                // Both values change before one refresh runs.
                _ignorePreviewRefresh = true;
                PreviewIndex = parameters.PreviewMode;
                PreviewSlider = _previewSliderLinear ? parameters.PreviewSpeed : Math.Log(parameters.PreviewSpeed);
                _ignorePreviewRefresh = false;
                if (PreviewToggled)
                    RefreshPreview();
                _eventAggregator.GetEvent<PreviewParametersSetEvent>().Publish();
            }, ThreadOption.UIThread);
            _eventAggregator.GetEvent<SetProcessTransformationEvent>().Subscribe(SetProcessTransformation, ThreadOption.UIThread);
            // A deleted device leaves the job's devices (the device service does not report it as changed).
            _eventAggregator.GetEvent<DeviceDeletedEvent>().Subscribe(_ => ChangeAndRefreshDevices(false), ThreadOption.UIThread);

            // The job documents report edited outlines and moved thumbs; a running preview follows them.
            mainViewModel.Documents.CollectionChanged += OnDocumentsChanged;
            foreach (var workspace in mainViewModel.Documents)
            {
                workspace.OutlineChanged += OnOutlineChanged;
                workspace.RefreshPreviewPosition += OnRefreshPreviewPosition;
            }

            ChangeAndRefreshDevices(true);
        }

        /// <summary>
        /// The process transformation the remote interface sets ("transform"): scale, rotation about
        /// Z and offset, on every scan controller of the active job (scope "job" or none) or on the
        /// one of that name; in mode "rel"/"relative" after the one in force. Answered by
        /// ProcessTransformationChangedEvent.
        /// </summary>
        private void SetProcessTransformation((string Scope, string Mode, dvec3 Offset, dvec3 Scale, double Rotation) transformation)
        {
            var matrix = OBNELIN.Marker.VectorGraphicElement.Utils.GetTransformation(transformation.Scale, new dvec3(0, 0, transformation.Rotation), transformation.Offset);
            bool isRelative = transformation.Mode.Equals("rel", StringComparison.OrdinalIgnoreCase) || transformation.Mode.Equals("relative", StringComparison.OrdinalIgnoreCase);
            bool isJobScope = string.IsNullOrEmpty(transformation.Scope) || transformation.Scope.Equals("job", StringComparison.OrdinalIgnoreCase);
            foreach (var scanController in _jobDefinitionService.ActiveJobDefinition?.GetScanControllers() ?? Enumerable.Empty<BaseScanController>())
            {
                if (isJobScope || scanController.PluginMetadata.ShortLabel == transformation.Scope)
                    scanController.SetProcessTransformation(isRelative ? matrix * scanController.GetProcessTransformation() : matrix);
            }
            _eventAggregator.GetEvent<ProcessTransformationChangedEvent>().Publish((transformation.Offset, transformation.Scale, transformation.Rotation));
        }

        /// <summary>
        /// The lasers of the scan controllers in use: those of the active job, or of every job when
        /// all jobs are executed.
        /// </summary>
        public ObservableCollection<LaserControllerViewModel> LaserControllerViewModels { get; } = new ObservableCollection<LaserControllerViewModel>();

        /// <summary>
        /// Timer callbacks run on a pool thread and async void cannot surface exceptions, so any
        /// failure is caught and logged here to keep the process alive.
        /// </summary>
        private async void PreviewTimer_Elapsed(object? @_, ElapsedEventArgs a)
        {
            try
            {
                // Runs a preview without user prompts; a failure of one tick is logged and the
                // next tick tries again.
                await Preview(true, true, false, null);
            }
            catch (Exception)
            {
                _markerAPI.Logger.Error("Error while updating preview");
            }
        }

        /// <summary>
        /// Stops all remaining preview executions for a job and its related scan controllers
        /// </summary>
        /// <param name="toStopPreviewJobDefinitions">Job definitions to stop preview</param>
        /// <param name="excludedFromRestoreScanControllers">Scan controllers to exclude from restoring</param>
        /// <param name="reset">Execute preview again?</param>
        /// <returns>Task</returns>
        private async Task StopPreviewJobs(ISet<JobDefinition> toStopPreviewJobDefinitions, ISet<BaseScanController> excludedFromRestoreScanControllers, bool reset)
        {
            var scanControllers = toStopPreviewJobDefinitions
                .SelectMany(x => x.GetScanControllers())
                .ToHashSet();

            // Job looping is switched off before the stop request, so a controller does not start
            // another pass while its tasks are winding down.
            foreach (var scanController in scanControllers)
            {
                scanController.EnableJobLoop(false);
            }

            foreach (var jobDefinition in toStopPreviewJobDefinitions)
            {
                RemoveThumbPreviews(jobDefinition);
            }

            // Only entries that still own tasks are flagged; the task list is captured now, so
            // tasks added later are not awaited.
            var previewTaskInfos = _previewTaskMap.Values.Where(x => toStopPreviewJobDefinitions.Contains(x.JobDefinition) && x.Tasks.Any()).ToList();
            var tasks = previewTaskInfos.SelectMany(x => x.Tasks).ToList();
            foreach (var previewTaskInfo in previewTaskInfos)
            {
                previewTaskInfo.IsStopRequested = true;
            }

            if (reset)
            {
                // With reset set, the preview is about to run again, so laser and pointer state
                // are left as they are and nothing is restored.
                await Task.Factory.StartNew(() => Task.WaitAll(tasks.ToArray()));
            }
            else
            {
                UpdateMarkingCapabilities();
                // WaitAll runs on a separate task so the caller is not blocked; the continuation
                // also runs when a preview task faults.
                await Task.Factory.StartNew(() => Task.WaitAll(tasks.ToArray())).ContinueWith(_ =>
                {
                    RaisePropertyChanged(nameof(CanArm));
                    RaisePropertyChanged(nameof(CanChangeJobSelection));
                    // Excluded controllers keep whatever state the caller is setting for them.
                    scanControllers.ExceptWith(excludedFromRestoreScanControllers);
                    
                    foreach (var scanController in scanControllers)
                    {
                        // A controller shared with another still-running preview is restored only
                        // when that preview finishes too.
                        if (_previewTaskMap.Any(x =>
                                x.Value.Tasks.Any(y => !y.IsCompleted) &&
                                x.Value.JobDefinition.GetScanControllers().Contains(scanController)))
                        {
                            _logger.Debug("Skip re-arming after preview: Unfinished task.");
                            continue;
                        }
                        
                        if (scanController.IsExecutionInProgress())
                        {
                            _logger.Debug("Skip re-arming after preview: Execution in progress.");
                            continue;
                        }

                        // Arm and pointer state saved at preview start are keyed by the plugin's
                        // short label; the entry is removed once applied, so the state is restored
                        // only once.
                        var containsKey = _previewStartStateMap.ContainsKey(scanController.PluginMetadata.ShortLabel);
                        if (containsKey)
                        {
                            var laserController = scanController.LaserController;
                            // Without a laser controller the saved entry stays in the map.
                            if (laserController != null)
                            {
                                laserController.ArmLaser(_previewStartStateMap[scanController.PluginMetadata.ShortLabel].Item1);
                                laserController.EnablePointer(_previewStartStateMap[scanController.PluginMetadata.ShortLabel].Item2);
                                _previewStartStateMap.TryRemove(scanController.PluginMetadata.ShortLabel, out var _);
                            }
                        }
                    }

                    // The execute-all setting is restored only after every preview task in the map
                    // has ended, not just those of this job.
                    if (_previewStartExecuteAllJobs.HasValue && _previewTaskMap.Values.All(x => x.Tasks.All(y => (y.IsCompleted || y.IsFaulted))))
                    {
                        ExecuteAllJobs = _previewStartExecuteAllJobs.Value;
                        _previewStartExecuteAllJobs = null;
                    }

                    // No controllers means no preview ran on hardware, so no finish event is sent.
                    if (scanControllers.Count > 0) _eventAggregator.GetEvent<PreviewFinishedEvent>().Publish(); // do not send event, if there are no scan controller for a job
                });
            }
        }

        private void OnDocumentsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (var workspace in e.OldItems?.OfType<MainWorkspaceViewModel>() ?? Enumerable.Empty<MainWorkspaceViewModel>())
            {
                workspace.OutlineChanged -= OnOutlineChanged;
                workspace.RefreshPreviewPosition -= OnRefreshPreviewPosition;
            }

            foreach (var workspace in e.NewItems?.OfType<MainWorkspaceViewModel>() ?? Enumerable.Empty<MainWorkspaceViewModel>())
            {
                workspace.OutlineChanged += OnOutlineChanged;
                workspace.RefreshPreviewPosition += OnRefreshPreviewPosition;
            }
        }

        /// <summary>
        /// In the move-to-point preview mode the head follows the thumb being moved.
        /// </summary>
        private async void OnRefreshPreviewPosition(dvec2 position)
        {
            if (PreviewToggled && _previewIndex == _previewModeThumb)
            {
                await Preview(true, true, false, position);
            }
        }

        /// <summary>
        /// Restarts the preview after the last of a burst of changes.
        /// </summary>
        private void RefreshPreview()
        {
            _previewTimer.Stop();
            _previewTimer.Start();
        }

        private async Task TogglePreview()
        {
            PreviewToggled = !PreviewToggled;
            // A refresh still pending must not start the preview again once it is off.
            if (!PreviewToggled)
                _previewTimer.Stop();
            await Preview(PreviewToggled, false, _isTriggeredByClickAndTeach);
        }

        /// <summary>
        /// Switches the preview on or off on request of another part; a request for the state it
        /// already has only repeats the PreviewToggledEvent the requester waits for.
        /// </summary>
        private async void SetPreview(bool active, bool isTriggeredByClickAndTeach)
        {
            if (PreviewToggled == active)
            {
                _eventAggregator.GetEvent<PreviewToggledEvent>().Publish(active);
                return;
            }

            _isTriggeredByClickAndTeach = isTriggeredByClickAndTeach;
            try
            {
                await TogglePreview();
            }
            catch (Exception ex)
            {
                NotifyException(ex, _jobDefinitionService.ActiveJobDefinition);
            }
            finally
            {
                _isTriggeredByClickAndTeach = false;
            }
        }

        /// <summary>
        /// True while a preview task has not ended.
        /// </summary>
        private bool IsPreviewActive()
        {
            return _previewTaskMap.Values.Any(x => x.Tasks.Any(y => !y.IsCompleted));
        }

        /// <summary>
        /// Stops the previews of the given jobs. While the preview stays switched on and no other
        /// preview takes over controllers, the stopped preview is about to run again, so the laser
        /// states saved at its start are kept; otherwise they are restored, except on the excluded
        /// scan controllers.
        /// </summary>
        private Task ResetMarkerApiState(ISet<JobDefinition> jobDefinitions, ISet<BaseScanController> excludedFromRestoreScanControllers)
        {
            var reset = PreviewToggled && !excludedFromRestoreScanControllers.Any();
            return StopPreviewJobs(new HashSet<JobDefinition>(jobDefinitions.Where(x => x != null)), excludedFromRestoreScanControllers, reset);
        }

        /// <summary>
        /// Removes the move-to-point entries of a job; they own no task and no preview id.
        /// </summary>
        private void RemoveThumbPreviews(JobDefinition jobDefinition)
        {
            foreach (var entry in _previewTaskMap.Where(x => x.Value.IsThumbPreview && x.Value.JobDefinition == jobDefinition).ToList())
            {
                _previewTaskMap.TryRemove(entry.Key, out _);
            }
        }

        /// <summary>
        /// Gives the preview id back for the next preview. The entry stays while its tasks run, so
        /// a preview that takes the id again waits for them.
        /// </summary>
        private void OnPreviewTaskCompleted(int id)
        {
            if (_previewTaskMap.TryGetValue(id, out var previewTaskInfo) && previewTaskInfo.Tasks.All(x => x.IsCompleted))
            {
                _previewTaskMap.TryRemove(id, out _);
                lock (_processingJobs)
                {
                    _processingJobs.Remove(previewTaskInfo.JobDefinition);
                }
            }

            if (id >= 0 && !_previewIDs.Contains(id))
            {
                _previewIDs.Enqueue(id);
            }

            RaisePropertyChanged(nameof(CanChangeJobSelection));
            RaisePropertyChanged(nameof(CanArm));
        }

        private void OnActiveJobChanged()
        {
            ChangeAndRefreshDevices(true);
            RaisePropertyChanged(nameof(IsAbortModeVisible));
        }

        /// <summary>
        /// Re-reads the device states after a change of a device view model.
        /// </summary>
        private void UpdateDevices()
        {
            RaisePropertyChanged(nameof(ReadyToMark));
            RaisePropertyChanged(nameof(IsCurrentScanControllersReadyToMark));
            RaisePropertyChanged(nameof(HasCurrentLaserControllersPointer));
            RaisePropertyChanged(nameof(LaserArmed));
            RaisePropertyChanged(nameof(PointerEnabled));
            RaisePropertyChanged(nameof(HasPointer));
            UpdateMarkingCapabilities();
        }

        /// <summary>
        /// Marking needs ready scan controllers for the jobs to execute, no running execution and
        /// no click and teach holding the execution button; a preview needs an active job with
        /// ready scan controllers.
        /// </summary>
        private void UpdateMarkingCapabilities()
        {
            var activeJob = _jobDefinitionService.ActiveJobDefinition;
            var jobsReady = ExecuteAllJobs ? ReadyToMark : IsCurrentScanControllersReadyToMark;

            lock (_processingJobs)
            {
                _hasUploadBlockingJob = _processingJobs.Any();
            }

            CanMark = activeJob != null && jobsReady && _isExecutionButtonEnabled && !_isClickAndTeachTilingOrCalibrating;
            CanMarkWithExecutor = CanMark && ExecutorType != null && !ExecutionInProgress;
            CanPreview = activeJob != null && IsCurrentScanControllersReadyToMark && !ExecutionInProgress;
            UpdateMarkingErrorMessage();

            RaisePropertyChanged(nameof(CanArm));
            RaisePropertyChanged(nameof(CanChangeJobSelection));
            RaisePropertyChanged(nameof(CanDownloadAndHasUserPermission));
            PreviewCommand?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Sets the power and speed scale of the active job's scan controllers, the ones
        /// ResetProcess resets, and reports the new scaling.
        /// </summary>
        private void SetGlobalScaling(double powerScale, double speedScale)
        {
            foreach (BaseScanController scanController in _jobDefinitionService.ActiveJobDefinition?.GetScanControllers() ?? new List<BaseScanController>())
            {
                scanController.LaserController?.SetPowerScaleMultiplier(powerScale, true);
                scanController.SetSpeedScale(speedScale);
            }
            _eventAggregator.GetEvent<ProcessVariablesChangedEvent>().Publish();
            _eventAggregator.GetEvent<GlobalScalingChangedEvent>().Publish((powerScale, speedScale));
        }

        private void CheckCanUpload()
        {
            RaisePropertyChanged(nameof(CanDownloadAndHasUserPermission));
        }

        /// <summary>
        /// Checks that the scan controllers of the jobs to execute are ready and free; a reason
        /// is shown when they are not.
        /// </summary>
        private bool ValidateDeviceStatus()
        {
            var ready = ExecuteAllJobs ? ReadyToMark : IsCurrentScanControllersReadyToMark;
            if (!ready)
            {
                NotifyWarning(string.IsNullOrEmpty(MarkingErrorMessage) ? GUIResources.Executionnoscancontrollerconnected : MarkingErrorMessage);
                return false;
            }

            if (IsPreviewActive())
            {
                NotifyWarning("Preview running.");
                return false;
            }

            return true;
        }

        private void ArmLaser(bool enable)
        {
            var laserControllerViewModels = ExecuteAllJobs ? LaserControllerViewModels.ToHashSet() : _currentJobLaserControllerViewModels;
            foreach (var laserControllerViewModel in laserControllerViewModels.ToList())
            {
                try
                {
                    ((BaseLaserController)laserControllerViewModel.DeviceController).ArmLaser(enable);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex.Message);
                    NotifyWarning(ex.Message);
                }
            }

            RefreshDevices();
            _eventAggregator.GetEvent<LaserArmedEvent>().Publish(enable);
        }

        private void EnablePointer(bool enable)
        {
            var laserControllerViewModels = ExecuteAllJobs ? LaserControllerViewModels.ToHashSet() : _currentJobLaserControllerViewModels;
            foreach (var laserControllerViewModel in laserControllerViewModels.Where(x => x.HasPointer).ToList())
            {
                try
                {
                    ((BaseLaserController)laserControllerViewModel.DeviceController).EnablePointer(enable);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex.Message);
                    NotifyWarning(ex.Message);
                }
            }

            RefreshDevices();
            _eventAggregator.GetEvent<PointerEnabledEvent>().Publish(enable);
        }

        /// <summary>
        /// Runs the active job, or every job with elements, through the selected job executor.
        /// Jobs that share a scan controller run one after the other. An upload sets the lists
        /// on the card without starting them.
        /// </summary>
        /// <param name="upload">Upload only (on-card executor)</param>
        /// <param name="markSelected">Mark only the selected job elements</param>
        /// <param name="repeat">Repeat until aborted</param>
        private async void Execute(bool upload, bool markSelected, bool repeat)
        {
            var jobs = ExecuteAllJobs
                ? _jobDefinitionService.Jobs.Where(x => x.JobElements.Any()).ToList()
                : new[] { _jobDefinitionService.ActiveJobDefinition }.Where(x => x != null).ToList();
            if (!jobs.Any())
            {
                return;
            }

            ExecutionInProgress = true;
            UpdateMarkingCapabilities();

            var tasks = new List<Task>();
            for (var index = 0; index < jobs.Count; index++)
            {
                var job = jobs[index];
                var profile = _markerAPI.JobManager.GenerateJobExecutorProfile(ExecutorType);
                if (markSelected && _jobDefinitionService.SelectedItems.Any())
                {
                    profile.JobElementFilters.AddRange(_jobDefinitionService.SelectedItems.Select(x => x.JobElementHolder.JobElement));
                    profile.JobElementFilterType = ListType.Include;
                }

                if (repeat)
                {
                    profile.MaxExecutions = -1;
                }

                if (upload)
                {
                    profile.ExecutorOptions &= ~JobElementExecutor.ExecutorOptions.Execute;
                }

                var scanControllers = job.GetScanControllers().ToList();
                var previousTasks = scanControllers
                    .Where(x => _controllerTaskMap.ContainsKey(x))
                    .Select(x => _controllerTaskMap[x].Item1)
                    .ToArray();
                var tokenSource = new System.Threading.CancellationTokenSource();
                var task = RunJob(job, profile, upload, previousTasks, tokenSource);
                _executingTaskTokens[task] = tokenSource;
                foreach (var scanController in scanControllers)
                {
                    _controllerTaskMap[scanController] = (task, index);
                }

                tasks.Add(task);
            }

            await Task.WhenAll(tasks);

            foreach (var task in tasks)
            {
                _executingTaskTokens.TryRemove(task, out _);
                foreach (var entry in _controllerTaskMap.Where(x => x.Value.Item1 == task).ToList())
                {
                    _controllerTaskMap.TryRemove(entry.Key, out _);
                }
            }

            ExecutionInProgress = !_executingTaskTokens.IsEmpty;
            UpdateMarkingCapabilities();

            if (upload)
            {
                _eventAggregator.GetEvent<JobDownloadedEvent>().Publish();
            }
        }

        /// <summary>
        /// Runs one job after the given tasks and reports its start, its end or its error per
        /// scan controller.
        /// </summary>
        private async Task RunJob(JobDefinition job, BaseJobExecutorProfile profile, bool upload, Task[] previousTasks, System.Threading.CancellationTokenSource tokenSource)
        {
            var scanControllers = job.GetScanControllers().ToList();
            try
            {
                if (previousTasks.Any())
                {
                    await Task.WhenAll(previousTasks).ContinueWith(_ => { });
                }

                tokenSource.Token.ThrowIfCancellationRequested();

                lock (_processingJobs)
                {
                    _processingJobs.Add(job);
                }

                if (!upload)
                {
                    _eventAggregator.GetEvent<JobStartedEvent>().Publish((job, false));
                }

                await _markerAPI.JobManager.RunAsync(job, profile, tokenSource);

                if (!upload)
                {
                    foreach (var scanController in scanControllers)
                    {
                        _eventAggregator.GetEvent<JobFinishedEvent>().Publish((job, scanController));
                    }
                }
            }
            catch (Exception ex)
            {
                var isAborted = ex is ExecutionAbortedException or OperationCanceledException;
                if (!isAborted)
                {
                    NotifyException(ex, job);
                }

                foreach (var scanController in scanControllers)
                {
                    _eventAggregator.GetEvent<ExecutionErrorEvent>().Publish((job, isAborted ? ScanControllerError.Aborted : ScanControllerError.Unknown, scanController));
                }
            }
            finally
            {
                lock (_processingJobs)
                {
                    _processingJobs.Remove(job);
                }
            }
        }

        /// <summary>
        /// Stops every execution and preview: the running tasks are cancelled and the scan
        /// controllers of all jobs abort their lists.
        /// </summary>
        private async void AbortAll()
        {
            _eventAggregator.GetEvent<AbortButtonPressedEvent>().Publish();

            foreach (var tokenSource in _executingTaskTokens.Values)
            {
                tokenSource.Cancel();
            }

            foreach (var previewTaskInfo in _previewTaskMap.Values)
            {
                previewTaskInfo.ExecutionTokenSource.Cancel();
                previewTaskInfo.IsStopRequested = true;
            }

            foreach (var scanController in _jobDefinitionService.Jobs.SelectMany(x => x.GetScanControllers()).Distinct().ToList())
            {
                try
                {
                    scanController.EnableJobLoop(false);
                    scanController.AbortExecution();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex.Message);
                }
            }

            if (PreviewToggled)
            {
                PreviewToggled = false;
                _previewTimer.Stop();
                await ResetMarkerApiState(new HashSet<JobDefinition>(_jobDefinitionService.Jobs), new HashSet<BaseScanController>());
            }

            UpdateMarkingCapabilities();
        }

        private void NotifyException(Exception exception, JobDefinition jobDefinition)
        {
            _logger.Error($"{jobDefinition?.Label}: {exception}");
            NotifyWarning(jobDefinition == null ? exception.Message : $"{jobDefinition.Label}: {exception.Message}");
        }

        /// <summary>
        /// Closes the open window with the given title.
        /// </summary>
        private void CloseDockWindow(string title)
        {
            var windows = Application.Current?.Windows.OfType<Window>().Where(x => x.Title == title).ToList() ?? new List<Window>();
            foreach (var window in windows)
            {
                window.Close();
            }
        }

        /// <summary>
        /// True when the dialog ended with one of the given buttons.
        /// </summary>
        private static bool IsResultSelected(IDialogResult dialogResult, IEnumerable<ConfirmationActionButton> buttons)
        {
            return dialogResult?.Result == ButtonResult.OK && buttons.Any();
        }

        /// <summary>
        /// A preview run: its job, executor profile and tasks, and the token sources that end
        /// its waiting, its set-up and its marking.
        /// </summary>
        private class PreviewTaskInfo
        {
            public bool IsThumbPreview { get; set; }

            public JobDefinition JobDefinition { get; set; }

            public JobDefinition PreviewJob => JobDefinition;

            public BaseJobExecutorProfile Executor { get; set; }

            public long TimeStamp { get; } = Stopwatch.GetTimestamp();

            public ConcurrentBag<Task> Tasks { get; } = new ConcurrentBag<Task>();

            public System.Threading.CancellationTokenSource WaitTokenSource { get; } = new System.Threading.CancellationTokenSource();

            public System.Threading.CancellationTokenSource ExecutionTokenSource { get; } = new System.Threading.CancellationTokenSource();

            public System.Threading.CancellationTokenSource MarkingTokenSource { get; } = new System.Threading.CancellationTokenSource();

            /// <summary>
            /// A stop ends the waiting and the marking of the preview.
            /// </summary>
            public bool IsStopRequested
            {
                get => MarkingTokenSource.IsCancellationRequested;
                set
                {
                    if (!value)
                        return;
                    WaitTokenSource.Cancel();
                    MarkingTokenSource.Cancel();
                }
            }
        }
    }
}

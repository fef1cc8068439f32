/*
 * Holds the bindable state of the marking panel: whether marking, preview, arming and download are
 * possible, which job executor is chosen, and the preview speed slider. Many properties are
 * computed getters with no backing field, so the setters they depend on raise their change
 * notifications by hand. Some setters also publish Prism events, re-run the preview or save the
 * preview speed to the user configuration. Aggregate properties combine the scan and laser
 * controller view models, using either all controllers or only those of the current job, depending
 * on ExecuteAllJobs.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.Permission;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.GUI.Plugin.Views;
using OBNELIN.Marker.Job;
using Prism.Events;
using Prism.Mvvm;
using OBNELIN.Marker.Assets;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using static OBNELIN.Marker.GUI.Common.Extensions;
using OBNELIN.Marker.GUI.Renderer2D;
using OBNELIN.Marker.InternalPlugin.JobExecutors;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Permission;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Shared;
using Point = System.Windows.Point;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Plugin;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using OBNELIN.Marker.GUI.Common.Properties;

namespace OBNELIN.Marker.GUI.Main.Views
{
    public partial class MarkingViewModel : BindableBase
    {
        private readonly MarkerAPI _markerAPI;
        private readonly IEventAggregator _eventAggregator;
        private readonly JobDefinitionService _jobDefinitionService;
        private readonly DeviceControllerService _deviceControllerService;

        /// <summary>
        /// The concurrent dictionaries below allow reads and writes from threads other than the UI
        /// thread without extra locking; this one pairs each scan controller with a task and an
        /// integer.
        /// </summary>
        private readonly ConcurrentDictionary<BaseScanController, (Task, int)> _controllerTaskMap;
        /// <summary>
        /// Cancellation source for each running task, keyed by the task itself, so a task found in
        /// the controller map can be cancelled.
        /// </summary>
        private readonly ConcurrentDictionary<Task, System.Threading.CancellationTokenSource> _executingTaskTokens;
        /// <summary>
        /// Keyed by a job definition paired with a scan controller, so the same job on two
        /// controllers gets two entries.
        /// </summary>
        private readonly ConcurrentDictionary<(JobDefinition, BaseScanController), bool> _onCardExecutionTimeMap;
        private readonly HashSet<JobDefinition> _processingJobs;
        private readonly ObrotorDialogService _dialogService;
        private readonly Timer _previewTimer;

        private const int _previewModeThumb = 4;
        private bool _canMark;
        private bool _canPreview;
        private bool _previewToggled;
        private Type _executorType;
        private double _previewSpeed;
        private double _previewSliderMin;
        private double _previewSliderMax;
        private double _previewSlider;
        private bool _previewSliderLinear;

        private ResetMode _resetProcessTransformation;

        private ResetMode _resetPowerScale;

        private ResetMode _resetSpeedScale;
        private bool _hasUserPermission;
        /// <summary>
        /// Raises three dependent properties, so bindings that read them re-evaluate when the
        /// dialog mode changes.
        /// </summary>
        public bool IsShownAsDialog
        {
            get => _isShownAsDialog;
            set
            {
                SetProperty(ref _isShownAsDialog, value);
                RaisePropertyChanged(nameof(IsDownloadVisible));
                RaisePropertyChanged(nameof(IsMarkSelectedVisible));
                RaisePropertyChanged(nameof(CanMarkSelected));
            }
        }
        private bool _isShownAsDialog;

        private DateTime _lastPreviewStart;

        private bool _shouldMarkSelectedJobElements;

        private string _markButtonText;

        private int _previewIndex;
        private bool _isTriggeredByClickAndTeach;
        private bool _ignorePreviewRefresh;
        private bool _previewIgnoreBinning;
        private int _thumbPreviewID;
        private bool _hasUploadBlockingJob;
        private readonly slf4net.ILogger _logger;
        private readonly ObrotorPermissionManager _permissionManager;
        private bool _canMarkWithExecutor;
        private bool _executeAllJobs;
        private string _markingErrorMessage;
        private bool _isProcessTransformationQueueEnabled;
        private bool? _previewStartExecuteAllJobs;

        public string MarkButtonText { get => _markButtonText; set => SetProperty(ref _markButtonText, value); }

        /// <summary>
        /// CanMarkSelected and CanMarkAndHasUserPermission are computed from CanMark, so they are
        /// raised here, and CheckCanUpload re-evaluates the upload state.
        /// </summary>
        public bool CanMark
        {
            get => _canMark;
            set
            {
                SetProperty(ref _canMark, value);
                RaisePropertyChanged(nameof(CanMarkSelected));
                RaisePropertyChanged(nameof(CanMarkAndHasUserPermission));
                CheckCanUpload();
            }
        }

        public bool CanMarkWithExecutor
        {
            get => _canMarkWithExecutor;
            set => SetProperty(ref _canMarkWithExecutor, value);
        }

        public bool CanPreview
        {
            get => _canPreview;
            set => SetProperty(ref _canPreview, value);
        }

        /// <summary>
        /// The Any check is needed because All returns true on an empty sequence; with no active
        /// scan controllers this gives false, not true.
        /// </summary>
        public bool ReadyToMark
        {
            get
            {
                return _lastActiveScanControllerViewModels.Any() && _lastActiveScanControllerViewModels.All(x => x.IsReadyToMark);
            }
        }

        public bool IsCurrentScanControllersReadyToMark
        {
            get
            {
                return _currentJobScanControllerViewModels.Any() && _currentJobScanControllerViewModels.All(x => x.IsReadyToMark);
            }
        }

        public bool HasCurrentLaserControllersPointer
        {
            get
            {
                return _currentJobLaserControllerViewModels.Any() && _currentJobLaserControllerViewModels.All(x => x.HasPointer);
            }
        }

        /// <summary>
        /// Uses every active controller when ExecuteAllJobs is set and only the current job's
        /// controllers otherwise; arming is also blocked while a preview runs.
        /// </summary>
        public bool CanArm
        {
            get => (ExecuteAllJobs ? ReadyToMark : IsCurrentScanControllersReadyToMark) && !IsPreviewActive() && HasUserPermission;
        }

        /// <summary>
        /// Three states: true if every controller is armed, false if none is or if there are no
        /// controllers, and null when mixed. For example, two of three armed gives null.
        /// </summary>
        public bool? LaserArmed
        {
            get
            {
                var laserControllerViewModels = ExecuteAllJobs ? LaserControllerViewModels.ToHashSet() : _currentJobLaserControllerViewModels;

                return laserControllerViewModels.Any() ? (laserControllerViewModels.All(x => x.IsArmed) ? true : laserControllerViewModels.All(x => !x.IsArmed) ? false : (bool?)null) : false;
            }
        }

        /// <summary>
        /// Only controllers that have a pointer are counted. Unlike LaserArmed, when none has a
        /// pointer the result is null, not false.
        /// </summary>
        public bool? PointerEnabled
        {
            get
            {
                var laserControllerViewModels = ExecuteAllJobs ? LaserControllerViewModels.ToHashSet() : _currentJobLaserControllerViewModels;

                var laserControllerViewModelsWithPointer = laserControllerViewModels.Where(x => x.HasPointer).ToHashSet();

                return laserControllerViewModelsWithPointer.Any() ? (laserControllerViewModelsWithPointer.All(x => x.IsPointerEnabled) ? true : laserControllerViewModelsWithPointer.All(x => !x.IsPointerEnabled) ? false : (bool?)null) : null;
            }
        }

        public bool HasPointer => LaserControllerViewModels.Any(x => x.HasPointer);

        /// <summary>
        /// The event is not published while _isTriggeredByClickAndTeach is set. CanArm is raised
        /// because it depends on whether a preview is active.
        /// </summary>
        public bool PreviewToggled
        {
            get => _previewToggled;
            set
            {
                SetProperty(ref _previewToggled, value);
                if (!_isTriggeredByClickAndTeach)
                    _eventAggregator.GetEvent<PreviewToggledEvent>().Publish(_previewToggled);
                RaisePropertyChanged(nameof(CanArm));
            }
        }

        /// <summary>
        /// Switching modes changes which controller set CanArm, LaserArmed and PointerEnabled read;
        /// ChangeAndRefreshDevices(false) runs after the notifications are raised.
        /// </summary>
        public bool ExecuteAllJobs
        {
            get => _executeAllJobs;
            set
            {
                SetProperty(ref _executeAllJobs, value);
                RaisePropertyChanged(nameof(IsDownloadVisible));
                RaisePropertyChanged(nameof(IsMarkSelectedVisible));
                RaisePropertyChanged(nameof(CanMarkSelected));
                ChangeAndRefreshDevices(false);
            }
        }

        public bool ExecutionInProgress { get; set; }

        public bool ShouldMarkSelectedJobElements { get => _shouldMarkSelectedJobElements; set => SetProperty(ref _shouldMarkSelectedJobElements, value); }

        /// <summary>
        /// After raising the dependent properties, recomputes marking capabilities. It then picks
        /// the button text, the bracketed-r text for QuickJobExecutor and the other text for
        /// everything else. Finally it publishes true for every executor except OnCardJobExecutor.
        /// </summary>
        public Type ExecutorType
        {
            get => _executorType;
            set
            {
                SetProperty(ref _executorType, value);
                RaisePropertyChanged(nameof(IsDownloadVisible));
                RaisePropertyChanged(nameof(IsAbortModeVisible));
                RaisePropertyChanged(nameof(IsMarkSelectedVisible));
                RaisePropertyChanged(nameof(CanMarkSelected));

                UpdateMarkingCapabilities();

                MarkButtonText = _executorType == typeof(QuickJobExecutor) ?
                    GUIResources.Mrbracketed : GUIResources.Mbracketed;

                var showCardTimeoutControl = _executorType != typeof(OnCardJobExecutor);
                _eventAggregator.GetEvent<JobExecutorChangedEvent>().Publish(showCardTimeoutControl);
            }
        }

        public Visibility IsDownloadVisible => (ExecutorType == typeof(OnCardJobExecutor)).ToVisibility();
        public Visibility IsMarkSelectedVisible => (ExecutorType == typeof(QuickJobExecutor)).ToVisibility();
        /// <summary>
        /// True only for OnCardJobExecutor when the active job repeats or runs more than once. With
        /// no active job, both null-conditional comparisons yield false.
        /// </summary>
        public Visibility IsAbortModeVisible => (ExecutorType == typeof(OnCardJobExecutor) &&
                                                (_jobDefinitionService.ActiveJobDefinitionTuple.Item1?.Repeat == true ||
                                                _jobDefinitionService.ActiveJobDefinitionTuple.Item1?.Executions > 1)).ToVisibility();

        /// <summary>
        /// Requires the quick executor, single-job mode, and both marking ability and user
        /// permission.
        /// </summary>
        public bool CanMarkSelected => ExecutorType == typeof(QuickJobExecutor) && !ExecuteAllJobs && CanMarkAndHasUserPermission;

        /// <summary>
        /// Skips SetProperty, so it always recomputes the speed and notifies, even when the value
        /// is unchanged. In exponential mode a slider value of 0 gives speed 1, and a value of 1
        /// gives about 2.718.
        /// </summary>
        public double PreviewSlider
        {
            get => _previewSlider;
            set
            {
                _previewSlider = value;
                PreviewSpeed = _previewSliderLinear ? _previewSlider : Math.Exp(_previewSlider);
                RaisePropertyChanged(nameof(PreviewSlider));
            }
        }

        /// <summary>
        /// The first assignment, made while the stored speed is still 0, is not saved. Every later
        /// one is rounded to three decimals and saved in the user-level Gui configuration, for
        /// example 1.23456 is saved as 1.235. A new GuiConfiguration is created when none loads.
        /// The preview refreshes only when it is toggled on, refresh is not suppressed, and
        /// CanPreview holds.
        /// </summary>
        public double PreviewSpeed
        {
            get => _previewSpeed;
            set
            {
                var wasSpeedSet = _previewSpeed != 0d;
                _previewSpeed = value;
                if (PreviewToggled && !_ignorePreviewRefresh && CanPreview)
                    RefreshPreview();
                RaisePropertyChanged(nameof(PreviewSpeed));
                if (!wasSpeedSet)
                    return;

                var guiConfiguration = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.User, null, true) ?? new GuiConfiguration();
                guiConfiguration.PreviewSpeed = Math.Round(value, 3);
                _markerAPI.ConfigurationManager.SaveConfiguration(guiConfiguration, "Gui", ConfigurationLevel.User, null, true);
            }
        }

        /// <summary>
        /// Raising the minimum above the current slider value pushes the slider up through the
        /// PreviewSlider setter, which also recomputes PreviewSpeed.
        /// </summary>
        public double PreviewSliderMin
        {
            get => _previewSliderMin;
            private set
            {
                SetProperty(ref _previewSliderMin, value);
                if (PreviewSlider < value)
                {
                    PreviewSlider = value;
                }
            }
        }

        /// <summary>
        /// Lowering the maximum below the current slider value pulls the slider down, with the same
        /// speed recomputation.
        /// </summary>
        public double PreviewSliderMax
        {
            get => _previewSliderMax;
            private set
            {
                SetProperty(ref _previewSliderMax, value);
                if (PreviewSlider > value)
                {
                    PreviewSlider = value;
                }
            }
        }

        /// <summary>
        /// Unlike PreviewSpeed, this refresh does not check CanPreview.
        /// </summary>
        public bool PreviewAll
        {
            get => _previewAll;
            set
            {
                _previewAll = value;
                if (PreviewToggled && !_ignorePreviewRefresh)
                    RefreshPreview();
                RaisePropertyChanged(nameof(PreviewAll));
            }
        }

        /// <summary>
        /// The refresh runs whether or not SetProperty saw a change, so assigning the same index
        /// still re-runs an active preview.
        /// </summary>
        public int PreviewIndex
        {
            get => _previewIndex;
            set
            {
                SetProperty(ref _previewIndex, value);
                if (PreviewToggled && !_ignorePreviewRefresh)
                    RefreshPreview();
            }
        }

        /// <summary>
        /// CanArm, CanMarkAndHasUserPermission and CanMarkSelected all read this flag, so each is
        /// raised, and upload availability is re-checked.
        /// </summary>
        public bool HasUserPermission
        {
            get => _hasUserPermission;
            set
            {
                SetProperty(ref _hasUserPermission, value);
                RaisePropertyChanged(nameof(CanArm));
                RaisePropertyChanged(nameof(CanMarkAndHasUserPermission));
                RaisePropertyChanged(nameof(CanMarkSelected));
                CheckCanUpload();
            }
        }

        public bool CanMarkAndHasUserPermission => CanMark && HasUserPermission;
        /// <summary>
        /// Also requires that no upload-blocking job is flagged.
        /// </summary>
        public bool CanDownloadAndHasUserPermission => CanMarkAndHasUserPermission && !_hasUploadBlockingJob;

        public string MarkingErrorMessage { get => _markingErrorMessage; set => SetProperty(ref _markingErrorMessage, value); }

        /// <summary>
        /// False while any tracked preview task has not finished, so the job selection stays locked
        /// until previews end.
        /// </summary>
        public bool CanChangeJobSelection => !_previewTaskMap.Any(x => x.Value.Tasks.Any(y => !y.IsCompleted && !y.IsFaulted));

        public bool IsProcessTransformationQueueEnabled
        {
            get => _isProcessTransformationQueueEnabled;
            set => SetProperty(ref _isProcessTransformationQueueEnabled, value);
        }

        /// <summary>
        /// Commands for binding; PreviewCommand is exposed as AsyncCommand rather than plain
        /// ICommand.
        /// </summary>
        public ICommand MarkCommand { get; }
        public ICommand DownloadCommand { get; }
        public ICommand AbortAllCommand { get; }
        public AsyncCommand PreviewCommand { get; }
        public ICommand ArmLaserCommand { get; }
        public ICommand EnablePointerCommand { get; }
    }
}

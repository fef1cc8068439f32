/*
 * Sets up the click-and-teach view model, keeps its settings, reacts to application events and
 * lets outside callers drive the process transformation and tiling. Two constructors pick one of
 * two mutually exclusive modes, and that mode flag is checked again later. In marker-plugin mode,
 * SaveSettings and OnJobChanged do nothing. The public constructor connects event aggregator
 * topics to handlers, builds the commands, wires a 100 ms polling timer and pushes the loaded
 * settings into the properties. Offset, scale and rotation are written to and read from the scan
 * controller that owns the current camera's scan head, and GetScanController finds that
 * controller.
 */
using GlmSharp;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using OBNELIN.Marker.CamerasPlugin;
using OBNELIN.Marker.ClickAndTeachPlugin.JobElements;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.ClickAndTeachPlugin.Properties;
using OBNELIN.Marker.ClickAndTeachPlugin.language;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.Camera;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.Properties;
using OBNELIN.Marker.GUI.Common.Services;
using static OBNELIN.Marker.GUI.Common.StatusBarNotification;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Main.Views;
using OBNELIN.Marker.GUI.Plugin.Events;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.GUI.Plugin.Views;
using OBNELIN.Marker.GUI.Renderer2D.Services;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Shared;
using OBNELIN.Shared.GUI;
using slf4net;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ErrorEventArgs = System.IO.ErrorEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

namespace OBNELIN.Marker.ClickAndTeachPlugin
{
    public partial class ClickAndTeachViewModel : BindableBase, IClickAndTeachSelectionModeChanged
    {
		/// <summary>
		/// SaveLiveCommand and PreviewCommand are assigned only in the public constructor, so after
		/// the internal constructor they stay null.
		/// </summary>
		public DelegateCommand SaveLiveCommand { get; private set; }
        public DelegateCommand CalculateCommand { get; private set; }
        public DelegateCommand ApplyCommand { get; private set; }
        public DelegateCommand ResetCommand { get; private set; }
        public DelegateCommand PreviewCommand { get; private set; }
        /// <summary>
        /// Both constructors assign this static, so it always refers to the most recently
        /// constructed view model and a later construction replaces an earlier one.
        /// </summary>
        public static ClickAndTeachViewModel Instance { get; private set; }

        private readonly List<BasePluginCamera> _usedCameras = new List<BasePluginCamera>();
        /// <summary>
        /// Tick is hooked to OnDeviceStatePoll only in the public constructor;
        /// StartStopPollingTimer starts and stops the timer.
        /// </summary>
        private readonly DispatcherTimer _deviceStatePollingTimer = new DispatcherTimer();
        /// <summary>
        /// Polling interval in milliseconds; the public constructor turns it into the timer's
        /// Interval.
        /// </summary>
        private readonly int _deviceStatePollingIntervalMs = 100;
        private double _crossHairsThickness = 2d;
        /// <summary>
        /// Default spacing factor between tiles; TilePoints divides the selection by field size
        /// times this value times the camera's crop correction.
        /// </summary>
        private double _overlappingFactor = 1.02;
        private double _crossHairsSize = 10d;
        private Color _crossHairsColor = Colors.Red;
        private readonly double _defaultCropFactor = 0.8;
        private bool _crossHairsWithCircle = true;
        /// <summary>
        /// Default preview speed; ApplySettings also falls back to 5 when a saved speed is zero or
        /// negative.
        /// </summary>
        private double _previewSpeed = 5d;
        /// <summary>
        /// DoCalibration sets the z of this point to NaN before passing it to SenseFieldToWorld,
        /// leaving x and y as they are.
        /// </summary>
        private dvec3 _sensingPoint = dvec3.Zero;

        /// <summary>
        /// Stopwatch to measure time for preview
        /// </summary>
        private readonly Stopwatch _stopwatchForPreview = new Stopwatch();

        /// <summary>
        /// Initializes a new instance of ClickAndTeachViewModel.
        /// </summary>
        /// <param name="markerAPI">MarkerAPI</param>
        /// <param name="camera">CalibrationCamera</param>
        internal ClickAndTeachViewModel(MarkerAPI markerAPI, BasePluginCamera camera)
        {
            // This constructor sets no event aggregator, services or logger, subscribes to nothing
            // and does not load settings.
            _markerAPI = markerAPI;
            _deviceManager = _markerAPI.DeviceManager;
            Camera = camera;
            // The two mode flags are always kept as opposites; marker-plugin mode makes
            // SaveSettings and OnJobChanged return at once.
            _isCalibrationByMarkerPluginAtMarkerSoftware = true;
            _isCalibrationViaTangoPlugin = !_isCalibrationByMarkerPluginAtMarkerSoftware;
            Instance = this;
        }

        /// <summary>
        /// Initializes a new instance of ClickAndTeachViewModel.
        /// </summary>
        /// <param name="markerAPI">MarkerAPI</param>
        /// <param name="eventAggregator">IEventAggregator</param>
        /// <param name="jobDefinitionService">JobDefinitionService</param>
        /// <param name="jobItemHolderService">JobItemHolderService</param>
        /// <param name="dialogService">ObrotorDialogService</param>
        /// <param name="penResolutionService">PenResolutionService</param>
        /// <param name="markingViewModel">MarkingViewModel</param>
        /// <param name="logger">ILogger</param>
        public ClickAndTeachViewModel(MarkerAPI markerAPI, IEventAggregator eventAggregator,
                                      JobDefinitionService jobDefinitionService, JobItemHolderService jobItemHolderService,
                                      ObrotorDialogService dialogService, PenResolutionService penResolutionService,
                                      MarkingViewModel markingViewModel, ILogger logger)
        {
            // Instance is set before anything else, so it is already assigned while the rest of
            // construction runs.
            Instance = this;
            // Tango mode is the opposite of the internal constructor's mode and lets settings be
            // saved and pens be filled from the active job.
            _isCalibrationViaTangoPlugin = true;
            _isCalibrationByMarkerPluginAtMarkerSoftware = !_isCalibrationViaTangoPlugin;
            _markerAPI = markerAPI;
            _deviceManager = _markerAPI.DeviceManager;
            _eventAggregator = eventAggregator;
            _jobDefinitionService = jobDefinitionService;
            _jobItemHolderService = jobItemHolderService;
            _dialogService = dialogService;
            _penResolutionService = penResolutionService;
            _markingViewModel = markingViewModel;
            _logger = logger;
            // The API is stored in a static member of BasePluginCamera, so every camera instance
            // shares it.
            BasePluginCamera.MarkerAPI = _markerAPI;

            //Cannot be handled by XAML binding because the invoked commands are depending on these property values
            Cameras = new ObservableCollection<BasePluginCamera>(_deviceManager.Devices.OfType<BasePluginCamera>());
            // With no camera device present, Camera stays null; later code such as the
            // load-last-used check tests for that.
            Camera = Cameras.FirstOrDefault();

            StartStopTileAllCommand = new DelegateCommand(OnStartStopTileAll);
            ClearCommand = new DelegateCommand(Clear);
            SaveTilesCommand = new DelegateCommand(OnSaveTiles);
            LoadLastUsedTilesCommand = new DelegateCommand(OnLoadLastUsedTiles);
            ZoomToTileCommand = new DelegateCommand(ZoomToTiles);
            ResetCameraFieldSizeCommand = new DelegateCommand(ResetCameraFieldSize);
            LoadTilesCommand = new DelegateCommand(OnLoadTiles);
            SaveLiveCommand = new DelegateCommand(OnSaveLive);
            PreviewCommand = new DelegateCommand(OnPreview);

            // Subscribe to events.
            _eventAggregator.GetEvent<WorkspaceMouseClickedEvent>().Subscribe(OnMouseClicked);
            _eventAggregator.GetEvent<ResolutionCalibrationGuideLinesSetEvent>().Subscribe(OnLaserLineDistanceSet);
            _eventAggregator.GetEvent<CenterCalibrationGuideLinesSetEvent>().Subscribe(OnCenterCalibrationGuideLinesSet);
            _eventAggregator.GetEvent<WaveLengthCalibrationGuideLinesSetEvent>().Subscribe(OnWaveLengthCalibrationGuideLinesSet);
            _eventAggregator.GetEvent<RectificationCalibrationGuideLinesSetEvent>().Subscribe(OnLaserLineDistanceSet);
            // A job change rebuilds the camera list and fills pens only for cameras that have none
            // yet.
            _eventAggregator.GetEvent<JobChangedEvent>().Subscribe(OnDevicesChanged);
            _eventAggregator.GetEvent<JobFinishedEvent>().Subscribe(RefreshCanvasBackground);
            _eventAggregator.GetEvent<PreviewToggledEvent>().Subscribe(OnPreviewToggled);
            _eventAggregator.GetEvent<PreviewFinishedEvent>().Subscribe(OnPreviewFinished);
            _eventAggregator.GetEvent<SelectionRectangleCreatedEvent>().Subscribe(ShowSelectionRectangle);
            _eventAggregator.GetEvent<ActiveJobChangedEvent>().Subscribe(OnActiveJobChanged);
            _eventAggregator.GetEvent<RefreshJobSettingsEvent>().Subscribe(OnRefreshJobSettings);
            _eventAggregator.GetEvent<ProcessTransformationChangedEvent>().Subscribe(ApplyProcessTrafo);
            _eventAggregator.GetEvent<ProcessTransformationReceivedEvent>().Subscribe(ApplyProcessTrafo);
            _eventAggregator.GetEvent<AbortButtonPressedEvent>().Subscribe(OnAbortButtonPressed);
            _eventAggregator.GetEvent<JobElementUICreating>().Subscribe(JobElementUICreated);
            _eventAggregator.GetEvent<JobElementUIClosing>().Subscribe(JobElementUIClosed);
            _eventAggregator.GetEvent<AsByteArrayRenderedEvent>().Subscribe(HandleByteArrayRendering);

            // Setup timer.
            _deviceStatePollingTimer.Tick += OnDeviceStatePoll;
            _deviceStatePollingTimer.Interval = TimeSpan.FromMilliseconds(_deviceStatePollingIntervalMs);

            // Init settings.
            PickingMode = ClickAndTeachSelectionMode.None;
            LoadSettings();
            // BlockKeyCheck stores the negated argument, so this call sets
            // _isKeyCheckBlockedForValueCalibration to true.
            BlockKeyCheck(false);
            IsClickAndTeachEnabled = markerAPI.LicenseManager.IsFeatureEnabled(LicenseFeature.ObrotorOpticalCalibration);
            // Reloading the last tiles is offered only when a camera exists and the file named in
            // the settings is present on disk.
            IsLoadLastUsedTilesEnabled = Camera is not null && File.Exists(_settings.LastUsedBackgroundFile);
        }

        public void LoadSettings()
        {
            // A failed load is logged and handled by the null check below, so construction
            // continues with default settings.
            try
            {
                _settings = _markerAPI.ConfigurationManager
                                .LoadConfiguration<ClickAndTeachSettings>(PluginIdentifier,
                                                                            ConfigurationLevel.MarkingSoftwareMachine);
            }
            catch (Exception ex)
            {
                _logger?.Error(MethodBase.GetCurrentMethod().Name, ex);
            }

            // Covers both a thrown exception and a configuration manager that returned null;
            // either way fresh defaults are applied.
            if (_settings == null)
            {
                _settings = new ClickAndTeachSettings();
            }

            ApplySettings(_settings);
        }

        public void SaveSettings()
        {
            // Returns without writing while ApplySettings is pushing values into properties, and
            // always in marker-plugin mode.
            if (_isSettingUpApplicationSettings || _isCalibrationByMarkerPluginAtMarkerSoftware)
            {
                return;
            }

            // Current property values are copied into the cached settings object first, and that
            // same object is then saved at machine level.
            ApplyValuesToSettings(ref _settings);
            _markerAPI.ConfigurationManager.SaveConfiguration<ClickAndTeachSettings>(_settings,
                                                                            PluginIdentifier,
                                                                            ConfigurationLevel.MarkingSoftwareMachine);
        }

        /// <summary>
        /// Applies class members to the passed settings object.
        /// </summary>
        private void ApplyValuesToSettings(ref ClickAndTeachSettings settings)
        {
            settings.ClearingMode = ClearingMode;
            settings.JumpSpeed = JumpSpeed;
            settings.JumpDelay = JumpDelay;
            settings.OverlappingFactor = OverlappingFactor;
            settings.CrossHairsSize = CrossHairsSize;
            settings.IsAlignmentLine = IsAlignmentLine;
            settings.AlignmentLinePosition = AlignmentLinePosition;
            settings.IsGrayValueProgression = IsGrayValueProgression;
            settings.GrayValueLineStartPositionRatio = GrayValueLineStartPositionRatio;
            settings.GrayValueLineEndPositionRatio = GrayValueLineEndPositionRatio;
            settings.CrossHairsThickness1 = CrossHairsThickness;
            settings.CrossHairsColor = CrossHairsColor;
            settings.CrossHairsWithCircle = CrossHairsWithCircle;
            settings.IsAutoZoom = IsAutoZoom;
            settings.IsRectify = IsRectify;
            settings.PreviewSpeed = PreviewSpeed;
            settings.IsPreviewEndless = IsPreviewEndless;
            settings.AreTileOffsetsToRectify = AreTileOffsetsToRectify;
            settings.IsDistortionToRectify = IsDistortionToRectify;
            settings.LiveViewRotation = LiveViewRotation;
            settings.FocalLengthX = FocalLengthX;
            settings.FocalLengthY = FocalLengthY;
            settings.CenterX = CenterX;
            settings.CenterY = CenterY;
            settings.Brightness = Brightness;
            settings.Contrast = Contrast;
            settings.K1 = K1;
            settings.K2 = K2;
            settings.K3 = K3;
            settings.P1 = P1;
            settings.P2 = P2;
            settings.WorkspaceRegionColor = WorkspaceRegionColor;
            settings.ClearWorkspaceBackgroundAfterExecution = ClearWorkspaceBackgroundAfterExecution;
            settings.HidePointerWhileTakePicture = HidePointerWhileTakePicture;
            // The save time is stamped with local time on every save.
            settings.SaveTime = DateTime.Now;
        }

        /// <summary>
        /// Applies passed settings to class members.
        /// </summary>
        private void ApplySettings(ClickAndTeachSettings settings)
        {
            // While this flag is set, SaveSettings returns early, so a save triggered by any
            // setter below cannot write back a half-applied mix of old and new values.
            _isSettingUpApplicationSettings = true;
            ClearingMode = settings.ClearingMode;
            JumpSpeed = settings.JumpSpeed;
            JumpDelay = settings.JumpDelay;
            OverlappingFactor = settings.OverlappingFactor;
            CrossHairsSize = settings.CrossHairsSize;
            // The view property CrossHairsThickness maps to the stored CrossHairsThickness1, and
            // ApplyValuesToSettings uses the same pairing.
            CrossHairsThickness = settings.CrossHairsThickness1;
            CrossHairsColor = settings.CrossHairsColor;
            CrossHairsWithCircle = settings.CrossHairsWithCircle;
            IsAlignmentLine = settings.IsAlignmentLine;
            AlignmentLinePosition = settings.AlignmentLinePosition;
            IsGrayValueProgression = settings.IsGrayValueProgression;
            GrayValueLineStartPositionRatio = settings.GrayValueLineStartPositionRatio;
            GrayValueLineEndPositionRatio = settings.GrayValueLineEndPositionRatio;
            IsAutoZoom = settings.IsAutoZoom;
            IsRectify = settings.IsRectify;

            // A stored speed of 0 or less becomes 5, and it is written into the settings object as
            // well, so the next save stores 5.
            if (settings.PreviewSpeed <= 0)
            {
                settings.PreviewSpeed = 5;
            }
            PreviewSpeed = settings.PreviewSpeed;
            IsPreviewEndless = settings.IsPreviewEndless;
            AreTileOffsetsToRectify = settings.AreTileOffsetsToRectify;
            IsDistortionToRectify = settings.IsDistortionToRectify;
            LiveViewRotation = settings.LiveViewRotation;
            FocalLengthX = settings.FocalLengthX;
            FocalLengthY = settings.FocalLengthY;
            CenterX = settings.CenterX;
            CenterY = settings.CenterY;
            Brightness = settings.Brightness;
            Contrast = settings.Contrast;
            K1 = settings.K1;
            K2 = settings.K2;
            K3 = settings.K3;
            P1 = settings.P1;
            P2 = settings.P2;
            WorkspaceRegionColor = settings.WorkspaceRegionColor;
            ClearWorkspaceBackgroundAfterExecution = settings.ClearWorkspaceBackgroundAfterExecution;
            HidePointerWhileTakePicture = settings.HidePointerWhileTakePicture;
            _isSettingUpApplicationSettings = false;
        }

        /// <summary>
        /// Shows the settings view.
        /// </summary>
        public void ShowDeviceSettingsUI()
        {
            // Wraps the current camera and its short label in a device controller view model and
            // publishes it; a subscriber to ShowDeviceUIRequested shows the view.
            DeviceControllerViewModel deviceControllerVM = new DeviceControllerViewModel()
            {
                DeviceController = Camera,
                ShortLabel = Camera.PluginMetadata.ShortLabel
            };
            _eventAggregator.GetEvent<ShowDeviceUIRequested>().Publish(deviceControllerVM);
        }

        /// <summary>
        /// Calculates the transformation and calibrates the camera.
        /// </summary>
        /// <returns>true if calculation success, otherwise false.</returns>
        private bool DoCalibration()
        {
            // Calibration needs a scan controller for the camera's head, a camera and a scan head,
            // and it fails fast with false if any is missing.
            var controller = GetScanController(Camera);
            if (controller is null || Camera is null || Camera.ScanHead is null)
            {
                return false;
            }
            // Of the three outputs, only the sensed points in the field plane are used here.
            if (!GetPointsToSenseInFieldAndWorld(out _, out _, out var sensedPointsFieldPlane))
            {
                return false;
            }

            // Calibrations are interpolated for the current marking laser distance before sensing.
            Camera.InterpolateCalibrations(_markingLaserDistance);
            _sensingPoint.z = double.NaN;

            // The out result of sensing is discarded; once the earlier checks pass, the method
            // returns true.
            SenseFieldToWorld(controller, sensedPointsFieldPlane, _sensingPoint, out _);

            return true;
        }

        /// <summary>
        /// Returns the first scan controller whose ScanHeads contains the camera's scan head,
        /// compared with ==. A null camera gives null without a message, and a camera with no
        /// owning controller gives null after an error message naming the camera.
        /// </summary>
        private BaseScanController GetScanController(BasePluginCamera camera)
        {
            if (camera is null)
            {
                return null;
            }

            // Identify the scan head to calibrate
            var selectedScanHead = camera.ScanHead;

            // The matching controllers are copied into a list first, so the loop runs over a
            // snapshot of the device list.
            foreach (var ctrl in _markerAPI.DeviceManager.Devices
                                .Where(t => t is BaseScanController)
                                .Select(t => t as BaseScanController)
                                .ToList())
            {
                foreach (var head in ctrl.ScanHeads)
                {
                    if (head == selectedScanHead)
                        return ctrl;
                }
            }

            string failureMessage = camera.PluginMetadata.ShortLabel + " - " + GUIResources.ClickAndTeachNoScanControllerFound;
            ShowMessage(GUIResources.ClickAndTeachConfigurationError, failureMessage);
            return null;
        }

        /// <summary>
        /// Refreshes class members according to the cameras.
        /// </summary>
        private void OnDevicesChanged()
        {
            // Rebuilds the camera list from the devices and replaces the Cameras collection with a
            // new instance rather than editing the old one.
            var cameras = _deviceManager.Devices
                                .Where(t => t is BasePluginCamera)
                                .Select(t => t as BasePluginCamera)
                                .ToList();
            Cameras = new ObservableCollection<BasePluginCamera>(cameras);

            // For initial pen selection:
            foreach (var camera in cameras)
            {
                // Only cameras with no pen dictionary are filled here; cameras that already have
                // pens keep them until OnJobChanged runs for them from another path.
                if (camera.Pens is null)
                {
                    OnJobChanged(camera);
                }
            }
        }

        private void OnJobChanged(BasePluginCamera camera)
        {
            // Skipped in marker-plugin mode or for a null camera; otherwise the camera's pen table
            // is rebuilt from the active job's top pen set.
            if (_isCalibrationByMarkerPluginAtMarkerSoftware || camera is null)
            {
                return;
            }

            var penSet = _penResolutionService.GetTopPenSet(_jobDefinitionService.ActiveJobDefinition, false);

            // A new dictionary replaces any previous pens, so pens missing from the current set
            // disappear.
            camera.Pens = new Dictionary<int, (Color?, string)>();
            foreach (var kvp in penSet.PenMap)
            {
                string penName = kvp.Value.Name;
                // A pen with an empty name is labelled with the default pen's name instead; for
                // example, key 3 with no name and a default pen named P1 becomes the label prefix
                // plus P1.
                penName = string.IsNullOrEmpty(penName)
                    ? Resource.ClickAndTeachPenLabelPrefix + penSet.DefaultPen.Name
                    : Resource.ClickAndTeachPenLabelPrefix + kvp.Value.Name;

                camera.Pens[kvp.Key] = (kvp.Value.Color, penName);
            }

            // The selected pen number is raised to at least 1 if it was zero or negative.
            if (camera.PenNumber <= 0) camera.PenNumber = 1;
            
            // IsDirty is set so the camera is marked as changed after its pens are rebuilt.
            camera.IsDirty = true;
        }

        private void OnPreviewToggled(bool isPreviewEnabled)
        {
            // Stops the preview only when it is being turned off while running; turning it on is
            // ignored here.
            if (_isPreviewing && !isPreviewEnabled)
            {
                StopPreview();
            }
        }

        private void OnPreviewFinished()
        {
            if (_isPreviewing)
            {
                StopPreview();
            }
        }

        /// <summary>
        /// A selection with no end point reports a single point with no size; a selection with both
        /// corners reports the rectangle's centre and size and may start tiling.
        /// </summary>
        private void ShowSelectionRectangle((dvec3, dvec3?) selection)
        {
            dvec3 startPoint = selection.Item1;
            if (Camera is null)
            {
                return;
            }
            //Create a selection rectangle if the pick mode is visible
            if (!selection.Item2.HasValue)
            {
                // For a single click, the clicked world point and its scan field position are
                // passed on with a null size.
                var cameraPoint = GetPointInScanfield(startPoint, false);
                _selectionRectangleCalculated?.Invoke(this, new ClickAndTeachSelectionRectangleCalculatedArgument((startPoint, cameraPoint, default(dvec2?))));
                return;
            }

            dvec3 endPoint = selection.Item2.Value;

            // Adjust values according to resizing option.
            var width = Math.Abs(endPoint.x - startPoint.x);
            var height = Math.Abs(endPoint.y - startPoint.y);

            // startPoint is reused to hold the rectangle's centre, the midpoint of the two
            // corners; for the example above it is (5,-2).
            startPoint = selection.Item1 + (endPoint - selection.Item1) / 2;
            var cameraSelectionRectangleCenter = GetPointInScanfield(startPoint, false);

            _selectionRectangleCalculated?.Invoke(this, new ClickAndTeachSelectionRectangleCalculatedArgument((startPoint, cameraSelectionRectangleCenter, new dvec2?(new dvec2(width, height)))));

            // Only in TileWithRectangle mode are the world corners stored and tiling started,
            // without waiting for the result.
            if (PickingMode == ClickAndTeachSelectionMode.TileWithRectangle)
            {
                _selectionRectangleStartPointWrld = selection.Item1;
                _selectionRectangleEndPointWrld = selection.Item2.Value;
                TileRectangle(false);
            }
        }

        private void OnActiveJobChanged(JobDefinition activeJobDefinition)
        {
            // The same job reference is ignored. With no camera, the job is also not stored, so a
            // later call with the same job is still processed.
            if (_activeJobDefinition == activeJobDefinition || Camera is null)
            {
                return;
            }

            _activeJobDefinition = activeJobDefinition;
            OnJobChanged(Camera);
            SetCanvasBackground(null, true);
            HandleRefreshJobSettings(activeJobDefinition);
        }

        private void HandleRefreshJobSettings(JobDefinition activeJobDefinition)
        {
            if (Camera?.ScanHead is null)
            {
                return;
            }

            // Without an active job, the scan head's field size gives the z range; otherwise the
            // job's workspace does.
            var fieldSize = activeJobDefinition is null
                                ? Camera.ScanHead.FieldSize
                                : activeJobDefinition.Workspace;

            var baseTrafo = Camera.ScanHead.GetFieldTransformation();
            // The z translation of the scan head's field transformation is used as the offset that
            // shifts the allowed z range.
            _hatchZoffset = baseTrafo.Column3.z;
            MaxZCoordinate = fieldSize.z / 2 - _hatchZoffset;
            MinZCoordinate = -fieldSize.z / 2 - _hatchZoffset;
            // If the field depth is at least the offset, the range stays symmetric but is shifted
            // by it; depth 20 with offset 4 gives max 6 and min -14.
            if (fieldSize.z >= _hatchZoffset)
            {
                MaxZCoordinate = fieldSize.z / 2 - _hatchZoffset;
                MinZCoordinate = -fieldSize.z / 2 - _hatchZoffset;
            }
            else
            {
                // Otherwise the range runs from minus the depth up to zero; depth 2 with offset 5
                // gives min -2 and max 0.
                MaxZCoordinate = 0;
                MinZCoordinate = -fieldSize.z;
            }
            // Z adjustment is allowed only when the range is at least 1 wide and the camera is not
            // a focus shifter.
            _isZAdjustmentPossible = MaxZCoordinate - MinZCoordinate >= 1 && !Camera.IsFocusShifter;
            // Notifies ZValue so bindings read it again against the new limits.
            RaisePropertyChanged(nameof(ZValue));
        }

        private void OnRefreshJobSettings()
        {
            HandleRefreshJobSettings(_activeJobDefinition);
        }

        /// <summary>
        /// Both process transformation topics end up here and are passed on unchanged as a
        /// ProcessTransformationChanged event.
        /// </summary>
        private void ApplyProcessTrafo((dvec3 offset, dvec3 scale, double rotation) procTrafo)
        {
            ProcessTransformationChanged?.Invoke(this, new ProcessTransformationEventArgs()
            {
                ProcessTransformation = procTrafo
            });
        }

        public event EventHandler<ProcessTransformationEventArgs> ProcessTransformationChanged;

        /// <summary>
        /// Aborts the tiling
        /// </summary>
        private void OnAbortButtonPressed()
        {
            // An abort while no tiling is running is ignored, so the flag is not left set for a
            // later tiling run.
            if (IsTilingInProgress)
            {
                _isTilingAborted = true;
            }
        }

        public void StartStopPollingTimer(bool isToStart)
        {
            if (isToStart)
            {
                // Starting switches the camera to live view without calibration, refreshes its
                // pens and marks it dirty; if no camera is selected, the first one in the list is
                // chosen.
                _deviceStatePollingTimer.Start();
                if (Camera is null)
                {
                    Camera = Cameras.FirstOrDefault();
                }

                // Enable live image by default
                if (Camera is not null)
                {
                    Camera.CameraState = BasePluginCamera.State.LiveWithoutCalibration;
                    OnJobChanged(Camera);
                    Camera.IsDirty = true;
                }
            }
            else
            {
                // Stopping halts polling, aborts a running calibration, then updates the camera
                // state only when live view is possible.
                _deviceStatePollingTimer.Stop();
                if (Camera is not null)
                {
                    // moved from 049: stopping the timer aborts any running calibration first.
                    if (IsCalibrationInProgress)
                    {
                        AbortCalibration(true, false);
                    }

                    if (IsLiveViewStatePossible())
                    {
                        UpdateCameraStateWithLvCheck(true, true);
                    }
                    Camera.IsDirty = true;
                }
            }
        }

        internal void BlockKeyCheck(bool isKeyCheckToBlock)
        {
            // The field receives the negation of the argument.
            _isKeyCheckBlockedForValueCalibration = !isKeyCheckToBlock;
        }

        internal void ChangeCamera(string cameraShortLabel)
        {
            // Matches on the plugin short label; an unknown label leaves the current camera
            // unchanged.
            var requestedCamera = Cameras.FirstOrDefault(it => it.PluginMetadata.ShortLabel == cameraShortLabel);
            if (requestedCamera != null)
            {
                Camera = requestedCamera;
            }
        }

        internal void SetProcessTrafo(dvec3 offset, dvec3 scale, double rotation)
        {
            // The work is queued on the UI dispatcher and runs later, so this method returns
            // before the transformation is applied.
            System.Windows.Application.Current.Dispatcher?.BeginInvoke(new Action(() =>
            {
                // GetScanController returns null (after showing a message) when no controller
                // owns the camera's scan head; nothing is applied then.
                var scanController = GetScanController(Camera);
                if (Camera is not null && scanController is not null)
                {
                    sdmat4 oriProcessTrafo = scanController.GetProcessTransformation();
                    var finalMatrix = sdmat4.Identity;
                    // Rotation is given in degrees and converted to radians; with 90 degrees and
                    // unit scale, M11 and M22 become about 0, M12 becomes -1 and M21 becomes 1.
                    var cos = Math.Cos(rotation * Math.PI / 180);
                    var sin = Math.Sin(rotation * Math.PI / 180);

                    finalMatrix.M11 = scale.x * cos;
                    finalMatrix.M12 = -scale.y * sin;
                    finalMatrix.M21 = scale.x * sin;
                    finalMatrix.M22 = scale.y * cos;
                    // The z scale goes alone on the diagonal, so rotation acts only in the x-y
                    // plane.
                    finalMatrix.M33 = scale.z;
                    finalMatrix.M44 = 1;
                    finalMatrix.M13 = oriProcessTrafo.M13; // X Pass x index.
                    finalMatrix.M23 = oriProcessTrafo.M23; // Y Pass y index.
                    finalMatrix.M34 = oriProcessTrafo.M34; // Z Pass z index.
                    finalMatrix.M41 = oriProcessTrafo.M41;
                    finalMatrix.M42 = oriProcessTrafo.M42;
                    finalMatrix.M43 = oriProcessTrafo.M43;
                    // The offset is written last, so M34 ends up holding offset.z and not the
                    // value copied from the old matrix.
                    finalMatrix.M14 = offset.x;
                    finalMatrix.M24 = offset.y;
                    finalMatrix.M34 = offset.z;

                    scanController.SetProcessTransformation(finalMatrix);
                    // The canvas background is refreshed after the new transformation is set.
                    SetCanvasBackground();
                }
            }));
        }

        internal (dvec3 offset, dvec3 scale, double rotation) GetProcessTrafo()
        {
            // Without a camera or an owning scan controller this returns the default tuple, with
            // zero offset, zero scale and zero rotation.
            var scanController = GetScanController(Camera);
            if (Camera is null || scanController is null)
            {
                return default;
            }
            var processSettingsDouble = scanController.GetProcessTransformation();
            // Scale and rotation come from the current matrix through Utils.GetScaleAbsRotation;
            // the offset is read from Column3.
            Utils.GetScaleAbsRotation(processSettingsDouble, out dvec2 scale, out double rotation);
            var offset = processSettingsDouble.Column3.xyz;
            // The scale is built from the two-dimensional x and y result of that decomposition.
            var scaleDvec3 = new dvec3(scale);
            var procTrafo = (offset, scaleDvec3, rotation);

            var dispatcher = System.Windows.Application.Current.Dispatcher;
            // The view's process transformation fields are refreshed later on the dispatcher,
            // after the tuple has already been returned.
            dispatcher?.BeginInvoke(new Action(InitializeProcessingTrafoValues));
            return procTrafo;
        }

        internal void TileRoi(dvec3 selectionRectangleStartPointWrld, dvec3 selectionRectangleEndPointWrld, bool waitForRestult = true)
        {
            _selectionRectangleStartPointWrld = selectionRectangleStartPointWrld;
            _selectionRectangleEndPointWrld = selectionRectangleEndPointWrld;
            // The key-check flag is saved, cleared while TileRectangle runs and then restored, so
            // tiling triggered from outside runs with it cleared.
            var waitForResultTemp = _isKeyCheckBlockedForValueCalibration;
            _isKeyCheckBlockedForValueCalibration = false;
            TileRectangle(waitForRestult);
            _isKeyCheckBlockedForValueCalibration = waitForResultTemp;
        }

        internal IReadOnlyCollection<dvec3> TilePoints(dvec3 start, dvec3 end)
        {
            var (newPoscenter, sizeX, sizeY) = GetCenterSizeXYBySelectionrectangleStartEndPoint(start, end);
            // Tiles per axis are rounded up; a 100-wide selection with a field width of 20, factor
            // 1.02 and correction 1 gives 100 / 20 / 1.02 ≈ 4.9, which rounds up to 5 columns.
            int columnCount = (int)Math.Ceiling(sizeX / Camera.FieldWidthWorld / (OverlappingFactor * Camera.OverlappingCropFactorCorrection));
            int rowCount = (int)Math.Ceiling(sizeY / Camera.FieldHeightWorld / (OverlappingFactor * Camera.OverlappingCropFactorCorrection));

            // A null result from TilePoint becomes an empty list, so callers never receive null.
            return TilePoint(newPoscenter, true, rowCount, columnCount, true)
                ?? new List<dvec3>();
        }

        internal void AbortTiling()
        {
            // Unlike the abort button handler, this publishes an abort notice and sets the flag
            // whether or not tiling is running.
            PublishAbortBehaviourOfRendering(Resource.ClickAndTeachAbortLabel, NotificationType.Success);
            _isTilingAborted = true;

        }

        internal void Notify(string message, NotificationType notificationType)
        {
            // Messages go through the same notification path that AbortTiling uses.
            PublishAbortBehaviourOfRendering(message, notificationType);
        }
    }
}

/*
 * Holds the state of the click-and-teach camera view. This covers the selected camera; the
 * live-view, tiling, calibration, preview and focus flags; the overlay geometry for the
 * cross-hairs and an alignment line; and the lens calibration values. Public properties raise
 * change notifications through Prism's SetProperty, and the persisted ones call SaveSettings right
 * after storing. The GUI constructor builds the camera list, selects the first camera, wires
 * commands and event subscriptions, then loads stored settings by pushing each value through its
 * setter. Assigning a camera stops live view on the old one and, for a non-null new one, cancels
 * tiling, calibration and preview before re-marking every listed camera's state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using GlmSharp;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Main.Views;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.GUI.Renderer2D.Services;
using OBNELIN.Marker.JobElement;
using OBNELIN.Shared;
using slf4net;

namespace OBNELIN.Marker.CamerasPlugin.Views
{
    public partial class ClickAndTeachViewModel : BindableBase
    {
        /// <summary>
        /// Assigned only by the public constructor; the internal API constructor sets none of these
        /// except _markerAPI, so they stay null on that path.
        /// </summary>
        private readonly IEventAggregator _eventAggregator;
        private readonly MarkerAPI _markerAPI;
        private readonly JobDefinitionService _jobDefinitionService;
        private readonly JobItemHolderService _jobItemHolderService;
        private readonly ObrotorDialogService _dialogService;
        private readonly PenResolutionService _penResolutionService;
        private readonly MarkingViewModel _markingViewModel;
        /// <summary>
        /// Backing list for Cameras; the Camera setter iterates it, so it must be assigned before a
        /// camera is selected through that setter.
        /// </summary>
        private ObservableCollection<BasePluginCamera> _cameras;
        private BasePluginCamera _camera;
        private bool _isLiveImageChecked;
        private int _pickingMode;
        private int _clearingMode;
        private bool _areTileOffsetsToRectify;
        private bool _isDistortionToRectify;
        private int _liveViewRotation;
        private int _brightness;
        private int _contrast;
        private Mat _liveViewCanvasMat;
        private bool _isLiveImageEnabled;
        private bool _isTileAllEnabled;
        private bool _isSaveTilesEnabled;
        private bool _isLoadLastUsedTilesEnabled;
        private bool _isSaveLiveEnabled;
        /// <summary>
        /// These five flags together make up IsCalibrationInProgress, which is true as soon as any
        /// one of them is set.
        /// </summary>
        private bool _isAutoCalibrationInProgress;
        private bool _isResolutionCalibrationInProgress;
        private bool _isCenterCalibrationInProgress;
        private bool _isWaveLengthCalibration1InProgress;
        private bool _isWaveLengthCalibration2InProgress;
        /// <summary>
        /// Initial value only; LoadSettings replaces it with the stored jump speed.
        /// </summary>
        private double _jumpSpeed = 5d;
        private double _jumpDelay;
        private double _overlappingFactor = 1.02; //compensation factor for not overlapping images; concrete value follows from pixel resolution, image size of camera etc.
        private double _crossHairsSize = 10;
        private int _crossHairsThickness = 1;
        private Color _crossHairsColor = Colors.Red;
        private bool _isTilingInProgress;
        /// <summary>
        /// A stop request, not a stop: the Camera setter only raises it and does not wait for
        /// tiling to end.
        /// </summary>
        private bool _isTilingToStop;
        private int _progressValue;
        private Brush _liveViewBackground;
        private int _lastNumberOfConnectedCameras;
        private double _liveViewWidth;
        private double _liveViewHeight;
        private bool _isTilingChecked;

        /// <summary>
        /// Wired to PollCameraState in the public constructor but not started there.
        /// </summary>
        private readonly DispatcherTimer _dispatcherTimer = new DispatcherTimer();
        /// <summary>
        /// In milliseconds: passed as the millisecond argument of the TimeSpan built in the
        /// constructor.
        /// </summary>
        private readonly int _timerIntervall = 100;
        private double _oldCenterOffsetX;
        private double _oldCenterOffsetY;

        /// <summary>
        /// Never null once LoadSettings has run, because a missing configuration is replaced by a
        /// default instance; the GUI constructor reads it right after that call.
        /// </summary>
        private ClickAndTeachSettings _settings;
        /// <summary>
        /// True only while LoadSettings copies stored values into the properties, during which each
        /// of those setters also calls SaveSettings.
        /// </summary>
        private bool _areSettingsLoading;
        private bool _isClickAndTeachEnabled;
        private int _collectedImages;
        private float _focalLengthX;
        private float _focalLengthY;
        private float _centerX;
        private float _centerY;
        private float _k1;
        private float _k2;
        private float _k3;
        private float _p1;
        private float _p2;
        private int _oldCameraWidthPixel;
        private int _oldCameraHeightPixel;
        private readonly double _waveLengthPatternDistPercentage = 0.8;
        private dvec2 _upperLeftWaveLengthCalibPointWrld;
        private dvec2 _upperLeftWaveLengthCalibRealOffsetWrld;
        private dvec2 _lowerRightWaveLengthCalibPointWrld;
        /// <summary>
        /// Internal rather than private, so other types in the assembly can read and set it.
        /// </summary>
        internal bool _autoCalibrationSuccessful = false;
        private bool _autoCalibrationFailed;
        private bool _areCrossHairsChecked;
        /// <summary>
        /// Preview starts enabled but unchecked; IsPreviewChecked defaults to false.
        /// </summary>
        private bool _isPreviewEnabled = true;
        private bool _isPreviewChecked;
        private bool _isAutoZoom;
        private bool _isPreviewInProgress;
        /// <summary>
        /// Same value as the fallback LoadSettings uses when the stored preview speed is zero or
        /// negative.
        /// </summary>
        private double _previewSpeed = 5;
        private bool _isPreviewEndless = true;
        private int _stopPreviewCounter;
        private dvec3 _selectionRectangleStartPointWrld;
        private dvec3 _selectionRectangleEndPointWrld;
        /// <summary>
        /// Each constructor sets one of these flags and derives the other as its negation, so
        /// exactly one of them is true.
        /// </summary>
        private bool _isUsedByAPI;
        private bool _isUsedByGUI;
        private bool _areTestButtonsToShow;
        private Visibility _testButtonsVisibility = Visibility.Collapsed;
        /// <summary>
        /// Passed to UpdateZAxisData on every non-null camera selection; still null when the GUI
        /// constructor selects the first camera.
        /// </summary>
        private OBNELIN.Marker.Job.JobDefinition _lastActiveJobDefinition;
        private ILogger _logger;
        private bool _isCanvasBackgroundToSet;
        private Visibility _focusSliderVisibility = Visibility.Collapsed;

        private double _zOffset;
        private double _zCoordinate;
        private double _minZCoordinate;
        private double _maxZCoordinate;
        /// <summary>
        /// Defaults to Visible as the enum's zero value; the GUI constructor sets it to Hidden to
        /// match the unchecked cross-hairs.
        /// </summary>
        private Visibility _crossHairsVisibility;
        private SolidColorBrush _crossHairsStroke;
        private double _crossHairsStrokeThickness;
        /// <summary>
        /// Left, right, top and lower end points of the cross-hair lines, exposed one to one
        /// through the CrossHairs*X/Y properties; nothing in this file computes them.
        /// </summary>
        private double _crossHairsLeftX;
        private double _crossHairsLeftY;
        private double _crossHairsRightX;
        private double _crossHairsRightY;
        private double _crossHairsTopX;
        private double _crossHairsTopY;
        private double _crossHairsDownX;
        private double _crossHairsDownY;
        private bool _isAlignmentLineChecked;
        private Visibility _alignmentLineVisibility = Visibility.Hidden;
        private int _alignmentLinePos;
        /// <summary>
        /// End points of the alignment line; unlike AlignmentLinePosition, these are not persisted.
        /// </summary>
        private double _alignLineP1X;
        private double _alignLineP1Y;
        private double _alignLineP2X;
        private double _alignLineP2Y;

        /// <summary>
        /// Copied from the camera on each non-null selection and in the API constructor.
        /// </summary>
        private int _numberOfChannels;
        private int _numberOfColorChannels = 3;

        /// <summary>
        /// Set once in the GUI constructor from the licence check for the ClickAndTeach feature.
        /// </summary>
        public bool IsClickAndTeachEnabled
        {
            set { SetProperty(ref _isClickAndTeachEnabled, value); }
            get { return _isClickAndTeachEnabled; }
        }

        public ObservableCollection<BasePluginCamera> Cameras
        {
            get { return _cameras; }
            set { SetProperty(ref _cameras, value); }
        }


        /// <summary>
        /// The setter does more than store: it tears down activity tied to the previous selection
        /// and rewrites the state of every camera in Cameras.
        /// </summary>
        public BasePluginCamera Camera
        {
            get { return _camera; }
            set
            {
                //Defensive programming: stop the streaming at the previously selected camera
                if (_camera != null && _camera.IsStreaming)
                {
                    // Called before SetProperty, while _camera still refers to the previously
                    // selected camera that is streaming.
                    StartStopLiveImage();
                }

                // SetProperty skips the notification when the same camera is assigned again, but
                // the code below ignores its result, so the cleanup and state loop still run.
                SetProperty(ref _camera, value);

                if (_camera != null)
                {
                    if (_isTilingInProgress)
                    {
                        // Only flags the running tiling to stop; the tiling itself ends elsewhere.
                        _isTilingToStop = true;
                    }

                    if (IsCalibrationInProgress)
                    {
                        // Any of the five calibration modes is aborted, and the canvas background
                        // is asked to be updated with it.
                        AbortCalibration(isToUpdateCanvasBackground: true);
                    }

                    if (IsPreviewChecked)
                    {
                        // StartStopPreview is called only when preview is checked, so here it
                        // switches a running preview off.
                        StartStopPreview();
                    }

                    //update some properties according to the new camera
                    UpdateZAxisData(_lastActiveJobDefinition);
                    // Keeps the channel count in step with the new camera; with a null camera the
                    // previous count is left as it was.
                    _numberOfChannels = _camera.NumberOfChannels;
                }

                // Runs even when the new camera is null; every listed camera then ends up
                // ClickAndTeachDeactivated.
                foreach (var camera in _cameras)
                {
                    if (camera == _camera)
                    {
                        // Example: selecting a camera whose IsConnected is false marks it
                        // NotConnected rather than ClickAndTeachActivated.
                        camera.CameraState = camera.IsConnected ? BasePluginCamera.State.ClickAndTeachActivated : BasePluginCamera.State.NotConnected;
                    }
                    else
                    {
                        camera.CameraState = BasePluginCamera.State.ClickAndTeachDeactivated;
                    }

                    // Every camera is marked dirty, including those whose state did not change.
                    camera.IsDirty = true;
                }
            }
        }

        public bool AreCrossHairsChecked
        {
            get { return _areCrossHairsChecked; }
            set
            {
                SetProperty(ref _areCrossHairsChecked, value);
                // Hidden rather than Collapsed, so the overlay keeps its layout space while
                // invisible.
                CrossHairsVisibility = AreCrossHairsChecked ? Visibility.Visible : Visibility.Hidden;
            }
        }

        /// <summary>
        /// Plain notifying flag; the Camera setter reads it to decide whether a running preview
        /// must be toggled off.
        /// </summary>
        public bool IsPreviewChecked
        {
            get { return _isPreviewChecked; }
            set
            {
                SetProperty(ref _isPreviewChecked, value);
            }
        }

        public bool IsPreviewEnabled
        {
            get { return _isPreviewEnabled; }
            set
            {
                SetProperty(ref _isPreviewEnabled, value);
            }
        }

        public bool IsLiveImageChecked
        {
            get { return _isLiveImageChecked; }
            set
            {
                SetProperty(ref _isLiveImageChecked, value);
            }
        }

        public bool IsLiveImageEnabled
        {
            get { return _isLiveImageEnabled; }
            set { SetProperty(ref _isLiveImageEnabled, value); }
        }

        public bool IsTileAllEnabled
        {
            get { return _isTileAllEnabled; }
            set { SetProperty(ref _isTileAllEnabled, value); }
        }

        public bool IsSaveTilesEnabled
        {
            get { return _isSaveTilesEnabled; }
            set { SetProperty(ref _isSaveTilesEnabled, value); }
        }

        public bool IsLoadLastUsedTilesEnabled
        {
            get { return _isLoadLastUsedTilesEnabled; }
            set { SetProperty(ref _isLoadLastUsedTilesEnabled, value); }
        }

        public bool IsSaveLiveEnabled
        {
            get { return _isSaveLiveEnabled; }
            set { SetProperty(ref _isSaveLiveEnabled, value); }
        }

        public int PickingMode
        {
            get { return _pickingMode; }
            set { SetProperty(ref _pickingMode, value); }
        }

        /// <summary>
        /// Persisted on change; it is also the first value LoadSettings assigns.
        /// </summary>
        public int ClearingMode
        {
            get { return _clearingMode; }
            set
            {
                SetProperty(ref _clearingMode, value);
                SaveSettings();
            }
        }

        public bool IsTilingChecked
        {
            get { return _isTilingChecked; }
            set { SetProperty(ref _isTilingChecked, value); }
        }

        public bool IsTilingInProgress
        {
            get { return _isTilingInProgress; }
            set { SetProperty(ref _isTilingInProgress, value); }
        }

        /// <summary>
        /// Computed from five flags with no backing field or setter, so it raises no
        /// PropertyChanged of its own.
        /// </summary>
        public bool IsCalibrationInProgress
        {
            get
            {
                return _isResolutionCalibrationInProgress ||
                       _isCenterCalibrationInProgress ||
                       _isWaveLengthCalibration1InProgress ||
                       _isWaveLengthCalibration2InProgress ||
                       _isAutoCalibrationInProgress;
            }
        }

        public double MinZCoordinate
        {
            get { return _minZCoordinate; }
            set { SetProperty(ref _minZCoordinate, value); }
        }

        public double MaxZCoordinate
        {
            get { return _maxZCoordinate; }
            set { SetProperty(ref _maxZCoordinate, value); }
        }

        /// <summary>
        /// The focus position is only accepted if SetFocus succeeds; otherwise the old value is put
        /// back.
        /// </summary>
        public double ZCoordinate
        {
            get { return _zCoordinate; }
            set
            {
                var oldZCoordinate = _zCoordinate;
                // Rounded to five decimals first, e.g. 1.2345678 becomes 1.23457.
                value = Math.Round(value, 5);
                // The new value is stored before SetFocus runs and is kept only if SetFocus
                // returns true.
                SetProperty(ref _zCoordinate, value);
                if (!SetFocus())
                {
                    // On failure the previous value is restored through SetProperty, raising a
                    // second notification so bindings return to it.
                    SetProperty(ref _zCoordinate, oldZCoordinate);
                }
            }
        }

        public Visibility FocusSliderVisibility
        {
            get { return _focusSliderVisibility; }
            set { SetProperty(ref _focusSliderVisibility, value); }
        }

        /// <summary>
        /// Like most settings below, the value is stored and then SaveSettings is called, including
        /// when LoadSettings assigns it.
        /// </summary>
        public double JumpSpeed
        {
            get { return _jumpSpeed; }
            set
            {
                SetProperty(ref _jumpSpeed, value);
                SaveSettings();
            }
        }

        public double JumpDelay
        {
            set
            {
                SetProperty(ref _jumpDelay, value);
                SaveSettings();
            }
            get { return _jumpDelay; }
        }

        /// <summary>
        /// Persisted on change; the default of 1.02 applies only until LoadSettings runs.
        /// </summary>
        public double OverlappingFactor
        {
            get { return _overlappingFactor; }
            set
            {
                SetProperty(ref _overlappingFactor, value);
                SaveSettings();
            }
        }

        public double CrossHairsSize
        {
            get { return _crossHairsSize; }
            set
            {
                SetProperty(ref _crossHairsSize, value);
                SaveSettings();
            }
        }

        public int CrossHairsThickness
        {
            get { return _crossHairsThickness; }
            set
            {
                SetProperty(ref _crossHairsThickness, value);
                SaveSettings();
            }
        }

        public Color CrossHairsColor
        {
            get { return _crossHairsColor; }
            set
            {
                SetProperty(ref _crossHairsColor, value);
                SaveSettings();
            }
        }

        public bool AreTileOffsetsToRectify
        {
            get { return _areTileOffsetsToRectify; }
            set
            {
                SetProperty(ref _areTileOffsetsToRectify, value);
                SaveSettings();
            }
        }

        public bool IsDistortionToRectify
        {
            get { return _isDistortionToRectify; }
            set
            {
                SetProperty(ref _isDistortionToRectify, value);
                SaveSettings();
            }
        }

        /// <summary>
        /// Stored and persisted as given; no range is checked here.
        /// </summary>
        public int LiveViewRotation
        {
            get { return _liveViewRotation; }
            set
            {
                SetProperty(ref _liveViewRotation, value);
                SaveSettings();
            }
        }

        /// <summary>
        /// Sets in the camera the brightness
        /// </summary>
        public int Brightness
        {
            get => _brightness;
            set
            {
                SetProperty(ref _brightness, value);
                // Forwarded to the camera only when one is selected; otherwise the value stays in
                // this view model.
                if (_camera != null)
                {
                    _camera.Brightness = value;
                }
            }
        }

        /// <summary>
        /// Sets in the camera the contrast
        /// </summary>
        public int Contrast
        {
            get { return _contrast; }
            set
            {
                SetProperty(ref _contrast, value);
                // Same pattern as Brightness: stored here, then pushed to the selected camera if
                // there is one.
                if (_camera != null)
                {
                    _camera.Contrast = value;
                }
            }
        }

        /// <summary>
        /// Counts the number of images, collected during tiling process
        /// </summary>
        public int CollectedImages
        {
            get { return _collectedImages; }
            set { SetProperty(ref _collectedImages, value); }
        }

        /// <summary>
        /// This values as followed from calibration.
        /// </summary>
        public float FocalLengthX
        {
            get { return _focalLengthX; }
            set
            {
                // Each of the nine lens values (focal lengths, center, K1 to K3, P1, P2) is
                // persisted on change and reloaded by LoadSettings.
                SetProperty(ref _focalLengthX, value);
                SaveSettings();
            }
        }

        /// <summary>
        /// This values as followed from calibration.
        /// </summary>
        public float FocalLengthY
        {
            get { return _focalLengthY; }
            set
            {
                SetProperty(ref _focalLengthY, value);
                SaveSettings();
            }
        }

        /// <summary>
        /// This values as followed from calibration.
        /// </summary>
        public float CenterX
        {
            get { return _centerX; }
            set
            {
                SetProperty(ref _centerX, value);
                SaveSettings();
            }
        }

        /// <summary>
        /// This values as followed from calibration.
        /// </summary>
        public float CenterY
        {
            get { return _centerY; }
            set
            {
                SetProperty(ref _centerY, value);
                SaveSettings();
            }
        }

        /// <summary>
        /// This values as followed from calibration.
        /// </summary>
        public float K1
        {
            get { return _k1; }
            set
            {
                SetProperty(ref _k1, value);
                SaveSettings();
            }
        }

        /// <summary>
        /// This values as followed from calibration.
        /// </summary>
        public float K2
        {
            get { return _k2; }
            set
            {
                SetProperty(ref _k2, value);
                SaveSettings();
            }
        }

        /// <summary>
        /// This values as followed from calibration.
        /// </summary>
        public float K3
        {
            get { return _k3; }
            set
            {
                SetProperty(ref _k3, value);
                SaveSettings();
            }
        }

        /// <summary>
        /// This values as followed from calibration.
        /// </summary>
        public float P1
        {
            get { return _p1; }
            set
            {
                SetProperty(ref _p1, value);
                SaveSettings();
            }
        }

        /// <summary>
        /// This values as followed from calibration.
        /// </summary>
        public float P2
        {
            get { return _p2; }
            set
            {
                SetProperty(ref _p2, value);
                SaveSettings();
            }
        }

        public int ProgressValue
        {
            get { return _progressValue; }
            set { SetProperty(ref _progressValue, value); }
        }

        public Brush LiveViewBackground
        {
            get { return _liveViewBackground; }
            set { SetProperty(ref _liveViewBackground, value); }
        }

        public double LiveViewWidth
        {
            get { return _liveViewWidth; }
            set { SetProperty(ref _liveViewWidth, value); }
        }

        public double LiveViewHeight
        {
            get { return _liveViewHeight; }
            set { SetProperty(ref _liveViewHeight, value); }
        }

        /// <summary>
        /// Persisted on change; restored from settings by LoadSettings.
        /// </summary>
        public bool IsAutoZoom
        {
            get { return _isAutoZoom; }
            set
            {
                SetProperty(ref _isAutoZoom, value);
                SaveSettings();
            }
        }

        public double PreviewSpeed
        {
            get { return _previewSpeed; }
            set
            {
                SetProperty(ref _previewSpeed, value);
                SaveSettings();
            }
        }

        /// <summary>
        /// Defaults to true and is persisted on change.
        /// </summary>
        public bool IsPreviewEndless
        {
            get { return _isPreviewEndless; }
            set
            {
                SetProperty(ref _isPreviewEndless, value);
                SaveSettings();
            }
        }

        /// <summary>
        /// Starts collapsed; only the setter changes it.
        /// </summary>
        public Visibility TestButtonsVisibility
        {
            get { return _testButtonsVisibility; }
            set { SetProperty(ref _testButtonsVisibility, value); }
        }

        /// <summary>
        /// Sets from outside the corners of the tiling rectangle in world coordinates.
        /// </summary>
        internal void SetTilingRect(dvec3 upperLeftCornerWrld, dvec3 lowerRightCornerWrld)
        {
            // Corners are stored as given, with no check that the first really is upper-left; the
            // z components are kept in the dvec3 values.
            _selectionRectangleStartPointWrld = upperLeftCornerWrld;
            _selectionRectangleEndPointWrld = lowerRightCornerWrld;
        }

        public Visibility CrossHairsVisibility
        {
            get { return _crossHairsVisibility; }
            set { SetProperty(ref _crossHairsVisibility, value); }
        }

        public SolidColorBrush CrossHairsStroke
        {
            get { return _crossHairsStroke; }
            set { SetProperty(ref _crossHairsStroke, value); }
        }

        public double CrossHairsStrokeThickness
        {
            get { return _crossHairsStrokeThickness; }
            set { SetProperty(ref _crossHairsStrokeThickness, value); }
        }

        public double CrossHairsLeftX
        {
            get { return _crossHairsLeftX; }
            set { SetProperty(ref _crossHairsLeftX, value); }
        }

        public double CrossHairsLeftY
        {
            get { return _crossHairsLeftY; }
            set { SetProperty(ref _crossHairsLeftY, value); }
        }

        public double CrossHairsRightX
        {
            get { return _crossHairsRightX; }
            set { SetProperty(ref _crossHairsRightX, value); }
        }

        public double CrossHairsRightY
        {
            get { return _crossHairsRightY; }
            set { SetProperty(ref _crossHairsRightY, value); }
        }

        public double CrossHairsTopX
        {
            get { return _crossHairsTopX; }
            set { SetProperty(ref _crossHairsTopX, value); }
        }

        public double CrossHairsTopY
        {
            get { return _crossHairsTopY; }
            set { SetProperty(ref _crossHairsTopY, value); }
        }

        public double CrossHairsDownX
        {
            get { return _crossHairsDownX; }
            set { SetProperty(ref _crossHairsDownX, value); }
        }

        public double CrossHairsDownY
        {
            get { return _crossHairsDownY; }
            set { SetProperty(ref _crossHairsDownY, value); }
        }

        public bool IsAlignmentLineChecked
        {
            get { return _isAlignmentLineChecked; }
            set
            {
                SetProperty(ref _isAlignmentLineChecked, value);
                // Same mapping as the cross-hairs: unchecked hides the line but keeps its layout
                // space.
                AlignmentLineVisibility = _isAlignmentLineChecked ? Visibility.Visible : Visibility.Hidden;
            }
        }

        public Visibility AlignmentLineVisibility
        {
            get { return _alignmentLineVisibility; }
            set { SetProperty(ref _alignmentLineVisibility, value); }
        }

        public double AlignmentLineP1X
        {
            get { return _alignLineP1X; }
            set
            {
                SetProperty(ref _alignLineP1X, value);
            }
        }

        public double AlignmentLineP1Y
        {
            get { return _alignLineP1Y; }
            set
            {
                SetProperty(ref _alignLineP1Y, value);
            }
        }

        public double AlignmentLineP2X
        {
            get { return _alignLineP2X; }
            set
            {
                SetProperty(ref _alignLineP2X, value);
            }
        }

        public double AlignmentLineP2Y
        {
            get { return _alignLineP2Y; }
            set
            {
                SetProperty(ref _alignLineP2Y, value);
            }
        }

        public int AlignmentLinePosition
        {
            get { return _alignmentLinePos; }
            set
            {
                SetProperty(ref _alignmentLinePos, value);

                // The only alignment-line value that is persisted; the end point properties above
                // are not.
                SaveSettings();
            }
        }

        /// <summary>
        /// Commands have private setters and are assigned only in the public constructor, so on the
        /// API path they remain null.
        /// </summary>
        public DelegateCommand StartStopLiveImageCommand { private set; get; }

        public DelegateCommand StartStopTileAllCommand { private set; get; }

        public DelegateCommand ClearCommand { private set; get; }

        public DelegateCommand SaveTilesCommand { private set; get; }

        public DelegateCommand LoadLastUsedTilesCommand { private set; get; }

        public DelegateCommand ZoomToTileCommand { private set; get; }

        public DelegateCommand LoadTilesCommand { private set; get; }

        public DelegateCommand SaveLiveCommand { private set; get; }

        public DelegateCommand CalculateCommand { private set; get; }

        public DelegateCommand ApplyCommand { private set; get; }

        public DelegateCommand ResetCommand { private set; get; }

        public DelegateCommand PreviewCommand { private set; get; }

        public DelegateCommand TestButtonACommand { private set; get; }

        public DelegateCommand TestButtonBCommand { private set; get; }


        /// <summary>
        /// Constructor for API use with one given camera. It stores the camera in the field and
        /// bypasses the Camera setter, so no other camera's state changes and no cleanup runs. It
        /// creates no commands, subscribes to no events and loads no settings. camera must not be
        /// null, since its channel count is read.
        /// </summary>
        internal ClickAndTeachViewModel(MarkerAPI markerAPI, BasePluginCamera camera)
        {
            _markerAPI = markerAPI;
            _camera = camera;
            _isUsedByAPI = true;
            // GUI and API flags are kept complementary.
            _isUsedByGUI = !_isUsedByAPI;
            _numberOfChannels = camera.NumberOfChannels;
        }

        #region Common Operations

        /// <summary>
        /// Does all for a start.
        /// </summary>
        public ClickAndTeachViewModel(MarkerAPI markerAPI,
                                      IEventAggregator eventAggregator,
                                      JobDefinitionService jobDefinitionService,
                                      JobItemHolderService jobItemHolderService,
                                      ObrotorDialogService dialogService,
                                      PenResolutionService penResolutionService,
                                      MarkingViewModel markingViewModel,
                                      ILogger logger)

        {
            // Only the device manager's Devices are used here, to build the camera list below.
            var deviceManager = markerAPI.DeviceManager;
            _isUsedByGUI = true;
            _isUsedByAPI = !_isUsedByGUI;
            _markerAPI = markerAPI;
            _eventAggregator = eventAggregator;
            _jobDefinitionService = jobDefinitionService;
            _jobItemHolderService = jobItemHolderService;
            _dialogService = dialogService;
            _penResolutionService = penResolutionService;
            _markingViewModel = markingViewModel;
            _logger = logger;

            // Created before the first camera is selected; at that point _camera is still null, so
            // the setter does not toggle live image.
            StartStopLiveImageCommand = new DelegateCommand(StartStopLiveImage);
            // Built before Camera is assigned because the Camera setter iterates _cameras; the
            // collection copies the current plugin cameras, so devices added later are not in it.
            Cameras = new ObservableCollection<BasePluginCamera>(deviceManager.Devices.OfType<BasePluginCamera>());
            // FirstOrDefault gives null when no plugin camera exists; the setter then skips the
            // per-camera updates and loops over an empty list.
            Camera = Cameras.FirstOrDefault();
            StartStopTileAllCommand = new DelegateCommand(StartStopTileAll);
            ClearCommand = new DelegateCommand(Clear);
            SaveTilesCommand = new DelegateCommand(SaveTiles);
            LoadLastUsedTilesCommand = new DelegateCommand(LoadLastUsedTiles);
            ZoomToTileCommand = new DelegateCommand(ZoomToTiles);
            LoadTilesCommand = new DelegateCommand(LoadTiles);
            SaveLiveCommand = new DelegateCommand(SaveLiveView);
            PreviewCommand = new DelegateCommand(StartStopPreview);
            TestButtonACommand = new DelegateCommand(ExecTestA);
            TestButtonBCommand = new DelegateCommand(ExecTestB);

            // Handlers are attached with Prism's default options, so they run on the thread that
            // publishes each event.
            _eventAggregator.GetEvent<WorkspaceMouseClickedEvent>().Subscribe(OnMouseClicked);
            _eventAggregator.GetEvent<ResolutionCalibrationGuideLinesSetEvent>().Subscribe(OnResolutionCalibrationLinesSet);
            _eventAggregator.GetEvent<CenterCalibrationGuideLinesSetEvent>().Subscribe(OnCenterCalibrationLinesSet);
            _eventAggregator.GetEvent<WaveLengthCalibrationGuideLinesSetEvent>().Subscribe(OnWaveLengthCalibrationLinesSet);
            _eventAggregator.GetEvent<JobChangedEvent>().Subscribe(OnJobChangedEvent);
            _eventAggregator.GetEvent<PreviewToggledEvent>().Subscribe(OnPreviewToggledEvent);
            _eventAggregator.GetEvent<PreviewFinishedEvent>().Subscribe(OnPreviewFinishedEvent);
            _eventAggregator.GetEvent<SelectionRectangleCreatedEvent>().Subscribe(OnSelectionRectangleCreatedEvent);
            _eventAggregator.GetEvent<ActiveJobChangedEvent>().Subscribe(OnActiveJobChangedEvent);
            _eventAggregator.GetEvent<RefreshJobSettingsEvent>().Subscribe(OnRefreshJobSettingsEvent);

            _dispatcherTimer.Tick += PollCameraState;
            // TimeSpan(0, 0, 0, 0, 100) gives a 100 ms tick interval.
            _dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, _timerIntervall);

            // Reset to 0 on construction; LoadSettings does not restore it.
            PickingMode = 0;
            // Must run before the line that reads _settings.LastUsedBackgroundFile, or _settings
            // would still be null.
            LoadSettings();

            IsClickAndTeachEnabled = markerAPI.LicenseManager.IsFeatureEnabled(LicenseFeature.ClickAndTeach);
            // Short-circuits with no camera, so File.Exists is not evaluated; otherwise enabled
            // only if the last used background file exists now.
            IsLoadLastUsedTilesEnabled = _camera != null && File.Exists(_settings.LastUsedBackgroundFile);
            // Cross-hairs start hidden, matching AreCrossHairsChecked being false.
            CrossHairsVisibility = Visibility.Hidden;
        }

        /// <summary>
        /// Loads content of specific settings properties.
        /// </summary>
        public void LoadSettings()
        {
            //Loads content of specific settings properties.
            _settings = _markerAPI.ConfigurationManager.LoadConfiguration<ClickAndTeachSettings>("ClickAndTeachSettings", ConfigurationLevel.User, null, true);

            // A null result from LoadConfiguration is replaced with a default instance, so the
            // assignments below never dereference null.
            if (_settings == null)
            {
                _settings = new ClickAndTeachSettings();
            }

            // Raised around the assignments below, each of which goes through its public setter
            // and so also calls SaveSettings.
            _areSettingsLoading = true;
            // Values are copied through the properties rather than the fields, so every bound view
            // receives a change notification.
            ClearingMode = _settings.ClearingMode;
            JumpSpeed = _settings.JumpSpeed;
            JumpDelay = _settings.JumpDelay;
            OverlappingFactor = _settings.OverlappingFactor;
            CrossHairsSize = _settings.CrossHairsSize;
            CrossHairsThickness = _settings.CrossHairsThickness;
            CrossHairsColor = _settings.CrossHairsColor;
            AlignmentLinePosition = _settings.AlignmentLinePosition;
            IsAutoZoom = _settings.IsAutoZoom;
            // Example: a stored preview speed of 0 or -3 becomes 5, and the correction is written
            // back into _settings itself.
            if (_settings.PreviewSpeed <= 0)
            {
                _settings.PreviewSpeed = 5;
            }
            PreviewSpeed = _settings.PreviewSpeed;
            IsPreviewEndless = _settings.IsPreviewEndless;
            AreTileOffsetsToRectify = _settings.AreTileOffsetsToRectify;
            IsDistortionToRectify = _settings.IsDistortionToRectify;
            LiveViewRotation = _settings.LiveViewRotation;
            // The lens calibration values are restored last, each through its persisting setter.
            FocalLengthX = _settings.FocalLengthX;
            FocalLengthY = _settings.FocalLengthY;
            CenterX = _settings.CenterX;
            CenterY = _settings.CenterY;
            K1 = _settings.K1;
            K2 = _settings.K2;
            K3 = _settings.K3;
            P1 = _settings.P1;
            P2 = _settings.P2;
            // Cleared only after all stored values have been copied.
            _areSettingsLoading = false;
        }

            #endregion Common Operations
    }
}

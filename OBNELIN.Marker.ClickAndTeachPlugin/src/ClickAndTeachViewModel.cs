/*
 * Holds the bindable state behind a camera view used for click-and-teach: the camera list and
 * selected camera, the live image and preview switches, tiling, the Z (focus) slider, the lens
 * parameters, crosshairs, the alignment line and the gray-value line. Almost every setter goes
 * through Prism's SetProperty, and many then call SaveSettings, so a change made in the view is
 * persisted at once. Visibility and enablement values are computed on each read from flags such as
 * IsNormalMode, IsLiveImageChecked, IsSettingEnabled and IsAlignmentLine, so the setters of those
 * flags raise the derived names by hand. The Camera setter ties the rest together: it moves event
 * subscriptions to the new camera, reacts to tiling, calibration and preview state, and re-marks
 * every camera in the list.
 */
#region

using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GlmSharp;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using OBNELIN.Marker.CamerasPlugin;
using OBNELIN.Marker.ClickAndTeachPlugin.JobElements;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Main.Views;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.GUI.Renderer2D.Services;
using OBNELIN.Marker.Job;
using slf4net;
using Color = System.Windows.Media.Color;
using Point = System.Drawing.Point;

#endregion

namespace OBNELIN.Marker.ClickAndTeachPlugin
{
    public partial class ClickAndTeachViewModel : BindableBase, IClickAndTeachSelectionModeChanged
    {
        /// <summary>
        /// Readonly collaborators. The language allows them to be assigned only during
        /// construction, so every member sees the same instances for the life of the view model.
        /// </summary>
        private readonly MarkerAPI _markerAPI;
        private readonly IDeviceManager _deviceManager;
        private readonly IEventAggregator _eventAggregator;
        private readonly JobDefinitionService _jobDefinitionService;
        private readonly JobItemHolderService _jobItemHolderService;
        private readonly ObrotorDialogService _dialogService;
        private readonly PenResolutionService _penResolutionService;
        private readonly MarkingViewModel _markingViewModel;
        /// <summary>
        /// Backing list for Cameras. The Camera setter walks it to mark one entry Selected and the
        /// rest Default; while it is null, that marking is skipped.
        /// </summary>
        private ObservableCollection<BasePluginCamera> _cameras;
        /// <summary>
        /// Written only through SetProperty in the Camera setter. The later steps of that setter
        /// read this field, so they see the new camera.
        /// </summary>
        private BasePluginCamera _camera;
        private bool _isLiveImageChecked;
        /// <summary>
        /// Kept as an int for binding. EnumPickingMode and EnumClearingMode cast these values to
        /// their enums when they are read.
        /// </summary>
        private int _pickingMode;
        private int _clearingMode;
        private bool _areTileOffsetsToRectify;
        private bool _isDistortionToRectify;
        private int _liveViewRotation;
        private int _brightness;
        /// <summary>
        /// Contrast starts at 100 while brightness starts at 0, so a fresh instance has a non-zero
        /// contrast before any settings are applied.
        /// </summary>
        private int _contrast = 100;
        private Brush _grayValueProgressionBackground;
        private Visibility _grayValueProgressionVisibility;
        private bool _isLiveImageEnabled;
        private bool _isTileAllEnabled;
        private bool _isSaveTilesEnabled;
        private bool _isLoadLastUsedTilesEnabled;
        private bool _isSaveLiveEnabled;
        private bool _isAutoCalibrationInProgress;
        private bool _isResolutionCalibrationInProgress;
        private bool _isCenterCalibrationInProgress;
        private bool _isWaveLengthCalibration1InProgress;
        private bool _isWaveLengthCalibration2InProgress;
        private bool _isRectificationCalibrationInProgress;
        private bool _isTilingInProgress;
        /// <summary>
        /// Set by the Camera setter when the camera changes while IsTilingInProgress is true.
        /// Nothing in this class clears it again.
        /// </summary>
        private bool _cameraChangedDuringTiling;
        private int _progressValue;
        private Brush _liveViewBackground;
        private int _imageIndex;
        private double _liveViewWidth;
        private double _liveViewHeight;
        private double _liveViewAspectRatio;
        private bool _isTilingChecked;
        /// <summary>
        /// Jump delay starts at 1 before any settings are loaded.
        /// </summary>
        private double _jumpDelay = 1d;
        private double _tileWidth;
        private double _tileHeight;
        private int _tileColumns;
        private int _tileRows;
        private bool _isTileGridValid;
        /// <summary>
        /// The start and end of the tile grid are 3D vectors, so the grid corners carry a Z
        /// component as well as X and Y.
        /// </summary>
        private dvec3 _tileGridStart;
        private dvec3 _tileGridEnd;
        /// <summary>
        /// Readonly like the services, so it is fixed once the instance is built, while
        /// _jumpDistance below can still change.
        /// </summary>
        private readonly double _defaultJumpDistance;
        private bool _isJumping;
        private bool _isMoving;
        private double _jumpDistance;
        private ClickAndTeachSettings _settings;
        private bool _settingsLoaded;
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
        /// <summary>
        /// Image and field geometry held as 2D double vectors.
        /// </summary>
        private dvec2 _imageCenter;
        private dvec2 _imageSize;
        private dvec2 _fieldSize;
        /// <summary>
        /// Internal and not a property, so code elsewhere in the assembly can set it directly, and
        /// writing it raises no change notification.
        /// </summary>
        internal bool _isBusy;
        private bool _isPreviewRunning;
        private bool _areCrossHairsChecked;
        private bool _isPreviewChecked;
        /// <summary>
        /// Auto zoom and rectification start switched on; both setters save the settings on each
        /// assignment.
        /// </summary>
        private bool _isAutoZoom = true;
        private bool _isRectify = true;
        private bool _isMouseDown;
        private bool _isDragging;
        private int _mouseDownX;
        private int _mouseDownY;
        /// <summary>
        /// Written only by SetTilingRect, which stores the world-space corners exactly as they are
        /// passed in.
        /// </summary>
        private dvec3 _tilingUpperLeftCorner;
        private dvec3 _tilingLowerRightCorner;
        /// <summary>
        /// Readonly capability flags. They cannot change after construction, so the view model has
        /// to be recreated to change tiling or focus support.
        /// </summary>
        private readonly bool _supportsTiling;
        private readonly bool _supportsFocus;
        private bool _isJobLoaded;
        private JobDefinition _jobDefinition;
        private readonly ILogger _logger;
        /// <summary>
        /// A separate copy of an earlier Z value. The ZCoordinate setter keeps its own local copy
        /// for its rollback and does not use this field.
        /// </summary>
        private double _previousZCoordinate;
        private double _zCoordinate;
        private double _minZCoordinate;
        private double _maxZCoordinate;
        private bool _isFocusSliderOn;
        private SolidColorBrush _crossHairsStroke;
        private double _crossHairsLeftX;
        private double _crossHairsLeftY;
        private double _crossHairsRightX;
        private double _crossHairsRightY;
        private double _crossHairsTopX;
        private double _crossHairsTopY;
        private double _crossHairsDownX;
        private double _crossHairsDownY;
        private bool _isAlignmentLine;
        private int _alignmentLinePosition;
        private double _alignmentLineP1X;
        private double _alignmentLineP1Y;
        private double _alignmentLineP2X;
        private double _alignmentLineP2Y;
        /// <summary>
        /// Constant upper limit on the tile count. Being const, it is compiled into each place that
        /// uses it.
        /// </summary>
        private const int MaxTileCount = 32766;
        /// <summary>
        /// Static, so the flag is shared by every instance of the view model and not reset when a
        /// new instance is created.
        /// </summary>
        private static bool _isCameraListInitialized;
        private bool _isResetCameraFieldSizeEnabled;
        private BitmapSource _liveViewImage;
        private SolidColorBrush _endGrayValueLineThumbStroke;
        private bool _isGrayValueProgression;
        /// <summary>
        /// Public field behind GrayValueProgressionIconStroke. Only the property setter raises a
        /// change notification; writing this field directly does not.
        /// </summary>
        public Brush _grayValueProgressionIconStroke;
        private GridLength _liveViewCanvasHeight;
        private GridLength _grayValueProgressionHeight;
        private dvec2 _grayValueLineStartPositionRatio;
        private dvec2 _grayValueLineEndPositionRatio;
        /// <summary>
        /// These Point fields use the System.Drawing alias from the using list, so their
        /// coordinates are integers, while the ratio fields above are doubles.
        /// </summary>
        private Point _grayValueLineStartPosition;
        private Point _grayValueLineEndPosition;
        private Point _startThumbPos;
        private Point _endThumbPos;
        private bool _zoomAlwaysOn;
        private Rect _liveViewImageRect;
        private bool _isSettingEnabled;
        private bool _zoomEnabled;
        /// <summary>
        /// The initializer bypasses the WorkspaceRegionColor setter, so
        /// RegionOfInterestHelper.DefaultColor is updated only once the property is assigned.
        /// </summary>
        private Color _workspaceRegionColor = Colors.Blue;
        /// <summary>
        /// Starts true, and its setter does not save the settings, so a change lasts only as long
        /// as this instance.
        /// </summary>
        private bool _clearWorkspaceBackgroundAfterExecution = true;
        private bool _hidePointerWhileTakePicture;
        /// <summary>
        /// Five extra commands, held as plain fields with no change notification of their own.
        /// </summary>
        private DelegateCommand _additionalCommand1;
        private DelegateCommand _additionalCommand2;
        private DelegateCommand _additionalCommand3;
        private DelegateCommand _additionalCommand4;
        private DelegateCommand _additionalCommand5;
        /// <summary>
        /// Static reference to one instance, shared by all instances of the class.
        /// </summary>
        private static ClickAndTeachViewModel _instance;
        private EventHandler<ProcessTransformationEventArgs> _processTransformation;
        /// <summary>
        /// Named with its full namespace because the Point alias in this file means the integer
        /// System.Drawing type; this one has double coordinates.
        /// </summary>
        private System.Windows.Point _previewPoint;
        private UpdatePreviewPoint _updatePreviewPoint;
        /// <summary>
        /// Delegate fields for the selection-rectangle and workspace-rendered callbacks; each stays
        /// null until a handler is stored.
        /// </summary>
        private EventHandler<ClickAndTeachSelectionRectangleCalculatedArgument> _selectionRectangleCalculated;
        private EventHandler<ClickAndTeachWorkspaceRenderedArgument> _workspaceRendered;
        private ClickAndTeachPicking _clickAndTeachPicking;

        /// <summary>
        /// Only stores and notifies; it starts nothing by itself.
        /// </summary>
        public bool IsClickAndTeachEnabled
        {
            get => this._isClickAndTeachEnabled;
            set => this.SetProperty(ref this._isClickAndTeachEnabled, value, nameof(this.IsClickAndTeachEnabled));
        }

        /// <summary>
        /// Replacing the collection does not re-mark camera states; only assigning Camera walks the
        /// list and sets Selected and Default.
        /// </summary>
        public ObservableCollection<BasePluginCamera> Cameras
        {
            get => this._cameras;
            set => this.SetProperty(ref this._cameras, value, nameof(this.Cameras));
        }

        public BasePluginCamera Camera
        {
            get => this._camera;
            set
            {
                // Captured before the camera changes so a preview that was running on the old
                // camera is restarted on the new one further down.
                bool isPreviewChecked = this.IsPreviewChecked;
                // Handlers are detached from the outgoing camera first; otherwise its calibration
                // and focus events would keep reaching this view model after it is replaced.
                if (this.Camera != null)
                {
                    this.Camera.HandleCalibrationEvent -= this.HandleCalibrationEvent;
                    this.Camera.CalibFocusEvent -= this.CalibFocusEvent;
                    this.Camera.UpdateFocusEvent -= this.UpdateFocusEvent;
                }

                // SetProperty raises the change notification only when the reference differs,
                // which is why the setter raises it again at its end unconditionally.
                this.SetProperty<BasePluginCamera>(ref this._camera, value, nameof(this.Camera));
                // A null new value skips subscription, so after clearing the camera no handler is
                // attached to any camera.
                if (this.Camera != null)
                {
                    this.Camera.HandleCalibrationEvent += this.HandleCalibrationEvent;
                    this.Camera.CalibFocusEvent += this.CalibFocusEvent;
                    this.Camera.UpdateFocusEvent += this.UpdateFocusEvent;
                }

                // Everything in this block runs only for a non-null camera; setting the camera to
                // null just detaches handlers and resets the state of every camera in the list.
                if (this._camera != null)
                {
                    // Only flags the change here; whatever runs the tiling loop has to check this
                    // flag itself.
                    if (this.IsTilingInProgress)
                    {
                        this._cameraChangedDuringTiling = true;
                    }

                    // A calibration in progress belongs to the camera being replaced, so it is
                    // stopped rather than carried over to the new one.
                    if (this.IsCalibrationInProgress)
                    {
                        this.StopCalibration(true, true);
                    }

                    // Checks the value captured before the swap, so a preview that was on for the
                    // old camera is restarted for the new one.
                    if (isPreviewChecked)
                    {
                        this.RestartPreview();
                    }

                    // The jump distance depends on the selected camera, so it is recomputed from
                    // the current job definition whenever the camera changes.
                    this.SetJumpDistanceDeterminants(this._jobDefinition);
                }

                // Exactly one camera in the list ends up Selected and all others Default, and each
                // is marked dirty so its display is redrawn even if its state did not change.
                if (this._cameras != null)
                {
                    foreach (var camera in this._cameras)
                    {
                        // Compared by reference, so exactly the instance that was assigned to
                        // Camera is marked Selected.
                        var currentCamera = camera;
                        currentCamera.CameraState = currentCamera == this._camera
                                                        ? BasePluginCamera.State.Selected
                                                        : BasePluginCamera.State.Default;
                        camera.IsDirty = true;
                    }
                }

                this.RaisePropertyChanged(nameof(this.Camera));
            }
        }

        /// <summary>
        /// Computed on each read. The Camera setter raises only Camera, not this name.
        /// </summary>
        public bool IsValidCamera => this.Camera != null;

        /// <summary>
        /// Zero when no camera is selected, so callers can test the channel count without a null
        /// check.
        /// </summary>
        private int NumberOfChannels => this.Camera?.NumberOfChannels ?? 0;

        public bool AreCrossHairsChecked
        {
            get => this._areCrossHairsChecked;
            set
            {
                // CrossHairsVisibility is derived, so it is raised only when the checked state
                // really changed.
                if (this.SetProperty(ref this._areCrossHairsChecked, value, nameof(this.AreCrossHairsChecked)))
                {
                    this.RaisePropertyChanged(nameof(this.CrossHairsVisibility));
                }
            }
        }

        /// <summary>
        /// Collapsed rather than Hidden, so unchecked crosshairs take no layout space.
        /// </summary>
        public Visibility CrossHairsVisibility =>
            this.AreCrossHairsChecked ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Changing this flag starts or stops nothing by itself; the Camera setter reads it to
        /// decide whether to restart the preview for a new camera.
        /// </summary>
        public bool IsPreviewChecked
        {
            get => this._isPreviewChecked;
            set
            {
                this.SetProperty(ref this._isPreviewChecked, value, nameof(IsPreviewChecked));
            }
        }

        /// <summary>
        /// Plain flag: stored and raised, with no side effects.
        /// </summary>
        public bool IsPreviewEnabled
        {
            get => this._isPreviewEnabled;
            set => this.SetProperty(ref this._isPreviewEnabled, value, nameof(this.IsPreviewEnabled));
        }

        /// <summary>
        /// The streaming calls run only for a connected camera, but the clearing of images further
        /// down runs whether the camera is connected or not.
        /// </summary>
        public bool IsLiveImageChecked
        {
            get => this._isLiveImageChecked;
            set
            {
                if (this.SetProperty(ref this._isLiveImageChecked, value, nameof(this.IsLiveImageChecked)))
                {
                    // Camera is dereferenced without a null check, so this setter expects a
                    // selected camera whenever the checked state actually changes.
                    if (this.Camera.IsConnected)
                    {
                        // Streaming is stopped only if the camera reports it is streaming;
                        // starting is requested whenever the box becomes checked.
                        if (!this.IsLiveImageChecked && this.Camera.IsStreaming)
                        {
                            this.Camera.StopStreaming();
                        }
                        else if (this.IsLiveImageChecked)
                        {
                            this.Camera.StartStreaming();
                        }
                    }

                    // Turning the live image off clears the image and both backgrounds and falls
                    // back to normal mode, so no stale frame remains on screen.
                    if (!this.IsLiveImageChecked)
                    {
                        this.LiveViewImage = null;
                        this.LiveViewBackground = null;
                        this.GrayValueProgressionBackground = null;
                        // Assigning IsNormalMode runs its full setter, which also updates the
                        // gray-value progression and zoom state.
                        this.IsNormalMode = true;
                    }

                    // Raised again after the side effects above, together with the gray-value
                    // visibility that depends on this flag.
                    this.RaisePropertyChanged(nameof(this.IsLiveImageChecked));
                    this.RaisePropertyChanged(nameof(this.GrayValueProgressionVisibility));
                    // Saved only when the value really changed, unlike most other setters here,
                    // which save on every assignment.
                    this.SaveSettings();
                }
            }
        }

        /// <summary>
        /// The derived ShowSettingsControls is raised even when SetProperty reports no change.
        /// </summary>
        public bool IsSettingEnabled
        {
            get => this._isSettingEnabled;
            set
            {
                this.SetProperty(ref this._isSettingEnabled, value, nameof(this.IsSettingEnabled));
                // ShowSettingsControls depends on both this flag and IsNormalMode, so the
                // IsNormalMode setter raises it as well.
                this.RaisePropertyChanged(nameof(this.ShowSettingsControls));
            }
        }

        public Visibility ShowSettingsControls =>
            this.IsSettingEnabled && this.IsNormalMode ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// This flag and the five below only store their value and notify; none of them saves
        /// settings or calls the camera.
        /// </summary>
        public bool IsLiveImageEnabled
        {
            get => this._isLiveImageEnabled;
            set => this.SetProperty(ref this._isLiveImageEnabled, value, nameof(this.IsLiveImageEnabled));
        }

        public bool IsTileAllEnabled
        {
            get => this._isTileAllEnabled;
            set => this.SetProperty(ref this._isTileAllEnabled, value, nameof(this.IsTileAllEnabled));
        }

        public bool IsResetCameraFieldSizeEnabled
        {
            get => this._isResetCameraFieldSizeEnabled;
            set => this.SetProperty(ref this._isResetCameraFieldSizeEnabled, value, nameof(this.IsResetCameraFieldSizeEnabled));
        }

        public bool IsSaveTilesEnabled
        {
            get => this._isSaveTilesEnabled;
            set => this.SetProperty(ref this._isSaveTilesEnabled, value, nameof(this.IsSaveTilesEnabled));
        }

        public bool IsLoadLastUsedTilesEnabled
        {
            get => this._isLoadLastUsedTilesEnabled;
            set => this.SetProperty(ref this._isLoadLastUsedTilesEnabled, value, nameof(this.IsLoadLastUsedTilesEnabled));
        }

        public bool IsSaveLiveEnabled
        {
            get => this._isSaveLiveEnabled;
            set => this.SetProperty(ref this._isSaveLiveEnabled, value, nameof(this.IsSaveLiveEnabled));
        }

        /// <summary>
        /// Unlike ClearingMode, this setter does not call SaveSettings, so a changed picking mode
        /// is not written to the settings here.
        /// </summary>
        public int PickingMode
        {
            get => this._pickingMode;
            set => this.SetProperty(ref this._pickingMode, value, nameof(this.PickingMode));
        }

        /// <summary>
        /// The int is cast directly to the enum; a value without a matching member is not rejected
        /// here.
        /// </summary>
        private PickingModeType EnumPickingMode => (PickingModeType) this.PickingMode;

        public int ClearingMode
        {
            get => this._clearingMode;
            set
            {
                // This setter and the others that call SaveSettings save even when the value is
                // unchanged, so assigning the same value still writes the settings.
                this.SetProperty(ref this._clearingMode, value, nameof(this.ClearingMode));
                this.SaveSettings();
            }
        }

        /// <summary>
        /// Internal, and like EnumPickingMode it casts without checking that the int matches an
        /// enum member.
        /// </summary>
        internal ClearingModeType EnumClearingMode => (ClearingModeType) this.ClearingMode;

        /// <summary>
        /// Plain flag, not saved. Setting it does not start tiling.
        /// </summary>
        public bool IsTilingChecked
        {
            get => this._isTilingChecked;
            set => this.SetProperty(ref this._isTilingChecked, value, nameof(this.IsTilingChecked));
        }

        /// <summary>
        /// Read by the Camera setter: a camera change while this is true sets
        /// _cameraChangedDuringTiling.
        /// </summary>
        public bool IsTilingInProgress
        {
            get => this._isTilingInProgress;
            set => this.SetProperty(ref this._isTilingInProgress, value, nameof(this.IsTilingInProgress));
        }

        /// <summary>
        /// The ZCoordinate setter does not clamp to these bounds; they are only stored and raised.
        /// </summary>
        public double MinZCoordinate
        {
            get => this._minZCoordinate;
            set => this.SetProperty(ref this._minZCoordinate, value, nameof(this.MinZCoordinate));
        }

        public double MaxZCoordinate
        {
            get => this._maxZCoordinate;
            set => this.SetProperty(ref this._maxZCoordinate, value, nameof(this.MaxZCoordinate));
        }

        public double ZCoordinate
        {
            get => this._zCoordinate;

            // Applying the focus position may fail; in that case the previous value is restored so
            // the slider never shows a position that was not applied.
            set
            {
                double zCoordinate = this._zCoordinate;
                // Rounded to five decimals before comparison and storage, for example 1.2345678
                // becomes 1.23457.
                value = Math.Round(value, 5);

                // Set first because TryApplyZCoordinate reads the new value from the field.
                this.SetProperty(ref this._zCoordinate, value, nameof(this.ZCoordinate));
                // TryApplyZCoordinate runs after the new value is already stored and raised, so a
                // failure leads to a second notification with the old value.
                if (!this.TryApplyZCoordinate())
                {
                    // Example: from 2.5, an assignment of 3.7 that cannot be applied restores 2.5,
                    // and the focus level then becomes 2.
                    this.SetProperty(ref this._zCoordinate, zCoordinate, nameof(this.ZCoordinate));
                }

                // Truncates toward zero, for example 3.9 gives focus level 3 and -3.9 gives -3.
                // Runs on success and after a rollback, and requires a selected camera.
                this.Camera.FocusLevel = (int) this._zCoordinate;
            }
        }

        /// <summary>
        /// The focus slider is shown only in normal mode and when the slider has been switched on.
        /// </summary>
        public Visibility FocusSliderVisibility =>
            this.IsNormalMode && this._isFocusSliderOn ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// JumpSpeed, JumpDelay and OverlappingFactor do no range checks; any double, negative or
        /// zero included, is stored and saved.
        /// </summary>
        public double JumpSpeed
        {
            get => this._jumpSpeed;
            set
            {
                this.SetProperty(ref this._jumpSpeed, value, nameof(this.JumpSpeed));
                this.SaveSettings();
            }
        }

        public double JumpDelay
        {
            get => this._jumpDelay;
            set
            {
                this.SetProperty(ref this._jumpDelay, value, nameof(this.JumpDelay));
                this.SaveSettings();
            }
        }

        public double OverlappingFactor
        {
            get => this._overlappingFactor;
            set
            {
                this.SetProperty(ref this._overlappingFactor, value, nameof(this.OverlappingFactor));
                this.SaveSettings();
            }
        }

        /// <summary>
        /// Both rectification flags save on each assignment; neither reprocesses an image when it
        /// changes.
        /// </summary>
        public bool AreTileOffsetsToRectify
        {
            get => this._areTileOffsetsToRectify;
            set
            {
                this.SetProperty(ref this._areTileOffsetsToRectify, value, nameof(this.AreTileOffsetsToRectify));
                this.SaveSettings();
            }
        }

        public bool IsDistortionToRectify
        {
            get => this._isDistortionToRectify;
            set
            {
                this.SetProperty(ref this._isDistortionToRectify, value, nameof(this.IsDistortionToRectify));
                this.SaveSettings();
            }
        }

        public int LiveViewRotation
        {
            get => this._liveViewRotation;
            set
            {
                // The old rotation is passed on so the change handler can work from the difference
                // between the old and the new orientation.
                int previousRotation = this._liveViewRotation;
                this.SetProperty(ref this._liveViewRotation, value, nameof(this.LiveViewRotation));
                // Called after the field already holds the new value, so the handler sees the new
                // rotation through the property and the old one through its argument.
                this.OnLiveViewRotationChanged(previousRotation);
                this.SaveSettings();
            }
        }

        /// <summary>
        /// The int rotation is cast directly to the camera's rotation enum, so the stored values
        /// have to match that enum's members.
        /// </summary>
        private BasePluginCamera.Rotation ImageProcessingRotation => (BasePluginCamera.Rotation) this.LiveViewRotation;

        /// <summary>
        /// No range check: any int is stored and saved; Contrast below behaves the same way.
        /// </summary>
        public int Brightness
        {
            get => this._brightness;
            set
            {
                this.SetProperty(ref this._brightness, value, nameof(this.Brightness));
                this.SaveSettings();
            }
        }

        public int Contrast
        {
            get => this._contrast;
            set
            {
                this.SetProperty(ref this._contrast, value, nameof(this.Contrast));
                this.SaveSettings();
            }
        }

        /// <summary>
        /// Also raises GrayValueProgressionIsChecked, a value derived from this one, whether or not
        /// the visibility really changed.
        /// </summary>
        public Visibility GrayValueProgressionVisibility
        {
            get => this._grayValueProgressionVisibility;
            set
            {
                this.SetProperty(ref this._grayValueProgressionVisibility, value, nameof(this.GrayValueProgressionVisibility));
                this.RaisePropertyChanged(nameof(this.GrayValueProgressionIsChecked));
            }
        }

        public Brush GrayValueProgressionBackground
        {
            get => this._grayValueProgressionBackground;
            set => this.SetProperty(ref this._grayValueProgressionBackground, value, nameof(this.GrayValueProgressionBackground));
        }

        /// <summary>
        /// Only stores and notifies; it is not saved with the settings.
        /// </summary>
        public int CollectedImages
        {
            get => this._collectedImages;
            set => this.SetProperty(ref this._collectedImages, value, nameof(this.CollectedImages));
        }

        /// <summary>
        /// FocalLengthX through P2 are nine float values, each stored and saved on every
        /// assignment. None of these setters validates a value or reprocesses the image.
        /// </summary>
        public float FocalLengthX
        {
            get => this._focalLengthX;
            set
            {
                this.SetProperty(ref this._focalLengthX, value, nameof(this.FocalLengthX));
                this.SaveSettings();
            }
        }

        public float FocalLengthY
        {
            get => this._focalLengthY;
            set
            {
                this.SetProperty(ref this._focalLengthY, value, nameof(this.FocalLengthY));
                this.SaveSettings();
            }
        }

        public float CenterX
        {
            get => this._centerX;
            set
            {
                this.SetProperty(ref this._centerX, value, nameof(this.CenterX));
                this.SaveSettings();
            }
        }

        public float CenterY
        {
            get => this._centerY;
            set
            {
                this.SetProperty(ref this._centerY, value, nameof(this.CenterY));
                this.SaveSettings();
            }
        }

        /// <summary>
        /// K1 to K3 and P1, P2 follow the same pattern as the focal lengths and centers:
        /// SetProperty, then SaveSettings.
        /// </summary>
        public float K1
        {
            get => this._k1;
            set
            {
                this.SetProperty(ref this._k1, value, nameof(this.K1));
                this.SaveSettings();
            }
        }

        public float K2
        {
            get => this._k2;
            set
            {
                this.SetProperty(ref this._k2, value, nameof(this.K2));
                this.SaveSettings();
            }
        }

        public float K3
        {
            get => this._k3;
            set
            {
                this.SetProperty(ref this._k3, value, nameof(this.K3));
                this.SaveSettings();
            }
        }

        public float P1
        {
            get => this._p1;
            set
            {
                this.SetProperty(ref this._p1, value, nameof(this.P1));
                this.SaveSettings();
            }
        }

        public float P2
        {
            get => this._p2;
            set
            {
                this.SetProperty(ref this._p2, value, nameof(this.P2));
                this.SaveSettings();
            }
        }

        /// <summary>
        /// Unlike the crosshair color, this setter does not call SaveSettings.
        /// </summary>
        public Color WorkspaceRegionColor
        {
            get => this._workspaceRegionColor;
            set
            {
                this.SetProperty(ref this._workspaceRegionColor, value, nameof(this.WorkspaceRegionColor));
                // Also written to a static default, so the color applies to every
                // region-of-interest drawing, not only to this view model.
                RegionOfInterestHelper.DefaultColor = this.WorkspaceRegionColor;
            }
        }

        /// <summary>
        /// Plain integer with no range check; whatever is assigned is shown.
        /// </summary>
        public int ProgressValue
        {
            get => this._progressValue;
            set => this.SetProperty(ref this._progressValue, value, nameof(this.ProgressValue));
        }

        public Brush LiveViewBackground
        {
            get => this._liveViewBackground;
            set => this.SetProperty(ref this._liveViewBackground, value, nameof(this.LiveViewBackground));
        }

        /// <summary>
        /// Set to null when the live image is switched off, so bindings must accept a null image.
        /// </summary>
        public BitmapSource LiveViewImage
        {
            get => this._liveViewImage;
            set => this.SetProperty(ref this._liveViewImage, value, nameof(this.LiveViewImage));
        }

        /// <summary>
        /// Width and height are stored independently; neither setter recomputes the other from an
        /// aspect ratio.
        /// </summary>
        public double LiveViewWidth
        {
            get => this._liveViewWidth;
            set => this.SetProperty(ref this._liveViewWidth, value, nameof(this.LiveViewWidth));
        }

        public double LiveViewHeight
        {
            get => this._liveViewHeight;
            set => this.SetProperty(ref this._liveViewHeight, value, nameof(this.LiveViewHeight));
        }

        /// <summary>
        /// Plain value with no range check.
        /// </summary>
        public double LiveViewImageZoomFactor
        {
            get => this._liveViewImageZoomFactor;
            set => this.SetProperty(ref this._liveViewImageZoomFactor, value, nameof(this.LiveViewImageZoomFactor));
        }

        public bool IsAutoZoom
        {
            get => this._isAutoZoom;
            set
            {
                this.SetProperty(ref this._isAutoZoom, value, nameof(this.IsAutoZoom));
                this.SaveSettings();
            }
        }

        public bool IsRectify
        {
            get => this._isRectify;
            set
            {
                this.SetProperty(ref this._isRectify, value, nameof(this.IsRectify));
                this.SaveSettings();
            }
        }

        /// <summary>
        /// Both preview values save on each assignment; a running preview is not restarted here.
        /// </summary>
        public double PreviewSpeed
        {
            get => this._previewSpeed;
            set
            {
                this.SetProperty(ref this._previewSpeed, value, nameof(this.PreviewSpeed));
                this.SaveSettings();
            }
        }

        public bool IsPreviewEndless
        {
            get => this._isPreviewEndless;
            set
            {
                this.SetProperty(ref this._isPreviewEndless, value, nameof(this.IsPreviewEndless));
                this.SaveSettings();
            }
        }

        /// <summary>
        /// True while any one of the six calibration phases is active; the Camera setter uses it to
        /// stop a calibration when the camera is switched.
        /// </summary>
        public bool IsCalibrationInProgress =>
            this._isResolutionCalibrationInProgress || this._isCenterCalibrationInProgress || this._isWaveLengthCalibration1InProgress ||
            this._isWaveLengthCalibration2InProgress || this._isRectificationCalibrationInProgress || this._isAutoCalibrationInProgress;

        /// <summary>
        /// Only stores the corners in world coordinates; nothing is recomputed until tiling reads
        /// them.
        /// </summary>
        internal void
            SetTilingRect(dvec3 upperLeftCornerWrld, dvec3 lowerRightCornerWrld)
        {
            // No ordering check: a corner is stored even if its X or Y lies on the wrong side of
            // the other corner.
            this._tilingUpperLeftCorner = upperLeftCornerWrld;
            this._tilingLowerRightCorner = lowerRightCornerWrld;
        }

        /// <summary>
        /// Size and thickness are saved on each assignment; the crosshair endpoints below are not
        /// recomputed by these setters.
        /// </summary>
        public double CrossHairsSize
        {
            get => this._crossHairsSize;
            set
            {
                this.SetProperty(ref this._crossHairsSize, value, nameof(this.CrossHairsSize));
                this.SaveSettings();
            }
        }

        public double CrossHairsThickness
        {
            get => this._crossHairsThickness;
            set
            {
                this.SetProperty(ref this._crossHairsThickness, value, nameof(this.CrossHairsThickness));
                this.SaveSettings();
            }
        }

        public Color CrossHairsColor
        {
            get => this._crossHairsColor;
            set
            {
                this.SetProperty(ref this._crossHairsColor, value, nameof(this.CrossHairsColor));
                // A new brush is built on each assignment, and the end thumb of the gray-value
                // line shares it so both follow the crosshair color.
                this.CrossHairsStroke = new SolidColorBrush(value);
                this.EndGrayValueLineThumStroke = this.CrossHairsStroke;
                // Saved after both brushes are updated, and on every assignment.
                this.SaveSettings();
            }
        }

        /// <summary>
        /// Normally replaced by the CrossHairsColor setter; assigning it directly does not change
        /// the stored color and does not save.
        /// </summary>
        public SolidColorBrush CrossHairsStroke
        {
            get => this._crossHairsStroke;
            set => this.SetProperty(ref this._crossHairsStroke, value, nameof(this.CrossHairsStroke));
        }

        /// <summary>
        /// Stored and saved on each assignment.
        /// </summary>
        public bool CrossHairsWithCircle
        {
            get => this._crossHairsWithCircle;
            set
            {
                this.SetProperty(ref this._crossHairsWithCircle, value, nameof(this.CrossHairsWithCircle));
                this.SaveSettings();
            }
        }

        /// <summary>
        /// Not linked to the crosshair color, unlike the end thumb stroke, which CrossHairsColor
        /// overwrites.
        /// </summary>
        public SolidColorBrush StartGrayValueLineThumStroke
        {
            get => this._startGrayValueLineThumStroke;
            set => this.SetProperty(ref this._startGrayValueLineThumStroke, value, nameof(this.StartGrayValueLineThumStroke));
        }

        public SolidColorBrush EndGrayValueLineThumStroke
        {
            get => this._endGrayValueLineThumbStroke;
            set => this.SetProperty(ref this._endGrayValueLineThumbStroke, value, nameof(this.EndGrayValueLineThumStroke));
        }

        /// <summary>
        /// Eight coordinates, an X and a Y for each of the four arms. They only notify and are
        /// never saved.
        /// </summary>
        public double CrossHairsLeftX
        {
            get => this._crossHairsLeftX;
            set => this.SetProperty(ref this._crossHairsLeftX, value, nameof(this.CrossHairsLeftX));
        }

        public double CrossHairsLeftY
        {
            get => this._crossHairsLeftY;
            set => this.SetProperty(ref this._crossHairsLeftY, value, nameof(this.CrossHairsLeftY));
        }

        public double CrossHairsRightX
        {
            get => this._crossHairsRightX;
            set => this.SetProperty(ref this._crossHairsRightX, value, nameof(this.CrossHairsRightX));
        }

        public double CrossHairsRightY
        {
            get => this._crossHairsRightY;
            set => this.SetProperty(ref this._crossHairsRightY, value, nameof(this.CrossHairsRightY));
        }

        public double CrossHairsTopX
        {
            get => this._crossHairsTopX;
            set => this.SetProperty(ref this._crossHairsTopX, value, nameof(this.CrossHairsTopX));
        }

        public double CrossHairsTopY
        {
            get => this._crossHairsTopY;
            set => this.SetProperty(ref this._crossHairsTopY, value, nameof(this.CrossHairsTopY));
        }

        public double CrossHairsDownX
        {
            get => this._crossHairsDownX;
            set => this.SetProperty(ref this._crossHairsDownX, value, nameof(this.CrossHairsDownX));
        }

        public double CrossHairsDownY
        {
            get => this._crossHairsDownY;
            set => this.SetProperty(ref this._crossHairsDownY, value, nameof(this.CrossHairsDownY));
        }

        public bool IsAlignmentLine
        {
            get => this._isAlignmentLine;
            set
            {
                this.SetProperty(ref this._isAlignmentLine, value, nameof(this.IsAlignmentLine));
                // Raises IsLiveImageChecked, not AlignmentLineVisibility, so bindings that depend
                // on the live-image flag are re-evaluated.
                this.RaisePropertyChanged(nameof(this.IsLiveImageChecked));
                this.SaveSettings();
            }
        }

        /// <summary>
        /// The flag itself is passed to UpdateGrayValueProgression here even outside normal mode,
        /// whereas the IsNormalMode setter passes false in that case.
        /// </summary>
        public bool IsGrayValueProgression
        {
            get => this._isGrayValueProgression;
            set
            {
                this.SetProperty(ref this._isGrayValueProgression, value, nameof(this.IsGrayValueProgression));
                this.UpdateGrayValueProgression(this._isGrayValueProgression);
                this.SaveSettings();
            }
        }

        /// <summary>
        /// Assign through this property, not the public field, so the change notification is
        /// raised.
        /// </summary>
        public Brush GrayValueProgressionIconStroke
        {
            get => this._grayValueProgressionIconStroke;
            set => this.SetProperty(ref this._grayValueProgressionIconStroke, value,
                                    nameof(this.GrayValueProgressionIconStroke));
        }

        /// <summary>
        /// All three conditions must hold; turning off the live image, leaving normal mode or
        /// turning off the line each hides it.
        /// </summary>
        public Visibility AlignmentLineVisibility => this.IsNormalMode && this.IsAlignmentLine &&
                                                     this.IsLiveImageChecked
                                                         ? Visibility.Visible
                                                         : Visibility.Collapsed;

        /// <summary>
        /// Row heights for the live canvas and the gray-value area, held as GridLength and neither
        /// saved.
        /// </summary>
        public GridLength LiveViewCanvasHeight
        {
            get => this._liveViewCanvasHeight;
            set => this.SetProperty(ref this._liveViewCanvasHeight, value, nameof(this.LiveViewCanvasHeight));
        }

        public GridLength GrayValueProgressionHeight
        {
            get => this._grayValueProgressionHeight;
            set => this.SetProperty(ref this._grayValueProgressionHeight, value, nameof(this.GrayValueProgressionHeight));
        }

        /// <summary>
        /// The two ends of the alignment line; these four values only notify and are not saved.
        /// </summary>
        public double AlignmentLineP1X
        {
            get => this._alignmentLineP1X;
            set => this.SetProperty(ref this._alignmentLineP1X, value, nameof(this.AlignmentLineP1X));
        }

        public double AlignmentLineP1Y
        {
            get => this._alignmentLineP1Y;
            set => this.SetProperty(ref this._alignmentLineP1Y, value, nameof(this.AlignmentLineP1Y));
        }

        public double AlignmentLineP2X
        {
            get => this._alignmentLineP2X;
            set => this.SetProperty(ref this._alignmentLineP2X, value, nameof(this.AlignmentLineP2X));
        }

        public double AlignmentLineP2Y
        {
            get => this._alignmentLineP2Y;
            set
            {
                // SetProperty has already stored the value when it returns true, so this
                // assignment changes nothing.
                if (this.SetProperty(ref this._alignmentLineP2Y, value, nameof(this.AlignmentLineP2Y)))
                {
                    this._alignmentLineP2Y = value;
                }
            }
        }

        /// <summary>
        /// Unlike most saving setters in this class, it writes the settings only when SetProperty
        /// reports a change.
        /// </summary>
        public int AlignmentLinePosition
        {
            get => this._alignmentLinePosition;
            set
            {
                // Saved only when the position really changed.
                if (this.SetProperty(ref this._alignmentLinePosition, value, nameof(this.AlignmentLinePosition)))
                {
                    this.SaveSettings();
                }
            }
        }

        /// <summary>
        /// Fixed thumb size in pixels; the line endpoints below are offset by half of it, which is
        /// 5 after integer division.
        /// </summary>
        public int GrayValueLineThumbSize => 10;

        /// <summary>
        /// Same three-way test as the alignment line, using IsGrayValueProgression in place of
        /// IsAlignmentLine.
        /// </summary>
        public Visibility GrayValueProgressionLineVisibility =>
            this.IsNormalMode && this.IsGrayValueProgression && this.IsLiveImageChecked
                ? Visibility.Visible
                : Visibility.Collapsed;

        public dvec2 GrayValueLineStartPositionRatio
        {
            get => this._grayValueLineStartPositionRatio;
            set
            {
                // Clamped to [0, 1] in each axis, so the ratio always lies within the image; for
                // example (1.3, -0.2) is stored as (1, 0).
                if (value.x < 0.0)
                {
                    value.x = 0.0;
                }

                if (value.x > 1.0)
                {
                    value.x = 1.0;
                }

                if (value.y < 0.0)
                {
                    value.y = 0.0;
                }

                if (value.y > 1.0)
                {
                    value.y = 1.0;
                }

                // SaveSettings runs even when the clamped value equals the stored one, for example
                // assigning (2, 0.5) twice stores (1, 0.5) and saves both times.
                this.SetProperty(ref this._grayValueLineStartPositionRatio, value, nameof(this.GrayValueLineStartPositionRatio));
                this.SaveSettings();
            }
        }

        public dvec2 GrayValueLineEndPositionRatio
        {
            get => this._grayValueLineEndPositionRatio;
            set
            {
                // Same [0, 1] clamping as the start ratio, applied to each axis separately.
                if (value.x < 0.0)
                {
                    value.x = 0.0;
                }

                if (value.x > 1.0)
                {
                    value.x = 1.0;
                }

                if (value.y < 0.0)
                {
                    value.y = 0.0;
                }

                if (value.y > 1.0)
                {
                    value.y = 1.0;
                }

                // Saved after clamping, so a stored ratio stays within [0, 1] in each axis.
                this.SetProperty(ref this._grayValueLineEndPositionRatio, value, nameof(this.GrayValueLineEndPositionRatio));
                this.SaveSettings();
            }
        }

        /// <summary>
        /// Integer pixel positions, unlike the ratios. These two are neither clamped nor saved.
        /// </summary>
        public Point GrayValueLineStartPosition
        {
            get => this._grayValueLineStartPosition;
            set => this.SetProperty(ref this._grayValueLineStartPosition, value, nameof(this.GrayValueLineStartPosition));
        }

        public Point GrayValueLineEndPosition
        {
            get => this._grayValueLineEndPosition;
            set => this.SetProperty(ref this._grayValueLineEndPosition, value, nameof(this.GrayValueLineEndPosition));
        }

        public Point StartThumbPos
        {
            get => this._startThumbPos;
            set
            {
                // Saves and raises the derived line start only when the position really changed.
                if (this.SetProperty(ref this._startThumbPos, value, nameof(this.StartThumbPos)))
                {
                    this.RaisePropertyChanged(nameof(this.GrayValueLineStartPos));
                    this.SaveSettings();
                }
            }
        }

        /// <summary>
        /// The line starts at the vertical middle of the thumb: a thumb at (40, 20) gives a line
        /// start of (40, 25).
        /// </summary>
        public Point GrayValueLineStartPos =>
            new Point(this.StartThumbPos.X, this.StartThumbPos.Y + this.GrayValueLineThumbSize / 2);

        public Point EndThumbPos
        {
            get => this._endThumbPos;
            set
            {
                // Same rule as the start thumb: the derived end and the save happen only when
                // SetProperty reports a change.
                if (this.SetProperty(ref this._endThumbPos, value, nameof(this.EndThumbPos)))
                {
                    this.RaisePropertyChanged(nameof(this.GrayValueLineEndPos));
                    this.SaveSettings();
                }
            }
        }

        /// <summary>
        /// Same half-thumb offset as the start point, so the line ends at the middle of the end
        /// thumb.
        /// </summary>
        public Point GrayValueLineEndPos =>
            new Point(this.EndThumbPos.X, this.EndThumbPos.Y + this.GrayValueLineThumbSize / 2);

        /// <summary>
        /// Zooming is always possible outside normal mode, and in normal mode only when
        /// ZoomAlwaysOn is set.
        /// </summary>
        public bool IsZoomEnabled => !this.IsNormalMode || this.ZoomAlwaysOn;

        /// <summary>
        /// Written by the IsNormalMode setter: true outside normal mode, and the ZoomAlwaysOn value
        /// inside it.
        /// </summary>
        public bool ZoomEnabled
        {
            get => this._zoomEnabled;
            set => this.SetProperty(ref this._zoomEnabled, value, nameof(this.ZoomEnabled));
        }

        /// <summary>
        /// Changing this does not update ZoomEnabled at once; the new choice is copied into
        /// ZoomEnabled the next time IsNormalMode is assigned in normal mode.
        /// </summary>
        public bool ZoomAlwaysOn
        {
            get => this._zoomAlwaysOn;
            set
            {
                this.SetProperty(ref this._zoomAlwaysOn, value, nameof(this.ZoomAlwaysOn));
                this.RaisePropertyChanged(nameof(this.ZoomToTileIsEnabled));
            }
        }

        public bool IsNormalMode
        {
            // Because IsLiveImageChecked turning false sets this to true, switching the live image
            // off always runs this setter's normal-mode branch.
            get => this._isNormalMode;
            set
            {
                // The notification and the side effects below run on every assignment, even when
                // the value does not change.
                this.SetProperty(ref this._isNormalMode, value, nameof(this.IsNormalMode));
                if (!this._isNormalMode)
                {
                    // Leaving normal mode hides the gray-value progression and forces zoom on;
                    // returning to normal mode restores the progression setting and the always-on
                    // zoom choice.
                    this.UpdateGrayValueProgression(false);
                    this.ZoomEnabled = true;
                }
                else
                {
                    this.UpdateGrayValueProgression(this.IsGrayValueProgression);
                    this.ZoomEnabled = this.ZoomAlwaysOn;
                }

                // Each of these derived properties depends on IsNormalMode, so they are all raised
                // here.
                this.RaisePropertyChanged(nameof(this.IsLiveImageChecked));
                this.RaisePropertyChanged(nameof(this.GrayValueProgressionIsChecked));
                this.RaisePropertyChanged(nameof(this.GrayValueProgressionVisibility));
                this.RaisePropertyChanged(nameof(this.ShowSettingsControls));
                this.RaisePropertyChanged(nameof(this.ZoomToTileIsEnabled));
            }
        }

        /// <summary>
        /// Plain rectangle for the image area; stored and raised, not saved.
        /// </summary>
        public Rect LiveViewImageRect
        {
            get => this._liveViewImageRect;
            set => this.SetProperty(ref this._liveViewImageRect, value, nameof(this.LiveViewImageRect));
        }

        /// <summary>
        /// Neither of these two flags calls SaveSettings, so their values last only as long as this
        /// instance.
        /// </summary>
        public bool ClearWorkspaceBackgroundAfterExecution
        {
            get => this._clearWorkspaceBackgroundAfterExecution;
            set => this.SetProperty(ref this._clearWorkspaceBackgroundAfterExecution, value, nameof(this.ClearWorkspaceBackgroundAfterExecution));
        }

        public bool HidePointerWhileTakePicture
        {
            get => this._hidePointerWhileTakePicture;
            set => this.SetProperty(ref this._hidePointerWhileTakePicture, value, nameof(this.HidePointerWhileTakePicture));
        }

        /// <summary>
        /// Private setters, so these commands can be assigned only inside this class, and
        /// reassigning them raises no change notification.
        /// </summary>
        public DelegateCommand StartStopTileAllCommand { get; private set; }

        public DelegateCommand ClearCommand { get; private set; }

        public DelegateCommand SaveTilesCommand { get; private set; }

        public DelegateCommand LoadLastUsedTilesCommand { get; private set; }

        public DelegateCommand ZoomToTileCommand { get; private set; }

        public DelegateCommand ResetCameraFieldSizeCommand { get; private set; }

        public DelegateCommand LoadTilesCommand { get; private set; }
    }
}

using Emgu.CV;
using GlmSharp;
using OBNELIN.Marker.CamerasPlugin;
using OBNELIN.Marker.CamerasPlugin.Properties;
using OBNELIN.Marker.ClickAndTeachPlugin.ImageViewer;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.Common.TextGenerator;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.Camera;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Properties;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.JobElement;
using OBNELIN.Shared.GUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Telerik.Windows.Controls;
using static OBNELIN.Marker.ClickAndTeachPlugin.ClickAndTeachViewModel;
using Color = System.Windows.Media.Color;
using Size = System.Drawing.Size;

namespace OBNELIN.Marker.ClickAndTeachPlugin.JobElements
{
    /// <summary>
    /// Interaction logic for TakeImageAutomationSettingsView.xaml
    /// </summary>
    public partial class TakeImageAutomationSettingsView : BaseBindableView, IHelpView, IClickAndTeachSelectionRectangleCalculated, IClickAndTeachCanStartSelectionMode, IClickAndTeachRenderWorkspaceToImage, IClickAndTeachShowRegionOfInterestOnWorkspace
    {
        #region Fields and events

        #region Events

        /// <summary>
        /// event for changing the behaviour of the rectangle selection 
        /// </summary>
        public event StartSelectionModeEventHandler StartSelectionMode;

        /// <summary>
        /// event for showing the roi of the currently processed workspace
        /// </summary>
        public event ShowRegionOfInterestOnWorkspaceEventHandler ShowRegionOfInterestOnWorkspace;

        /// <summary>
        /// event for rendering workspaces to images asynchronously
        /// </summary>
        public event RenderWorkspaceToImageEventHandler RenderWorkspaceToImage;


        #endregion

        /// <summary>
        /// used for colors in toolbar
        /// </summary>
        private readonly SolidColorBrush _colorBrush = new SolidColorBrush(Colors.Black);

        /// <summary>
        /// if true, the picking mode is reset after a roi was picked
        /// </summary>
        public bool AutoResetPickingMode = true;

        /// <summary>
        /// list of all attached plugin cameras
        /// for connecting a camera 
        /// </summary>
        private ObservableCollection<BasePluginCamera> _cameraDevices;

        private string _imageFilePath;
        private BasePluginCamera _cameraDeviceSelected;
        private string _imageFilename;
        private string _dateFormat;
        private KeyValuePair<string, string> _selectedDateFormat;
        private bool _workspaceOverlayEnabled = true;
        private double _workspaceOverlayAlpha;
        private Visibility _visibilityAlpha = Visibility.Collapsed;
        private BitmapSource _bitmapSource;
        private double _roiCenterX;
        private Guid _currentRenderRequestId;
        private double _roiCenterY;
        private double _roiCenterZ;
        private double _roiWidth;
        private double _roiHeight;
        private Color _objectColor = Colors.Red;
        private dvec3 _displayedCenterInScanfieldWorld;
        dvec3 _workspaceOffset;
        (dvec3, dvec3, double) _currentProcessTransformation;
        Visibility _trafoWarningVisibility = Visibility.Collapsed;
        bool _isPickingMode;
        bool _reduceCameraImageSize;
        private BaseScanController[] _scanController;

        /// <summary>
        /// state of the system, marks if a roi was picked
        /// </summary>
        bool _roiPicked = false;
        private Size _cameraFieldSizeRounded;
        private Rectangle _roiOnCameraField = new Rectangle();
        private Mat? _cameraMatSection;
        private Mat _cameraMatRoi;
        private double _workspaceOverlayLineThickness;
        private Size _roiImageSizeReduced;
        private bool _usePenColor = true;
        internal static string UserPictureFolder => Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);

        #endregion


        #region Initializing and Constructor

        /// <summary>
        /// initializes the view
        /// </summary>
        public TakeImageAutomationSettingsView()
        {
            this.DataContext = this;
            InitializeComponent();
        }

        #endregion


        #region Properties

        public ObservableCollection<BasePluginCamera> CameraDevices
        {
            get => _cameraDevices;
            set => SetProperty(ref _cameraDevices, value, nameof(CameraDevices));
        }

        /// <summary>
        /// defines what is selected in the camera device box, set the camera to use for taking a picuture 
        /// </summary>
        public BasePluginCamera CameraDeviceSelected
        {
            get => _cameraDeviceSelected;
            set
            {
                // The Initialized handler is removed and then added again, so selecting the same
                // camera twice does not subscribe it twice. The previously selected camera stays
                // subscribed here.
                if (SetProperty(ref _cameraDeviceSelected, value, nameof(CameraDeviceSelected)) && _cameraDeviceSelected is not null)
                {
                    _cameraDeviceSelected.Initialized -= OnCameraDeviceSelectedInitialized;
                    _cameraDeviceSelected.Initialized += OnCameraDeviceSelectedInitialized;
                }

                // These are raised on every set, even when the value does not change, because
                // validity and the Z visibility depend on the camera.
                RaisePropertyChanged(nameof(HasValidCamera));
                RaisePropertyChanged(nameof(RoiCenterLabel));
                RaisePropertyChanged(nameof(RoiZCoordVisibility));
            }
        }

        private void OnCameraDeviceSelectedInitialized(object? sender, EventArgs e)
        {
            RaisePropertyChanged(nameof(HasValidCamera));
        }

        /// <summary>
        /// true if the selected camera exists and is valid, otherwise false
        /// </summary>
        public bool HasValidCamera => CameraDeviceSelected is not null && CameraDeviceSelected.IsInitialized;

        public BitmapSource LiveViewImage
        {
            get => _bitmapSource;
            set => SetProperty(ref _bitmapSource, value, nameof(LiveViewImage));
        }

        public bool ReduceCameraImageSize { get => _reduceCameraImageSize; set => SetProperty(ref _reduceCameraImageSize, value, nameof(ReduceCameraImageSize)); }

        /// <summary>
        /// x coordinate of the region of interest,
        /// the roi is where the picture is taken from with the camera 
        /// </summary>
        public double RoiCenterX { get => _roiCenterX; set { if (SetProperty(ref _roiCenterX, value, nameof(RoiCenterX))) { UpdateDisplayedCenterWorld(); } UpdateRoiMat(); } }

        /// <summary>
        /// y coordinate of the region mif interest,
        /// the roi is where the picture is taken from with the camera 
        /// </summary>
        public double RoiCenterY { get => _roiCenterY; set { if (SetProperty(ref _roiCenterY, value, nameof(RoiCenterY))) { UpdateDisplayedCenterWorld(); } UpdateRoiMat(); } }

        /// <summary>
        /// Z coordinate of the region mif interest,
        /// the roi is where the picture is taken from with the camera 
        /// </summary>
        public double RoiCenterZ { get => _roiCenterZ; set { if (SetProperty(ref _roiCenterZ, value, nameof(RoiCenterZ))) { UpdateDisplayedCenterWorld(); } UpdateRoiMat(); } }

        /// <summary>
        /// width of the region of interest containing the part of the image
        /// that should be transformed into one picture 
        /// </summary>
        public double RoiWidth { get => _roiWidth; set { if (SetProperty(ref _roiWidth, value, nameof(RoiWidth))) { UpdateDisplayedCenterWorld(); } UpdateRoiMat(); } }

        /// <summary>
        /// height of the region of interest containing the part of the image
        /// that should be transformed into one picture 
        /// </summary>
        public double RoiHeight { get => _roiHeight; set { if (SetProperty(ref _roiHeight, value, nameof(RoiHeight))) { UpdateDisplayedCenterWorld(); } UpdateRoiMat(); } }

        /// <summary>
        /// color of the region of interest overlay on the Iso Laser Workspace
        /// </summary>
        public Color ObjectColor { get => _objectColor; set { if (SetProperty(ref _objectColor, value, nameof(ObjectColor))) { UpdateDisplayedCenterWorld(); } } }

        /// <summary>
        /// Defines whether the roi displayed on the Iso Laser Workspace should use the pen color.
        /// </summary>
        public bool UsePenColor
        {
            get => _usePenColor;
            set
            {
                if (SetProperty(ref _usePenColor, value, nameof(UsePenColor)))
                {
                    UpdateDisplayedCenterWorld();
                }
            }
        }

        /// <summary>
        /// visibliility property of the workspace roi z coord textbox
        /// </summary>
        public Visibility RoiZCoordVisibility => CameraDeviceSelected?.ScanHead?.FieldSize.z > 0 ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// gets or sets the label of the roi center
        /// only changes with changing Visibility of ROIZCoord
        /// </summary>
        public string RoiCenterLabel => RoiZCoordVisibility == Visibility.Collapsed ?
            GUIResources.ClickAndTeachTakeImageRoiCenter2D : GUIResources.ClickAndTeachTakeImageRoiCenter3D;

        /// <summary>
        /// center of the roi in scannerfield world coordinates
        /// </summary>
        public dvec3 CenterInScanfieldWorld
        {
            get => _displayedCenterInScanfieldWorld;
            set => SetProperty(ref _displayedCenterInScanfieldWorld, value, nameof(CenterInScanfieldWorld));
        }

        /// <summary>
        /// center of the roi in the world coordinates of the main thread
        /// </summary>
        private dvec3 _displayedCenterInWorkspaceWorld;

        public dvec3 WorkspaceScanfieldOffset { get => _workspaceOffset; private set => _workspaceOffset = value; }

        /// <summary>
        /// size of the roi in world coordinates
        /// </summary>
        public dvec3 SizeWorld => new(RoiWidth, RoiHeight, 0);

        /// <summary>
        /// contains the currently appended transformations alpha, beta, gamma
        /// </summary>
        public (dvec3 alpha, dvec3 beta, double gamma) CurrentProcessTransformation
        {
            get => _currentProcessTransformation;
            set
            {
                SetProperty(ref _currentProcessTransformation, value, nameof(CurrentProcessTransformation));

                // A warning is shown whenever the transformation differs from the identity,
                // meaning zero offset, scale of ones and zero rotation.
                if ((_currentProcessTransformation.Item1 != dvec3.Zero)
                    || (_currentProcessTransformation.Item2 != dvec3.Ones)
                    || (_currentProcessTransformation.Item3 != 0.0))
                {
                    ProcTrafoWarningVisibility = Visibility.Visible;
                }
                else
                {
                    ProcTrafoWarningVisibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// visibility property of a warning if the process trafo is not standard
        /// </summary>
        public Visibility ProcTrafoWarningVisibility { get => _trafoWarningVisibility; set => SetProperty(ref _trafoWarningVisibility, value, nameof(ProcTrafoWarningVisibility)); }

        /// <summary>
        /// if true, the rectangle on the lasible object is in picking mode
        /// </summary>
        public bool IsPickingMode
        {
            get => _isPickingMode;
            set
            {
                // The selection mode event fires on every set, even when the value does not
                // change.
                SetProperty(ref _isPickingMode, value, nameof(IsPickingMode));
                RaisePropertyChanged(nameof(ToggleButtonForegroundColor));
                StartSelectionModeHandler(IsPickingMode);
            }
        }

        /// <summary>
        /// changes the color of the toolbar button indicating if the picking mode is active
        /// </summary>
        public SolidColorBrush ToggleButtonForegroundColor
        {
            get
            {
                // The same brush instance is recolored and returned, so every binding to it shows
                // the current state.
                if (IsPickingMode) _colorBrush.Color = Colors.Red;
                else _colorBrush.Color = Colors.Black;
                return _colorBrush;
            }
        }

        /// <summary>
        /// true if the workspace overlay is visible, otherwise false
        /// </summary>
        public bool WorkspaceOverlayEnabled { get => _workspaceOverlayEnabled; set { if (SetProperty(ref _workspaceOverlayEnabled, value, nameof(WorkspaceOverlayEnabled))) { UpdateDisplayedCenterWorld(); } } }

        /// <summary>
        /// alpha of the workspace overlay
        /// </summary>
        public double WorkspaceOverlayAlpha { get => VisibilityAlpha != Visibility.Visible ? 0 : _workspaceOverlayAlpha; set { if (SetProperty(ref _workspaceOverlayAlpha, value, nameof(WorkspaceOverlayAlpha))) { UpdateDisplayedCenterWorld(); } } }

        /// <summary>
        /// line thickness of the workspace overlay
        /// </summary>
        public double WorkspaceOverlayLineThickness { get => _workspaceOverlayLineThickness; set { if (SetProperty(ref _workspaceOverlayLineThickness, value, nameof(WorkspaceOverlayLineThickness))) { UpdateDisplayedCenterWorld(); } } }

        /// <summary>
        /// filepath where the picture will be stored (only used when OneFilePerWorkspace is true,
        /// and for defining the saved folder and filename when adding multiple picutre element to a job)
        /// </summary>
        public string ImageFilePath
        {
            get => _imageFilePath;
            set
            {
                SetProperty(ref _imageFilePath, value, nameof(ImageFilePath));
                NotifyFilenamePropertiesUpdate();
            }
        }

        /// <summary>
        /// filename of the file where the picture will be stored (only used when OneFilePerWorkspace is true,
        /// and for defining the saved folder and filename when adding multiple picutre element to a job)
        /// </summary>
        public string ImageFileName
        {
            get => _imageFilename;
            set
            {
                SetProperty(ref _imageFilename, value, nameof(ImageFileName));
                NotifyFilenamePropertiesUpdate();
            }
        }

        /// <summary>
        /// gets dictionary of different formats for dates for selectable filename suffix
        /// </summary>
        public Dictionary<string, string> DateStrings => DateTextGenerator.DateStrings;

        /// <summary>
        /// gets or sets the select format in combobox
        /// </summary>
        public KeyValuePair<string, string> SelectedDateFormat
        {
            get => _selectedDateFormat;
            set
            {
                // The setter returns early when the value is equal. This breaks the loop with
                // DateFormat, whose setter assigns this property again.
                if (!_selectedDateFormat.Equals(value))
                {
                    SetProperty(ref _selectedDateFormat, value, nameof(SelectedDateFormat));
                    RaisePropertyChanged(nameof(IsCustomDateFormat));

                    //update DateFormat only if not empty
                    if (!string.IsNullOrEmpty(_selectedDateFormat.Value))
                    {
                        DateFormat = _selectedDateFormat.Value;
                    }
                }
            }
        }

        /// <summary>
        /// gets or sets the format of the date editbox
        /// </summary>
        public string DateFormat
        {
            get => _dateFormat;
            set
            {
                SetProperty(ref _dateFormat, value, nameof(DateFormat));
                var results = DateStrings.FirstOrDefault(x => x.Value == _dateFormat);
                // A format that appears in no entry of the dictionary falls back to the entry
                // whose value equals that of "DateNotSpecified". That key must exist, or the
                // indexer throws.
                if (results.Equals(default(KeyValuePair<string, string>)) || results.Key == null)
                {
                    results = DateStrings.FirstOrDefault(x => x.Value == DateStrings["DateNotSpecified"]);
                }
                SelectedDateFormat = results;
                NotifyFilenamePropertiesUpdate();
            }
        }

        /// <summary>
        /// is true if the user selects a custom string, in that case the textbox for the user input is visible.
        /// otherwise daynames and date are selected.
        /// </summary>
        public bool IsCustomDateFormat => string.IsNullOrEmpty(SelectedDateFormat.Value);

        /// <summary>
        /// gets the generated image Filename to show in tooltip
        /// </summary>
        public string ToolTipFileName => TakeImageAutomation.FileNameWithDate(ImageFileName, DateFormat);

        /// <summary>
        /// gets the generated path of the image file to show in tooltip
        /// </summary>
        public string ToolTipFilePath => Path.Combine(ImageFileDirectory, TakeImageAutomation.FileNameWithDate(ImageFileName, DateFormat));

        /// <summary>
        /// gets the file directory to show the folder in tooltip
        /// </summary>
        public string ImageFileDirectory => string.IsNullOrEmpty(ImageFilePath) ? string.Empty : Path.GetDirectoryName(ImageFilePath);

        /// <summary>
        /// scancontroller needed for determining the FoV 
        /// </summary>
        public BaseScanController[] ScanController { get => _scanController; internal set => _scanController=value; }
        #endregion

        /// <summary>
        /// visibility of the alpha slider and textbox according to the command checkbox
        /// </summary>
        public Visibility VisibilityAlpha { get => _visibilityAlpha; set => SetProperty(ref _visibilityAlpha, value, nameof(VisibilityAlpha)); }

        private void NotifyFilenamePropertiesUpdate()
        {
            RaisePropertyChanged(nameof(ToolTipFileName));
            RaisePropertyChanged(nameof(ToolTipFilePath));
            RaisePropertyChanged(nameof(ImageFileDirectory));
        }

        /// <summary>
        /// computes the Roi mat which should be shown in the live view
        /// </summary>
        internal void UpdateRoiMat(bool bShowRegion = true)
        {
            var customElements = new List<CustomJobElementData>();

            dmat4 fieldAndProcessTrafo = default;

            // Without a picked ROI or a selected camera there is nothing to frame, so the
            // workspace overlay is not updated and the stored camera field size stays as it was.
            if (!_roiPicked || _cameraDeviceSelected is null)
            {
                return;
            }

            // convert roi to Scanner-Field World coordinates
            _displayedCenterInWorkspaceWorld.x = RoiCenterX;
            _displayedCenterInWorkspaceWorld.y = RoiCenterY;
            _displayedCenterInWorkspaceWorld.z = RoiCenterZ;

            // --> region including offsets, relative to scanfield!
            CenterInScanfieldWorld = _displayedCenterInWorkspaceWorld - WorkspaceScanfieldOffset;

            if (bShowRegion && CameraDeviceSelected is not null)
            {
                // The rectangle is only added when bShowRegion is true. Otherwise the event below
                // still fires, but with an empty list.
                fieldAndProcessTrafo = CameraDeviceSelected.GetFieldAndProcessTrafo(false);

                // to display an image of a roi we have to set a rectangle
                // with the center and the size of the roi
                var roi = RegionOfInterestHelper.CreateAreaJobElementData(_displayedCenterInWorkspaceWorld, SizeWorld, 0.0, RegionOfInterestHelper.DefaultColor, 1.0, fieldAndProcessTrafo);
                customElements.Add(roi);
            }

            // calc the field size that we have to take a picture from
            var region = new WorkspaceRegion
            {
                CenterInWorkspaceWorld = new(RoiCenterX, RoiCenterY, RoiCenterZ),
                WorkspaceScanfieldOffset = WorkspaceScanfieldOffset,
                SizeWorld = new(RoiWidth, RoiHeight, 0)
            };
            (dvec3 startWorld, dvec3 endWorld) = region.GetTilingRectangle();

            // get size of the camera field
            _cameraFieldSizeRounded = TakeImageAutomation.CalcCameraFieldSize(_cameraDeviceSelected, startWorld, endWorld);

            RaisePropertyChanged(nameof(LabelReduceCameraSize));
            // This is raised even when customElements is empty, and subscribers receive that empty
            // list.
            ShowRegionOfInterestOnWorkspace?.Invoke(this, new ClickAndTeachShowWorkspaceRegionArgument(customElements));

        }

        public string LabelReduceCameraSize => string.Format(CultureInfo.InvariantCulture, GUIResources.ClickAndTeachTakeImageReduceCameraImageSize, _cameraFieldSizeRounded.Width, _cameraFieldSizeRounded.Height);

        /// <summary>
        /// method that handles calculating the selected region of interest using the rectangle on the workspace isolinear
        /// </summary>
        public void OnClickAndTeachSelectionRectangleCalculated(object sender, ClickAndTeachSelectionRectangleCalculatedArgument arg)
        {
            if ((CameraDeviceSelected != null) && IsPickingMode)
            {
                // If SizeWorld contains a valid value we use this for setting width and height of the roi image.
                // Only if SizeWorld has no valid value e.g. hatching was selected from toolbar we use the specified roi width and height
                dvec2? sizeWorld = arg.SizeWorld;
                // If the selection gives no size, the size already entered is used only when both
                // width and height are positive. Otherwise the camera field size is used, or 0
                // when the camera reports none.
                dvec2 sizeAutoomation = new(RoiWidth, RoiHeight);
                if (!sizeWorld.HasValue)
                {
                    if ((sizeAutoomation.x > 0) && (sizeAutoomation.y > 0))
                    {
                        sizeWorld = sizeAutoomation;
                    }
                    else
                    {
                        // The null-conditional operators here can never take effect, because the
                        // enclosing check already ensures a camera is selected.
                        sizeWorld = new(CameraDeviceSelected?.FieldWidthWorld ?? 0, CameraDeviceSelected?.FieldHeightWorld ?? 0);
                    }
                }

                // prevent output of selection rectangle
                _roiPicked = false;

                // center of the roi in world coordinates -> build the roi around it with roiwidth and roihiehgt
                _displayedCenterInWorkspaceWorld = arg.PointWorld; //..including workspace offset
                CenterInScanfieldWorld = arg.PointScannerWorld; // ..without workspace offset

                // calculate offsets
                WorkspaceScanfieldOffset = _displayedCenterInWorkspaceWorld - CenterInScanfieldWorld;

                RoiCenterX = _displayedCenterInWorkspaceWorld.x;
                RoiCenterY = _displayedCenterInWorkspaceWorld.y;
                RoiCenterZ = _displayedCenterInWorkspaceWorld.z;

                // The height is assigned before the width, but because the flag is still false
                // neither setter computes a ROI.
                RoiHeight = sizeWorld.Value.y;
                RoiWidth = sizeWorld.Value.x;

                if (AutoResetPickingMode)
                {
                    // This assignment also raises StartSelectionMode with the default mode, which
                    // ends the single-click selection on the workspace.
                    IsPickingMode = false;
                }
                _roiPicked = true;

                // This is the single recomputation, made with the center, size and offset all
                // already set.
                UpdateRoiMat();
            }
        }

        /// <summary>
        /// result also includes offsets
        /// </summary>
        private WorkspaceRegion WorkspaceRegion
        {
            get
            {
                // A new region is built from the current center, offset and size on each read, so
                // it always reflects the latest ROI values.
                return new WorkspaceRegion(_displayedCenterInWorkspaceWorld, WorkspaceScanfieldOffset, SizeWorld, 0);
            }
        }

        /// <summary>
        /// import workspace isolinear image from main into live image of the camera.
        /// this method is only used when overlay is found enabled in automation editor.
        /// redraw of the overlayed image is slowing program.
        /// </summary>
        public void OnClickAndTeachWorkspaceToImageRendered(object sender, ClickAndTeachWorkspaceRenderedArgument arg)
        {
            // Only the render result of the most recent request is used. Results from an older
            // request, or results that arrive before a camera section exists, are ignored.
            if (_cameraMatSection is null || arg.ImageId != _currentRenderRequestId)
            {
                return;
            }

            var workspaceMat = MatExtension.CreateFromByteArray(arg.ImageBytes);
            // The ROI rectangle on the camera field is cut out of the rendered workspace image, so
            // that the overlay lines up with the camera section.
            _cameraMatRoi = new Mat(workspaceMat, _roiOnCameraField);
            ApplyWorkspaceOverlay();
        }

        private void ApplyWorkspaceOverlay()
        {
            // When there is no camera section or overlay to combine, the live image is cleared
            // instead of showing something stale.
            if (!_roiPicked || _cameraMatSection is null || _cameraMatRoi is null)
            {
                UpdateDisplayedCenterWorld();
                return;
            }

            Mat matToDisplay = _cameraMatSection;
            if (WorkspaceOverlayEnabled)
            {
                // The overlay is blended with WorkspaceOverlayAlpha. That value reads as 0 while
                // VisibilityAlpha is not Visible.
                matToDisplay = TakeImageAutomation.OverlayWorkspace(_cameraMatSection, _cameraMatRoi, WorkspaceOverlayAlpha);
            }

            // Event results may arrive outside the UI thread, so the bitmap is assigned through
            // the image control's dispatcher. If the control is null, nothing is shown.
            _imageControl?.Dispatcher.Invoke(() =>
            {
                LiveViewImage = BasePluginCamera.CreateBitmapSourceFromMat(matToDisplay);
            });
        }

        /// <summary>
        /// Changes the selection behaviour of the isolinear rectangle (after this one click is possible)
        /// Only started when clicked on roi Pick button.
        /// </summary>
        /// <param name="pickingMode"></param>
        private void StartSelectionModeHandler(bool pickingMode)
        {
            this.StartSelectionMode?.Invoke(this, new ClickAndTeachSelectionModeArgument()
            {
                NewMode = pickingMode ? RectangleSelectionMode.Single : RectangleSelectionMode.Default
            });
        }

        #region CommandClicks

        /// <summary>
        /// dialog to find the path and the new filename for a value
        /// </summary>
        private void CommandFindFile_Click(object sender, RoutedEventArgs e)
        {
            var saveFileDialog = new ObrotorSaveFileDialog
            {
                Dialog =
                {
                    Title = CameraGUIResources.TakeImageAutomationFileDialogTitle,
                    DefaultFileName = ImageFileName,
                    InitialDirectory = ImageFileDirectory
                },
                Filter = GUIResources.ClickAndTeachTakeImageFilter
            };
            if (saveFileDialog.ShowDialog())
            {
                //get filename and path
                ImageFilePath = saveFileDialog.FileName; // full path and filename plus extension
                ImageFileName = Path.GetFileNameWithoutExtension(ImageFilePath); //filename without extension
            }
        }

        /// <summary>
        /// set the ROI to the dimensions of the camera image
        /// </summary>
        private void CommandSetRoiSizeFromCameraResolution_Click(object sender, RoutedEventArgs e)
        {
            // When no camera is selected, both values become 0.
            RoiWidth = CameraDeviceSelected?.FieldWidthWorld ?? 0;
            RoiHeight = CameraDeviceSelected?.FieldHeightWorld ?? 0;
        }

        /// <summary>
        /// Reset process trafo.
        /// In the official workflow, trafos added in the job are already defined.
        /// Process trafos are not added by user afterwards, so no need to consider.
        /// </summary>
        private void CommandResetProcessTrafo_Click(object sender, RoutedEventArgs e)
        {
            // need to reset locally defined process transformation
            ClickAndTeachViewModel.Instance.SetProcessTrafo(dvec3.Zero, dvec3.Ones, 0.0);
        }

        private void TakeImageAutomationSettingsView_Loaded(object sender, RoutedEventArgs e)
        {
            // This only runs while auto-reset is still on. Holding left Shift when the view loads
            // keeps picking mode active after each pick, and once it has been turned off it stays
            // off.
            if (AutoResetPickingMode)
            {
                // above code is executed before value is updated and Keyboard.IsKeyDown gives always true after first usage
                AutoResetPickingMode = !Keyboard.IsKeyDown(Key.LeftShift); // for reapplying selection mode
            }

            // in case toggle states are synchronized paint an updated overlay
            _roiPicked = true;
            UpdateRoiMat();
        }

        private void TakeImageAutomationSettingsView_OnUnloaded(object sender, RoutedEventArgs e)
        {
            // When the view unloads, the workspace selection is set back to the default mode, and
            // the camera's Initialized handler is removed.
            StartSelectionModeHandler(false);

            if (CameraDeviceSelected is not null)
            {
                CameraDeviceSelected.Initialized -= OnCameraDeviceSelectedInitialized;
            }
        }

        private void CommandResizeRoi_Click(object sender, RoutedEventArgs e)
        {
            (dvec3 startWorld, dvec3 endWorld) = WorkspaceRegion.GetTilingRectangle();
            // The handler removes itself when the Finished event arrives, so each click subscribes
            // only once per tiling run.
            ClickAndTeachViewModel.Instance.HandlePickingEvent += OnTileRoiPickingEvent;
            ClickAndTeachViewModel.Instance.TileRoi(startWorld, endWorld, false);
        }

        private void OnTileRoiPickingEvent(object sender, ClickAndTeachPickingEventArg e)
        {
            if (e.Type == ClickAndTeachPickingEventArg.Types.Finished)
            {
                ClickAndTeachViewModel.Instance.HandlePickingEvent -= OnTileRoiPickingEvent;

                (_roiOnCameraField, _cameraMatSection, _roiImageSizeReduced) = TakeImageAutomation.CreateRoiImage(_cameraDeviceSelected, WorkspaceRegion, WorkspaceOverlayEnabled);

                if (WorkspaceOverlayEnabled)
                {
                    // create current iso workspace overlay, used in new roi image
                    ClickAndTeachRenderWorkspaceToImageArgument requestArg = new()
                    {
                        ImageSize = _roiImageSizeReduced,
                        StrokeThickness = WorkspaceOverlayLineThickness,
                        ForegroundColor = UsePenColor ? null : ObjectColor
                    };
                    // The ID of this request is remembered so that
                    // OnClickAndTeachWorkspaceToImageRendered accepts only this result.
                    _currentRenderRequestId = requestArg.ImageId;
                    RenderWorkspaceToImage?.Invoke(this, requestArg);
                }
                else
                {
                    _imageControl?.Dispatcher?.Invoke(RenderCameraImage);
                }
            }
        }

        /// <summary>
        /// clears the live view image after a changed roi or overlay setting
        /// </summary>
        private void UpdateDisplayedCenterWorld() => _imageControl?.Dispatcher.Invoke(ClearLiveImage);

        private void RenderCameraImage() => LiveViewImage = BasePluginCamera.CreateBitmapSourceFromMat(_cameraMatSection);

        private void ClearLiveImage() => LiveViewImage = null;
        #endregion
        public string GetHelpID() => "KCAUG";

        private void RadColorPicker_Loaded(object sender, RoutedEventArgs e)
        {
            var picker = sender as RadColorPicker;
            // When the toggle button is not found, the template is left as it is.
            var color = picker.ChildrenOfType<RadToggleButton>().FirstOrDefault();
            if (color == null)
            {
                return;
            }

            color.Visibility = Visibility.Collapsed;
            var buttonColor = picker.ChildrenOfType<RadButton>().First();
            buttonColor.Padding = new Thickness(0);
            buttonColor.Margin = new Thickness(0);
            buttonColor.BorderThickness = new Thickness(0);
            buttonColor.Background = new SolidColorBrush(Colors.Transparent);
        }

        private void RadColorPicker_Click(object sender, RoutedEventArgs e)
        {
            var picker = (RadColorPicker)sender;
            picker.IsDropDownOpen = !picker.IsDropDownOpen;
        }

        private void ColorButtonEdit_OnClick(object sender, RoutedEventArgs e)
        {
            var picker = ((Button)sender).ParentOfType<RadColorPicker>();
            var stackPanel = (StackPanel)picker.AdditionalContent;
            var panel = stackPanel.ChildrenOfType<StackPanel>().First();
            var button = stackPanel.ChildrenOfType<Button>().First();

            ShowMoreColorsPanel(picker);
            panel.Visibility = Visibility.Visible;
            button.Visibility = Visibility.Collapsed;
        }

        private void ColorButtonOk_Click(object sender, RoutedEventArgs e)
        {
            var picker = ((Button)sender).ParentOfType<RadColorPicker>();
            ShowMoreColorsPanel(picker);
            var stackPanel = (StackPanel)picker.AdditionalContent;
            var panel = stackPanel.ChildrenOfType<StackPanel>().First();
            var button = (Button)stackPanel.ChildrenOfType<Button>().First();
            var editor = panel.ChildrenOfType<RadColorEditor>().First();
            button.Visibility = Visibility.Visible;
            panel.Visibility = Visibility.Collapsed;
            picker.SelectedColor = editor.SelectedColor;
            picker.IsDropDownOpen = false;
        }

        private void ColorButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            var picker = ((Button)sender).ParentOfType<RadColorPicker>();
            ShowMoreColorsPanel(picker);
            var stackPanel = (StackPanel)picker.AdditionalContent;
            var panel = stackPanel.ChildrenOfType<StackPanel>().First();
            var button = stackPanel.ChildrenOfType<Button>().First();
            button.Visibility = Visibility.Visible;
            panel.Visibility = Visibility.Collapsed;
        }

        private void ShowMoreColorsPanel(RadColorPicker picker)
        {
            var resolveButton = picker.ChildrenOfType<RadSplitButton>().First();
            (resolveButton.DropDownContent, picker.AdditionalContent) =
                (picker.AdditionalContent, resolveButton.DropDownContent);
        }
    }
}

/*
 * Code-behind for the camera emulator's settings and calibration view, with a CameraEmulator as
 * its DataContext. Bindable properties mirror the emulator's state and push changes into the
 * embedded InfoUserControl and CalibrationUserControl. A 100 ms DispatcherTimer runs between the
 * Loaded and Unloaded handlers and polls the emulator's IsDirty flag to refresh the field-size
 * values and the calibration panel. Button handlers scan and connect cameras, build the scan-head
 * list and load the emulator's source picture. Changing the selected scan head re-initialises the
 * calibration data set, and a static flag suppresses that handler while the code itself changes
 * the selection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using OBNELIN.Marker.CamerasPlugin.Properties;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.MarkerPlugin.Devices.ScanHead;
using OBNELIN.Shared.GUI;

namespace OBNELIN.Marker.CamerasPlugin.Emulator;

/// <summary>
/// Interaction logic for CameraEmulatorSettingsView.xaml
/// </summary>
public partial class CameraEmulatorSettingsView : BaseBindableView, ITabbedView, IHelpView
{
    /// <summary>
    /// Raised by OnTabSelectionChanged with the new main tab index each time MainTabIndex is set.
    /// </summary>
    public event Action<int> ActiveTabIndexChanged;

    public Action<int> AddScanHead { get; set; }

    /// <summary>
    /// Resolves to null when the DataContext is anything other than a CameraEmulator; OnUpdateEvent
    /// returns early in that case.
    /// </summary>
    private CameraEmulator CameraEmulator => DataContext as CameraEmulator;

    public Action<BaseDeviceController, Action> ShowDevice { get; set; }

    internal IDeviceManager DeviceManager { get; set; }

    public InfoGuiData InfoGuiData
    {
        get => _InfoGuiData;

        set
        {
            SetProperty(ref _InfoGuiData, value);
            // Dispatcher.Invoke runs the assignment synchronously on the view's UI thread, so this
            // setter may be called from another thread; the Func cast lets the assignment
            // expression serve as the lambda's result.
            Dispatcher.Invoke((Func<InfoGuiData>)(() => InfoUserControl.CameraInfo = _InfoGuiData));
        }
    }
    public CalibrationGuiData CalibrationGuiData
    {
        get => _CalibrationGuiData;

        set
        {
            SetProperty(ref _CalibrationGuiData, value);
            // The value is shared by reference with the calibration control, and its Camera is
            // read right after, so the value must not be null.
            CalibrationUserControl.CalibrationGuiData = _CalibrationGuiData;
            CalibrationUserControl.Camera = _CalibrationGuiData.Camera;
        }
    }
    public string CameraID
    {
        get => _CameraID;

        set => SetProperty(ref _CameraID, value);
    }
    public VirtualCameraDeviceInfo CameraInfo
    {
        get => _CameraInfo;

        set
        {
            SetProperty(ref _CameraInfo, value);
            // Adds the info to CameraInfos when its DisplayID is not listed yet and updates the
            // combo box selection.
            AddCameraInfo(value, true);

            // A null info gives an empty ID; the ID is copied into InfoGuiData, so InfoGuiData
            // must already be set before CameraInfo is assigned.
            CameraID = (_CameraInfo == null) ? "" : _CameraInfo.DisplayID;
            InfoGuiData.ConnectionID = CameraID;
            RaisePropertyChanged("IsConnectButtonEnabled");
        }
    }
    public ObservableCollection<VirtualCameraDeviceInfo> CameraInfos
    {
        get => _CameraInfos;

        set => SetProperty(ref _CameraInfos, value);
    }
    public bool IsConnectButtonEnabled => true;

    public ObservableCollection<BaseScanHead> ScanHeads
    {
        get => scanHeads;

        private set => scanHeads = value;
    }

    public int MainTabIndex
    {
        get => mainTabIndex;

        set
        {
            SetProperty(ref mainTabIndex, value);
            // Each set re-fits the window and raises ActiveTabIndexChanged.
            OnTabSelectionChanged();
        }
    }

    public bool AutoConnect
    {
        get => autoConnect;

        set => SetProperty(ref autoConnect, value);
    }
    /// <summary>
    /// When true, a scan-head change keeps the existing calibration data without asking; when false
    /// and a previous head was selected, the user is asked first. It is also passed to
    /// InitializeCalibrationDataSet.
    /// </summary>
    public bool IsDictionaryToKeep { get; set; } = true;

    public BaseScanHead ScanHead
    {
        get => _ScanHead;

        set
        {
            // The previous head is recorded on every set, including null, so that
            // AskIfDataShallBeDeleted can put it back when the user cancels.
            oldScanHead = _ScanHead;
            SetProperty(ref _ScanHead, value);
        }
    }
    public bool IsScanHeadAssigned
    {
        get => _IsScanHeadAssigned;

        set => SetProperty(ref _IsScanHeadAssigned, value);
    }
    public bool HasScanHeadLensMounted
    {
        get => _HasScanHeadLensMounted;

        set
        {
            SetProperty(ref _HasScanHeadLensMounted, value);
            // Forwarded straight to the emulator, so a CameraEmulator must be bound.
            CameraEmulator.HasScanHeadLensMounted = value;
        }
    }
    public int BigPictureRotation
    {
        get => _BigPictureRotation;

        set => SetProperty(ref _BigPictureRotation, value);
    }
    public Visibility LoadButtonVisibility
    {
        get => loadButtonVisibility;
        set => SetProperty(ref loadButtonVisibility, value);
    }
    public double DownscaleFactor
    {
        get => downscaleFactor;

        set => SetProperty(ref downscaleFactor, value);
    }
    public bool IsConnected
    {
        get => _IsConnected;

        set
        {
            SetProperty(ref _IsConnected, value);
            // IsNotConnected is derived from IsConnected, so it needs its own notification.
            RaisePropertyChanged("IsNotConnected");
        }
    }
    public bool IsCalibrationEnabled
    {
        get => _IsCalibrationEnabled;

        set => SetProperty(ref _IsCalibrationEnabled, value);
    }
    public bool IsNotConnected => !IsConnected;

    public int FieldWidthPixel
    {
        get => fieldWidthPixel;

        set
        {
            SetProperty(ref fieldWidthPixel, value);
            CalibrationUserControl.FieldWidthPixel = fieldWidthPixel;
            // The world width is the world size of one pixel times the pixel count; for example,
            // 0.01 per pixel and 640 pixels give 6.4. Both derived properties are then notified.
            CalibrationUserControl.CalibrationGuiData.FieldWidthWorld = CalibrationUserControl.CalibrationGuiData.PixelWidthWorld * fieldWidthPixel;
            RaisePropertyChanged("PixelWidthHeightWorld");
            RaisePropertyChanged("IsResetButtonEnabled");
        }
    }
    public int FieldWidthMinPixel
    {
        get => fieldWidthMinPixel;

        set => SetProperty(ref fieldWidthMinPixel, value);
    }
    public int FieldWidthMaxPixel
    {
        get => fieldWidthMaxPixel;

        set => SetProperty(ref fieldWidthMaxPixel, value);
    }
    public int FieldHeightPixel
    {
        get => fieldHeightPixel;

        set
        {
            SetProperty(ref fieldHeightPixel, value);
            CalibrationUserControl.FieldHeightPixel = fieldHeightPixel;
            // Same derivation for the height; for example, 0.01 per pixel and 480 pixels give 4.8.
            CalibrationUserControl.CalibrationGuiData.FieldHeightWorld = CalibrationUserControl.CalibrationGuiData.PixelHeightWorld * fieldHeightPixel;
            RaisePropertyChanged("PixelWidthHeightWorld");
            RaisePropertyChanged("IsResetButtonEnabled");
        }
    }
    public int FieldHeightMinPixel
    {
        get => fieldHeightMinPixel;

        set => SetProperty(ref fieldHeightMinPixel, value);
    }
    public int FieldHeightMaxPixel
    {
        get => fieldHeightMaxPixel;

        set => SetProperty(ref fieldHeightMaxPixel, value);
    }
    /// <summary>
    /// True as soon as either dimension differs from its maximum; with a 1280×1024 maximum and a
    /// width of 1000, reset is enabled.
    /// </summary>
    public bool IsResetButtonEnabled => FieldWidthPixel != FieldWidthMaxPixel || FieldHeightPixel != FieldHeightMaxPixel;

    internal BasePluginCamera.CalibrationDataSetClass CalibrationDataSet
    {
        get => CalibrationUserControl.CalibrationGuiData.CalibrationDataSet;
        set
        {
            CalibrationUserControl.CalibrationGuiData.CalibrationDataSet = value;
            // After the data set is replaced, the rectification fields are refilled starting from
            // the top-left position.
            CalibrationUserControl.PutRectificationDataIntoGuiFields(RectificationPositionEnum.TopLeft);
        }
    }

    public IConfigurationManager ConfigurationManager
    {
        get => CalibrationUserControl.ConfigurationManager;
        set => CalibrationUserControl.ConfigurationManager = value;
    }

    public bool IsReadingFromGuiForbidden
    {
        get
        {
            // With no calibration data, reading from the GUI counts as forbidden, and the setter
            // has no effect.
            if (CalibrationGuiData != null)
            {
                return CalibrationGuiData.IsReadingFromGuiForbidden;
            }
            return true;
        }
        set
        {
            if (CalibrationGuiData != null)
            {
                CalibrationGuiData.IsReadingFromGuiForbidden = value;
            }
        }
    }

    public int PenNumber => CalibrationUserControl.GetPenNumberFromPenIndex();

    /// <summary>
    /// Static, so it is shared by every instance of this view, not just the current one.
    /// </summary>
    private static bool disableGridSelectionChanged = false;

    private BaseScanHead oldScanHead = null;

    private InfoGuiData _InfoGuiData;
    private CalibrationGuiData _CalibrationGuiData;
    private string _CameraID;
    private VirtualCameraDeviceInfo _CameraInfo;
    private ObservableCollection<VirtualCameraDeviceInfo> _CameraInfos;
    private int mainTabIndex;
    private bool autoConnect;
    private BaseScanHead _ScanHead;
    private bool _IsScanHeadAssigned;
    private bool _HasScanHeadLensMounted;
    private int _BigPictureRotation;
    private Visibility loadButtonVisibility = Visibility.Collapsed;
    private double downscaleFactor = 0.1;
    private bool _IsConnected;
    private bool _IsCalibrationEnabled;
    private int fieldWidthPixel;
    private int fieldWidthMinPixel;
    private int fieldWidthMaxPixel;
    private int fieldHeightPixel;
    private int fieldHeightMinPixel;
    private int fieldHeightMaxPixel;

    private readonly System.Windows.Threading.DispatcherTimer updateTimer = new System.Windows.Threading.DispatcherTimer();
    private ObservableCollection<BaseScanHead> scanHeads = new ObservableCollection<BaseScanHead>();


    public CameraEmulatorSettingsView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;

        updateTimer.Tick += OnUpdateEvent;
        // 100 ms polling interval; the timer is started in OnRootLoaded and stopped in
        // OnRootUnloaded.
        updateTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
    }

    private void OnUpdateEvent(object sender, EventArgs e)
    {
        if (this.CameraEmulator == null)
        {
            return;
        }

        // The flag is cleared before refreshing, so a change flagged during the refresh is picked
        // up on the next tick.
        if (this.CameraEmulator.IsDirty)
        {
            this.CameraEmulator.IsDirty = false;
            ShowCameraData(this.CameraEmulator);
            CalibrationUserControl.ShowCameraData();
            CalibrationUserControl.CalibrationGuiData.SetButtonStates(this.CameraEmulator);
        }
    }

    internal void ShowCameraData(BasePluginCamera camera)
    {
        // Min and max are set before the current value because the pixel setters raise
        // IsResetButtonEnabled, which compares against the maximum; setting the value last lets
        // that check see the new maximum.
        this.ScanHead = camera.ScanHead;
        this.FieldWidthMinPixel = camera.FieldWidthMinPixel;
        this.FieldWidthMaxPixel = camera.FieldWidthMaxPixel;
        this.FieldWidthPixel = camera.FieldWidthPixel;
        this.FieldHeightMinPixel = camera.FieldHeightMinPixel;
        this.FieldHeightMaxPixel = camera.FieldHeightMaxPixel;
        this.FieldHeightPixel = camera.FieldHeightPixel;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Resyncs the connection state whenever a new emulator is bound.
        IsConnected = CameraEmulator.IsConnected;
    }

    private void OnTabSelectionChanged()
    {
        // Resetting SizeToContent lets the window re-fit the size of the newly shown tab.
        Window window = Window.GetWindow(this);
        if (window != null)
        {
            window.SizeToContent = SizeToContent.WidthAndHeight;
        }
        ActiveTabIndexChanged?.Invoke(mainTabIndex);
    }

    public string GetHelpID()
    {
        // Tab 0 maps to the emulator help topic; any other tab maps to the calibration topic.
        if (MainTabControl.SelectedIndex == 0)
        {
            return "nameddest_Chapter_Camera-emulator";
        }
        return "nameddest_Chapter_Calibration";
    }

    private void OnScanCameras(object sender, RoutedEventArgs e)
    {
        // The cursor is saved and shown as busy while the emulator lists its cameras, then
        // restored.
        Cursor current = Cursor;
        Cursor = Cursors.Wait;
        List<VirtualCameraDeviceInfo> list = CameraEmulator.RetrieveCameraInfos();
        CameraInfos = new ObservableCollection<VirtualCameraDeviceInfo>(list);
        // The first entry is selected and copied into CameraInfo; that setter's AddCameraInfo then
        // finds the entry already listed.
        cameraComboBox.SelectedIndex = 0;
        CameraInfo = (VirtualCameraDeviceInfo)cameraComboBox.SelectedItem;
        Cursor = current;
    }

    private void OnAddCamera(object sender, RoutedEventArgs e)
    {
    }

    private void OnConnect(object sender, RoutedEventArgs e)
    {

        // The scan head is handed to the emulator before the camera check, so it is set even when
        // no camera is selected.
        CameraEmulator.ScanHead = ScanHead;

        CameraInfo = (VirtualCameraDeviceInfo)cameraComboBox.SelectedItem;
        if (CameraInfo == null)
        {
            return;
        }
        // Connects by display ID; IsConnected is read back from the emulator rather than assumed.
        CameraEmulator.Connect(CameraInfo.DisplayID);
        IsConnected = CameraEmulator.IsConnected;
        CalibrationUserControl.ShowCameraData();
    }

    private void OnDisconnect(object sender, RoutedEventArgs e)
    {
        CameraEmulator.Disconnect();
        IsConnected = CameraEmulator.IsConnected;
    }

    private void OnScanHeads(object sender, RoutedEventArgs e)
    {
        // Clears the selection (recording the old head) before the emulator refills the ScanHeads
        // collection.
        ScanHead = null;

        CameraEmulator.CreateScanHeadList(DeviceManager, ScanHeads);
    }

    private void OnResetView(object sender, RoutedEventArgs e)
    {
        CameraEmulator.ResetCameraFieldSize(false);
    }

    private void OnDeviceProperties(object sender, ExecutedRoutedEventArgs e)
    {
        // The command parameter is cast with as, so anything other than a BaseDeviceController
        // arrives as null; DoAfterScanHeadWasShown is passed as the callback.
        ShowDevice?.Invoke(e.Parameter as BaseDeviceController, DoAfterScanHeadWasShown);
    }

    private void OnAddCustomScanHead(object sender, ExecutedRoutedEventArgs e)
    {
        // Builds a unique device name from a fixed base name, creates a GenericScanHead under it,
        // appends it to the list, notifies AddScanHead with 0, and opens its properties.
        string defaultname = DeviceManager.GenerateUniqueDeviceName<BaseScanHead>("Generic deflection unit");

        GenericScanHead genericScanHead = DeviceManager.AddDevice(defaultname, typeof(GenericScanHead)) as GenericScanHead;
        ScanHeads.Add(genericScanHead);
        AddScanHead?.Invoke(0);

        ShowDevice?.Invoke(ScanHeads.Last(), DoAfterScanHeadWasShown);
    }

    private void DoAfterScanHeadWasShown()
    {
        // Setting ScanHead to null and back, with selection handling suppressed, makes bindings
        // re-read a head that may have been edited in the device dialog, without re-initialising
        // calibration data.
        BaseScanHead scanHead = ScanHead;
        disableGridSelectionChanged = true;
        ScanHead = null;
        ScanHead = scanHead;

        // The collection is rebuilt so the combo box regenerates its items; the private setter
        // does not notify, hence the explicit RaisePropertyChanged.
        ScanHeads = new ObservableCollection<BaseScanHead>(ScanHeads);
        RaisePropertyChanged("ScanHeads");

        // Reselects the head in the regenerated combo box while suppression is still on.
        scanHeadComboBox.SelectedItem = scanHead;

        disableGridSelectionChanged = false;
    }

    private void AddCameraInfo(VirtualCameraDeviceInfo cameraInfo, bool selectShot)
    {
        if (cameraInfo == null)
        {
            return;
        }

        // Matches on DisplayID only; for example, with A and B listed, C gives -1 and is appended,
        // while B gives 1 and nothing is added.
        var idx = GetIndexFromId(cameraInfo.DisplayID);
        if (idx < 0)
        {
            CameraInfos.Add(cameraInfo);
            RaisePropertyChanged("CameraInfos");
        }

        if (selectShot)
        {
            cameraComboBox.SelectedIndex = idx;
        }
    }

    /// <summary>
    /// Linear search that returns the first index whose DisplayID matches, or -1 when none does.
    /// </summary>
    private int GetIndexFromId(string id)
    {
        for (int i = 0; i < CameraInfos.Count; i++)
        {
            if (CameraInfos[i].DisplayID == id)
            {
                return i;
            }
        }
        return -1;
    }

    private void OnShowEmulatorSourceImage(object sender, RoutedEventArgs e)
    {
        // Routes the request through the emulator's calibration command handler.
        CameraEmulator.HandleCalibration(new BasePluginCamera.HandleCalibrationEventArgs(BasePluginCamera.CalibrationCommands.ShowEmulatorSourceImage));
    }

    private void OnLoadBigPicture(object sender, RoutedEventArgs e)
    {
        OpenFileDialog openFileDialog = new OpenFileDialog();

        if (openFileDialog.ShowDialog() == true)
        {
            // The picture is loaded only when the dialog is confirmed; OnClearBigPicture calls the
            // same method with an empty path.
            CameraEmulator.LoadBigPicture(openFileDialog.FileName);
        }
    }

    private void OnClearBigPicture(object sender, RoutedEventArgs e)
    {
        CameraEmulator.LoadBigPicture("");
    }

    internal void OnRootLoaded(object sender, RoutedEventArgs e)
    {
        updateTimer.Start();
        CameraEmulator.IsSettingsDialogOpen = true;
        // Holding left Shift while the view loads reveals the load button, and right Shift turns
        // on drift simulation; both are checked only once, at load time.
        LoadButtonVisibility = (Keyboard.IsKeyDown(Key.LeftShift)) ? Visibility.Visible : Visibility.Collapsed;

        if (Keyboard.IsKeyDown(Key.RightShift))
        {
            CameraEmulator.simulateDriftForTesting = true;
        }

        // Shows the camera-to-sample Z distance and offset fields of the calibration control in
        // this view.
        CalibrationUserControl.textBoxCameraToSampleZ.Visibility = Visibility.Visible;
        CalibrationUserControl.lblCameraToSampleZ.Visibility = Visibility.Visible;
        CalibrationUserControl.textBoxCameraToSampleZOffset.Visibility = Visibility.Visible;
        CalibrationUserControl.lblCameraToSampleZOffset.Visibility = Visibility.Visible;
   }

    internal void OnRootUnloaded(object sender, RoutedEventArgs e)
    {
        // Polling stops first; a calibration still running is aborted, the open flag is cleared,
        // and the camera settings are reset only if the dialog was cancelled.
        updateTimer.Stop();
        if (CameraEmulator.IsCalibrationInProgress)
        {
            CameraEmulator.HandleCalibration(new BasePluginCamera.HandleCalibrationEventArgs(BasePluginCamera.CalibrationCommands.Abort));
        }
        CameraEmulator.IsSettingsDialogOpen = false;
        if (CameraEmulator.IsSettingsDialogCancelled)
        {
            CameraEmulator.ResetCameraSettings();
        }
 
    }

    private void OnScanHeadSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Set while the code itself changes ScanHead, so those changes skip the re-initialisation
        // below.
        if (disableGridSelectionChanged)
        {
            return;
        }

        // Asks only when data is not kept and a previous head existed; on Cancel the previous head
        // has already been restored, so nothing else changes.
        if (IsDictionaryToKeep == false && oldScanHead != null && AskIfDataShallBeDeleted() == false)
        {
            return;
        }

        // Order matters: the emulator gets the head, the calibration data set is rebuilt for it,
        // the data is rearranged, and the fields are refilled from the bottom-left position.
        IsScanHeadAssigned = ScanHead != null;

        CameraEmulator.ScanHead = ScanHead;
        CalibrationUserControl.CalibrationGuiData.InitializeCalibrationDataSet(ScanHead, IsDictionaryToKeep);
        CameraEmulator.RearrangeCalibrationData();
        CalibrationUserControl.PutRectificationDataIntoGuiFields(RectificationPositionEnum.BottomLeft);
    }

    /// <summary>
    /// Asks the user if he wants to delete the existing calibration data for an assigned scan head when
    /// a new is put into the field.
    /// </summary>
    /// <returns>True if the data shall be deleted, false if the operation shall be dismissed</returns>
    private bool AskIfDataShallBeDeleted()
    {
        string message = CameraGUIResources.CalibrationDeletedWarning;
        string caption = CameraGUIResources.Warning;

        if (MessageBox.Show(message, caption, MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) == MessageBoxResult.Cancel)
        {
            // The old head is restored with suppression on, so the revert does not re-enter
            // OnScanHeadSelectionChanged and ask again.
            disableGridSelectionChanged = true;
            ScanHead= oldScanHead;
            disableGridSelectionChanged = false;
            return false;
        }

        return true;
    }
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using OBNELIN.Marker.CamerasPlugin.Properties;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.MarkerPlugin.Devices.ScanHead;
using OBNELIN.Shared.GUI;

namespace OBNELIN.Marker.CamerasPlugin.Emulator
{
    /// <summary>
    /// Interaction logic for CameraEmulatorSettingsView.xaml.
    /// </summary>
    public partial class CameraEmulatorSettingsView : BaseBindableView, ITabbedView, IHelpView
    {
        /// <summary>
        /// Polls the camera every 100 ms while the view is loaded; it is started in OnRootLoaded
        /// and stopped in OnRootUnloaded, so the camera is only watched while the panel is on
        /// screen.
        /// </summary>
        private readonly DispatcherTimer mDispatcherTimer = new DispatcherTimer();

        /// <inheritdoc />
        public event Action<int> ActiveTabIndexChanged;

        private ObservableCollection<BaseScanHead> mScanHeads = new ObservableCollection<BaseScanHead>();

        /// <summary>
        /// Delegate to add a scanhead to the scanheads.
        /// </summary>
        /// <value>The delegate that adds a scanhead, parameter is the index within the scanheads</value>
        public Action<int> AddScanHead { get; set; }

        /// <summary>
        /// Null until a CameraEmulator is set as DataContext; most handlers dereference it without
        /// a check and so assume the view is bound before any button is used.
        /// </summary>
        private CameraEmulator Camera => DataContext as CameraEmulator;

        /// <summary>
        /// Action to execute when a device is rendered with a Show action ("Go to device").
        /// </summary>
        /// <value>The delegate.
        ///  First parameter is the device to be shown, the second is an action to be invoked after the device has been shown.</value>
        public Action<BaseDeviceController, Action> ShowDevice { get; set; }

        internal IDeviceManager DeviceManager { get; set; }

        private InfoGuiData mCameraInfoGui;

        /// <summary>
        /// Gets or sets the camera container.
        /// </summary>
        /// <value>The camera container.</value>
        public InfoGuiData InfoGuiData
        {
            get => mCameraInfoGui;
            set
            {
                SetProperty(ref mCameraInfoGui, value);
                // The info control is updated through the dispatcher, so this setter can be called
                // from a non-UI thread.
                Dispatcher.Invoke(() => InfoUserControl.CameraInfo = mCameraInfoGui);
            }
        }

        private CalibrationGuiData mCalibrationGuiData;

        /// <summary>
        /// Calibration container.
        /// </summary>
        /// <value>The data sets.</value>
        public CalibrationGuiData CalibrationGuiData
        {
            get => mCalibrationGuiData;
            set
            {
                // The value is dereferenced below, so assigning null throws after the backing
                // field has already changed.
                SetProperty(ref mCalibrationGuiData, value);
                CalibrationUserControl.CalibrationGuiData = mCalibrationGuiData;
                CalibrationUserControl.Camera = mCalibrationGuiData.Camera;
            }
        }

        private string mCameraId;

        /// <summary>
        /// Gets or sets the camera identifier.
        /// </summary>
        /// <value>The camera identifier.</value>
        public string CameraID
        {
            get => mCameraId;
            set => SetProperty(ref mCameraId, value);
        }

        private VirtualCameraDeviceInfo mCameraInfo;

        /// <summary>
        /// The current camera identification. When it is assigned, it is added to the CameraInfo collection.
        /// </summary>
        public VirtualCameraDeviceInfo CameraInfo
        {
            get => mCameraInfo;
            set
            {
                // AddCamera runs after the field is set, and it reads CameraInfos and the combo
                // box, so CameraInfos must already hold a collection. A null value skips AddCamera
                // and clears CameraID.
                SetProperty(ref mCameraInfo, value);
                AddCamera(value, true);
                CameraID = mCameraInfo == null ? string.Empty : mCameraInfo.DisplayID;
                // Requires InfoGuiData to be set first, otherwise this line throws.
                mCameraInfoGui.ConnectionID = CameraID;
                RaisePropertyChanged("CameraID");
            }
        }

        private ObservableCollection<VirtualCameraDeviceInfo> mCameraInfos;

        /// <summary>
        /// Gets or sets the list of cameras available.
        /// </summary>
        /// <value>The list of cameras available.</value>
        public ObservableCollection<VirtualCameraDeviceInfo> CameraInfos
        {
            get => mCameraInfos;
            set => SetProperty(ref mCameraInfos, value);
        }

        /// <inheritdoc />
        public bool IsConnectButtonEnabled => true; // This tab shall always be enabled, for testing purposes.

        /// <summary>
        /// Gets or sets the scanheads visible.
        /// </summary>
        /// <value>The scanheads visibility.</value>
        public ObservableCollection<BaseScanHead> ScanHeads
        {
            get => mScanHeads;
            // The setter does not raise change notification; callers that replace the collection
            // must raise "ScanHeads" themselves, as ShowScanHead does.
            private set => mScanHeads = value;
        }

        private int mMainTabIndex;

        /// <summary>
        /// Gets or sets the index of the tab control.
        /// </summary>
        /// <value>The index of the tab control.</value>
        public int MainTabIndex
        {
            get => mMainTabIndex;
            set
            {
                SetProperty(ref mMainTabIndex, value);
                // Every tab switch resizes the window to its content and tells listeners the new
                // index, even when the index is unchanged.
                RenderView();
            }
        }

        private bool mAutoConnect;

        /// <summary>
        /// Gets or sets a value indicating whether to connect automatically.
        /// </summary>
        /// <value><c>true</c> to connect automatically; otherwise, <c>false</c>.</value>
        public bool AutoConnect
        {
            get => mAutoConnect;
            set => SetProperty(ref mAutoConnect, value);
        }

        /// <summary>
        /// Starts true, which means switching scan heads keeps existing calibration entries and
        /// never asks for confirmation.
        /// </summary>
        private bool mIsDictionaryToKeep = true;

        /// <summary>
        /// Identifies that the elements of the CalibrationGuiData may be kept on a new set of device.
        /// </summary>
        /// <value><c>true</c> if this instance is dictionary to keep; otherwise, <c>false</c>.</value>
        public bool IsDictionaryToKeep
        {
            get => mIsDictionaryToKeep;
            set => mIsDictionaryToKeep = value;
        }

        private BaseScanHead mPreviousScanHead;
        private BaseScanHead mScanHead;
        /// <summary>
        /// This is static, so the suppression flag is shared by every instance of this view.
        /// </summary>
        private static bool IsInvokedInternally;

        /// <summary>
        /// Gets or sets the scanhead.
        /// </summary>
        /// <value>The scanhead.</value>
        public BaseScanHead ScanHead
        {
            get => mScanHead;
            set
            {
                // The old head is remembered before the change so the selection handler can
                // restore it if the user declines to delete calibration data. This happens even
                // when the new value equals the old one.
                mPreviousScanHead = mScanHead;
                SetProperty(ref mScanHead, value);
            }
        }

        private bool mIsScanHeadAssigned;

        /// <summary>
        /// Possibly the flag need to be separated according to the Camera internal needs.
        /// </summary>
        /// <value><c>true</c> if this instance is assigned; otherwise, <c>false</c>.</value>
        public bool IsScanHeadAssigned
        {
            get => mIsScanHeadAssigned;
            set => SetProperty(ref mIsScanHeadAssigned, value);
        }

        private bool mHasScanHeadLensMounted;
        
        /// <summary>
        /// Gets or sets a value indicating whether this instance has scan head lens mounted.
        /// </summary>
        /// <value><c>true</c> if this instance has scan head lens mounted; otherwise, <c>false</c>.</value>
        public bool HasScanHeadLensMounted
        { 
            get => mHasScanHeadLensMounted;
            set
            {
                SetProperty(ref mHasScanHeadLensMounted, value);
                // Writes straight through to the camera, so the Camera must be bound before the
                // checkbox can change.
                Camera.HasScanHeadLensMounted = value;
            }
        }

        private int mBigPictureRotation;

        /// <summary>
        /// Additional rotation of the big picture, with respect to the settings in the config file.
        /// </summary>
        ///<value>Value between 0 and 3, to count 90-degree shifts, or -1 in case the minus direction has been chosen</value>
        public int BigPictureRotation
        {
            get => mBigPictureRotation;
            set => SetProperty(ref mBigPictureRotation, value);
        }

        private Visibility mLoadButtonVisibility = Visibility.Collapsed;

        /// <summary>
        /// Appears only when the left Shift key is pressed down during OnRootLoaded.
        /// </summary>
        public Visibility LoadButtonVisibility
        {
            get => mLoadButtonVisibility;
            set => SetProperty(ref mLoadButtonVisibility, value);
        }
        
        private double mDownscaleFactor = 0.1;

        /// <summary>
        /// A multiplier to convert the image world into the emulator source image world.
        /// Useful when the emulator source is large, i.e. when using the big image option.
        /// </summary>
        /// <value>The downscale factor.</value>
        public double DownscaleFactor
        {
            get => mDownscaleFactor;
            set => SetProperty(ref mDownscaleFactor, value);
        }

        private bool mIsConnected;

        /// <summary>
        /// Gets or sets a value indicating whether this instance is connected.
        /// </summary>
        /// <value><c>true</c> if this instance is connected; otherwise, <c>false</c>.</value>
        public bool IsConnected
        {
            get => mIsConnected;
            set
            {
                SetProperty(ref mIsConnected, value);
                // IsNotConnected is derived, so it needs its own notification to re-enable the
                // Search, Connect and camera-list controls.
                RaisePropertyChanged("IsNotConnected");
            }
        }

        private bool mIsCalibrationEnabled;

        /// <summary>
        /// Gets or sets a value indicating whether this instance is calibration enabled.
        /// </summary>
        /// <value><c>true</c> if this instance is calibration enabled; otherwise, <c>false</c>.</value>
        public bool IsCalibrationEnabled
        {
            get => mIsCalibrationEnabled;
            set => SetProperty(ref mIsCalibrationEnabled, value);
        }

        /// <summary>
        /// Gets a value indicating whether this instance is not connected.
        /// </summary>
        /// <value><c>true</c> if this instance is not connected; otherwise, <c>false</c>.</value>
        public bool IsNotConnected => !IsConnected;

        private int mFieldWidthPixel;

        /// <summary>
        /// Gets or sets the width of the field.
        /// </summary>
        /// <value>The width of the field.</value>
        public int FieldWidthPixel
        {
            get => mFieldWidthPixel;

            set
            {
                // Keeps the calibration field size in world units consistent with the pixel count,
                // e.g. 0.05 per pixel × 1000 px = 50. CalibrationGuiData must be set before this
                // setter runs.
                SetProperty(ref mFieldWidthPixel, value);
                CalibrationUserControl.FieldWidthPixel = mFieldWidthPixel;
                CalibrationUserControl.CalibrationGuiData.FieldWidthWorld =
                    CalibrationUserControl.CalibrationGuiData.PixelWidthWorld * mFieldWidthPixel;
                // Both notifications are raised because Reset depends on width and height
                // together.
                RaisePropertyChanged("IsResetButtonEnabled");
                RaisePropertyChanged("FieldWidthWorld");
            }
        }

        private int mFieldWidthMinPixel;

        /// <summary>
        /// Gets or sets the minimum width of the field.
        /// </summary>
        /// <value>The minimum width of the field.</value>
        public int FieldWidthMinPixel
        {
            get => mFieldWidthMinPixel;
            set => SetProperty(ref mFieldWidthMinPixel, value);
        }

        private int mFieldWidthMaxPixel;

        /// <summary>
        /// Gets or sets the maximum width of the field.
        /// </summary>
        /// <value>The maximum width of the field.</value>
        public int FieldWidthMaxPixel
        {
            get => mFieldWidthMaxPixel;
            set => SetProperty(ref mFieldWidthMaxPixel, value);
        }

        private int mFieldHeightPixel;

        /// <summary>
        /// Gets or sets the height of the field.
        /// </summary>
        /// <value>The height of the field.</value>
        public int FieldHeightPixel
        {
            get => mFieldHeightPixel;
            set
            {
                // Same scaling as for the width: world height = PixelHeightWorld × pixel height.
                SetProperty(ref mFieldHeightPixel, value);
                CalibrationUserControl.FieldHeightPixel = mFieldHeightPixel;
                CalibrationUserControl.CalibrationGuiData.FieldHeightWorld =
                    CalibrationUserControl.CalibrationGuiData.PixelHeightWorld * mFieldHeightPixel;
                RaisePropertyChanged("IsResetButtonEnabled");
                RaisePropertyChanged("FieldWidthWorld");
            }
        }

        private int mFieldHeightMinPixel;

        /// <summary>
        /// Gets or sets the minimum height of the field.
        /// </summary>
        /// <value>The minimum height of the field.</value>
        public int FieldHeightMinPixel
        {
            get => mFieldHeightMinPixel;
            set => SetProperty(ref mFieldHeightMinPixel, value);
        }

        private int mFieldHeightMaxPixel;

        /// <summary>
        /// Gets or sets the maximum height of the field.
        /// </summary>
        /// <value>The maximum height of the field.</value>
        public int FieldHeightMaxPixel
        {
            get => mFieldHeightMaxPixel;
            set => SetProperty(ref mFieldHeightMaxPixel, value);
        }

        /// <summary>
        /// Gets a value indicating whether this instance is reset button enabled.
        /// </summary>
        /// <value><c>true</c> if this instance is reset button enabled; otherwise, <c>false</c>.</value>
        public bool IsResetButtonEnabled => FieldWidthPixel != FieldWidthMaxPixel ||
                                            FieldHeightPixel != FieldHeightMaxPixel;

        internal BasePluginCamera.CalibrationDataSetClass CalibrationDataSet
        {
            get => CalibrationUserControl.CalibrationGuiData.CalibrationDataSet;
            set
            {
                CalibrationUserControl.CalibrationGuiData.CalibrationDataSet = value;
                // Moving a new data set into the GUI refreshes the rectification fields, starting
                // from the top-left position.
                CalibrationUserControl.PutRectificationDataIntoGuiFields(RectificationPositionEnum.TopLeft);
            }
        }

        /// <summary>
        /// Gets or sets the configuration manager.
        /// </summary>
        /// <value>The configuration manager.</value>
        public IConfigurationManager ConfigurationManager
        {
            get => CalibrationUserControl.ConfigurationManager;
            set => CalibrationUserControl.ConfigurationManager = value;
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is reading from GUI forbidden.
        /// </summary>
        /// <value><c>true</c> if this instance is reading from GUI forbidden; otherwise, <c>false</c>.</value>
        public bool IsReadingFromGuiForbidden
        {
            // Reports reading as forbidden when no calibration data is assigned, so callers skip
            // reading GUI fields before setup. Setting the value while no data is assigned is
            // ignored.
            get => mCalibrationGuiData == null || mCalibrationGuiData.IsReadingFromGuiForbidden;
            set { if (mCalibrationGuiData != null) { mCalibrationGuiData.IsReadingFromGuiForbidden = value; } }
        }

        /// <summary>
        /// Returns the pen number currently selected in the calibration user control.
        /// </summary>
        /// <value>The pen number.</value>
        public int PenNumber => CalibrationUserControl.GetPenNumberFromPenIndex(); // Reads actual data

        /// <summary>
        /// Initializes a new instance of the <see cref="CameraEmulatorSettingsView" /> class.
        /// </summary>
        public CameraEmulatorSettingsView()
        {
            InitializeComponent();
            // The handler reads Camera.IsConnected with no null check, so clearing the DataContext
            // throws there.
            DataContextChanged += Camera_PropertyChanged;
            mDispatcherTimer.Tick += Camera_Rendered;
            mDispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
        }
        
        private void Camera_Rendered(object sender, EventArgs e)
        {
            if (Camera == null)
            {
                return;
            }
            // Work happens only when the camera has flagged a change, and the flag is cleared
            // first so that changes made while refreshing mark it dirty again for the next tick.
            if (Camera.IsDirty)
            {
                Camera.IsDirty = false;
                ShowCameraData(Camera);
                CalibrationUserControl.ShowCameraData();
                CalibrationUserControl.CalibrationGuiData.SetButtonStates(Camera);
            }
        }

        internal void ShowCameraData(BasePluginCamera camera)
        {
            // The DataContext may not be set yet when coming here
            ScanHead = camera.ScanHead;
            // Min and max are set before the value so that the bound NumericUpDown range is
            // already correct when the value arrives and the value is not clamped to the old
            // range.
            FieldWidthMinPixel = camera.FieldWidthMinPixel;
            FieldWidthMaxPixel = camera.FieldWidthMaxPixel;
            FieldWidthPixel = camera.FieldWidthPixel;
            FieldHeightMinPixel = camera.FieldHeightMinPixel;
            FieldHeightMaxPixel = camera.FieldHeightMaxPixel;
            FieldHeightPixel = camera.FieldHeightPixel;
        }

        private void Camera_PropertyChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            IsConnected = Camera.IsConnected;
        }

        #region TabControl handling

        private void RenderView()
        {
            var window = Window.GetWindow(this);
            if (window != null)
            {
                // Lets the hosting window resize to fit the newly selected tab.
                window.SizeToContent = SizeToContent.WidthAndHeight;
            }
            ActiveTabIndexChanged?.Invoke(mMainTabIndex);
        }

        /// <summary>
        /// Retrieves help ID for the currently visible element.
        /// </summary>
        /// <returns>System.String.</returns>
        public string GetHelpID()
        {
            return MainTabControl.SelectedIndex == 0 ? "Settings.Marker.Camera.Emulator" : "Settings.Marker.Camera.Calibration.Emulator";
        }

        #endregion TabControl handling

        #region GUI event handling

        private void LoadCamera_Executed(object sender, EventArgs e)
        {
            var originalCursor = Cursor;
            Cursor = Cursors.Wait;
            List<VirtualCameraDeviceInfo> ls = Camera.RetrieveCameraInfos();
            CameraInfos =  new ObservableCollection<VirtualCameraDeviceInfo>(ls);
            // With an empty list this sets index 0 on an empty combo box, so SelectedItem and
            // CameraInfo end up null.
            CameraComboBox.SelectedIndex = 0;
            CameraInfo = (VirtualCameraDeviceInfo)CameraComboBox.SelectedItem;
            Cursor = originalCursor;
        }

        private void Connect_Executed(object sender, EventArgs e)
        {
        }

        private void ConnectCamera_Executed(object sender, EventArgs e)
        {
            // The scan head is passed before connecting, so the camera connects with the currently
            // chosen head.
            Camera.ScanHead = ScanHead;
            CameraInfo = (VirtualCameraDeviceInfo)CameraComboBox.SelectedItem;
            if (CameraInfo == null)
            {
                return;
            }
            Camera.Connect(CameraInfo.DisplayID);
            IsConnected = Camera.IsConnected;
            CalibrationUserControl.ShowCameraData();
        }

        private void Disconnect_Executed(object sender, EventArgs e)
        {
            Camera.Disconnect();
            IsConnected = Camera.IsConnected;
        }

        private void ReferenceScanHead_Executed(object sender, EventArgs e)
        {
            // Clearing the selection before the list is rebuilt lets the same head be picked again
            // afterwards.
            ScanHead = null; // or it will not be selectable
            Camera.CreateScanHeadList(DeviceManager, ScanHeads);
        }

        private void ResetCameraSize_Executed(object sender, EventArgs e)
        {
            Camera.ResetCameraFieldSize(false);
        }

        private void ShowDevice_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ShowDevice?.Invoke(e.Parameter as BaseDeviceController, ShowScanHead);
        }

        private void AddScanHead_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            string name = DeviceManager.GenerateUniqueDeviceName<BaseScanHead>(CameraGUIResources.DefaultName);
            var scanHead = DeviceManager.AddDevice(name, typeof(GenericScanHead)) as GenericScanHead;
            ScanHeads.Add(scanHead);
            // The callback always receives index 0, whatever position the new head has in
            // ScanHeads.
            AddScanHead?.Invoke(0);
            // The new head is opened in the device view, and ShowScanHead runs afterwards to
            // refresh the combo box.
            ShowDevice?.Invoke(ScanHeads.Last(), ShowScanHead);
        }

        private void ShowScanHead()
        {
            var currentScanHead = ScanHead;
            // Suppresses ScanHead_SelectionChanged while the selection is cycled through null, so
            // the refresh does not reassign calibration data or prompt the user.
            IsInvokedInternally = true;
            ScanHead = null;
            ScanHead = currentScanHead;
            // A new collection instance forces the combo box to re-read items whose names may have
            // changed in the device view.
            ScanHeads = new ObservableCollection<BaseScanHead>(ScanHeads);
            RaisePropertyChanged("ScanHeads");
            GenericScanHeadComboBox.SelectedItem = currentScanHead;
            IsInvokedInternally = false;
        }

        #endregion GUI event handling

        private void AddCamera(VirtualCameraDeviceInfo ci, bool repaint)
        {
            if (ci == null)
            {
                return;
            }
            // Matching is by DisplayID, so a second info with the same ID is not added and the
            // existing entry is selected.
            int idx = IndexOfCameraInfo(ci.DisplayID);
            if (idx < 0)
            {
                CameraInfos.Add(ci);
                idx = CameraInfos.Count - 1;
                RaisePropertyChanged("CameraInfos");
            }
            if (repaint)
            {
                // For a newly added camera idx points at the new entry, so it is selected.
                CameraComboBox.SelectedIndex = idx;

            }
        }

        private int IndexOfCameraInfo(string displayId)
        {
            for (int i = 0; i < CameraInfos.Count; i++)
            {
                if (CameraInfos[i].DisplayID == displayId)
                {
                    return i;
                }
            }
            return -1;
        }

        private void ShowBigPicture_Executed(object sender, RoutedEventArgs e)
        {
            Camera.HandleCalibration(new BasePluginCamera.HandleCalibrationEventArgs(BasePluginCamera.CalibrationCommands.ShowEmulatorSourceImage));
        }

        private void LoadBigPicture_Executed(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            if (dlg.ShowDialog() == true)
            {
                Camera.LoadBigPicture(dlg.FileName);
            }
        }

        private void ReloadBigPicture_Executed(object sender, RoutedEventArgs e)
        {
            // An empty path asks the camera to reload its image; what that means is up to
            // LoadBigPicture.
            Camera.LoadBigPicture(string.Empty);
        }
        internal void OnRootLoaded(object sender, RoutedEventArgs e)
        {
            mDispatcherTimer.Start();
            Camera.IsSettingsDialogOpen = true;
            // The Load button appears only if left Shift is held while the panel loads; holding
            // right Shift turns on CalculateCalibration.
            LoadButtonVisibility = Keyboard.IsKeyDown(Key.LeftShift) ? Visibility.Visible : Visibility.Collapsed;
            if (Keyboard.IsKeyDown(Key.RightShift))
            {
                Camera.CalculateCalibration = true;
            }
            // The emulator always shows these calibration buttons, whatever their default
            // visibility in the shared control.
            CalibrationUserControl.CalibrateButton.Visibility = Visibility.Visible;
            CalibrationUserControl.RetrieveButton.Visibility = Visibility.Visible;
            CalibrationUserControl.ZeroButton.Visibility = Visibility.Visible;
            CalibrationUserControl.TestButton.Visibility = Visibility.Visible;
        }

        internal void OnRootUnloaded(object sender, RoutedEventArgs e)
        {
            mDispatcherTimer.Stop();
            // Any running calibration is aborted before the dialog is flagged closed, so it does
            // not keep running against a closed panel.
            if (Camera.IsCalibrationInProgress)
            {
                Camera.HandleCalibration(new BasePluginCamera.HandleCalibrationEventArgs(BasePluginCamera.CalibrationCommands.Abort));
            }
            Camera.IsSettingsDialogOpen = false;
            // When the dialog was cancelled, the settings changed while it was open are rolled
            // back.
            if (Camera.IsSettingsDialogCancelled)
            {
                Camera.ResetCameraSettings();
            }
        }

        /// <summary>
        /// Applies the newly selected scan head to the camera and its calibration data.
        /// </summary>
        private void ScanHead_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsInvokedInternally)
            {
                return;
            }
            // The user is asked to confirm only when calibration entries are not kept and a
            // previous head existed. Declining restores the previous head and stops here.
            if (!IsDictionaryToKeep && mPreviousScanHead != null && !YesIWantToDeleteCalibrationData())
            {
                return;
            }
            // The flag and Camera.ScanHead are set before the data set is initialised and
            // rearranged, because those steps depend on the newly assigned head.
            IsScanHeadAssigned = mScanHead != null; // Warning, mScanHead has to be assigned for PutDat...XmlFields to work correctly
            Camera.ScanHead = mScanHead;
            CalibrationUserControl.CalibrationGuiData.InitializeCalibrationDataSet(mScanHead, IsDictionaryToKeep);
            Camera.RearrangeCalibrationData();
            // After rearranging, the GUI shows the bottom-left rectification position.
            CalibrationUserControl.PutRectificationDataIntoGuiFields(RectificationPositionEnum.BottomLeft);
        }

        private bool YesIWantToDeleteCalibrationData()
        {
            var message = CameraGUIResources.CalibrationDeletedWarning;
            var caption = CameraGUIResources.Warning;
            if (MessageBox.Show(message, caption, MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) == MessageBoxResult.Cancel)
            {
                // Restoring the previous head would trigger this handler again, so the handler is
                // suppressed meanwhile.
                IsInvokedInternally = true;
                ScanHead = mPreviousScanHead; // Restore
                IsInvokedInternally = false;
                return false;
            }

            return true;
        }
    }
}

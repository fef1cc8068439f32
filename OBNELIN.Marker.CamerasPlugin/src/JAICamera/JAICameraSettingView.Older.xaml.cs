/*
 * Code-behind for a camera settings view whose data context is a JAICamera. It copies the camera's
 * field size, gain, exposure and pixel options into bindable properties and lists discovered
 * cameras and scan heads in combo boxes. It forwards connect, disconnect, reset and scan-head
 * choices to the camera. A 100 ms DispatcherTimer runs from Loaded to Unloaded; whenever the
 * camera's IsDirty flag is set, it clears the flag and copies the camera state into these
 * properties and the calibration control. Changing the selected scan head rebuilds the calibration
 * data set, in some cases after a warning, and a static flag mutes that handling while code
 * restores a selection.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using GlmSharp;
using MahApps.Metro.Controls;
using PvDotNet;
using OBNELIN.Marker.Common.BusinessObject;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.Common.PluginInterface;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.Configuration;
using OBNELIN.Shared.GUI;
using OBNELIN.MarkerPlugin.Devices.ScanHead;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Drawing.Imaging;
using OBNELIN.Marker.CamerasPlugin.Properties;
using static OBNELIN.Marker.CamerasPlugin.JAICamera.BasePluginCamera;

namespace OBNELIN.Marker.CamerasPlugin.JAICamera
{
  /// <summary>
  /// Interaction logic for JAICameraSettingView.xaml
  /// </summary>
  public partial class JAICameraSettingView : BaseBindableView, ITabbedView, IHelpView
  {
    
    /// <summary>
    /// Scan head that was current before the latest ScanHead assignment; the ScanHead setter fills
    /// it and RectificationDataWarning puts it back when the user cancels.
    /// </summary>
    private BaseScanHead lastScanHead;
    /// <summary>
    /// While true, the scan-head selection handler returns at once, so selection changes made in
    /// code neither rebuild calibration data nor show the warning; being static, it is shared by
    /// every instance of the view.
    /// </summary>
    private static bool noRectificationDataWarningPrompt;
    /// <summary>
    /// Polls the camera for changes; the interval is set in the constructor, and the Loaded and
    /// Unloaded handlers start and stop it.
    /// </summary>
    private readonly DispatcherTimer checkActivity = new DispatcherTimer();

    private ObservableCollection<BaseScanHead> scanHeads = new ObservableCollection<BaseScanHead>();
    
    /// <summary>
    /// When false and a scan head was already assigned, switching scan heads asks for confirmation
    /// first; the value is also passed to InitializeCalibrationDataSet.
    /// </summary>
    private bool dictionaryToKeep = true;
    /// <summary>
    /// Event to be raised when the 'active tab index' of the TabControl has been changed
    /// (so that the view can be resized)
    /// </summary>
    public event Action<int> ActiveTabIndexChanged;

    /// <summary>
    /// Host callback, run with 0 after AddScanHeadDevice creates a new scan head.
    /// </summary>
    public Action<int> AddScanHead { get; set; } 

    /// <summary>
    /// Null when the DataContext is not a JAICamera; the timer tick returns early in that case,
    /// while the other members here expect a camera to be set.
    /// </summary>
    private JAICamera Camera
    {
      get { return DataContext as JAICamera; }
    } 

    /// <summary>
    /// Host callback that shows a device; this view passes ReAssignScanHeadComboBox as the Action
    /// in both places it calls it, so the scan-head list can be rebuilt.
    /// </summary>
    public Action<BaseDeviceController, Action> ShowDevice{ get; set; }

    /// <summary>
    /// Used only by AddScanHeadDevice, to generate a unique alias and to create the scan head
    /// device.
    /// </summary>
    internal IDeviceManager DeviceManager { get; set; }

    private InfoGuiData infoGuiData;
    public InfoGuiData InfoGuiData
    {
      get { return infoGuiData; }
      set
      {
        SetProperty(ref infoGuiData, value);
        Dispatcher.CurrentDispatcher.Invoke(() => infoControl.CameraInfo = infoGuiData); // for updating panel on update information
      }
    }

    private CalibrationGuiData calibrationGuiData;
    /// <summary>
    /// The value must not be null, because the setter reads its Camera to configure the calibration
    /// control.
    /// </summary>
    public CalibrationGuiData CalibrationGuiData
    {
      get => calibrationGuiData;
      set
      {
        SetProperty(ref calibrationGuiData, value);
        calibrationControl.CalibrationGuiData = calibrationGuiData;
        calibrationControl.Camera = calibrationGuiData.Camera;
      }
    }

    private string cameraID;

    /// <summary>
    /// Serial number of the chosen camera; any non-empty value enables the Connect button, so the
    /// setter re-raises IsConnectButtonEnabled.
    /// </summary>
    public string CameraID
    {
      get { return cameraID; }
      set
      {
        SetProperty(ref cameraID, value);
        RaisePropertyChanged(nameof(IsConnectButtonEnabled));
      }
    }

    private PvDeviceInfo cameraInfo;
    /// <summary>
    /// Setting a device info selects it in the camera combo box and adds it to CameraInfos if its
    /// serial number is not yet listed. It then copies that serial number into CameraID; a null
    /// value clears CameraID.
    /// </summary>
    public PvDeviceInfo CameraInfo
    {
      get { return cameraInfo; }
      set
      {
        SetProperty(ref cameraInfo, value);
        SelectOrAddCamera(value, true);
        CameraID = cameraInfo?.SerialNumber;
        RaisePropertyChanged(nameof(IsConnectButtonEnabled));
      }
    }

    private ObservableCollection<PvDeviceInfo> cameraInfos;
    /// <summary>
    /// Replaced as a whole by Refresh; SelectOrAddCamera appends to it and expects it to be
    /// non-null.
    /// </summary>
    public ObservableCollection<PvDeviceInfo> CameraInfos
    {
      get => cameraInfos;
      set => SetProperty(ref cameraInfos, value);
    }

    public bool IsConnectButtonEnabled => !string.IsNullOrEmpty(CameraID);

    
    #region ScanHead

    /// <summary>
    /// The setter raises no notification, so code that replaces the collection raises
    /// PropertyChanged itself, as ReAssignScanHeadComboBox does.
    /// </summary>
    public ObservableCollection<BaseScanHead> ScanHeads
    {
      get => scanHeads;
      private set => scanHeads = value;
    }

    #endregion ScanHead

    /// <summary>
    /// Three possible values are given:
    /// -1, if camera device controller dialog is closed
    /// 0, if GeneralTab is selected
    /// 1, if RectificationTab is selected
    /// </summary>
    private int mainTabIndex;
    public int MainTabIndex
    {
      get => mainTabIndex;
      set
      {
        // Besides storing the index, the setter lets the parent window re-fit and tells
        // ActiveTabIndexChanged listeners.
        SetProperty(ref mainTabIndex, value);
        invokeActiveTabIndexChanged();
      }
    }

    private bool autoConnect;
    public bool AutoConnect
    {
      get => autoConnect;
      set => SetProperty(
        ref autoConnect,
        value);
    }
    public bool IsDictionaryToKeep { get => dictionaryToKeep; set => dictionaryToKeep = value; }
    
    private BaseScanHead lens;
    /// <summary>
    /// Its backing field is named lens. Each assignment first records the current value in
    /// lastScanHead, even when the new value is the same, so a cancelled change can be undone.
    /// </summary>
    public BaseScanHead ScanHead
    {
      get => lens;
      set
      {
        lastScanHead = lens;
        SetProperty(
          ref lens,
          value);
      }
    }
    private bool scanHeadAssigned;
    public bool IsScanHeadAssigned
    {
      get => scanHeadAssigned;
      set => SetProperty(
        ref scanHeadAssigned,
        value);
    }

    private bool hasScanHeadLensMounted;
    /// <summary>
    /// Writes through to the camera, so a JAICamera DataContext must already be set;
    /// RectificationCropFactor below behaves the same way.
    /// </summary>
    public bool HasScanHeadLensMounted
    {
      get => hasScanHeadLensMounted;
      set
      {
        SetProperty(ref hasScanHeadLensMounted, value);
        Camera.HasScanHeadLensMounted = value;
      }
    }

    private int rectificationCropFactor;
    public int RectificationCropFactor
    {
      get => rectificationCropFactor;
      set
      {
        SetProperty(ref rectificationCropFactor, value);
        Camera.RectificationCropFactor = value;
      }
    }

    private Visibility cropFactorVisibility;
    public Visibility CropFactorVisibility
    {
      get => cropFactorVisibility;
      set => SetProperty(ref cropFactorVisibility, value);
    }

    private double downscaleFactor = 0.1;
    public double DownscaleFactor
    {
      get => downscaleFactor;
      set => SetProperty(ref downscaleFactor, value);
    }
    #region ConnectStatus

    private bool isConnected;
    /// <summary>
    /// Also notifies IsNotConnected so bindings on the inverse state update.
    /// </summary>
    public bool IsConnected
    {
      get => isConnected;
      set
      {
        SetProperty(ref isConnected, value);
        RaisePropertyChanged(nameof(IsNotConnected));
      }
    }

    public bool IsNotConnected
    {
      get { return !IsConnected; }
    }

    #endregion ConnectStatus
    private int fieldWidthPixel;
    /// <summary>
    /// Mirrored into the calibration control; IsResetButtonEnabled is re-evaluated because it
    /// compares this value with the maximum.
    /// </summary>
    public int FieldWidthPixel
    {
      get => fieldWidthPixel;
      set
      {
        SetProperty(ref fieldWidthPixel, value);
        calibrationControl.FieldWidthPixel = fieldWidthPixel;
        RaisePropertyChanged(nameof(IsResetButtonEnabled));
      }
    }


    private int fieldWidthMinPixel;

    public int FieldWidthMinPixel
    {
      get => fieldWidthMinPixel;
      set => SetProperty(ref fieldWidthMinPixel, value);
    }

    private int fieldWidthMaxPixel;

    public int FieldWidthMaxPixel
    {
      get => fieldWidthMaxPixel;
      set => SetProperty(ref fieldWidthMaxPixel, value);
    }


    private int fieldHeightPixel;
    public int FieldHeightPixel
    {
      get => fieldHeightPixel;
      set
      {
        SetProperty(ref fieldHeightPixel, value);
        calibrationControl.FieldHeightPixel = fieldHeightPixel;
        RaisePropertyChanged(nameof(IsResetButtonEnabled));
      }
    }

    /// <summary>
    /// True when either dimension is below its maximum. For example, width 1280 of max 1280 and
    /// height 960 of max 1024 enables Reset, while 1280 and 1024 disables it.
    /// </summary>
    public bool IsResetButtonEnabled => FieldWidthPixel != FieldWidthMaxPixel || FieldHeightPixel != FieldHeightMaxPixel;

    private int fieldHeightMinPixel;

    public int FieldHeightMinPixel
    {
      get => fieldHeightMinPixel;
      set => SetProperty(ref fieldHeightMinPixel, value);
    }

    private int fieldHeightMaxPixel;
    public int FieldHeightMaxPixel
    {
      get => fieldHeightMaxPixel;
      set => SetProperty(ref fieldHeightMaxPixel, value);
    }
    
    /// <summary>
    /// Lives on the calibration control's GuiData; setting it refreshes the rectification fields
    /// for the top-left position.
    /// </summary>
    internal BasePluginCamera.CalibrationDataSetClass CalibrationDataSet
    {
      get => calibrationControl.CalibrationGuiData.CalibrationDataSet;
      set {
        calibrationControl.CalibrationGuiData.CalibrationDataSet = value;
        calibrationControl.PutRectificationDataIntoGuiFields(RectificationPositionEnum.TopLeft);
      }
    }

    public IConfigurationManager ConfigurationManager
    {
      get => calibrationControl.ConfigurationManager;
      set => calibrationControl.ConfigurationManager = value;
    }

    #region Options

    private bool isToFlip;
    public bool IsToFlip
    {
      get => isToFlip;
      set => SetProperty(ref isToFlip, value);
    }

    #endregion

    #region AnalogControls

    private double gainMin;
    public double GainMin
    {
      get => gainMin;
      set => SetProperty(ref gainMin, value);
    }

    private double gainMax;
    public double GainMax
    {
      get => gainMax;
      set => SetProperty(ref gainMax, value);
    }

    private double gain;
    public double Gain
    {
      get => gain;
      set => SetProperty(ref gain, value);
    }

    /// <summary>
    /// Gain can be edited only while connected and with auto gain off.
    /// </summary>
    public bool IsGainEnabled => IsConnected && !isAutoGain;

    private bool isAutoGain;
    public bool IsAutoGain
    {
      get => isAutoGain;
      set
      {
        SetProperty(ref isAutoGain, value);
        RaisePropertyChanged(nameof(IsGainEnabled));
      }
    }

    private double minExposureTime;
    public double MinExposureTime
    {
      get => minExposureTime;
      set => SetProperty(ref minExposureTime, value);
    }

    private double maxExposureTime;
    public double MaxExposureTime
    {
      get => maxExposureTime;
      set => SetProperty(ref maxExposureTime, value);
    }

    private double exposureTime;
    public double ExposureTime
    {
      get => exposureTime;
      set => SetProperty(ref exposureTime, value);
    }

    private bool isCombinePixels;
    public bool IsCombinePixels
    {
      get => isCombinePixels;
      set => SetProperty(ref isCombinePixels, value);
    }

    private bool isAveragePixels;
    public bool IsAveragePixels
    {
      get => isAveragePixels;
      set => SetProperty(ref isAveragePixels, value);
    }

    private bool isSumPixels;
    public bool IsSumPixels
    {
      get => isSumPixels;
      set => SetProperty(ref isSumPixels, value);
    }

    #endregion

    /// <summary>
    /// With no calibration data it reports true and ignores writes.
    /// </summary>
    public bool IsReadingFromGuiForbidden
    {
      get => calibrationGuiData == null || calibrationGuiData.IsReadingFromGuiForbidden;
      set
      {
        if (calibrationGuiData != null)
        {
          calibrationGuiData.IsReadingFromGuiForbidden = value;
        }
      }
    }

    public int PenNumber => calibrationControl.GetPenNumberFromPenIndex();

    /// <summary>
    /// Hooks up the data-context and timer handlers and sets a 100 ms interval; the timer itself
    /// starts only when the view is loaded.
    /// </summary>
    public JAICameraSettingView()
    {
      InitializeComponent();

      DataContextChanged += CameraSettingView_DataContextChanged;
      checkActivity.Tick += CheckActivity_Tick;
      checkActivity.Interval = new TimeSpan(0, 0, 0, 0, 100);
    }

    private void CheckActivity_Tick(object sender, EventArgs eventArgs)
    {
      if (Camera == null)
      {
        return;
      }

      // IsDirty is cleared before the copy, so a change flagged after this point is picked up on a
      // later tick rather than lost.
      if (Camera.IsDirty)
      {
        Camera.IsDirty = false;
        ShowCameraData();
        calibrationControl.ShowCameraData();
        calibrationControl.CalibrationGuiData.SetButtonStates(Camera);
      }
    }

    /// <summary>
    /// Each range is assigned before its current value, so the width and height setters raise
    /// IsResetButtonEnabled against the new maxima.
    /// </summary>
    private void ShowCameraData()
    {
      FieldWidthMinPixel = Camera.FieldWidthMinPixel;
      FieldWidthMaxPixel = Camera.FieldWidthMaxPixel;
      FieldWidthPixel = Camera.FieldWidthPixel;
      FieldHeightMinPixel = Camera.FieldHeightMinPixel;
      FieldHeightMaxPixel = Camera.FieldHeightMaxPixel;
      FieldHeightPixel = Camera.FieldHeightPixel;

      IsToFlip = Camera.IsToFlip;

      GainMin = Camera.GainMin;
      GainMax = Camera.GainMax;
      Gain = Camera.Gain;
      IsAutoGain = Camera.IsAutoGain;

      MinExposureTime = Camera.ExposureTimeMin;
      MaxExposureTime = Camera.ExposureTimeMax;
      ExposureTime = Camera.ExposureTime;

      IsCombinePixels = Camera.IsCombinePixels;
      IsAveragePixels = Camera.IsAveragePixels;
    }

    /// <summary>
    /// Refreshes the connection state from the new camera; the new DataContext is expected to be a
    /// JAICamera.
    /// </summary>
    private void CameraSettingView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      IsConnected = Camera.IsConnected;
    }

    /// <summary>
    /// The window re-fits to the newly shown tab before listeners get the index held in
    /// mainTabIndex.
    /// </summary>
    private void invokeActiveTabIndexChanged()
    {
      Window parent = Window.GetWindow(this);
      if (parent != null) parent.SizeToContent = SizeToContent.WidthAndHeight;
      ActiveTabIndexChanged?.Invoke(mainTabIndex);
    }

    /// <summary>
    /// Index 0 gives the main-page help topic; any other tab gives the calibration topic.
    /// </summary>
    public string GetHelpID()
    {
      if (mainTabControl.SelectedIndex == 0)
        return PLUGIN_CAMERA_USERGUIDE_HELP_WATHC4_HELP_DEVICECAMERADIALOG_MAINPAGE_HTM;
      else
        return PLUGIN_CAMERA_USERGUIDE_HELP_WATHC4_HELP_DEVICECAMERADIALOG_CALIBRATION_HTM;
    }

    /// <summary>
    /// Shows a wait cursor and re-enumerates cameras into a new CameraInfos. It then selects the
    /// first combo entry and, if that entry is a string, reads the serial number starting four
    /// characters after its first colon. The matching device info becomes CameraInfo.
    /// </summary>
    private void Refresh(object sender, RoutedEventArgs e)
    {
      var cur = Cursor;
      Cursor = Cursors.Wait;
      var list = Camera.RetrieveCameraInfos();
      CameraInfos = new ObservableCollection<PvDeviceInfo>(list);
      
      cameraComboBox.SelectedIndex = 0;
      string s = (string)cameraComboBox.SelectedItem;
      if (s != null)
      {
        var cameraInfo = s.Substring(s.IndexOf(":") + 4);
        CameraInfo = CameraInfos.FirstOrDefault(c => c.SerialNumber == cameraInfo);
        CameraID = CameraInfo?.SerialNumber;
      }
      Cursor = cur;
    }


    private void Test(object sender, RoutedEventArgs e)
    {
    }

    /// <summary>
    /// Gives the chosen scan head to the camera before connecting. It looks up the device info
    /// whose DisplayID equals the selected combo text and connects by that info's serial number. It
    /// then reads back the connection state and camera values. Assigning CameraInfo here also
    /// reselects it in the combo box and updates CameraID.
    /// </summary>
    private void Connect(object sender, RoutedEventArgs e)
    {
      /// get All data and fill view
      Camera.ScanHead = ScanHead;
      var cameraString = (string)cameraComboBox.SelectedItem;
      CameraInfo = CameraInfos.FirstOrDefault(c => c.DisplayID == cameraString);
      /// do real connect
      Camera.Connect(CameraInfo.SerialNumber);
      IsConnected = Camera.IsConnected;
      ShowCameraData();
    }

    /// <summary>
    /// The connection state is read back from the camera rather than set to false directly.
    /// </summary>
    private void Disconnect(object sender, RoutedEventArgs e)
    {
      Camera.Disconnect();
      IsConnected = Camera.IsConnected;
    }

    /// <summary>
    /// Clears only the view's ScanHead; the previous head is kept in lastScanHead.
    /// </summary>
    private void NoLens(object sender, RoutedEventArgs e)
    {
      ScanHead = null;
    }

    private void Reset(object sender, RoutedEventArgs e)
    {
      Camera.ResetCameraFieldSize(false);
    }

    /// <summary>
    /// The command parameter should be a device controller; any other object is passed on as null.
    /// </summary>
    private void ShowDeviceDialog(object sender, ExecutedRoutedEventArgs e)
    {
      ShowDevice?.Invoke(e.Parameter as BaseDeviceController, ReAssignScanHeadComboBox);
    }

    /// <summary>
    /// Creates a GenericScanHead under a unique alias derived from "ScanHead" and appends it to the
    /// list. It then notifies the host through AddScanHead and opens the new head's device dialog.
    /// </summary>
    private void AddScanHeadDevice(object sender, ExecutedRoutedEventArgs e)
    {
      string alias = DeviceManager.GenerateUniqueDeviceName<BaseScanHead>("ScanHead");
      var scanHead = DeviceManager.AddDevice(alias, typeof(GenericScanHead)) as GenericScanHead;
      ScanHeads.Add(scanHead as BaseScanHead);
      AddScanHead?.Invoke(0);
      ShowDevice?.Invoke(ScanHeads.Last(), ReAssignScanHeadComboBox);
    }

    /// <summary>
    /// Rebuilds the scan-head list so edited names show in the combo box, while keeping the current
    /// head selected. The static flag stays set throughout, so the null-then-restore of ScanHead
    /// and the reselection never reach the selection handler. Afterwards lastScanHead is null,
    /// because the second assignment records the intermediate null, so the next user change does
    /// not prompt.
    /// </summary>
    private void ReAssignScanHeadComboBox()
    {
      var lens = this.lens;
      noRectificationDataWarningPrompt = true;
      ScanHead = null;
      ScanHead = lens;
      // Replacing the collection with a fresh copy is what forces the combo box to re-read item
      // text.
      ScanHeads = new ObservableCollection<BaseScanHead>(ScanHeads);  //To update combobox item text
      RaisePropertyChanged(nameof(ScanHeads));
      scanHeadComboBox.SelectedItem = lens;
      noRectificationDataWarningPrompt = false;
    }

    /// <summary>
    /// If this function finds out that the CameraInfo through the parameter (actually the newly selected CameraInfo from the selection changed event),
    /// has not been added to the CameraInfos collection yet, then adds the CameraInfo to that collection
    /// </summary>
    /// <param name="cameraInfo">Camera info.</param>
    /// <param name="newCameraSelected">If set to <c>true</c> new camera selected.</param>
    private void SelectOrAddCamera(PvDeviceInfo cameraInfo, bool newCameraSelected)
    {
      if (cameraInfo == null) return;
      int index = findCameraInCameraComboBox(cameraInfo.SerialNumber);
      if (index < 0)
      {
        CameraInfos.Add(cameraInfo);
        RaisePropertyChanged(nameof(CameraInfos));
      }
      if (newCameraSelected) cameraComboBox.SelectedIndex = index;
    }

    /// <summary>
    /// Linear search by serial number; returns the index of the first match, or -1.
    /// </summary>
    private int findCameraInCameraComboBox(string serial)
    {
      for (int i = 0; i < CameraInfos.Count; i++)
      {
        if (CameraInfos[i].SerialNumber == serial)
          return i;
      }
      return -1;
    }

    /// <summary>
    /// Starts polling and tells the camera its settings dialog is open. The crop-factor controls
    /// show only if Left Shift is held while the view loads. The downscale and skew controls of the
    /// calibration control are hidden on every load.
    /// </summary>
    private void CameraSetting_OnLoaded(object sender, RoutedEventArgs e)
    {
      checkActivity.Start();
      Camera.IsSettingsDialogOpen = true;
      CropFactorVisibility = Keyboard.IsKeyDown(Key.LeftShift) ? Visibility.Visible : Visibility.Collapsed;

      calibrationControl.sp_DownscaleFlags.Visibility  = calibrationControl.birasterDownscale.Visibility =
        calibrationControl.skewCorr.Visibility = calibrationControl.butComputeDownscale.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Stops polling first, aborts any running calibration and clears the open flag. If the dialog
    /// was cancelled, it then lets the camera reset its settings.
    /// </summary>
    private void CameraSetting_OnUnloaded(object sender, RoutedEventArgs e)
    {
      checkActivity.Stop();
      if (Camera.IsCalibrationInProgress)
      {
        Camera.HandleCalibration(new HandleCalibrationEventArgs(CalibrationCommands.Abort));
      }
      Camera.IsSettingsDialogOpen = false;
      if (Camera.IsSettingsDialogCancelled) { Camera.ResetCameraSettings(); }
    }

    /// <summary>
    /// Skipped while the static flag is set. When the dictionary is not kept and a previous head
    /// exists, the user must confirm that calibration will be deleted. After that, the current head
    /// goes to the camera, the calibration data set is rebuilt for it, the camera rearranges its
    /// data, and the fields show the bottom-left position.
    /// </summary>
    private void UpdateRectificationFieldsOnScanHeadComboBoxUpdated(object sender, SelectionChangedEventArgs e)
    {
      if (noRectificationDataWarningPrompt)
        return;
      else if (!dictionaryToKeep && lastScanHead != null && !RectificationDataWarning())
        return;

      IsScanHeadAssigned = lens != null;
      Camera.ScanHead = lens;
      calibrationControl.CalibrationGuiData.InitializeCalibrationDataSet(lens, dictionaryToKeep);

      Camera.RearrangeCalibrationData();
      calibrationControl.PutRectificationDataIntoGuiFields(RectificationPositionEnum.BottomLeft);
    }

    /// <summary>
    /// Returns true on OK. On Cancel it restores the previous head with the static flag set, so the
    /// resulting selection change is ignored, and returns false.
    /// </summary>
    private bool RectificationDataWarning()
    {
      var caption = CameraGUIResources.CalibrationDeletedWarning;
      var title = CameraGUIResources.Warning;
      var res = MessageBox.Show(caption, title, MessageBoxButton.OKCancel, MessageBoxImage.Warning);
      if (res == MessageBoxResult.Cancel)
      {
        noRectificationDataWarningPrompt = true;
        ScanHead = lastScanHead;
        noRectificationDataWarningPrompt = false;
        return false;
      }
      return true;
    }
  }
}

/*
 * Code-behind for the camera settings view bound to a JAICamera. Bindable properties mirror the
 * camera's field-size, gain, exposure and pixel settings, and combo boxes list discovered cameras
 * and scan heads. Click handlers forward connect, disconnect, field reset and scan-head changes to
 * the camera. A 100 ms DispatcherTimer runs between Loaded and Unloaded; whenever the camera
 * reports IsDirty, it clears the flag and copies the camera state into the view and the
 * calibration user control. A static flag mutes the scan-head selection handler while code
 * restores a selection, so no calibration warning appears and the data set is not rebuilt.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MahApps.Metro.Controls.Dialogs;
using OBNELIN.Marker.CamerasPlugin.Properties;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.MarkerPlugin.Devices.ScanHead;
using OBNELIN.Shared.GUI;
using PvDotNet;

namespace OBNELIN.Marker.CamerasPlugin.JAICamera
{
	/// <summary>
	/// Interaction logic for JAICameraSettingView.xaml
	/// </summary>
	public partial class JAICameraSettingView : BaseBindableView, ITabbedView, IHelpView
	{
		/// <summary>
		/// Static, so shared by all instances; while true, MainComboBox_SelectionChanged returns
		/// immediately.
		/// </summary>
		static bool _updateComboBoxSelectionInProgress = false;

		/// <summary>
		/// Filled by every ScanHead assignment and used to undo the change when the user cancels
		/// the calibration warning.
		/// </summary>
		private BaseScanHead _oldScanHead;					// the previous scan head

		/// <summary>
		/// Hides the base DataContext with a typed one; it is null when the context is not a
		/// JAICamera, and only the timer tick checks for that.
		/// </summary>
		private new JAICamera DataContext => base.DataContext as JAICamera;

		/// <summary>
		/// Polling timer; the constructor sets its interval, Loaded starts it and Unloaded stops
		/// it.
		/// </summary>
		private readonly DispatcherTimer _refreshTimer = new DispatcherTimer();



		public event Action<int> ActiveTabIndexChanged;

		#region Construction and destruction

		/// <summary>
		/// Hooks up the data-context and timer handlers and sets a 100 ms interval; polling begins
		/// only when the view is loaded.
		/// </summary>
		public JAICameraSettingView()
		{
			InitializeComponent();
			DataContextChanged += TSIJCameraPlugin_DataContextChanged;
			_refreshTimer.Tick += _refreshTimer_Tick;
			_refreshTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
		}

		void _refreshTimer_Tick(object sender, EventArgs e)
		{
			if (DataContext == null)
				return;

			// IsDirty is cleared before the copy, so a change flagged after this point is handled
			// on a later tick rather than lost.
			if (DataContext.IsDirty)
			{
				DataContext.IsDirty = false;
				CopyCameraPropertiesToGui();
				CalibrationUserControl.ShowCameraData();
				CalibrationUserControl.CalibrationGuiData.SetButtonStates(DataContext);
			}
		}

		/// <summary>
		/// Each range is set before its current value, so IsResetButtonEnabled, raised by the width
		/// and height setters, sees the new maxima.
		/// </summary>
		private void CopyCameraPropertiesToGui()
		{
			FieldWidthMinPixel = DataContext.FieldWidthMinPixel;
			FieldWidthMaxPixel = DataContext.FieldWidthMaxPixel;
			FieldWidthPixel = DataContext.FieldWidthPixel;
			FieldHeightMinPixel = DataContext.FieldHeightMinPixel;
			FieldHeightMaxPixel = DataContext.FieldHeightMaxPixel;
			FieldHeightPixel = DataContext.FieldHeightPixel;

			IsToFlip = DataContext.IsToFlip;

			GainMin = DataContext.GainMin;
			GainMax = DataContext.GainMax;
			Gain = DataContext.Gain;
			IsAutoGain = DataContext.IsAutoGain;
			MinExposureTime = DataContext.ExposureTimeMin;
			MaxExposureTime = DataContext.ExposureTimeMax;
			ExposureTime = DataContext.ExposureTime;
			IsCombinePixels = DataContext.IsCombinePixels;
			IsAveragePixels = DataContext.IsAveragePixels;
		}

		/// <summary>
		/// Reads the connection state of the new camera; the new DataContext is expected to be a
		/// JAICamera.
		/// </summary>
		private void TSIJCameraPlugin_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			IsConnected = DataContext.IsConnected;
		}

		/// <summary>
		/// Lets the parent window re-fit to the newly shown tab before listeners receive
		/// _mainTabIndex.
		/// </summary>
		private void OnActiveTabIndexChanged()
		{
			var parentWindow = Window.GetWindow(this);
			if (parentWindow != null)
				parentWindow.SizeToContent = SizeToContent.WidthAndHeight;

			ActiveTabIndexChanged?.Invoke(_mainTabIndex);
		}

		#endregion

		#region ITabbedView Members

		/// <summary>
		/// Tab 0 maps to the camera-dialog help destination; any other tab maps to the calibration
		/// destination.
		/// </summary>
		public string GetHelpID()
		{
			if (MainTabControl.SelectedIndex == 0)
				return "nameddest_Chapter_Camera-dialog";
			else
				return "nameddest_Chapter_Calibrating-the-camera-image";
		}

		#endregion

		#region Properties

		/// <summary>
		/// Host callback, invoked with 0 after a scan head device is created here.
		/// </summary>
		public Action<int> AddScanHead { get; set; }

		/// <summary>
		/// Host callback that shows a device; both callers here pass RefreshScanHeadView as the
		/// Action so the scan-head list can be rebuilt.
		/// </summary>
		public Action<BaseDeviceController, Action> ShowDevice { get; set; }

		/// <summary>
		/// Needed only by TSIJCameraPlugin_AddScanHead to name and create the new device.
		/// </summary>
		internal IDeviceManager DeviceManager { get; set; }

		private InfoGuiData _infoGuiData;
		/// <summary>
		/// Also handed to the info user control through the current thread's dispatcher.
		/// </summary>
		public InfoGuiData InfoGuiData
		{
			get { return _infoGuiData; }
			set 
			{
				SetProperty(ref _infoGuiData, value, () => InfoGuiData);
				Dispatcher.CurrentDispatcher.Invoke(() => InfoUserControl.CameraInfo = _infoGuiData);
			}
		}

		private CalibrationGuiData _calibrationGuiData;
		/// <summary>
		/// The value must not be null, because the setter reads its Camera for the calibration user
		/// control.
		/// </summary>
		public CalibrationGuiData CalibrationGuiData
		{
			get { return _calibrationGuiData; }
			set
			{
				SetProperty(ref _calibrationGuiData, value, () => CalibrationGuiData);
				CalibrationUserControl.CalibrationGuiData = _calibrationGuiData;
				CalibrationUserControl.Camera = _calibrationGuiData.Camera;
			}
		}

		private string _cameraID;
		public string CameraID
		{
			get { return _cameraID; }
			set
			{
				SetProperty(ref _cameraID, value, () => CameraID);
				RaisePropertyChanged(()=>IsConnectButtonEnabled);
			}
		}

		private PvDeviceInfo _cameraInfo;
		/// <summary>
		/// Setting an info adds it to CameraInfos when its serial number is unknown and selects it
		/// in MainComboBox. CameraID becomes its serial number, or an empty string for null, which
		/// disables Connect.
		/// </summary>
		public PvDeviceInfo CameraInfo
		{
			get { return _cameraInfo; }
			set
			{
				SetProperty(ref _cameraInfo, value, () => CameraInfo);
				AddCameraInfo(value,true);
				CameraID = _cameraInfo == null ? "" : _cameraInfo.SerialNumber;
				RaisePropertyChanged(()=>IsConnectButtonEnabled);
			}
		}

		public ObservableCollection<PvDeviceInfo> CameraInfos
		{
			get { return _cameraInfos; }
			set
			{
				SetProperty(ref _cameraInfos, value, ()=>CameraInfos);
			}
		}

		public bool IsConnectButtonEnabled => !string.IsNullOrEmpty(CameraID);

		private ObservableCollection<BaseScanHead> _scanHeads = new ObservableCollection<BaseScanHead>();
		/// <summary>
		/// The setter raises no notification; RefreshScanHeadView raises it after replacing the
		/// collection.
		/// </summary>
		public ObservableCollection<BaseScanHead> ScanHeads
		{
			get { return _scanHeads; }
			private set { _scanHeads = value; }
		}

		private int _mainTabIndex;
		/// <summary>
		/// Besides storing the index, the setter calls OnActiveTabIndexChanged to resize the window
		/// and notify listeners.
		/// </summary>
		public int MainTabIndex
		{
			get { return _mainTabIndex; }
			set
			{
				SetProperty(ref _mainTabIndex, value, () => MainTabIndex);
				OnActiveTabIndexChanged();
			}
		}

		private bool _isAutoConnect;
		public bool AutoConnect
		{
			get { return _isAutoConnect; }
			set { SetProperty(ref _isAutoConnect, value, () => AutoConnect); }
		}

		private bool _isDictionaryToKeep = true;
		/// <summary>
		/// When false and a scan head was already assigned, a scan-head change prompts first; the
		/// value is also passed to InitializeCalibrationDataSet. No change notification is raised.
		/// </summary>
		public bool IsDictionaryToKeep
		{
			get { return _isDictionaryToKeep; }
			set { _isDictionaryToKeep = value; }
		}

		private BaseScanHead _scanHead;
		/// <summary>
		/// Every assignment first copies the current head into _oldScanHead, even when the value is
		/// unchanged.
		/// </summary>
		public BaseScanHead ScanHead
		{
			get { return _scanHead; }
			set
			{
				_oldScanHead = _scanHead;
				SetProperty(ref _scanHead, value, () => ScanHead);
			}
		}

		private bool _isScanHeadAssigned;
		public bool IsScanHeadAssigned
		{
			get { return _isScanHeadAssigned; }
			set { SetProperty(ref _isScanHeadAssigned, value, () => IsScanHeadAssigned); }
		}

		private bool _hasScanHeadLensMounted;
		/// <summary>
		/// Writes through to the camera, so a JAICamera DataContext must be set;
		/// RectificationCropFactor does the same.
		/// </summary>
		public bool HasScanHeadLensMounted
		{
			get { return _hasScanHeadLensMounted; }
			set
			{
				SetProperty(ref _hasScanHeadLensMounted, value, () => HasScanHeadLensMounted);
				// to be compatible with the story before "aktuelle_vG-Optik_eingebaut" became dependent on the Scan Head
				DataContext.HasScanHeadLensMounted = value;
			}
		}

		private int _rectificationCropFactor;
		public int RectificationCropFactor
		{
			get => _rectificationCropFactor;
			set
			{
				SetProperty(ref _rectificationCropFactor, value, () => RectificationCropFactor);
                // to be compatible with the story before "RectificationCropFactor" became dependent on the Scan Head
                DataContext.RectificationCropFactor = value;
            }
		}

		private Visibility _cropFactorVisibility;
		public Visibility CropFactorVisibility
		{
			get { return _cropFactorVisibility; }
			set
			{
				SetProperty(ref _cropFactorVisibility, value, () => CropFactorVisibility);
			}
		}

		private double _downscaleFactor = 0.1;
		public double DownscaleFactor
		{
			get { return _downscaleFactor; }
			set
			{
				SetProperty(ref _downscaleFactor, value, () => DownscaleFactor);
			}
		}

		private bool _isConnected = false;
		public bool IsConnected
		{
			get { return _isConnected ; }
			set
			{
				// Also raises IsNotConnected so bindings on the inverse state refresh.
				SetProperty(ref _isConnected, value, () => IsConnected);
				RaisePropertyChanged(() => IsNotConnected);
			}
		}

		public bool IsNotConnected => !IsConnected;

		/// <summary>
		/// Field sizes start at 1 until camera values are copied in; the width and height setters
		/// also update the calibration control.
		/// </summary>
		private int _fieldWidthPixel = 1;
		public int FieldWidthPixel
		{
			get { return _fieldWidthPixel; }
			set
			{
				SetProperty(ref _fieldWidthPixel, value, () => FieldWidthPixel);
				CalibrationUserControl.FieldWidthPixel = _fieldWidthPixel;
				RaisePropertyChanged(() => IsResetButtonEnabled);
			}
		}

		private int _fieldWidthMinPixel = 1;
		public int FieldWidthMinPixel
		{
			get { return _fieldWidthMinPixel; }
			set { SetProperty(ref _fieldWidthMinPixel, value, () => FieldWidthMinPixel); }
		}

		private int _fieldWidthMaxPixel = 1;
		public int FieldWidthMaxPixel
		{
			get { return _fieldWidthMaxPixel; }
			set { SetProperty(ref _fieldWidthMaxPixel, value, () => FieldWidthMaxPixel); }
		}

		private int _fieldHeightPixel = 1;
		public int FieldHeightPixel
		{
			get { return _fieldHeightPixel; }
			set
			{
				SetProperty(ref _fieldHeightPixel, value, () => FieldHeightPixel);
				CalibrationUserControl.FieldHeightPixel = _fieldHeightPixel;
				RaisePropertyChanged(() => IsResetButtonEnabled);
			}
		}

		/// <summary>
		/// True when either dimension differs from its maximum. For example, height 960 of max 1024
		/// enables Reset even if the width is at its maximum.
		/// </summary>
		public bool IsResetButtonEnabled => FieldWidthPixel != FieldWidthMaxPixel || !(FieldHeightPixel == FieldHeightMaxPixel);

		private int _fieldHeightMinPixel = 1;
		public int FieldHeightMinPixel
		{
			get { return _fieldHeightMinPixel; }
			set { SetProperty(ref _fieldHeightMinPixel, value, () => FieldHeightMinPixel); }
		}

		private int _fieldHeightMaxPixel = 1;
		public int FieldHeightMaxPixel
		{
			get { return _fieldHeightMaxPixel; }
			set { SetProperty(ref _fieldHeightMaxPixel, value, () => FieldHeightMaxPixel); }
		}

		/// <summary>
		/// Stored on the calibration control's GuiData; setting it refreshes the rectification
		/// fields for the top-left position.
		/// </summary>
		internal BasePluginCamera.CalibrationDataSetClass CalibrationDataSet
		{
			get { return CalibrationUserControl.CalibrationGuiData.CalibrationDataSet; }

			set
			{
				CalibrationUserControl.CalibrationGuiData.CalibrationDataSet = value;
				CalibrationUserControl.PutRectificationDataIntoGuiFields(RectificationPositionEnum.TopLeft);
			}
		}

		public IConfigurationManager ConfigurationManager
		{
			get { return CalibrationUserControl.ConfigurationManager; }
			set { CalibrationUserControl.ConfigurationManager = value; }
		}

		private bool _isToFlip;
		public bool IsToFlip
		{
			get { return _isToFlip; }
			set { SetProperty(ref _isToFlip, value, () => IsToFlip); }
		}

		private double _gainMin;
		public double GainMin
		{
			get { return _gainMin; }
			set { SetProperty(ref _gainMin, value, () => GainMin); }
		}

		private double _gainMax;
		public double GainMax
		{
			get { return _gainMax; }
			set { SetProperty(ref _gainMax, value, () => GainMax); }
		}

		private double _gain;
		public double Gain
		{
			get { return _gain; }
			set { SetProperty(ref _gain, value, () => Gain); }
		}

		/// <summary>
		/// Gain is editable only while connected with auto gain off; IsAutoGain re-raises it.
		/// </summary>
		public bool IsGainEnabled
		{
			get { return IsConnected && !IsAutoGain; }
		}

		private bool _isAutoGain;
		public bool IsAutoGain
		{
			get { return _isAutoGain; }
			set
			{
				SetProperty(ref _isAutoGain, value, () => IsAutoGain);
				RaisePropertyChanged(() => IsGainEnabled);
			}
		}

		private double _minExposureTime;
		public double MinExposureTime
		{
			get { return _minExposureTime; }
			set { SetProperty(ref _minExposureTime, value, () => MinExposureTime); }
		}

		private double _maxExposureTime;
		public double MaxExposureTime
		{
			get { return _maxExposureTime; }
			set { SetProperty(ref _maxExposureTime, value, () => MaxExposureTime); }
		}

		private double _exposureTime;
		public double ExposureTime
		{
			get { return _exposureTime; }
			set { SetProperty(ref _exposureTime, value, () => ExposureTime); }
		}

		private bool _isCombinePixels;
		public bool IsCombinePixels
		{
			get { return _isCombinePixels; }
			set { SetProperty(ref _isCombinePixels, value, () => IsCombinePixels); }
		}

		private bool _isAveragePixels;
		public bool IsAveragePixels
		{
			get { return _isAveragePixels; }
			set { SetProperty(ref _isAveragePixels, value, () => IsAveragePixels); }
		}

		private bool _isSumPixels = false;
		public bool IsSumPixels
		{
			get { return _isSumPixels; }
			set { SetProperty(ref _isSumPixels, value, () => IsSumPixels); }
		}

		/// <summary>
		/// Without calibration data it reports true and drops writes.
		/// </summary>
		public bool IsReadingFromGuiForbidden
		{
			get { return _calibrationGuiData == null ? true : _calibrationGuiData.IsReadingFromGuiForbidden; }
			set { if (_calibrationGuiData != null ) _calibrationGuiData.IsReadingFromGuiForbidden = value; }
		}


		public int PenNumber
		{
			get
			{
				return CalibrationUserControl.GetPenNumberFromPenIndex();
			}
		}

		/// <summary>
		/// Backing field for CameraInfos; it has no initializer, so it stays null until the
		/// CameraInfos setter assigns it.
		/// </summary>
		private ObservableCollection<PvDeviceInfo> _cameraInfos;

		#endregion

		#region Event handlers (For controls without properties)
		/// <summary>
		/// Shows a wait cursor, re-enumerates cameras into a new CameraInfos and selects the first
		/// combo entry. If that entry is a string, the text after its first "SN: " is taken as the
		/// serial number and used to select the matching device info.
		/// </summary>
		private void RefreshClicked(object sender, RoutedEventArgs e)
		{
			var cursor = Cursor;
			Cursor = Cursors.Wait;
			var dialogInfos = DataContext.RetrieveCameraInfos();
			CameraInfos = new ObservableCollection<PvDeviceInfo>(dialogInfos);
			MainComboBox.SelectedIndex = 0;
			var mainEntry = MainComboBox.SelectedItem as string;
			if (mainEntry != null)
			{
				var startIndex = mainEntry.IndexOf("SN: ") + 4;
				var serialNumber = mainEntry.Substring(startIndex);
				CameraInfo = CameraInfos.FirstOrDefault(i => i.SerialNumber == serialNumber);
				CameraID= CameraInfo?.SerialNumber;
			}
			Cursor = cursor;
		}

		private void NoOpClicked(object sender, RoutedEventArgs e)
		{
		}

		/// <summary>
		/// Gives the chosen scan head to the camera first. It finds the info whose DisplayID equals
		/// the selected combo text and connects by that info's serial number. It then reads back
		/// the connection state and camera values. Assigning CameraInfo also reselects it and
		/// updates CameraID.
		/// </summary>
		private void ConnectClicked(object sender, RoutedEventArgs e)
		{
			DataContext.ScanHead = ScanHead;
			var deviceName = MainComboBox.SelectedItem as string;
			CameraInfo = CameraInfos.FirstOrDefault(i => i.DisplayID == deviceName);
			DataContext.Connect(CameraInfo.SerialNumber);
			IsConnected = DataContext.IsConnected;
			CopyCameraPropertiesToGui();
		}

		/// <summary>
		/// The connection state is read back from the camera rather than set to false directly.
		/// </summary>
		private void DisconnectClicked(object sender, RoutedEventArgs e)
		{
			DataContext.Disconnect();
			IsConnected = DataContext.IsConnected;
		}

		/// <summary>
		/// Clears the view's ScanHead; the previous head is kept in _oldScanHead.
		/// </summary>
		private void ParseClicked(object sender, RoutedEventArgs e)
		{
			ScanHead = null;
		}

		private void ResetCameraFieldSizeClicked(object sender, RoutedEventArgs e)
		{
			DataContext.ResetCameraFieldSize(isToApply: false);
		}

		/// <summary>
		/// The command parameter should be a device controller; any other object is passed on as
		/// null.
		/// </summary>
		private void OnShowDevice(object sender, ExecutedRoutedEventArgs args)
		{
			ShowDevice?.Invoke(args.Parameter as BaseDeviceController, RefreshScanHeadView);
		}

		/// <summary>
		/// Creates a GenericScanHead under a unique name based on "Generic deflection unit" and
		/// appends it. It then notifies the host with 0 and opens the new head's device dialog.
		/// </summary>
		private void TSIJCameraPlugin_AddScanHead(object sender, ExecutedRoutedEventArgs args)
		{
			var devicename = DeviceManager.GenerateUniqueDeviceName<BaseScanHead>("Generic deflection unit");
			var sh = DeviceManager.AddDevice(devicename, typeof(GenericScanHead))
				as GenericScanHead;
			ScanHeads.Add(sh);
			AddScanHead?.Invoke(0);
			ShowDevice?.Invoke(ScanHeads.Last(), RefreshScanHeadView);
		}
		#endregion

		#region Combo boxes
		/// <summary>
		/// Rebuilds the scan-head list so edited names appear, and keeps the current head selected.
		/// The static flag stays set throughout, so clearing and restoring ScanHead and the
		/// reselection bypass the selection handler. Afterwards _oldScanHead is null, so the next
		/// user change does not prompt.
		/// </summary>
		private void RefreshScanHeadView()
		{
			var oldScanHead = ScanHead;
			_updateComboBoxSelectionInProgress = true;
			ScanHead = null;
			ScanHead = oldScanHead;
			// A fresh copy of the collection is what makes the combo box re-read item text.
			ScanHeads = new ObservableCollection<BaseScanHead>(ScanHeads);
			RaisePropertyChanged(()=>ScanHeads);
			SilScanHeadComboBox.SelectedItem = oldScanHead;
			_updateComboBoxSelectionInProgress = false;
		}

		/// <summary>
		/// Adds the info to CameraInfos only if no entry has the same serial number. When
		/// setSelectionAction is true, it assigns the index found before any add to MainComboBox.
		/// </summary>
		private void AddCameraInfo(PvDeviceInfo info, bool setSelectionAction)
		{
			if (info == null)
				return ;

			int info_index = DeviceSerialNumberIndex(info.SerialNumber);

			if (info_index < 0)
			{	
				CameraInfos.Add(info);
				RaisePropertyChanged(()=>CameraInfos);
			}

			if (setSelectionAction)
				MainComboBox.SelectedIndex = info_index;
		}

		/// <summary>
		/// Linear search by serial number; returns the first matching index, or -1.
		/// </summary>
		private int DeviceSerialNumberIndex(string SerialNumber)
		{
			for (int i = 0; i < CameraInfos.Count; i++)
				if (CameraInfos[i].SerialNumber == SerialNumber)
					return i;

			return -1;
		}

		#endregion

		/// <summary>
		/// Starts polling and flags the settings dialog as open. The crop-factor controls show only
		/// if Left Shift is held during load. Four calibration panels are hidden on every load.
		/// </summary>
		private void JAICameraView_Loaded(object sender, RoutedEventArgs e)
		{
			_refreshTimer.Start();
			DataContext.IsSettingsDialogOpen = true;

			CropFactorVisibility = Keyboard.IsKeyDown(Key.LeftShift) ? Visibility.Visible : Visibility.Collapsed;
			CalibrationUserControl._DebugControlsStackPanel.Visibility = Visibility.Collapsed;
			CalibrationUserControl._CropFactorControlsStackPanel.Visibility = Visibility.Collapsed;
			CalibrationUserControl._CalibrateToAbsolutePositionsStackPanel.Visibility = Visibility.Collapsed;
			CalibrationUserControl._calibrationOrderRadioButtonsStackPanel.Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// Stops polling first, aborts a running calibration and clears the open flag. If the
		/// dialog was cancelled, it lets the camera reset its settings.
		/// </summary>
		private void TSIJCameraPlugin_Unloaded(object sender, RoutedEventArgs e)
		{
			_refreshTimer.Stop();

			if (DataContext.IsCalibrationInProgress)
				DataContext.HandleCalibration(new BasePluginCamera.HandleCalibrationEventArgs(BasePluginCamera.CalibrationCommands.Abort));

			DataContext.IsSettingsDialogOpen = false;
			
			if (DataContext.IsSettingsDialogCancelled)
				DataContext.ResetCameraSettings();
		}

		/// <summary>
		/// Ignored while the static flag is set. When the dictionary is not kept and a previous
		/// head exists, the user must confirm that calibration will be deleted. After that,
		/// _scanHead goes to the camera, the calibration data set is rebuilt for it, the camera
		/// rearranges its data, and the fields show the bottom-left position.
		/// </summary>
		private void MainComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (_updateComboBoxSelectionInProgress)
				return;

			if ( !IsDictionaryToKeep && _oldScanHead != null && !AskAndProceedIfCalibrationIsDeleted() )
				return;

			IsScanHeadAssigned = _scanHead != null;
			DataContext.ScanHead = _scanHead;
			CalibrationUserControl.CalibrationGuiData.InitializeCalibrationDataSet(_scanHead, IsDictionaryToKeep);
			DataContext.RearrangeCalibrationData();
			CalibrationUserControl.PutRectificationDataIntoGuiFields(RectificationPositionEnum.BottomLeft);
		}

		/// <summary>
		/// Returns true on OK. On Cancel it puts _oldScanHead back with the static flag set, so
		/// that selection change is ignored, and returns false.
		/// </summary>
		private bool AskAndProceedIfCalibrationIsDeleted()
		{

			string msg = CameraGUIResources.CalibrationDeletedWarning;
			string caption = CameraGUIResources.Warning;
			var result = MessageBox.Show(msg, caption, MessageBoxButton.OKCancel, MessageBoxImage.Warning);
			if (result == MessageBoxResult.Cancel)
			{
				_updateComboBoxSelectionInProgress = true;
				ScanHead = _oldScanHead;
				_updateComboBoxSelectionInProgress = false;
				return false;
			}
			return true;
		}
	}
}

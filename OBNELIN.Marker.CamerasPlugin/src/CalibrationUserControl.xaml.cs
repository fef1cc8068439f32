/*
 * A WPF control that runs a camera's calibration steps. Button handlers copy the values bound in
 * CalibrationGuiData onto the BasePluginCamera, send a command through HandleCalibration, set
 * CameraState and refresh buttons with SetButtonStates. Calibration sets are loaded from and saved
 * to XML files chosen in dialogs, starting in the folder stored in the user-level plugin
 * configuration. Rectification data is looked up by the selected focus level times 1000, cast to
 * int, and then by RectificationPositionEnum index. Camera, ConfigurationManager and
 * CalibrationGuiData must be assigned before any handler runs, and IsReadingFromGuiForbidden is
 * raised while fields are written from code.
 */
namespace OBNELIN.Marker.CamerasPlugin
{
	using GlmSharp;
	using Microsoft.Win32;
	using Microsoft.WindowsAPICodePack.Dialogs;
	using OBNELIN.Marker.Common.GUI;
	using OBNELIN.Marker.Configuration;
	using OBNELIN.Marker.CamerasPlugin.Properties;
	using OBNELIN.MarkerPlugin;
	using System;
	using System.Linq;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Documents;
	using System.Windows.Input;

	/// <summary>
	/// Interaction logic for CalibrationUserControl.xaml
	/// </summary>
	public partial class CalibrationUserControl : UserControl
	{
		/// <summary>
		/// Handlers dereference Camera directly, so the owner must assign it before the user can
		/// click any button.
		/// </summary>
		BasePluginCamera camera;
		public BasePluginCamera Camera
		{
			get { return camera; }
			set { camera = value; }
		}

		public CalibrationGuiData CalibrationGuiData
		{
			get { return (CalibrationGuiData)GetValue(CalibrationGuiDataProperty); }
			set { SetValue(CalibrationGuiDataProperty, value); }
		}

		/// <summary>
		/// The registered change callback is empty, so assigning a new CalibrationGuiData only
		/// updates bindings and triggers no refresh in this control. The default is null, and
		/// IsReadingFromGuiForbidden treats null as forbidden.
		/// </summary>
		public static readonly DependencyProperty CalibrationGuiDataProperty = DependencyProperty.Register(
		  name: nameof(CalibrationGuiData),
		  propertyType: typeof(CalibrationGuiData),
		  ownerType: typeof(CalibrationUserControl),
		  typeMetadata: new PropertyMetadata(
			defaultValue: null,
			propertyChangedCallback: OnRectificationTilePositionChanged));

		/// <summary>
		/// Pixel size of the camera field, supplied by the owner. It is pushed to the camera in the
		/// resolution step and divides the world field size when a calibration file is loaded.
		/// </summary>
		int fieldWidthPixel;
		public int FieldWidthPixel {
			get { return fieldWidthPixel; }
			set {
				fieldWidthPixel = value;
			}
		}
		int fieldHeightPixel;
		public int FieldHeightPixel
		{
			get { return fieldHeightPixel; }
			set
			{
				fieldHeightPixel = value;
			}
		}

		/// <summary>
		/// Set by the wavelength step. Finish consumes it to send wavelength part two and clears
		/// it, and Abort clears it without sending.
		/// </summary>
		bool has_one_calibration_been_finished = false;

		RectificationPositionEnum _rectificationTilePosition;
		/// <summary>
		/// Every assignment, including one that repeats the current value, mirrors the tile into
		/// CalibrationGuiData, reloads that tile's points into the fields, pushes the fields to the
		/// camera and recolors the tile states. It needs a non-null CalibrationGuiData.
		/// </summary>
		public RectificationPositionEnum RectificationTilePosition
		{
			get { return _rectificationTilePosition; }
			set
			{
				var oldValue = _rectificationTilePosition;
				_rectificationTilePosition = value;
				CalibrationGuiData.RectificationTilePosition = _rectificationTilePosition;

				RefreshViewAfterCalibrationFileChange(oldValue, _rectificationTilePosition);

				CalibrationGuiData.SetRectificationStateColors();
			}
		}

		IConfigurationManager configurationManager;
		public IConfigurationManager ConfigurationManager
		{
			get { return configurationManager; }
			set { configurationManager = value; }
		}

		/// <summary>
		/// Reads as true when there is no CalibrationGuiData, so a missing data object counts as
		/// forbidden. Writes are dropped in that case.
		/// </summary>
		public bool IsReadingFromGuiForbidden
		{
			get { return CalibrationGuiData == null || CalibrationGuiData.IsReadingFromGuiForbidden; }
			set
			{
				if (CalibrationGuiData != null)
				{
					CalibrationGuiData.IsReadingFromGuiForbidden = value;
				}
			}
		}

		public CalibrationUserControl()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Has no body, so changes of CalibrationGuiData cause no reaction here.
		/// </summary>
		private static void OnRectificationTilePositionChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
		{ }

		/// <summary>
		/// Lets the data object fill itself from the camera, then forces a layout pass and a redraw
		/// so the new values appear at once.
		/// </summary>
		internal void ShowCameraData()
		{
			CalibrationGuiData.ShowCameraData(Camera);

			this.UpdateLayout();
			this.InvalidateVisual();
		}

		/// <summary>
		/// Pushes measure, auto mode, pen number and field corners to the camera, then asks it for
		/// a calibration job that is not a rectification job. The pen number is -1 when no pen list
		/// is available.
		/// </summary>
		private void btnCenterOffset_Click(object sender, RoutedEventArgs e)
		{
			Camera.StandardMeasure = CalibrationGuiData.StandardMeasure;
			Camera.IsAutoCalibration = CalibrationGuiData.IsAutoCalibrationMode;
			Camera.PenNumber = GetPenNumberFromPenIndex();

			Camera.UpperLeftCornerWorld = new dvec2(CalibrationGuiData.UpperLeftCornerX, CalibrationGuiData.UpperLeftCornerY);
			Camera.LowerRightCornerWorld = new dvec2(CalibrationGuiData.LowerRightCornerX, CalibrationGuiData.LowerRightCornerY);
			Camera.HandleCalibration(new BasePluginCamera.CreateJobCalibrationEventArgs() { IsRectificationJob = false });
		}

		/// <summary>
		/// Returns -1 when there is no data or the pen list is empty. Otherwise it takes the last
		/// inline of the selected pen entry, keeps only its digits and parses them. For example,
		/// "Pen 12" gives "12", which parses to 12. It throws if that inline is not a Run, if it
		/// holds no digit, or if PenIndex is outside the list.
		/// </summary>
		internal int GetPenNumberFromPenIndex()
		{
			var penNr = -1;

			if (CalibrationGuiData == null || CalibrationGuiData.PenList == null || CalibrationGuiData.PenList.Count == 0)
			{
				return penNr;
			}

			penNr = int.Parse(new string(((Run)CalibrationGuiData.PenList[CalibrationGuiData.PenIndex].Inlines.LastInline).Text.Where(char.IsDigit).ToArray()));

			return penNr;
		}

		/// <summary>
		/// Sends the automatic command with the current measure and corners, then refreshes
		/// buttons. On an emulator it also resets the rectification data of the selected focus
		/// level and fills the point fields with a default RectificationData's points. For example,
		/// a selected focus level of 1.2345 becomes key 1234, because the cast truncates.
		/// </summary>
		private void btnNewCenterOffset_Click(object sender, RoutedEventArgs e)
		{
			Camera.StandardMeasure = CalibrationGuiData.StandardMeasure;

			Camera.UpperLeftCornerWorld = new dvec2(CalibrationGuiData.UpperLeftCornerX, CalibrationGuiData.UpperLeftCornerY);
			Camera.LowerRightCornerWorld = new dvec2(CalibrationGuiData.LowerRightCornerX, CalibrationGuiData.LowerRightCornerY);
			Camera.HandleCalibration(new BasePluginCamera.HandleCalibrationEventArgs(BasePluginCamera.CalibrationCommands.Auto));

			CalibrationGuiData.SetButtonStates(Camera);

			if (Camera.IsEmulator)
			{
				CalibrationGuiData.CalibrationDataSet.ResetRectificationData((int)(CalibrationGuiData.SelectedFocusLevel * 1000));

				var mockRectificationData = new BasePluginCamera.RectificationData();

				this.CalibrationGuiData.PointPosMiddleX = mockRectificationData.MiddlePoint.x;
				this.CalibrationGuiData.PointPosMiddleY = mockRectificationData.MiddlePoint.y;
				this.CalibrationGuiData.PointPosTopLeftX = mockRectificationData.TopLeftPoint.x;
				this.CalibrationGuiData.PointPosTopLeftY = mockRectificationData.TopLeftPoint.y;
				this.CalibrationGuiData.PointPosTopRightX = mockRectificationData.TopRightPoint.x;
				this.CalibrationGuiData.PointPosTopRightY = mockRectificationData.TopRightPoint.y;
				this.CalibrationGuiData.PointPosBottomLeftX = mockRectificationData.BottomLeftPoint.x;
				this.CalibrationGuiData.PointPosBottomLeftY = mockRectificationData.BottomLeftPoint.y;
				this.CalibrationGuiData.PointPosBottomRightX = mockRectificationData.BottomRightPoint.x;
				this.CalibrationGuiData.PointPosBottomRightY = mockRectificationData.BottomRightPoint.y;
			}
		}

		/// <summary>
		/// Loading only continues if the user confirms the dialog. If the plugin configuration
		/// holds no last calibration path, the dialog gets no start folder here.
		/// </summary>
		private void btnLoadCalibrationSet_Click(object sender, RoutedEventArgs e)
		{
			var maxFileDialogFilter = "XML|*.xml";

			var pluginConfiguration = ConfigurationManager.LoadConfiguration<PluginConfiguration>(Constants.PluginName, ConfigurationLevel.User) ?? new PluginConfiguration();
			var lastCameraCalibrationPath = pluginConfiguration.LastUsedPaths.CameraCalibration;

			var title = CameraGUIResources.ClickAndTeachLoadCalibrationData;
			var initialDirectory = lastCameraCalibrationPath;
			var filter = maxFileDialogFilter;

			var fileDialog = new ObrotorOpenFileDialog
			{
				Dialog =
				{
					Title = title,
					InitialDirectory = initialDirectory
				},
				Filter = filter
			};
			if (!fileDialog.ShowDialog())
			{
				return;
			}
			string calibrationFilename = fileDialog.FileName;

			Camera.LoadCalibration(ConfigurationManager, calibrationFilename);

			// After loading, the GUI shares the camera's calibration data set, and the first focus
			// level is selected. If there are no levels, the default value is selected.
			CalibrationGuiData.CalibrationDataSet = Camera.CalibrationDataSet;
			CalibrationGuiData.SelectedFocusLevel = CalibrationGuiData.FocusLevels.FirstOrDefault();
			CalibrationGuiData.StandardMeasure = Camera.StandardMeasure;
			CalibrationGuiData.FieldWidthWorldFromCalib = Camera.FieldWidthWorldFromCalib;
			CalibrationGuiData.FieldHeightWorldFromCalib = Camera.FieldHeightWorldFromCalib;
			CalibrationGuiData.CenterOffsetX = Camera.CenterOffsetWorld.x;
			CalibrationGuiData.CenterOffsetY = Camera.CenterOffsetWorld.y;
			CalibrationGuiData.WaveLengthScaleFactorX = Camera.WaveLengthScaleFactor.x;
			CalibrationGuiData.WaveLengthScaleFactorY = Camera.WaveLengthScaleFactor.y;
			// World size of one pixel. For example, a field 100 world units wide and 2000 pixels
			// wide gives 0.05 per pixel.
			CalibrationGuiData.PixelWidthWorld = CalibrationGuiData.FieldWidthWorld / FieldWidthPixel;
			CalibrationGuiData.PixelHeightWorld = CalibrationGuiData.FieldHeightWorld / FieldHeightPixel;

			// The next two lines are just to trigger a revalution of the rectification data from the calibration file to the GUI textboxes
			var oldValue = RectificationTilePosition; 
			RectificationTilePosition = oldValue;

			PutRectificationDataIntoGuiFields();

			CalibrationGuiData.SetRectificationStateColors();
		}

		/// <summary>
		/// Unlike loading, saving falls back to a Downloads path under the user profile when no
		/// last path is stored. The file name defaults to the camera ID, and only the data of the
		/// selected focus level is written.
		/// </summary>
		private void btnSaveCalibrationSet_Click(object sender, RoutedEventArgs e)
		{
			var pluginConfiguration = ConfigurationManager.LoadConfiguration<PluginConfiguration>(Constants.PluginName, ConfigurationLevel.User) ?? new PluginConfiguration();
			var lastCameraCalibrationPath = pluginConfiguration.LastUsedPaths.CameraCalibration ?? "%USERPROFILE%\\Downloads";

			var maxFileDialogFilter = "XML|*.xml";

			var title = CameraGUIResources.ClickAndTeachSaveCalibrationData;
			var initialDirectory = lastCameraCalibrationPath;
			var filter = maxFileDialogFilter;
			var defaultFileName = Camera.CameraID + ".xml";

			var fileDialog = new ObrotorSaveFileDialog
			{
				Dialog =
				{
					Title = title,
					InitialDirectory = initialDirectory,
					DefaultFileName = defaultFileName,
				},
				Filter = filter
			};
			if (!fileDialog.ShowDialog())
			{
				return;
			}
			string calibrationFilename = fileDialog.FileName;
			Camera.SaveCalibration(ConfigurationManager, calibrationFilename, (int)(this.CalibrationGuiData.SelectedFocusLevel * 1000));
		}

		/// <summary>
		/// Removes the calibration data stored for the currently selected focus level.
		/// </summary>
		private void btnDeleteCalibrationSet_Click(object sender, RoutedEventArgs e)
		{
			this.CalibrationGuiData.RemoveCalibrationData(this.CalibrationGuiData.SelectedFocusLevel);
		}

		/// <summary>
		/// Builds a calibration entry from the current fields. It is stored under FocusLevel, a
		/// separate property from the SelectedFocusLevel used by delete and save.
		/// </summary>
		private void btnAddCalibrationSet_Click(object sender, RoutedEventArgs e)
		{
			var calibrationData = new BasePluginCamera.CalibrationData()
			{
				StandardMeasure = CalibrationGuiData.StandardMeasure,
				FieldWidthWorld = CalibrationGuiData.FieldWidthWorld,
				FieldHeightWorld = CalibrationGuiData.FieldHeightWorld,
				CenterOffsetWorld = new dvec2(CalibrationGuiData.CenterOffsetX, CalibrationGuiData.CenterOffsetY),
				WaveLengthScaleFactor = new dvec2(CalibrationGuiData.WaveLengthScaleFactorX, CalibrationGuiData.WaveLengthScaleFactorY),
			};            

			this.CalibrationGuiData.AddNewCalibrationData(CalibrationGuiData.FocusLevel, calibrationData);
		}

		/// <summary>
		/// Only tells the camera to show the center tile and changes no camera state or buttons.
		/// </summary>
		private void btnShowCenterTile_Click(object sender, RoutedEventArgs e)
		{
			Camera.HandleCalibration(new BasePluginCamera.HandleCalibrationEventArgs(BasePluginCamera.CalibrationCommands.ShowCenterTile));
		}

		/// <summary>
		/// Pixel size and measure are pushed before the resolution command. The state is set
		/// afterwards so that SetButtonStates sees the resolution step.
		/// </summary>
		private void btnResolution_Click(object sender, RoutedEventArgs e)
		{
			Camera.FieldWidthPixel = FieldWidthPixel;
			Camera.FieldHeightPixel = FieldHeightPixel;
			Camera.StandardMeasure = CalibrationGuiData.StandardMeasure;
			Camera.HandleCalibration(new BasePluginCamera.HandleCalibrationEventArgs(BasePluginCamera.CalibrationCommands.Resolution));
			Camera.CameraState = BasePluginCamera.State.CalibResolution;
			CalibrationGuiData.SetButtonStates(Camera);
		}
		/// <summary>
		/// Pushes the measure and the world field size for the open-field center offset command,
		/// then marks the camera as in the center step.
		/// </summary>
		private void btnCenterOffsetOpenField_Click(object sender, RoutedEventArgs e)
		{
			Camera.StandardMeasure = CalibrationGuiData.StandardMeasure;
			Camera.FieldWidthWorld = CalibrationGuiData.FieldWidthWorld;
			Camera.FieldHeightWorld = CalibrationGuiData.FieldHeightWorld;
			Camera.HandleCalibration(new BasePluginCamera.HandleCalibrationEventArgs(BasePluginCamera.CalibrationCommands.CenterOffset));
			Camera.CameraState = BasePluginCamera.State.CalibCenter;
			CalibrationGuiData.SetButtonStates(Camera);
		}
		/// <summary>
		/// Starts wavelength calibration part one and sets the flag, so the next Finish also sends
		/// part two.
		/// </summary>
		private void btnWaveLength_Click(object sender, RoutedEventArgs e)
		{
			Camera.CenterOffsetWorld = new dvec2(CalibrationGuiData.CenterOffsetX, CalibrationGuiData.CenterOffsetY);
			Camera.UpperLeftCornerWorld = new dvec2(CalibrationGuiData.UpperLeftCornerX, CalibrationGuiData.UpperLeftCornerY);
			Camera.LowerRightCornerWorld = new dvec2(CalibrationGuiData.LowerRightCornerX, CalibrationGuiData.LowerRightCornerY);
			has_one_calibration_been_finished = true;
			Camera.HandleCalibration(new BasePluginCamera.HandleWavelengthCalibrationEventArgs() { IsPartOne = true });
			Camera.CameraState = BasePluginCamera.State.CalibWaveLength1;
			CalibrationGuiData.SetButtonStates(Camera);
		}

		/// <summary>
		/// The pen number is read from the selected pen entry before the rectification job is
		/// created.
		/// </summary>
		private void btnCreateRectificationJob_Click(object sender, RoutedEventArgs e)
		{
			Camera.PenNumber = GetPenNumberFromPenIndex();
			Camera.HandleCalibration(new BasePluginCamera.CreateJobCalibrationEventArgs() { IsRectificationJob = true });
		}

		/// <summary>
		/// Holding left Shift resets every tile of the selected focus level to default data, and
		/// Shift wins if both keys are down. Holding left Ctrl sets every tile to default data
		/// shifted by 0.05. With neither key down, all field values go to the camera and the
		/// current tile is calibrated.
		/// </summary>
		private void btnSetRectificationTileButtonClicked(object sender, RoutedEventArgs e)
		{
			if (Keyboard.IsKeyDown(Key.LeftShift))
			{
				SetRectificationTile(true);
			}
			else if (Keyboard.IsKeyDown(Key.LeftCtrl))
			{
				SetRectificationTile(false);
			}
			else
			{
				Camera.StandardMeasure = CalibrationGuiData.StandardMeasure;
				Camera.FieldWidthWorld = CalibrationGuiData.FieldWidthWorld;
				Camera.FieldHeightWorld = CalibrationGuiData.FieldHeightWorld;
				Camera.CenterOffsetWorld = new dvec2(CalibrationGuiData.CenterOffsetX, CalibrationGuiData.CenterOffsetY);

				Camera.UpperLeftCornerWorld = new dvec2(CalibrationGuiData.UpperLeftCornerX, CalibrationGuiData.UpperLeftCornerY);
				Camera.LowerRightCornerWorld = new dvec2(CalibrationGuiData.LowerRightCornerX, CalibrationGuiData.LowerRightCornerY);

				Camera.WaveLengthScaleFactor = new dvec2(CalibrationGuiData.WaveLengthScaleFactorX, CalibrationGuiData.WaveLengthScaleFactorY);

				Camera.pointPosMiddle = new dvec2(CalibrationGuiData.PointPosMiddleX, CalibrationGuiData.PointPosMiddleY);
				Camera.pointPosTopLeft = new dvec2(CalibrationGuiData.PointPosTopLeftX, CalibrationGuiData.PointPosTopLeftY);
				Camera.pointPosTopRight = new dvec2(CalibrationGuiData.PointPosTopRightX, CalibrationGuiData.PointPosTopRightY);
				Camera.pointPosBottomLeft = new dvec2(CalibrationGuiData.PointPosBottomLeftX, CalibrationGuiData.PointPosBottomLeftY);
				Camera.pointPosBottomRight = new dvec2(CalibrationGuiData.PointPosBottomRightX, CalibrationGuiData.PointPosBottomRightY);

				Camera.HandleCalibration(new BasePluginCamera.HandleRectificationCalibrationEventArgs() { RectificationTilePosition = RectificationTilePosition });

				// Maps the tile position to the matching camera state. A position not listed
				// leaves CameraState unchanged.
				switch (RectificationTilePosition)
				{
					case RectificationPositionEnum.TopLeft:
						Camera.CameraState = BasePluginCamera.State.CalibRectificationTopLeft;
						break;
					case RectificationPositionEnum.TopMiddle:
						Camera.CameraState = BasePluginCamera.State.CalibRectificationTopMiddle;
						break;
					case RectificationPositionEnum.TopRight:
						Camera.CameraState = BasePluginCamera.State.CalibRectificationTopRight;
						break;
					case RectificationPositionEnum.MiddleLeft:
						Camera.CameraState = BasePluginCamera.State.CalibRectificationMiddleLeft;
						break;
					case RectificationPositionEnum.MiddleMiddle:
						Camera.CameraState = BasePluginCamera.State.CalibRectificationMiddleMiddle;
						break;
					case RectificationPositionEnum.MiddleRight:
						Camera.CameraState = BasePluginCamera.State.CalibRectificationMiddleRight;
						break;
					case RectificationPositionEnum.BottomLeft:
						Camera.CameraState = BasePluginCamera.State.CalibRectificationBottomLeft;
						break;
					case RectificationPositionEnum.BottomMiddle:
						Camera.CameraState = BasePluginCamera.State.CalibRectificationBottomMiddle;
						break;
					case RectificationPositionEnum.BottomRight:
						Camera.CameraState = BasePluginCamera.State.CalibRectificationBottomRight;
						break;
				}

				CalibrationGuiData.SetButtonStates(Camera);
			}
		}

		/// <summary>
		/// Overwrites every tile of the selected focus level in the shared data set. It reads the
		/// length from the camera's set and writes through CalibrationGuiData's set, which loading
		/// makes the same object. The focus level must already have an entry.
		/// </summary>
		private void SetRectificationTile(Boolean to_zero)
		{
			var focusLevelInt = (int)(CalibrationGuiData.SelectedFocusLevel * 1000);
			var len = Camera.CalibrationDataSet.FocusValuesToCalibrationData[focusLevelInt].RectificationDataSet.Length;
			for (int i = 0; i < len; i++)
			{
				BasePluginCamera.RectificationData rectData;

				if (to_zero)
				{
					rectData = new BasePluginCamera.RectificationData();
				}
				else
				{
					rectData = new BasePluginCamera.RectificationData();

					// Each coordinate ends up 0.05 above the value of a freshly constructed
					// RectificationData.
					rectData.MiddlePoint.x += 0.05;
					rectData.MiddlePoint.y += 0.05;
					rectData.TopLeftPoint.x += 0.05;
					rectData.TopLeftPoint.y += 0.05;
					rectData.TopRightPoint.x += 0.05;
					rectData.TopRightPoint.y += 0.05;
					rectData.BottomLeftPoint.x += 0.05;
					rectData.BottomLeftPoint.y += 0.05;
					rectData.BottomRightPoint.x += 0.05;
					rectData.BottomRightPoint.y += 0.05;
				}

				this.CalibrationGuiData.CalibrationDataSet.FocusValuesToCalibrationData[focusLevelInt].RectificationDataSet[i] = rectData;				
			}

			// set center values back to neutral to preserve the center
			this.CalibrationGuiData.CalibrationDataSet.FocusValuesToCalibrationData[focusLevelInt].RectificationDataSet[(int)RectificationPositionEnum.MiddleMiddle] = new BasePluginCamera.RectificationData();

			// Shows the current tile's new points in the fields.
			PutRectificationDataIntoGuiFields(RectificationTilePosition);

			// The camera's points come from the tile at index 0, not from the current tile.
			Camera.pointPosMiddle = this.CalibrationGuiData.CalibrationDataSet.FocusValuesToCalibrationData[focusLevelInt].RectificationDataSet[0].MiddlePoint;
			Camera.pointPosTopLeft = this.CalibrationGuiData.CalibrationDataSet.FocusValuesToCalibrationData[focusLevelInt].RectificationDataSet[0].TopLeftPoint;
			Camera.pointPosTopRight = this.CalibrationGuiData.CalibrationDataSet.FocusValuesToCalibrationData[focusLevelInt].RectificationDataSet[0].TopRightPoint;
			Camera.pointPosBottomLeft = this.CalibrationGuiData.CalibrationDataSet.FocusValuesToCalibrationData[focusLevelInt].RectificationDataSet[0].BottomLeftPoint;
			Camera.pointPosBottomRight = this.CalibrationGuiData.CalibrationDataSet.FocusValuesToCalibrationData[focusLevelInt].RectificationDataSet[0].BottomRightPoint;

			CalibrationGuiData.SetRectificationStateColors();
		}

		/// <summary>
		/// This handler is shared by several buttons, and the sender must be a Button. If
		/// wavelength part one was run, Finish also sends part two and sets the second wavelength
		/// state.
		/// </summary>
		private void btnFinish_Click(object sender, RoutedEventArgs e)
		{
			Camera.HandleCalibration(new BasePluginCamera.HandleCalibrationEventArgs(BasePluginCamera.CalibrationCommands.Finish));

			if (has_one_calibration_been_finished)
			{
				has_one_calibration_been_finished = false;
				Camera.HandleCalibration(new BasePluginCamera.HandleWavelengthCalibrationEventArgs() { IsPartOne = false });
				Camera.CameraState = BasePluginCamera.State.CalibWaveLength2;
			}

			// Only the send-to-server button on a camera with a scan head lens asks for the
			// rectification crop factor to be calculated.
			if (((Button)sender).Name == nameof (btnSendCameraDataToServer) && Camera.HasScanHeadLensMounted)
			{
				CalibrationGuiData.IsRectificationCropFactorToCalculate = true;
			}
		}

		/// <summary>
		/// Clearing the flag keeps a later Finish from sending wavelength part two.
		/// </summary>
		private void btnAbort_Click(object sender, RoutedEventArgs e)
		{
			has_one_calibration_been_finished = false;
			Camera.HandleCalibration(new BasePluginCamera.HandleCalibrationEventArgs(BasePluginCamera.CalibrationCommands.Abort));
		}

		/// <summary>
		/// The text is kept only if it parses and is greater than 1. For example, "1.5" stays,
		/// while "1" or "abc" is reset to the default measure text.
		/// </summary>
		private void txtMeasure_LostFocus(object sender, RoutedEventArgs e)
		{
			var tb = (TextBox)sender;
			if (Double.TryParse(tb.Text, out Double d))
			{
				if (d > 1d)
				{
					return;
				}
			}
			tb.Text = CameraGUIResources.ContentDefaultMeasure;
		}
		/// <summary>
		/// Keeps any parsable value of zero or more, and resets negative or unparsable text to the
		/// default offset text.
		/// </summary>
		private void txtCenterOffset_LostFocus(object sender, RoutedEventArgs e)
		{
			var tb = (TextBox)sender;
			if (Double.TryParse(tb.Text, out Double d))
			{
				if (d >= 0)
				{
					return;
				}
			}
			tb.Text = CameraGUIResources.ContentDefaultCenterOffset;
		}

		/// <summary>
		/// Accepts 0.5 to 2.0 inclusive. Anything else is reset to the default measure text.
		/// </summary>
		private void txtCrobFactorAndWaveLength_LostFocus(object sender, RoutedEventArgs e)
		{
			var tb = (TextBox)sender;
			if (Double.TryParse(tb.Text, out Double d))
			{
				if (d >= 0.5 && d <= 2.0)
				{
					return;
				}
			}
			tb.Text = CameraGUIResources.ContentDefaultMeasure;
		}

		/// <summary>
		/// The old position is ignored. It loads the current tile's points into the fields and then
		/// copies the fields to the camera. The inner load clears the forbid flag itself before the
		/// copy runs.
		/// </summary>
		private void RefreshViewAfterCalibrationFileChange(RectificationPositionEnum _, RectificationPositionEnum currentPosition)
		{
			IsReadingFromGuiForbidden = true;

			PutRectificationDataIntoGuiFields(currentPosition);
			PutRectificationDataIntoGuiFields();

			IsReadingFromGuiForbidden = false;
		}

		/// <summary>
		/// Returns silently if there is no data set, no entry for the focus level key, or no data
		/// for the tile, leaving the fields unchanged. A position beyond the tile array throws.
		/// </summary>
		internal void PutRectificationDataIntoGuiFields(RectificationPositionEnum pos)
		{
			if (this.CalibrationGuiData.CalibrationDataSet == null)
			{
				return;
			}
			int focusLevelInt = (int)(this.CalibrationGuiData.SelectedFocusLevel * 1000);

			if (!this.CalibrationGuiData.CalibrationDataSet.FocusValuesToCalibrationData.ContainsKey(focusLevelInt))
			{
				return;
			}

			var result = this.CalibrationGuiData.CalibrationDataSet.FocusValuesToCalibrationData[focusLevelInt]?.RectificationDataSet[(int)pos];
			if (result == null)
			{
				return;
			}

			// Raised while the ten point fields are written, so code that reads from the GUI does
			// not treat these writes as user input.
			IsReadingFromGuiForbidden = true;

			this.CalibrationGuiData.PointPosMiddleX = result.MiddlePoint.x;
			this.CalibrationGuiData.PointPosMiddleY = result.MiddlePoint.y;

			this.CalibrationGuiData.PointPosTopLeftX = result.TopLeftPoint.x;
			this.CalibrationGuiData.PointPosTopLeftY = result.TopLeftPoint.y;

			this.CalibrationGuiData.PointPosTopRightX = result.TopRightPoint.x;
			this.CalibrationGuiData.PointPosTopRightY = result.TopRightPoint.y;

			this.CalibrationGuiData.PointPosBottomLeftX = result.BottomLeftPoint.x;
			this.CalibrationGuiData.PointPosBottomLeftY = result.BottomLeftPoint.y;

			this.CalibrationGuiData.PointPosBottomRightX = result.BottomRightPoint.x;
			this.CalibrationGuiData.PointPosBottomRightY = result.BottomRightPoint.y;

			IsReadingFromGuiForbidden = false;
		}

		/// <summary>
		/// Despite its name, this copies the point fields from CalibrationGuiData onto the camera,
		/// one component at a time.
		/// </summary>
		private void PutRectificationDataIntoGuiFields()
		{
			Camera.pointPosMiddle.x = this.CalibrationGuiData.PointPosMiddleX;
			Camera.pointPosMiddle.y = this.CalibrationGuiData.PointPosMiddleY;

			Camera.pointPosTopLeft.x = this.CalibrationGuiData.PointPosTopLeftX;
			Camera.pointPosTopLeft.y = this.CalibrationGuiData.PointPosTopLeftY;

			Camera.pointPosTopRight.x = this.CalibrationGuiData.PointPosTopRightX;
			Camera.pointPosTopRight.y = this.CalibrationGuiData.PointPosTopRightY;

			Camera.pointPosBottomLeft.x = this.CalibrationGuiData.PointPosBottomLeftX;
			Camera.pointPosBottomLeft.y = this.CalibrationGuiData.PointPosBottomLeftY;

			Camera.pointPosBottomRight.x = this.CalibrationGuiData.PointPosBottomRightX;
			Camera.pointPosBottomRight.y = this.CalibrationGuiData.PointPosBottomRightY;
		}

		/// <summary>
		/// Runs the block only when the control becomes visible. The loaded flag is held true while
		/// the focus range, the selected level and the wavelength notifications are set, then it is
		/// cleared and the buttons are refreshed.
		/// </summary>
		private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (!(bool)e.OldValue) // Control is visible -> update gui
			{
				this.CalibrationGuiData.IsTop = true;
				this.CalibrationGuiData.IsCalibrationDataLoaded = true;
				// A focus shifter uses 0 as its bottom focus level. Other cameras take both the
				// bottom and top levels from their data set, which must not be null.
				if (Camera.IsFocusShifter)
				{
					this.CalibrationGuiData.BottomFocusLevel = 0;
				}
				else
				{
					this.CalibrationGuiData.BottomFocusLevel = Camera.CalibrationDataSet.GetBottomFocusLevel();
				}
				this.CalibrationGuiData.TopFocusLevel = Camera.CalibrationDataSet.GetTopFocusLevel();
				this.CalibrationGuiData.SelectedFocusLevel = this.CalibrationGuiData.TopFocusLevel;

				this.CalibrationGuiData.RaisePropertyChanged(nameof(CalibrationGuiData.WaveLengthScaleFactorX));
				this.CalibrationGuiData.RaisePropertyChanged(nameof(CalibrationGuiData.WaveLengthScaleFactor));
				this.CalibrationGuiData.IsCalibrationDataLoaded = false;
				this.CalibrationGuiData.SetButtonStates(Camera);
			}
		}
	}
}

/*
 * Emulates a camera by cutting a field-of-view window out of one large stored image instead of
 * reading real hardware. Connect resolves one of four fixed virtual camera entries by display ID,
 * creates the virtual device, loads and optionally rotates the large image, and copies the
 * device's pixel limits into the base camera properties. TakePictureMat maps the scan head
 * position through the wavelength scale and the field and process transforms into image pixels. It
 * then copies the surrounding window onto a zero-filled canvas and hands that to the base class
 * for downscaling, crosshair and optional rectification. DoShowUI builds the settings dialog, and
 * DoShowUICallback writes the dialog's values back while streaming is interrupted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;


using Emgu.CV;
using Emgu.CV.Structure;


using GlmSharp;

using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;


namespace OBNELIN.Marker.CamerasPlugin.Emulator
{
	#region camera emulator device definition
	/// <summary>
	/// Registers the emulator as a camera plugin; the constructor marks the instance with
	/// IsEmulator so it is treated as an emulated device.
	/// </summary>
	[PluginMetadata("Camera emulator", "Emulator to take a section of a bitmap as camera picture")]
	public class CameraEmulator : BasePluginCamera
	{
		#region internal data
		/// <summary>
		/// Used to find the device configuration directory, where an image per camera ID may be
		/// stored.
		/// </summary>
		private readonly MarkerAPI _markerAPI;			// link back to marker environment
		/// <summary>
		/// Null until Connect succeeds and set back to null by Disconnect_internal;
		/// ExtractProperties reads its pixel limits from it.
		/// </summary>
		private VirtualCameraDevice _cameraDevice;
		/// <summary>
		/// Cached list of the fixed virtual camera entries; it is rebuilt only when empty or when
		/// the current ID is not found in it.
		/// </summary>
		private List<VirtualCameraDeviceInfo> _cameraInfos;
		/// <summary>
		/// Entry matched to CameraID, also assigned from the settings dialog; Connect throws if it
		/// is still null after lookup.
		/// </summary>
		private VirtualCameraDeviceInfo _cameraInfo;
		private CameraEmulatorSettingsView _settingsView;
		/// <summary>
		/// Quarter-turn count applied after the large image is loaded: 1, 2 or 3 rotate by 90, 180
		/// or 270 degrees, and any other value leaves the image unrotated.
		/// </summary>
		private int _bigPictureRotation;

		#region settings
		public int BigPictureRotation
		{
			get => _bigPictureRotation;
			set => _bigPictureRotation = value;
		}
		#endregion
		#endregion

		/// <inheritdoc />
		public override bool HasConnectedStatus => true;

		#region constructor
		public CameraEmulator(MarkerAPI markerAPI) : base(markerAPI.DeviceManager)
		{
			_markerAPI = markerAPI;
			IsEmulator = true;
		}
		#endregion

		#region connect device
		/// <summary>
		/// String ID (casted) of the camera
		/// </summary>
		public void Connect(string cameraID)
		{
			// Streaming is cleared before connecting, so a new connection starts in the stopped
			// state.
			CameraID = cameraID;
			IsStreaming = false;
			Connect();
		}

		/// <inheritdoc />
		public override void Connect()
		{
			// Without an ID no virtual entry can be matched, so the call returns silently and the
			// camera stays unconnected.
			if (string.IsNullOrEmpty(CameraID))
			{
				return;
			}

			// store world size from Nazca calibration file for Nazca scanning
			if (FieldWidthWorldFromCalib == 0)
			{
				// A nonzero value is kept, so this seeding happens only while the calibration
				// width is still zero; the height below follows the same rule.
				FieldWidthWorldFromCalib = FieldWidthWorld;
			}

			if (FieldHeightWorldFromCalib == 0)
			{
				FieldHeightWorldFromCalib = FieldHeightWorld;
			}

			// Any previous device is released first, so reconnecting with a new ID does not leave
			// the old virtual device open.
			Disconnect();

			// Resolves _cameraInfo from CameraID; when no entry matches, the first fixed entry is
			// used instead.
			GetCameraInfos();
			if (_cameraInfo == null)
			{
				throw new ApplicationException($"Failed to connect with camera '{CameraID}'.");
			}

			// Device creation can return null, which is reported as a separate failure from a
			// missing entry.
			_cameraDevice = VirtualCameraDevice.CreateAndConnect(_cameraInfo);
			if (_cameraDevice == null)
			{
				throw new ApplicationException($"Failed to create camera object using ID '{CameraID}'.");
			}

			// The large image is loaded before ExtractProperties, which reads its width for the
			// default standard measure; force is set so sizes are copied without checking the
			// connection state.
			LoadBigPicture();
			ExtractProperties(true);

			InterpolateCalibrations();

			// The scan head position resets to the origin; with identity transforms, the first
			// picture is then centred on the middle of the large image.
			ScanHeadPosition = new dvec3();

			// show connected in GUI
			if (_settingsView != null && IsSettingsDialogOpen)
			{
				// The info panel is refreshed only while the dialog is open, and it shows the
				// resolved entry's display ID.
				_settingsView.InfoGuiData = CreateInfoGuiData();
			}

			IsInitialized = true;
			IsConnected = true;
		}

		/// <summary>
		/// Searches the cached list for CameraID first. On a miss, it rebuilds the list and takes
		/// the matching entry or else the first one. When CameraID is null, a previously set
		/// _cameraInfo is kept and returned as it is.
		/// </summary>
		private void GetCameraInfos()
		{
			// retrieve camera infos only once - as it is done for each GetCameraInfo !!!
			if (_cameraInfos == null || _cameraInfos.Count == 0)
			{
				_cameraInfos = RetrieveCameraInfos();
			}

			if (CameraID != null)
			{
				_cameraInfo = _cameraInfos.FirstOrDefault(IsCurrentCameraInfo);
			}

			if (_cameraInfo != null)
			{
				return;
			}


			// if not found then retrieve param
			_cameraInfos = RetrieveCameraInfos();

			if (_cameraInfos.Count == 0)
			{
				return;
			}

			// Unknown IDs still connect: for example, CameraID "X" matches nothing, so "Virtual
			// camera 1" is used.
			_cameraInfo = _cameraInfos.FirstOrDefault(IsConnectingEmulatedCam) ?? _cameraInfos.FirstOrDefault(); // in emulation we connect witht first available emulated camera
		}

		/// <summary>
		/// Builds a new list on each call holding exactly four fixed entries; their display IDs are
		/// the strings that CameraID is compared with.
		/// </summary>
		internal List<VirtualCameraDeviceInfo> RetrieveCameraInfos()
		{
			List<VirtualCameraDeviceInfo> resultAllCameraInfos = new()
			{
				new VirtualCameraDeviceInfo("Virtual camera 1"),
				new VirtualCameraDeviceInfo("Virtual camera 2"),
				new VirtualCameraDeviceInfo("Virtual camera 3"),
				new VirtualCameraDeviceInfo("Virtual camera 4")
			};

			return resultAllCameraInfos;
		}
		#endregion

		#region camera virtual functions

		/// <summary>
		/// Load big picture to emulate taking a picture from
		/// </summary>
		public void LoadBigPicture(string fileName = null)
		{
			// The image is looked up in the device configuration directory and by default is named
			// after the camera ID, e.g. "Virtual camera 2.png".
			string configDir = _markerAPI.ConfigurationManager.LoadApplicationConfiguration(ConfigurationLevel.Device).ConfigurationDirectory;
			string fileNameToLoad = fileName ?? $"{CameraID}.png";
			string imagePath = Path.Combine(configDir, fileNameToLoad);
			// When no such file exists, the image embedded in this assembly is used instead, so
			// loading works without any file on disk.
			if (File.Exists(imagePath))
			{
				// Load the image file
				Bitmap bmp = new Bitmap(imagePath);
				_bigPictureMat = ConvertBitmapToMat(bmp);
			}
			else
			{
				// take from resources
				Assembly assembly = Assembly.GetAssembly(typeof(CameraEmulator));
				using (Stream resourceStream =
						assembly.GetManifestResourceStream("OBNELIN.Marker.CamerasPlugin.Resources.BigCameraPicture.png"))
				{
					Bitmap bmp = new Bitmap(resourceStream);
					_bigPictureMat = ConvertBitmapToMat(bmp);
				}
			}

			// Rotation is applied after either source has been loaded, so every later crop and the
			// width read by ExtractProperties see the rotated image.
			switch (BigPictureRotation)
			{
				case 1:
					RotateStep90(_bigPictureMat, Rotation.Rot90);
					break;
				case 2:
					RotateStep90(_bigPictureMat, Rotation.Rot180);
					break;
				case 3:
					RotateStep90(_bigPictureMat, Rotation.Rot270);
					break;
				default:
					break;
			}
		}
		
		/// <summary>
		/// Copies the virtual device's pixel limits into the base properties and clamps the current
		/// field size to them. Without isForce it returns when there is no connected device. A zero
		/// field size means unset and takes the maximum: width 0 with max 1920 gives 1920, while
		/// width 2500 gives 1920 and width 800 stays 800.
		/// </summary>
		private void ExtractProperties(bool isForce = false)
		{
			if (_cameraDevice == null || _cameraDevice.IsConnected == false)
			{
				if (isForce == false)
				{
					return;
				}
			}

			// store size data of the connected camera
			FieldWidthMinPixel = _cameraDevice.FieldWidthMinPixel;
			FieldWidthMaxPixel = _cameraDevice.FieldWidthMaxPixel;
			FieldHeightMinPixel = _cameraDevice.FieldHeightMinPixel;
			FieldHeightMaxPixel = _cameraDevice.FieldHeightMaxPixel;
			FieldWidthPixel = FieldWidthPixel == 0 ? FieldWidthMaxPixel : Math.Min(FieldWidthPixel, FieldWidthMaxPixel);
			FieldHeightPixel = FieldHeightPixel == 0 ? FieldHeightMaxPixel : Math.Min(FieldHeightPixel, FieldHeightMaxPixel);
			SetCameraFieldSize(FieldWidthPixel, FieldHeightPixel);

			// default StandardMeasure from the XP2 if no value was set
			if (StandardMeasure == 0 && ScanHead != null)
			{
				// The default scales the scan head field width by device max width over image
				// width; e.g. field 100000, image 4000 wide and max 800 give 20000.
				StandardMeasure = ScanHead.FieldSize.x / BigPictureMat.Width * _cameraDevice.FieldWidthMaxPixel;
			}

			IsDirty = true;
		}
		#endregion

		#region camera control functions
		/// <summary>
		/// Streaming is only a flag here; pictures are produced on demand by TakePictureMat.
		/// </summary>
		public override void StartStreaming()
		{
			IsStreaming = true;
		}

		public override void StopStreaming()
		{
			IsStreaming = false;
		}
		#endregion

		#region external device
		public override void Disconnect()
		{
			Disconnect_internal();
		}

		/// <summary>
		/// The connection flags are cleared first, so the state reads as disconnected even when no
		/// device exists; the rest of the teardown runs only for an existing device.
		/// </summary>
		private void Disconnect_internal()
		{
			// Note, that it is possible and quite normal that the settings dialog is closed,
			// whereas device was opened and here disconnect needs to be performed
			IsConnected = false;
			IsInitialized = false;
			if (_cameraDevice == null)
			{
				return;
			}

			// Streaming is stopped before the virtual device is disconnected.
			StopStreaming();
			_cameraDevice.Disconnect();

			// nothing connected - clean up info
			if (_settingsView != null && IsSettingsDialogOpen)
			{
				// Empty strings clear the dialog's device panel while it is open.
				InfoGuiData ivm = new InfoGuiData
				{
					VendorName = "",
					ModelName = "",
					Version = "",
					SerialNumber = "",
					ConnectionID = ""
				};
				_settingsView.InfoGuiData = ivm;
			}

			_cameraDevice = null;
			IsDirty = true;
		}

		public override Task HandleExternalDeviceRequestAsync(IList<Tuple<ChainableFeatureType, ExpandoObject>> chainRequests, CancellationToken cancellationToken)
		{
			throw new NotSupportedException();
		}

		/// <inheritdoc />
		public override void Initialize()
		{
			// The refresh is posted to the WPF dispatcher, so the view is updated on the UI
			// thread.
			if (_settingsView != null && IsSettingsDialogOpen)
			{
				Application.Current.Dispatcher?.BeginInvoke(RefreshUi);
			}
		}
		#endregion

		#region SystemInterface methods
		/// <summary>
		/// Maps the scan head position to a pixel of the large image and copies a field-size window
		/// around it onto a zeroed canvas, where areas outside the image stay zero. The base class
		/// then downscales the canvas and draws the crosshair, and rectification is optional.
		/// Intermediate mats that are not returned are disposed.
		/// </summary>
		public override Mat TakePictureMat(bool isRectify, bool isCrossHair, double crossHairSize,
			double crossHairThickness, System.Windows.Media.Color crossHairColor, double scale = 0)
		{
			// virtual position below should be in pixels : virtual camera FOV is equal to the big picture
			// x : left to right
			// y : top to bottom
			// -> convert position to bitmap pixel coordinates
			// adapt to marker world coordinates
			dvec3 ScanHeadPositionAdjusted = new dvec3(ScanHeadPosition.x / WaveLengthScaleFactor.x, ScanHeadPosition.y / WaveLengthScaleFactor.y, ScanHeadPosition.z);
			// Dividing by the scale factor first and multiplying by it in the scale matrix wraps
			// the field and process transforms; with identity transforms the result equals the raw
			// position.
			dvec3 positionPixel = (dmat4.Scale(WaveLengthScaleFactor.x, WaveLengthScaleFactor.y, 1) *
								FieldTrafo * ProcessTrafo * new dvec4(ScanHeadPositionAdjusted, 1)).xyz;

			// Without a scan head, a field of 300000 units on each side is assumed.
			double fieldWidthMeter = ScanHead == null ? 300000d : ScanHead.FieldSize.x;
			double fieldHeightMeter = ScanHead == null ? 300000d : ScanHead.FieldSize.y;

			int bigW = _bigPictureMat.Width;
			int bigH = _bigPictureMat.Height;

			int fovW = FieldWidthPixel;
			int fovH = FieldHeightPixel;

			double camX = positionPixel.x;
			double camY = positionPixel.y;

			#region FIX MKRN-172 (Kalibrierung sync) #3

			// 1. get virt pixel from camera result
			(var virtX, var virtY) = GetVirtPixelFromCamResult(camX, camY, fieldWidthMeter, fieldHeightMeter, bigW, bigH);

			// 2. result pixel to represent
			var virtRepX = virtX;
			var virtRepY = virtY;

			// 3. calculate target pixel that should be represented in center of the final returned picture
			var virtFovX0 = virtRepX - fovW / 2;
			var virtFovY0 = virtRepY - fovH / 2;

			// 4. get fov submat from big picture
			Mat transparentMat = new Mat(fovH, fovW, _bigPictureMat.Depth, _bigPictureMat.NumberOfChannels);

			// The source rectangle is clipped to the image: with origin -220 and width 640, x
			// becomes 0 and the width 420.
			int xx = Math.Max(virtFovX0, 0);
			int yy = Math.Max(virtFovY0, 0);
			int ww = fovW;
			int hh = fovH;

			if (virtFovX0 < 0)
			{
				ww = fovW + virtFovX0;
			}

			if (virtFovY0 < 0)
			{
				hh = fovH + virtFovY0;
			}

			// Past the right or bottom edge, the size shrinks to what remains: an image 1000 wide
			// with origin 700 gives width 300.
			if (virtFovX0 + fovW > _bigPictureMat.Width)
			{
				ww = _bigPictureMat.Width - xx;
			}

			if (virtFovY0 + fovH > _bigPictureMat.Height)
			{
				hh = _bigPictureMat.Height - yy;
			}

			Rectangle roiRect = new Rectangle(xx, yy, ww, hh);
			using Mat roi = new Mat(_bigPictureMat, roiRect);

			// The origin is reused as the paste offset into the canvas: a negative origin becomes
			// a positive shift (220 in the example), otherwise the crop starts at the canvas
			// corner.
			virtFovX0 = virtFovX0 < 0 ? -virtFovX0 : 0;
			virtFovY0 = virtFovY0 < 0 ? -virtFovY0 : 0;

			transparentMat.SetTo(new MCvScalar(0), null);    // set alpha channel value Transparent
			// Pastes the clipped crop at that offset, leaving the margins beyond the large image
			// at zero.
			PutMatIntoMat(roi, virtFovX0, virtFovY0, transparentMat);

			#endregion

			// handle scaling of image and get downscaled image
			Mat resultMat = CreateDownscaledTakenPicture(transparentMat,
				isCrossHair, crossHairSize, crossHairThickness, crossHairColor, scale);
			// The base may hand back the same mat, so the canvas is disposed only when a distinct
			// result came back.
			if (!ReferenceEquals(resultMat, transparentMat))
			{
				transparentMat.Dispose();
			}

			Mat returnMat;
			if (isRectify)
			{
				// Rectification uses the mapped pixel position; its input is disposed only if a
				// new mat is returned.
				returnMat = Rectify(positionPixel, resultMat);
				if (!ReferenceEquals(returnMat, resultMat))
				{
					resultMat.Dispose();
				}
			}
			else
			{
				returnMat = resultMat;
			}

			return returnMat;
		}

		/// <summary>
		/// Converts a centred field coordinate to an image pixel: x grows rightwards from -width/2
		/// at column 0, and y is flipped so +height/2 maps to row 0. E.g. field 300000 and image
		/// 3001 wide: camX 0 gives 1500 and camX 150000 gives 3000.
		/// </summary>
		private (int, int) GetVirtPixelFromCamResult(double camX, double camY, 
														double fieldWidthMeter, double fieldHeightMeter, 
														int bigW, int bigH)
		{
			// X:
			// offset towards right to left
			var virtX = (int)Math.Round((camX + (fieldWidthMeter / 2)) / fieldWidthMeter * (bigW - 1));

			// Y:
			// offset from top to bottom
			var virtY = (int)Math.Round(((fieldHeightMeter / 2) - camY) / fieldHeightMeter * (bigH - 1));

			return (virtX, virtY);
		}
		#endregion

		#region GUI
		/// <summary>
		/// Builds the settings view from the current state, showing the downscale factor as a
		/// percentage (0.5 shows as 50), and marks the dialog open. IsSettingsDialogCancelled
		/// starts true and is cleared only when DoShowUICallback applies the values.
		/// </summary>
		protected override System.Windows.Controls.Control DoShowUI(string id)
		{
			// check if cameras available
			var isAutoConnect = IsAutoConnect;
			// Refreshes the entry list so the dialog shows all entries and the resolved selection.
			GetCameraInfos();

			_settingsView = new CameraEmulatorSettingsView
			{
				DataContext = this,
				DeviceManager = _deviceManager,
				InfoGuiData = CreateInfoGuiData(),
				CameraID = CameraID,
				CameraInfos = new ObservableCollection<VirtualCameraDeviceInfo>(_cameraInfos),
				CameraInfo = _cameraInfo,
				DownscaleFactor = DownscaleFactor * 100d,
				BigPictureRotation = BigPictureRotation,
				AutoConnect = isAutoConnect,
				IsConnected = _cameraDevice?.IsConnected ?? false,
				IsCalibrationEnabled = IsConnected && CameraState != State.Uninitialized,
				HasScanHeadLensMounted = HasScanHeadLensMounted,
				ShowDevice = InvokeDeviceUIRequested,
				AddScanHead = AddScanHead,
				ConfigurationManager = ConfigurationManager,
				IsReadingFromGuiForbidden = true
			};

			// fill box with available scan-heads
			CreateScanHeadList(_deviceManager, _settingsView.ScanHeads);

			// The calibration panel opens at the top focus level of the data set.
			var selectedFocusPosition = CalibrationDataSet.GetTopFocusLevel();
			_settingsView.CalibrationGuiData = CreateCalibrationGuiData(selectedFocusPosition);

			// This flag is set only while ScanHead is assigned and is cleared before the
			// calibration set is assigned; reading from the view stays forbidden until both are in
			// place.
			_settingsView.IsDictionaryToKeep = true;
			_settingsView.ScanHead = ScanHead;

			_settingsView.IsDictionaryToKeep = false;
			_settingsView.CalibrationDataSet = CalibrationDataSet;
			_settingsView.IsReadingFromGuiForbidden = false;
			StoreCurrentCameraSettings();

			IsSettingsDialogOpen = true;
			IsSettingsDialogCancelled = true;
			IsDirty = true;

			return _settingsView;
		}

		/// <summary>
		/// Fixed identification values for the emulated device; only the connection ID varies,
		/// showing "-" until an entry has been resolved.
		/// </summary>
		private InfoGuiData CreateInfoGuiData()
		{
			InfoGuiData ivm = new InfoGuiData
			{
				VendorName = "OBNELIN GmbH",
				ModelName = "Camera Emulation",
				Version = "1.0.0",
				SerialNumber = "-",
				ConnectionID = _cameraInfo == null ? "-" : _cameraInfo.DisplayID
			};
			return ivm;
		}

		void AddScanHead(int _)
		{
		}

		/// <summary>
		/// Copies the dialog's values back: the downscale percentage is divided by 100, and focus
		/// levels are stored as thousandths with truncation, e.g. 2.5 becomes 2500. The calibration
		/// entry for that level is refreshed from the new values and replaced in the view's set,
		/// which then becomes the camera's set.
		/// </summary>
		protected override void DoShowUICallback(PluginSettingsView settingsView)
		{
			CameraEmulatorSettingsView view = settingsView.CustomSettingsView as CameraEmulatorSettingsView;
			if (view == null)
			{
				return;
			}

			// Streaming is held interrupted for as long as this using scope lasts, which covers
			// every assignment below.
			using (InterruptStreaming())
			{
				CameraID = view.CameraID;
				ScanHead = view.ScanHead;
				_cameraInfo = view.CameraInfo;
				HasScanHeadLensMounted = view.HasScanHeadLensMounted;
				PenNumber = view.PenNumber;

				IsAutoCalibration = view.CalibrationGuiData.IsAutoCalibrationMode;
				FieldWidthPixel = view.FieldWidthPixel;
				FieldHeightPixel = view.FieldHeightPixel;
				DownscaleFactor = view.DownscaleFactor / 100d;
				BigPictureRotation = view.BigPictureRotation;
				StandardMeasure = view.CalibrationGuiData.StandardMeasure;
				FieldWidthWorldFromCalib = view.CalibrationGuiData.FieldWidthWorldFromCalib;
				FieldHeightWorldFromCalib = view.CalibrationGuiData.FieldHeightWorldFromCalib;
				CenterOffsetWorld = new dvec2(view.CalibrationGuiData.CenterOffsetX, view.CalibrationGuiData.CenterOffsetY);
				UpperLeftCornerWorld = new dvec2(view.CalibrationGuiData.UpperLeftCornerX, view.CalibrationGuiData.UpperLeftCornerY);
				LowerRightCornerWorld = new dvec2(view.CalibrationGuiData.LowerRightCornerX, view.CalibrationGuiData.LowerRightCornerY);
				WaveLengthScaleFactor = new dvec2(view.CalibrationGuiData.WaveLengthScaleFactorX,
					view.CalibrationGuiData.WaveLengthScaleFactorY);

				IsConnected = view.IsConnected;

				// adapt current calibration entry
				int selectedFocusLevel = (int)(view.CalibrationGuiData.SelectedFocusLevel * 1000);
				CalibrationData newCalibrationData = view.CalibrationDataSet.GetCalibrationData(selectedFocusLevel);
				if (newCalibrationData != null)
				{
					newCalibrationData.StandardMeasure = StandardMeasure;
					newCalibrationData.FieldWidthWorld = FieldWidthWorld;
					newCalibrationData.FieldHeightWorld = FieldHeightWorld;
					newCalibrationData.CenterOffsetWorld = CenterOffsetWorld;
					newCalibrationData.WaveLengthScaleFactor = WaveLengthScaleFactor;
					view.CalibrationDataSet.Replace(selectedFocusLevel, newCalibrationData);
				}

				CalibrationDataSet = view.CalibrationDataSet;
				SelectedFocusLevel = (int)(view.CalibrationGuiData.SelectedFocusLevel * 1000);

				IsAutoConnect = view.AutoConnect;

				// Without force, the limits are re-read and the field size re-clamped only when a
				// connected device exists.
				ExtractProperties();

				IsDirty = true;

				IsSettingsDialogCancelled = false;

				// The possibly clamped field size is pushed to the virtual device when one exists.
				if (_cameraDevice != null)
				{
					_cameraDevice.FieldWidthPixel = FieldWidthPixel;
					_cameraDevice.FieldHeightPixel = FieldHeightPixel;
				}

				// mark again in gui with limits -> limits are changed from application layer inside CameraDevice
				view.FieldWidthMaxPixel = FieldWidthMaxPixel;
				view.FieldHeightMaxPixel = FieldHeightMaxPixel;
			}
		} 
		#endregion

		#region validify camera settings
		/// <summary>
		/// Raises the wanted size to the minimum, rounds it up to an even pixel count and centres
		/// it in the maximum field, giving the offsets. E.g. max 1920 and wanted 1001 give w 1002
		/// and x 459. A wanted size above the maximum is not capped here, so its offset comes out
		/// negative.
		/// </summary>
		public override void CalcReducedWidthHeightAndOffsets(int wantedWidth, int wantedHeight, out int w, out int h,
			out int x, out int y)
		{
			if (wantedWidth < FieldWidthMinPixel)
			{
				wantedWidth = FieldWidthMinPixel;
			}

			if (wantedHeight < FieldHeightMinPixel)
			{
				wantedHeight = FieldHeightMinPixel;
			}

			bool offsetIsEven;
			do
			{
				w = (int)(Math.Ceiling((double)wantedWidth / 2) * 2); // rounded up to 2 pixels multiple

				// example: FieldWidthMaxPixel = 4, wanted = 4 -> offsetX = 0
				// example: FieldWidthMaxPixel = 4, wanted = 2 -> offsetX = 1
				// example: FieldWidthMaxPixel = 6, wanted = 2 -> offsetX = 2
				x = (FieldWidthMaxPixel - w) / 2; // maybe not even - as not both may be odd (when both odd == even) 
				offsetIsEven = (x % 1) == 0;

				if (offsetIsEven == false)
				{
					wantedWidth++;
				}
			} while (offsetIsEven == false);

			do
			{
				// Height follows the same rounding and centring; e.g. max 1080 and wanted 719 give
				// h 720 and y 180.
				h = (int)(Math.Ceiling((double)wantedHeight / 2) * 2);
				y = (FieldHeightMaxPixel - h) / 2;
				offsetIsEven = (y % 1) == 0;

				if (offsetIsEven == false)
				{
					wantedHeight++;
				}
			} while (offsetIsEven == false);
		}
		#endregion

		#region GUI calibration
		/// <summary>
		/// Each camera parameter setter in this region accepts any value and reports success,
		/// because there is no hardware to configure.
		/// </summary>
		protected override bool SetGainOnCamera(double gain)
		{
			return true;
		}
		protected override bool SetExposureTimeOnCamera(double gain)
		{
			return true;
		}

		protected override bool SetIsAutoGainOnCamera(bool isAutoGain)
		{
			return true;
		}

		protected override bool SetIsAutoExposureOnCamera(bool isAutoExposure)
		{
			return true;
		}

		protected override bool SetIsAutoBrightnessOnCamera(bool isAutoBrightness)
		{
			return true;
		}
		protected override bool SetIsCombinePixelsOnCamera(bool isCombinePixels, bool isAveragePixels)
		{
			return true;
		}
		#endregion

		#region reset camera size
		/// <summary>
		/// With isToApply, the base reset runs first and the field size is applied after it. While
		/// the dialog is open, it is then set to show the maximum size.
		/// </summary>
		public override void ResetCameraFieldSize(bool isToApply)
		{
			// BUGFIX MKRN-242 (Kamerabild einstellen) - must be first, as below call possibly marks isDirty
			if (isToApply)
			{
				// apply camera size to device
				base.ResetCameraFieldSize(isToApply);
				SetCameraFieldSize(FieldWidthPixel, FieldHeightPixel); // must be after base.ResetCameraFieldSize(isToApply)
			}

			// Assumes _settingsView has been set whenever the dialog is flagged open.
			if (IsSettingsDialogOpen)
			{
				_settingsView.FieldWidthPixel = FieldWidthMaxPixel;
				_settingsView.FieldHeightPixel = FieldHeightMaxPixel;
			}
		}
		#endregion

		/// <summary>
		/// Matches an entry by its display ID, which is the same string stored in CameraID.
		/// </summary>
		private bool IsCurrentCameraInfo(VirtualCameraDeviceInfo devInfo)
		{
			return devInfo.DisplayID == CameraID;
		}

		private bool IsConnectingEmulatedCam(VirtualCameraDeviceInfo devInfo)
		{
			return devInfo.DisplayID == CameraID;
		}

		/// <summary>
		/// Posted to the dispatcher by Initialize; it copies the connection state into the open
		/// view.
		/// </summary>
		void RefreshUi()
		{
			_settingsView.IsConnected = IsConnected;
		}
	}

	#endregion

	#region Simulation specific control elements
	/// <summary>
	/// Shared routed commands for the settings view; each is created once and returned by its
	/// property.
	/// </summary>
	internal static class CameraEmulatorSettingsCommands
	{
		private static readonly RoutedCommand _addScanHeadCommand = new RoutedCommand();
		private static readonly RoutedCommand _editDeviceCommand = new RoutedCommand();

		public static RoutedCommand AddScanHeadCommand
		{
			get
			{
				return _addScanHeadCommand;
			}
		}

		public static RoutedCommand EditDeviceCommand
		{
			get
			{
				return _editDeviceCommand;
			}
		}
	}

	/// <summary>
	/// Joins the first two bound values into a label such as "640 x 480"; a non-string value makes
	/// the cast throw, and converting back is not supported.
	/// </summary>
	[System.Windows.Data.ValueConversion(typeof(string), typeof(string))]
	internal class CameraImageSizeConverter : System.Windows.Data.IMultiValueConverter
	{
		public object Convert(object[] values,
							  Type targetType,
							  object parameter,
							  CultureInfo culture)
		{
			return (string)values[0] + " x " + (string)values[1];
		}

		public object[] ConvertBack(object value,
									Type[] targetTypes,
									object parameter,
									CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
	#endregion
}

/*
 * Emulates a camera by cutting a camera-sized section out of one large bitmap at the position
 * where the scan head is aimed. Connect picks a device info from a fixed list, creates the virtual
 * device, loads and rotates the bitmap, and derives the pixel limits and the standard measure from
 * the device and the scan head. TakePictureMat maps the scan-head position through the calibration
 * transforms into field coordinates. GetTakenPictureCopy then turns those into bitmap pixels, cuts
 * the section, pads any part outside the bitmap with black and downscales it, with rectification
 * as an optional last step. DoShowUI fills the settings view from this object, and
 * DoShowUICallback writes the edited values back while streaming is interrupted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using Emgu.CV;
using Emgu.CV.Structure;
using GlmSharp;
using OBNELIN.Marker.CamerasPlugin.Automation;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using SkiaSharp;
using OBNELIN.Marker.Device.Configurations;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.GuiInteraction.Interfaces;
using OBNELIN.Marker.Device.WinForms;
using OBNELIN.Shared;
using Localization;

namespace OBNELIN.Marker.CamerasPlugin.Emulator
{
    [PluginMetadata("Camera emulator", "Emulator to take a section of a bitmap as camera picture")]
    public class CameraEmulator : BasePluginCamera
    {
        private readonly MarkerAPI _markerAPI;
        /// <summary>
        /// Null whenever no virtual device is connected; DisconnectDevice clears it and Connect
        /// creates it anew.
        /// </summary>
        private VirtualCameraDevice? _virtualCameraDevice;
        /// <summary>
        /// Filled lazily by RetrieveCameraInfo and refilled whenever the wanted ID is not found in
        /// it.
        /// </summary>
        private List<VirtualCameraDeviceInfo>? _cameraInfos;
        private VirtualCameraDeviceInfo? _cameraInfo;
        private CameraEmulatorSettingsView? _virtualCameraSettingsView;
        private int _bigPictureRotation;

        // 0=No rotation, 1=90&deg; clockwise rotation,
        // 2=180&deg; rotation clockwise, 3=270&deg; rotation clockwise.
        public int BigPictureRotation
        {
            get { return _bigPictureRotation; }
            set { _bigPictureRotation = value; }
        }

        /// <summary>
        /// The emulator reports that it has a connected status.
        /// </summary>
        public override bool HasConnectedStatus
        {
            get { return true; }
        }

        public CameraEmulator(MarkerAPI markerAPI)
            : base(markerAPI.DeviceManager)
        {
            _markerAPI = markerAPI;
            IsEmulator = true;
        }

        public void Connect(String cameraID)
        {
            CameraID = cameraID;

            // Streaming is stopped before the reconnect, so a picture taken right after Connect
            // does not find the camera still marked as streaming.
            IsStreaming = false;
            Connect();
        }

        public override void Connect()
        {
            // Without a camera ID nothing happens: the previous connection stays as it was and no
            // exception is thrown.
            if (string.IsNullOrEmpty(CameraID))
                return;

            // A calibrated field size of zero is treated as not yet set and starts out equal to
            // the nominal world field size.
            if (FieldWidthWorldFromCalib == 0.0) FieldWidthWorldFromCalib = FieldWidthWorld;
            if (FieldHeightWorldFromCalib == 0.0) FieldHeightWorldFromCalib = FieldHeightWorld;

            // Any earlier device is released first, and IsConnected and IsInitialized stay false
            // until every step below has succeeded.
            Disconnect();

            RetrieveCameraInfo();
            // The info found becomes the device's source; when none is found, the exception
            // message includes the requested ID.
            if (_cameraInfo == null)
                throw new ApplicationException(StringTable.GetText331() + CameraID + "'");

            _virtualCameraDevice = VirtualCameraDevice.CreateAndConnect(_cameraInfo); // Connect
            if (_virtualCameraDevice == null)
                throw new ApplicationException("Could not connect to camera with ID '" + CameraID + "'");

            // The bitmap is loaded before UpdateCameraInformation, which reads its width to derive
            // StandardMeasure.
            LoadBigPicture();

            //Get infos about camera
            UpdateCameraInformation(true);

            InterpolateCalibrations(0.0); // just to make sure interpolation info is up to date

            // Set virtual head to center
            ScanHeadPosition = new dvec3(0.0, 0.0, 0.0);

            // An open settings dialog gets the new device details at once.
            if (_virtualCameraSettingsView != null && IsSettingsDialogOpen)
                _virtualCameraSettingsView.InfoGuiData = RetrieveInfoFromDevice();

            // Both flags are set last, so an exception in any earlier step leaves the camera
            // marked as disconnected.
            IsInitialized = true;
            IsConnected = true;
        }

        private void RetrieveCameraInfo()
        {
            if (_cameraInfos == null || _cameraInfos.Count == 0)
                _cameraInfos = RetrieveCameraInfos();

            // With no ID the previous _cameraInfo is kept as it is.
            if (CameraID != null)
                _cameraInfo = _cameraInfos.FirstOrDefault(j => j.DisplayID == CameraID);

            if (_cameraInfo != null)
                return;

            // The ID was not in the cached list, so the list is fetched again; if the ID is still
            // unknown the first entry is used, so an ID such as "X" connects to
            // "Brightspot_Vision3D".
            _cameraInfos = RetrieveCameraInfos();
            if (_cameraInfos.Count == 0) return;

            _cameraInfo = _cameraInfos.FirstOrDefault(j => j.DisplayID == CameraID)
                          ?? _cameraInfos.FirstOrDefault();
        }

        internal List<VirtualCameraDeviceInfo> RetrieveCameraInfos()
        {
            // Each call returns a new list of the same four fixed device infos.
            return new List<VirtualCameraDeviceInfo>(4)
            {
                new ("Brightspot_Vision3D"),
                new ("Camezena_WarpedMounted"),
                new ("Obnelin"),
                new ("Obnelin_Zoom"),
            };
        }

        public void LoadBigPicture(string? fileName = null)
        {
            string appConfigDirectory =
                _markerAPI.ConfigurationManager.LoadApplicationConfiguration(ConfigurationLevel.Alternative)
                    .ConfigurationDirectory;
            // Without a file name, "<CameraID>.bmp" is looked up in the application configuration
            // directory; if no such file exists, the bitmap embedded in the assembly is used
            // instead.
            string configName = fileName ?? CameraID + ".bmp";
            string configPath = Path.Combine(appConfigDirectory, configName);
            
            if (File.Exists(configPath))
            {
                var image = new Bitmap(configPath);
                _bigPictureMat = ConvertBitmapToMat(image, false);
            }
            else
            {
                using Stream stream = Assembly.GetAssembly(typeof(CameraEmulator)).GetManifestResourceStream("OBNELIN.Marker.CamerasPlugin.Woodsman.bmp");
                var image = new Bitmap(stream);
                _bigPictureMat = ConvertBitmapToMat(image, false);
            }

            // Values 1 to 3 turn the bitmap by 90, 180 or 270 degrees clockwise; any other value
            // leaves it as loaded.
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
            }
        }

        private void UpdateCameraInformation(bool force = false)
        {
            // A missing or disconnected device ends the update unless force is set; Connect passes
            // true, while the settings callback passes false.
            if (_virtualCameraDevice == null || !_virtualCameraDevice.IsConnected)
                if (!force) return;

            FieldWidthMinPixel = _virtualCameraDevice.FieldWidthMinPixel;
            FieldWidthMaxPixel = _virtualCameraDevice.FieldWidthMaxPixel;
            FieldHeightMinPixel = _virtualCameraDevice.FieldHeightMinPixel;
            FieldHeightMaxPixel = _virtualCameraDevice.FieldHeightMaxPixel;

            // Zero means no size chosen yet and gives the maximum; any other value is capped at
            // the maximum. Example: with a maximum of 2448, 0 gives 2448, 3000 gives 2448 and 1200
            // stays 1200.
            FieldWidthPixel = (FieldWidthPixel == 0) ? FieldWidthMaxPixel : Math.Min(FieldWidthPixel, FieldWidthMaxPixel);
            FieldHeightPixel = (FieldHeightPixel == 0) ? FieldHeightMaxPixel : Math.Min(FieldHeightPixel, FieldHeightMaxPixel);

            SetCameraFieldSize(FieldWidthPixel, FieldHeightPixel, 0);

            // calc standard measure via big picture standard measure and field size 
            if (StandardMeasure == 0 && ScanHead != null)
                StandardMeasure = ScanHead.FieldSize.x / BigPictureMat.Width * _virtualCameraDevice.FieldWidthMaxPixel;

            IsDirty = true;
        }

        public override void StartStreaming()
        {
            IsStreaming = true;
        }

        public override void StopStreaming()
        {
            IsStreaming = false;
        }

        public override void Disconnect()
        {
            DisconnectDevice();
        }

        private void DisconnectDevice()
        {
            // The flags are cleared even when there is no device, so a failed Connect still leaves
            // the camera marked as disconnected.
            IsConnected = IsInitialized = false;
            if (_virtualCameraDevice == null)
                return;
            StopStreaming();
            _virtualCameraDevice.Disconnect();
            // An open settings dialog shows dashes instead of device details once the device is
            // gone.
            if (_virtualCameraSettingsView != null && IsSettingsDialogOpen)
            {
                var info = new InfoGuiData()
                {
                    VendorName = "-",
                    ModelName = "-",
                    Version = "-",
                    SerialNumber = "-",
                    ConnectionID = "-"
                };
                _virtualCameraSettingsView.InfoGuiData = info;
            }

            _virtualCameraDevice = null;
            IsDirty = true;
        }

        public override void Initialize()
        {
            if (_virtualCameraSettingsView != null && IsSettingsDialogOpen)
            {
                // The dialog's connection state is updated on the UI thread with BeginInvoke, so
                // the change arrives after this method has returned.
                Application.Current.Dispatcher?.BeginInvoke(new Action(() =>
                {
                    _virtualCameraSettingsView.IsConnected = IsConnected;
                }));
            }
        }

        public override Mat TakePictureMat(bool isRectify, bool isCrossHair, double crossHairSize,
            double crossHairThickness, Color crossHairColor, double scale = 0.0)
        {
            // The position is divided by the wavelength scale factors here and multiplied by them
            // again after the transforms. Since the matrices apply from right to left,
            // ProcessTrafo acts first, then FieldTrafo, then the scale; with identity transforms
            // the target equals ScanHeadPosition.
            var t = new dvec3(ScanHeadPosition.x/WaveLengthScaleFactor.x, ScanHeadPosition.y/WaveLengthScaleFactor.y, ScanHeadPosition.z);
            var targetPosition = (dmat4.Scale(WaveLengthScaleFactor.x, WaveLengthScaleFactor.y, 1.0)
                                  *FieldTrafo*ProcessTrafo*new dvec4(t, 1.0)).xyz;

            var takenPicture = GetTakenPictureCopy(targetPosition, isCrossHair, crossHairSize, crossHairThickness, crossHairColor, scale);
            Mat? outputPicture;
            
            // Without rectification the cut, padded and downscaled section is returned unchanged.
            if (isRectify)
                outputPicture = Rectify(targetPosition, takenPicture);
            else
                outputPicture = takenPicture;
            
            return outputPicture;
        }

        private Mat? GetTakenPictureCopy(dvec3 targetPosition, bool isCrossHair, double crossHairSize,
            double crossHairThickness, Color crossHairColor, double scale = 0.0)
        {
            //Use the field size only if ScanHead has been set
            double fieldWidth = ScanHead == null ? 300000 : ScanHead.FieldSize.x;
            // Without a scan head both field sides are taken as 300000, so coordinates can still
            // be mapped onto the bitmap.
            double fieldHeight = ScanHead == null ? 300000 : ScanHead.FieldSize.y;

            int bigPictureWidth = _bigPictureMat.Width;
            int bigPictureHeight = _bigPictureMat.Height;

            int cameraWidth = FieldWidthPixel;
            int cameraHeight = FieldHeightPixel;

            double centerWorldX = targetPosition.x;
            double centerWorldY = targetPosition.y;

            var (cameraCenterPictureX, cameraCenterPictureY) =
                ConvertFieldCoordsToBigPictureCoords(centerWorldX, centerWorldY, fieldWidth,
                    fieldHeight, bigPictureWidth, bigPictureHeight);

            // The centre pixel is moved back by half the camera size to get the section's top-left
            // corner, which may be negative or lie past the bitmap's edge.
            int x = cameraCenterPictureX - (cameraWidth / 2);
            int y = cameraCenterPictureY - (cameraHeight / 2);

            var takenPicture = new Mat(cameraHeight, cameraWidth, _bigPictureMat.Depth, _bigPictureMat.NumberOfChannels);
            
            int uncroppedTakenPictureStartX = Math.Max(x, 0);
            int uncroppedTakenPictureStartY = Math.Max(y, 0);
            int uncroppedTakenPictureWidth = cameraWidth;
            int uncroppedTakenPictureHeight = cameraHeight;

            // Trim picture that it fits within the boundaries of the big picture
            if (x < 0)
                uncroppedTakenPictureWidth = cameraWidth + x;
            if (y < 0)
                uncroppedTakenPictureHeight = cameraHeight + y;
            if (x + cameraWidth > _bigPictureMat.Width)
                uncroppedTakenPictureWidth = _bigPictureMat.Width - uncroppedTakenPictureStartX;
            if (y + cameraHeight > _bigPictureMat.Height)
                uncroppedTakenPictureHeight = _bigPictureMat.Height - uncroppedTakenPictureStartY;

            // Cut section from big picture
            var uncroppedTakenPictureROI = new System.Drawing.Rectangle(uncroppedTakenPictureStartX, uncroppedTakenPictureStartY, uncroppedTakenPictureWidth, uncroppedTakenPictureHeight);
            var uncroppedTakenPicture = new Mat(_bigPictureMat, uncroppedTakenPictureROI);
            
            // A negative corner becomes the offset at which the cut piece is placed inside the
            // camera-sized picture; in the example above it goes in 100 columns from the left.
            x = x < 0 ? -x : 0;
            y = y < 0 ? -y : 0;

            //Put taken picture into a bigger picture filled with black
            takenPicture.SetTo(new MCvScalar(0), null);

            PutMatIntoMat(uncroppedTakenPicture, x, y, takenPicture);

            // The camera-sized picture goes through CreateDownscaledTakenPicture along with the
            // cross-hair settings and the scale, and its result is what this method returns.
            var outputPicture = CreateDownscaledTakenPicture(takenPicture, isCrossHair, crossHairSize, crossHairThickness, crossHairColor, scale);
            
            return outputPicture;
        }

        private (int, int) ConvertFieldCoordsToBigPictureCoords(double worldX, double worldY, double fieldWidth, double fieldHeight,
            int bigPictureWidth, int bigPictureHeight)
        {
            // The field centre maps to the bitmap centre, and y is flipped because rows count
            // downward. Example: a 300000 field on a 5001-pixel-wide bitmap puts worldX 0 at
            // column 2500; worldY = +150000 maps to row 0 and -150000 to the last row.
            var cameraCenterPictureX = (int) Math.Round((worldX + fieldWidth / 2) / fieldWidth * (bigPictureWidth - 1));
            var cameraCenterPictureY = (int) Math.Round(((fieldHeight / 2) - worldY) / fieldHeight * (bigPictureHeight - 1));
            return (cameraCenterPictureX, cameraCenterPictureY);
        }

        protected override Control DoShowUI(string id)
        {
            bool isAutoConnect = IsAutoConnect;
            RetrieveCameraInfo();
            _virtualCameraSettingsView = new CameraEmulatorSettingsView
            {
                DataContext = this,
                DeviceManager = _deviceManager,
                InfoGuiData = RetrieveInfoFromDevice(),
                CameraID = CameraID,
                CameraInfos = new ObservableCollection<VirtualCameraDeviceInfo>(_cameraInfos),
                CameraInfo = _cameraInfo,
                DownscaleFactor = DownscaleFactor * 100,
                BigPictureRotation = BigPictureRotation,
                AutoConnect = isAutoConnect,
                IsConnected = _virtualCameraDevice is {IsConnected: true},
                IsCalibrationEnabled = IsConnected && CameraState != CalibrationState.Off,
                HasScanHeadLensMounted = HasScanHeadLensMounted,
                ShowDevice = InvokeDeviceUIRequested,
                AddScanHead = DoShowUISubDevice,
                ConfigurationManager = ConfigurationManager,
                // Dramatic speedup: no updates while resetting view
                IsReadingFromGuiForbidden = true
            };
            // The scan-head list is filled before the view's scan head is assigned below.
            CreateScanHeadList(_deviceManager, _virtualCameraSettingsView.ScanHeads);
            double topFocusLevel = CalibrationDataSet.GetTopFocusLevel();
            _virtualCameraSettingsView.CalibrationGuiData = CreateCalibrationGuiData(topFocusLevel);

            // The flag is true only while the current scan head is assigned during setup; later
            // scan-head changes in the dialog see it as false.
            _virtualCameraSettingsView.IsDictionaryToKeep = true;
            _virtualCameraSettingsView.ScanHead = ScanHead;
            _virtualCameraSettingsView.IsDictionaryToKeep = false;
            _virtualCameraSettingsView.CalibrationDataSet = CalibrationDataSet;

            // Reading from the view is allowed again only after every value above has been filled
            // in.
            _virtualCameraSettingsView.IsReadingFromGuiForbidden = false;

            StoreCurrentCameraSettings();

            // The dialog counts as cancelled until DoShowUICallback applies its values and clears
            // the flag.
            IsSettingsDialogOpen = true;
            IsSettingsDialogCancelled = true;
            IsDirty = true;
            return _virtualCameraSettingsView;
        }

        private InfoGuiData RetrieveInfoFromDevice()
        {
            return new ()
            {
                VendorName = "OBNELIN",
                ModelName = "CAMERA EMULATOR",
                Version = "1.0",
                SerialNumber = "123456",
                ConnectionID = _cameraInfo == null ? "123456" : _cameraInfo.DisplayID
            };
        }

        private void DoShowUISubDevice(int index)
        {
        }

        protected override void DoShowUICallback(PluginSettingsView settingsView)
        {
            // Only a view of this emulator's own type is read; anything else leaves the camera
            // unchanged.
            if (settingsView.CustomSettingsView is not CameraEmulatorSettingsView virtualCameraSettingsView) 
                return;
            
            // All values are applied inside the scope returned by InterruptStreaming, and that
            // scope is disposed even if a step throws.
            using(InterruptStreaming())
            {
                CameraID = virtualCameraSettingsView.CameraID;
                ScanHead = virtualCameraSettingsView.ScanHead;
                _cameraInfo = virtualCameraSettingsView.CameraInfo;

                HasScanHeadLensMounted = virtualCameraSettingsView.HasScanHeadLensMounted;

                PenNumber = virtualCameraSettingsView.PenNumber;

                IsAutoCalibration = virtualCameraSettingsView.CalibrationGuiData.IsAutoCalibrationMode;

                FieldWidthPixel = virtualCameraSettingsView.FieldWidthPixel;
                FieldHeightPixel = virtualCameraSettingsView.FieldHeightPixel;
                // The view holds a percentage, so 50 becomes 0.5.
                DownscaleFactor = virtualCameraSettingsView.DownscaleFactor / 100;

                BigPictureRotation = virtualCameraSettingsView.BigPictureRotation;
                
                StandardMeasure = virtualCameraSettingsView.CalibrationGuiData.StandardMeasure;
                FieldWidthWorldFromCalib = virtualCameraSettingsView.CalibrationGuiData.FieldWidthWorldFromCalib;
                FieldHeightWorldFromCalib = virtualCameraSettingsView.CalibrationGuiData.FieldHeightWorldFromCalib;

                CenterOffsetWorld = new dvec2(virtualCameraSettingsView.CalibrationGuiData.CenterOffsetX,
                    virtualCameraSettingsView.CalibrationGuiData.CenterOffsetY);
                UpperLeftCornerWorld = new dvec2(virtualCameraSettingsView.CalibrationGuiData.UpperLeftCornerX,
                    virtualCameraSettingsView.CalibrationGuiData.UpperLeftCornerY);
                LowerRightCornerWorld = new dvec2(virtualCameraSettingsView.CalibrationGuiData.LowerRightCornerX,
                    virtualCameraSettingsView.CalibrationGuiData.LowerRightCornerY);
                WaveLengthScaleFactor = new dvec2(virtualCameraSettingsView.CalibrationGuiData.WaveLengthScaleFactorX,
                    virtualCameraSettingsView.CalibrationGuiData.WaveLengthScaleFactorY);

                IsConnected = virtualCameraSettingsView.IsConnected;

                // The selected level in mm is multiplied by 1000 and truncated to form the
                // data-set key, so 2.5 gives 2500.
                int levelInNm = (int) (virtualCameraSettingsView.CalibrationGuiData.SelectedFocusLevel * 1000);
                var data = virtualCameraSettingsView.CalibrationDataSet.GetCalibrationData((int) levelInNm);

                // The entry of the selected level receives the values just applied to the camera
                // and is written back under the same key; if there is no entry for that key,
                // nothing is written.
                if (data != null)
                {
                    data.StandardMeasure = StandardMeasure;
                    data.FieldWidthWorld = FieldWidthWorld;
                    data.FieldHeightWorld = FieldHeightWorld;
                    data.CenterOffsetWorld = CenterOffsetWorld;
                    data.WaveLengthScaleFactor = WaveLengthScaleFactor;
                    virtualCameraSettingsView.CalibrationDataSet.Replace((int) levelInNm, data);
                }
                CalibrationDataSet = virtualCameraSettingsView.CalibrationDataSet;

                // Stored as the integer key rather than in mm.
                SelectedFocusLevel = (int) (virtualCameraSettingsView.CalibrationGuiData.SelectedFocusLevel * 1000);

                IsAutoConnect = virtualCameraSettingsView.AutoConnect;

                // With force false, the pixel limits and the standard measure are refreshed only
                // while a device is connected.
                UpdateCameraInformation(false);

                IsDirty = true;

                IsSettingsDialogCancelled = false;
                if (_virtualCameraDevice != null)
                {
                    // A connected device receives the pixel sizes that may have been capped by
                    // UpdateCameraInformation.
                    _virtualCameraDevice.FieldWidthPixel = FieldWidthPixel;
                    _virtualCameraDevice.FieldHeightPixel = FieldHeightPixel;
                }

                // The view gets the device limits read during the last successful update.
                virtualCameraSettingsView.FieldWidthMaxPixel = FieldWidthMaxPixel;
                virtualCameraSettingsView.FieldHeightMaxPixel = FieldHeightMaxPixel;
            }
        }

        public override void CalcReducedWidthHeightAndOffsets(int wantedWidth, int wantedHeight, out int w, out int h, out int x, out int y)
        {
            // Check against min width values
            if (wantedWidth < FieldWidthMinPixel) wantedWidth = FieldWidthMinPixel;
            if (wantedHeight < FieldHeightMinPixel) wantedHeight = FieldHeightMinPixel;

            // Width needs to be divisible by two, so recalc and if uneven value, increase
            bool isModEqualZero;
            do
            {
                // The width is rounded up to an even number and centred within the maximum.
                // Example: 641 wanted with a maximum of 2448 gives w = 642 and x = (2448 - 642) /
                // 2 = 903.
                w = (int)Math.Ceiling(wantedWidth / (double)2) * 2;
                x = (FieldWidthMaxPixel - w) / 2;

                isModEqualZero = (x % 1 == 0);
                if (!isModEqualZero)
                    wantedWidth += 1;
            } while (!isModEqualZero);

            // Same for height
            do
            {
                // Same for the height: 481 wanted with a maximum of 2048 gives h = 482 and y =
                // 783.
                h = (int)Math.Ceiling(wantedHeight / (double)2) * 2;
                y = (FieldHeightMaxPixel - h) / 2;

                isModEqualZero = (y % 1 == 0);
                if (!isModEqualZero)
                    wantedHeight += 1;
            } while (!isModEqualZero);
        }

        protected override bool SetGainOnCamera(double gain)
        {
            // There is no hardware, so every setting is reported as accepted without any effect.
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

        public override void ResetCameraFieldSize(bool isToApply)
        {
            // Only when applying does the base reset run and the size get passed on through
            // SetCameraFieldSize.
            if (isToApply)
            {
                base.ResetCameraFieldSize(true);
                SetCameraFieldSize(FieldWidthPixel, FieldHeightPixel, 0);
            }

            // With the dialog open, its size fields are set to the maximums even when isToApply is
            // false.
            if (IsSettingsDialogOpen)
            {
                _virtualCameraSettingsView.FieldWidthPixel = FieldWidthMaxPixel;
                _virtualCameraSettingsView.FieldHeightPixel = FieldHeightMaxPixel;
            }
        }
    }
}

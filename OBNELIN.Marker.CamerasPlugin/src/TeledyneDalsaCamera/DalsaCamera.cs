/*
 * Drives a Teledyne DALSA camera through Sapera LT. Connect lists the acquisition devices of every
 * server, picks one by serial number, opens it, bounds the field size by the sensor maximum and
 * pushes gain, exposure and binning to it. StartStreaming then builds a one-image buffer and a
 * device-to-buffer transfer on that device. TakePictureMat snaps one frame into the buffer and
 * copies it into an OpenCV Mat, which can be downscaled, given cross hairs and rectified. Calls
 * must go Connect, StartStreaming, TakePictureMat; Disconnect tears down streaming before the
 * device because both hang off it.
 */
using System.Windows.Controls;
using DALSA.SaperaLT.SapClassBasic;
using Emgu.CV;
using Emgu.CV.CvEnum;
using GlmSharp;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using Color = System.Windows.Media.Color;

namespace OBNELIN.Marker.CamerasPlugin.TeledyneDalsaCamera
{
    /// <summary>
    /// Camera plugin for a Teledyne DALSA camera driven through Sapera LT. A picture is one snap of
    /// the acquisition device into a single buffer. The camera is chosen by serial number
    /// (CameraID); it has no settings view of its own.
    /// </summary>
    [PluginMetadata("Dalsa camera", "Teledyne DALSA camera (Sapera LT)")]
    public class DalsaCamera : BasePluginCamera
    {
        /// <summary>
        /// Opened by Connect and destroyed by Disconnect; null whenever no camera is open, which
        /// every setter checks.
        /// </summary>
        private SapAcqDevice _device;
        /// <summary>
        /// Created by StartStreaming and destroyed by StopStreaming; null while not streaming.
        /// </summary>
        private SapBuffer _buffer;
        private SapAcqDeviceToBuf _transfer;
        /// <summary>
        /// Snapshot taken on the last Connect; the chosen entry's Location is what the device is
        /// opened with.
        /// </summary>
        private List<DeviceInfo> _deviceInfos;
        private DeviceInfo _deviceInfo;

        public override bool HasConnectedStatus => true;

        public DalsaCamera(IDeviceManager deviceManager)
            : base(deviceManager)
        {
            CameraState = State.ClickAndTeachDeactivated;
            IsStreaming = false;
        }

        public void Connect(string cameraID)
        {
            // CameraID is set first because Connect() reads it to choose the device.
            CameraID = cameraID;
            IsStreaming = false;
            Connect();
        }

        /// <summary>
        /// Connects from scratch. An empty CameraID does nothing. Throws ApplicationException when
        /// no camera is found or the device cannot be opened.
        /// </summary>
        public override void Connect()
        {
            if (string.IsNullOrEmpty(CameraID))
            {
                return;
            }
            // Seeded only while still zero, so a world field size already set from calibration is
            // kept across reconnects.
            if (FieldWidthWorldFromCalib == 0)
            {
                FieldWidthWorldFromCalib = FieldWidthWorld;
            }
            if (FieldHeightWorldFromCalib == 0)
            {
                FieldHeightWorldFromCalib = FieldHeightWorld;
            }

            // Releases any earlier device, transfer and buffer so that a repeated Connect does not
            // leave them alive.
            Disconnect();

            _deviceInfos = RetrieveCameraInfos();
            // Falls back to the first device when no serial number matches, so an unknown CameraID
            // with two cameras attached connects to the first one listed; null only when no device
            // was listed.
            _deviceInfo = _deviceInfos.FirstOrDefault(d => d.SerialNumber == CameraID) ?? _deviceInfos.FirstOrDefault();
            if (_deviceInfo == null)
            {
                throw new ApplicationException($"Failed to connect with camera '{CameraID}'.");
            }

            _device = new SapAcqDevice(_deviceInfo.Location, _deviceInfo.ConfigFilePath);
            if (!_device.Create())
            {
                // Cleared so that later calls treat the camera as not connected.
                _device = null;
                throw new ApplicationException($"Failed to connect with camera '{CameraID}'. Is it connected with another application?");
            }

            NumberOfChannels = 1;
            _device.GetFeatureValue("WidthMax", out int widthMax);
            _device.GetFeatureValue("HeightMax", out int heightMax);
            FieldWidthMinPixel = 1;
            FieldHeightMinPixel = 1;
            FieldWidthMaxPixel = widthMax;
            FieldHeightMaxPixel = heightMax;
            // Zero means "use the full sensor", and any other value is capped, e.g. with WidthMax
            // 2048: 0 gives 2048, 4000 gives 2048, and 1000 stays 1000.
            FieldWidthPixel = FieldWidthPixel == 0 ? FieldWidthMaxPixel : Math.Min(FieldWidthPixel, FieldWidthMaxPixel);
            FieldHeightPixel = FieldHeightPixel == 0 ? FieldHeightMaxPixel : Math.Min(FieldHeightPixel, FieldHeightMaxPixel);
            SetCameraFieldSize(FieldWidthPixel, FieldHeightPixel);
            SetCurrentParameterValuesOnCamera();
            InterpolateCalibrations();

            // Set only after every step succeeded; a throw earlier leaves both false, as
            // Disconnect left them.
            IsInitialized = true;
            IsConnected = true;
        }

        /// <summary>
        /// Lists every acquisition device of every Sapera server. Empty, not null, when none answers.
        /// </summary>
        internal List<DeviceInfo> RetrieveCameraInfos()
        {
            var deviceInfos = new List<DeviceInfo>();
            for (int server = 0; server < SapManager.GetServerCount(); server++)
            {
                var serverName = SapManager.GetServerName(server);
                for (int resource = 0; resource < SapManager.GetResourceCount(serverName, SapManager.ResourceType.AcqDevice); resource++)
                {
                    var location = new SapLocation(serverName, resource);
                    // Opened with no config file only to read its identity features.
                    var device = new SapAcqDevice(location, null);
                    // Devices that cannot be opened are skipped and so never become candidates in
                    // Connect.
                    if (!device.Create())
                    {
                        continue;
                    }
                    device.GetFeatureValue("DeviceVendorName", out string vendorName);
                    device.GetFeatureValue("DeviceModelName", out string modelName);
                    device.GetFeatureValue("DeviceVersion", out string version);
                    device.GetFeatureValue("DeviceSerialNumber", out string serialNumber);
                    // Closed right after reading, so listing leaves no device open; Connect
                    // reopens the chosen one from its Location.
                    device.Destroy();
                    deviceInfos.Add(new DeviceInfo
                    {
                        VendorName = vendorName,
                        ModelName = modelName,
                        Version = version,
                        SerialNumber = serialNumber,
                        ServerName = serverName,
                        ResourceIndex = resource,
                        Location = location
                    });
                }
            }
            return deviceInfos;
        }

        public override void StartStreaming()
        {
            if (_device == null)
            {
                Warning("DalsaCamera.StartStreaming(): not connected.");
                return;
            }
            // Holds a single image, so each snap overwrites the previous frame.
            _buffer = new SapBuffer(1, _device);
            _transfer = new SapAcqDeviceToBuf(_device, _buffer);
            // Short-circuits, so the transfer is not created when the buffer fails; StopStreaming
            // then destroys both and clears the fields.
            if (!_buffer.Create() || !_transfer.Create())
            {
                Warning("DalsaCamera.StartStreaming() failed.");
                StopStreaming();
                return;
            }
            IsStreaming = true;
        }

        public override void StopStreaming()
        {
            IsStreaming = false;
            _transfer?.Destroy();
            _transfer = null;
            _buffer?.Destroy();
            _buffer = null;
        }

        public override void Disconnect()
        {
            // Streaming objects are torn down before the device they were created on.
            StopStreaming();
            _device?.Destroy();
            _device = null;
            IsInitialized = false;
            IsConnected = false;
        }

        /// <summary>
        /// Snaps one frame and waits up to 1000 ms for it. Returns null for a scale outside 0 to 1,
        /// when not streaming, or when the snap fails.
        /// </summary>
        public override Mat TakePictureMat(bool isRectify, bool isCrossHair, double crossHairSize, double crossHairThickness, Color crossHairColor, double scale = 0)
        {
            if (scale < 0 || scale > 1)
            {
                Error($"TakePictureMat: invalid scale value = {scale}!");
                return null;
            }
            // Local copies keep the null checks and the snap on the same objects even if
            // StopStreaming clears the fields meanwhile.
            var transfer = _transfer;
            var buffer = _buffer;
            if (transfer == null || buffer == null || !IsStreaming)
            {
                Error("TakePictureMat: no streaming!");
                return null;
            }
            // Snap starts one acquisition, Wait gives up after 1000 ms, and GetAddress supplies
            // the pixel memory; any failure yields null.
            if (!transfer.Snap() || !transfer.Wait(1000) || !buffer.GetAddress(out var address))
            {
                Warning("DalsaCamera.TakePictureMat(): no frame.");
                return null;
            }

            // Wraps the buffer memory with a row step of width times bytes per pixel (1280 x 1
            // gives 1280), then clones it so the result does not depend on a buffer that the next
            // snap overwrites or StopStreaming destroys.
            var sourceMat = new Mat(buffer.Height, buffer.Width, DepthType.Cv8U, buffer.BytesPerPixel, address, buffer.Width * buffer.BytesPerPixel).Clone();
            // x and y are divided by the wavelength factor here and multiplied back after
            // FieldTrafo and ProcessTrafo, e.g. x = 10 with factor 1.02 enters the transforms as
            // about 9.804; z is left unscaled.
            var scanHeadPosition = new dvec3(ScanHeadPosition.x / WaveLengthScaleFactor.x, ScanHeadPosition.y / WaveLengthScaleFactor.y, ScanHeadPosition.z);
            var transformedPosition = (dmat4.Scale(WaveLengthScaleFactor.x, WaveLengthScaleFactor.y, 1.0) * FieldTrafo * ProcessTrafo * new dvec4(scanHeadPosition, 1.0)).xyz;
            var takenPic = CreateDownscaledTakenPicture(sourceMat, isCrossHair, crossHairSize, crossHairThickness, crossHairColor, scale);
            return isRectify ? Rectify(transformedPosition, takenPic) : takenPic;
        }

        protected override Control DoShowUI(string id)
        {
            // No settings view: the camera is chosen by CameraID alone.
            return null;
        }

        protected override void DoShowUICallback(PluginSettingsView settingsView)
        {
        }

        /// <summary>
        /// Centres the region on the sensor with even width and height.
        /// </summary>
        public override void CalcReducedWidthHeightAndOffsets(int wantedWidth, int wantedHeight, out int w, out int h, out int x, out int y)
        {
            // Rounds up to an even size at least the minimum, e.g. 1001 gives 1002 and 0 gives 2;
            // with a 2048 sensor, 1002 gives x = (2048 - 1002) / 2 = 523.
            w = (int)(Math.Ceiling((double)Math.Max(wantedWidth, FieldWidthMinPixel) / 2) * 2);
            h = (int)(Math.Ceiling((double)Math.Max(wantedHeight, FieldHeightMinPixel) / 2) * 2);
            x = (FieldWidthMaxPixel - w) / 2;
            y = (FieldHeightMaxPixel - h) / 2;
        }

        protected override void SetCurrentParameterValuesOnCamera()
        {
            if (_device == null)
            {
                return;
            }
            SetGainOnCamera(Gain);
            SetExposureTimeOnCamera(ExposureTime);
            SetIsCombinePixelsOnCamera(IsCombinePixels, IsAveragePixels);
        }

        protected override bool SetGainOnCamera(double gain)
        {
            return _device != null && _device.SetFeatureValue("Gain", gain);
        }

        /// <summary>The exposure time is kept in ms and written in µs.</summary>
        protected override bool SetExposureTimeOnCamera(double exposureTime)
        {
            // The setting is kept in ms and written in µs, so 5 ms is sent as 5000.
            return _device != null && _device.SetFeatureValue("ExposureTime", exposureTime * 1000);
        }

        protected override bool SetIsAutoGainOnCamera(bool isAutoGain)
        {
            // Unsupported auto features throw instead of returning false.
            throw new NotSupportedException("DalsaCamera does not support SetIsAutoGain");
        }

        protected override bool SetIsAutoExposureOnCamera(bool isAutoExposure)
        {
            throw new NotSupportedException("DalsaCamera does not support SetIsAutoExposure");
        }

        protected override bool SetIsAutoBrightnessOnCamera(bool isAutoBrightness)
        {
            throw new NotSupportedException("DalsaCamera does not support SetIsAutoBrightness");
        }

        protected override bool SetIsCombinePixelsOnCamera(bool isCombinePixels, bool isAveragePixels)
        {
            // Combining pixels means 2 x 2 binning and otherwise 1; the vertical binning is not
            // written when the horizontal write fails.
            var factorBinning = isCombinePixels ? 2 : 1;
            return _device != null
                && _device.SetFeatureValue("BinningHorizontal", factorBinning)
                && _device.SetFeatureValue("BinningVertical", factorBinning);
        }
    }
}

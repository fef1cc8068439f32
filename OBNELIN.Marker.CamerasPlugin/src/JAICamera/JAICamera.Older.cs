/*
 * Drives a camera through the PvDotNet SDK as a plugin camera: it finds devices, connects by
 * serial number, grabs single software-triggered frames and exchanges settings with a settings
 * view. Connect resolves the device info, opens the device, pushes the stored gain, exposure and
 * pixel-combining values to it, and then reads limits and field size back. StartStreaming depends
 * on a prior Connect, because it opens its stream from the same device info and drives the same
 * device. Each stream buffer writes into the locked pixel memory of a Bitmap, and TakePictureMat
 * unlocks, converts and relocks that memory for each frame. StopStreaming, UndoInitCamera and the
 * link-lost callback unwind the stream and the device. DoShowUI and DoShowUICallback copy state
 * into the settings view and back out of it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Emgu.CV;
using GlmSharp;
using Localization;
using PvDotNet;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;

namespace OBNELIN.Marker.CamerasPlugin.JAICamera
{
    [PluginMetadata("JAI camera")]
    public class JAICamera : BasePluginCamera
    {
        /// <summary>
        /// The open device. It is null while disconnected, is set by Connect and is cleared at the
        /// very end of UndoInitCamera.
        /// </summary>
        private PvDevice _device;
        /// <summary>
        /// Cached result of RetrieveCameraInfos. FindAndSetCameraInfoForID rescans when this list
        /// is empty or when the wanted serial number is not in it.
        /// </summary>
        private List<PvDeviceInfo> _cameraInfos;
        /// <summary>
        /// Device info chosen for CameraID. Connect and StartStreaming both open from it, and
        /// DoShowUICallback may replace it with the one picked in the view.
        /// </summary>
        private PvDeviceInfo _cameraInfo;
        /// <summary>
        /// Built by DoShowUI. It is only written to while IsSettingsDialogOpen is set.
        /// </summary>
        private JAICameraSettingView _settingsView;

        /// <summary>
        /// Buffers handed to the stream; StartStreaming creates a new list on every start.
        /// </summary>
        private List<PvBuffer> _listBuffers = new List<PvBuffer>();

        /// <summary>
        /// Lock data per buffer ID for the bitmap that the buffer writes into. TakePictureMat
        /// replaces the entry each time it relocks that bitmap.
        /// </summary>
        private readonly Dictionary<ulong, System.Drawing.Imaging.BitmapData> _mapBitmapData = new Dictionary<ulong, BitmapData>();

        private PvStream _stream;
        /// <summary>
        /// Upper limit on queued buffers; StartStreaming queues the smaller of this and the
        /// stream's own maximum.
        /// </summary>
        private const uint _bufferCount = 1; // 1 good for single shot

        private uint _queuedBufferCount;
        /// <summary>
        /// Bitmaps keyed by buffer ID. IDs are handed out as 0, 1, 2 and so on from the
        /// dictionary's count.
        /// </summary>
        private Dictionary<ulong, Bitmap> _iBitmaps;
        /// <summary>
        /// Set while TakePictureMat is running; StopStreaming polls it before tearing the stream
        /// down.
        /// </summary>
        private bool _isTakePictureBusy;

        /// <summary>
        /// StartStreaming saves the device's grab mode and test pattern here before overwriting
        /// them, and StopStreaming writes them back.
        /// </summary>
        private long _grabOperationModeDefault;
        private long _testPatternDefault = 13;

        /// <summary>
        /// IsCombinePixels as it stood when the settings view opened. DoShowUICallback compares
        /// against it to rescale the field and reconnect.
        /// </summary>
        private bool _isPreviousCombinePixels;

        public override bool HasConnectedStatus => true;

        /// <summary>
        /// Runs the version check once, before the type is first used.
        /// </summary>
        static JAICamera()
        {
            CheckRelevantSoftwareVersions();
        }

        /// <summary>
        /// Reads the install folder from the registry, appends the native DLL file name and
        /// compares that file's four-part version with the constants below. An exact match returns
        /// quietly. A mismatch, or any exception such as a missing key or file, ends in a warning
        /// box instead of an exception.
        /// </summary>
        private static void CheckRelevantSoftwareVersions()
        {
            const int versionMajor = 6;
            const int versionMinor = 2;
            const int versionBuild = 4;
            const int versionPrivateBuild = 5552;

            try
            {
                string path = (string)Microsoft.Win32.Registry.GetValue(rsJAICamera.csRayTechKey, rsJAICamera.csJAIInstallLocationRegValue, null) + rsJAICamera.csJAIDllNativeFile;
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
                if (info.FileMajorPart == versionMajor &&
                    info.FileMinorPart == versionMinor &&
                    info.FileBuildPart == versionBuild &&
                    info.FilePrivatePart == versionPrivateBuild)
                {
                    return;
                }
            }
            catch
            {
                /* empty */
            }

            // Reached both on a version mismatch and after a swallowed exception.
            string caption = rsJAICamera.csNotSupportedCaption;
            MessageBox.Show(
                string.Format(rsJAICamera.csJAIVersionsMismatchFormat, versionMajor, versionMinor, versionBuild, versionPrivateBuild),
                caption,
                MessageBoxButton.OK,
                MessageBoxImage.Hand);
        }

        public JAICamera(IDeviceManager deviceManager)
            : base(deviceManager)
        {
            // Kept here so DoShowUI can hand the device manager on to the settings view.
            _deviceManager = deviceManager;

            CameraState = State.ClickAndTeachDeactivated;
            IsStreaming = false;
        }
        /// <summary>
        /// Stores the serial number as CameraID and then connects. IsStreaming is cleared first, so
        /// the Disconnect inside Connect does not try to stop a stream.
        /// </summary>
        public void Connect(string cameraID)
        {
            CameraID = cameraID;
            IsStreaming = false;
            Connect();
        }
        /// <summary>
        /// Reconnects from scratch: it tears down any current device, resolves CameraID to a device
        /// info, opens the device, applies the stored parameters and reads the limits back. An
        /// empty ID returns silently. A missing device or a failed open throws
        /// ApplicationException. IsInitialized and IsConnected are set only at the end, after every
        /// step has succeeded.
        /// </summary>
        public override void Connect()
        {
            if (string.IsNullOrEmpty(CameraID))
                return;

            // On the first connect the calibrated world field size is still zero and takes the
            // current world size.
            if (FieldWidthWorldFromCalib == 0)
                FieldWidthWorldFromCalib = FieldWidthWorld;
            if (FieldHeightWorldFromCalib == 0)
                FieldHeightWorldFromCalib = FieldHeightWorld;

            // Closes any previous device and stream before a new one is opened; with nothing open,
            // this only clears the state flags.
            Disconnect();

            NumberOfChannels = 1;

            // This may fall back to the first device found when no serial number matches, so
            // _cameraInfo can end up describing a different camera than CameraID.
            FindAndSetCameraInfoForID();

            // Null here means either that no device at all was found or that a fresh scan returned
            // none.
            if (_cameraInfo == null)
                throw new ApplicationException(rsJAICamera.csJAICameraMessagePart1 + CameraID + rsJAICamera.csJAICameraMessagePart2);

            try
            {
                _device = PvDevice.CreateAndConnect(_cameraInfo);
            }
            catch (Exception)
            {
                throw new ApplicationException(rsJAICamera.csJAICameraMessagePart1 + CameraID + rsJAICamera.csJAICameraConnectionLostMessagePart2);
            }

            if (_device == null)
                throw new ApplicationException(rsJAICamera.csJAICameraMessagePart3 + CameraID + rsJAICamera.csJAICameraMessagePart2);

            // Parameters are pushed before InitCameraFieldSize, so the limits read back already
            // reflect the applied pixel combining.
            SetCurrentParameterValuesOnCamera();

            // forceReconnect lets the field size be read even though IsConnected is still false at
            // this point.
            InitCameraFieldSize(forceReconnect: true);

            InterpolateCalibrations(0);

            if (_settingsView != null && IsSettingsDialogOpen)
                _settingsView.InfoGuiData = CreateInfoGuiData();

            // Removing the handler before adding it keeps a single subscription.
            _device.OnLinkDisconnected -= OnLinkDisconnected_Callback;
            _device.OnLinkDisconnected += OnLinkDisconnected_Callback;

            IsInitialized = true;
            IsConnected = true;
        }
        /// <summary>
        /// Resolves CameraID to _cameraInfo, first against the cached list and then, on a miss,
        /// against a fresh scan. When CameraID is set, a miss in the cache clears _cameraInfo.
        /// After a fresh scan without an exact match, the first device found is taken. If the scan
        /// finds no devices, _cameraInfo stays null.
        /// </summary>
        private void FindAndSetCameraInfoForID()
        {
            if (_cameraInfos == null || _cameraInfos.Count == 0)
                _cameraInfos = RetrieveCameraInfos();

            if (CameraID != null)
                _cameraInfo = _cameraInfos.FirstOrDefault(cameraInfo => cameraInfo.SerialNumber == CameraID);

            if (_cameraInfo != null)
                return;

            _cameraInfos = RetrieveCameraInfos();

            if (_cameraInfos.Count == 0)
                return;

            _cameraInfo = _cameraInfos.FirstOrDefault(cameraInfo => cameraInfo.SerialNumber == CameraID)
                          ?? _cameraInfos.FirstOrDefault();
        }

        /// <summary>
        /// Enumerates every interface the SDK finds and collects the info of each device on it. The
        /// list is empty when nothing is attached.
        /// </summary>
        internal List<PvDeviceInfo> RetrieveCameraInfos()
        {
            List<PvDeviceInfo> cameraInfos = new List<PvDeviceInfo>();

            // -> connect to all interfaces on this system and get info 
            // FindInterfaces will detect all the interfaces on your system and the device found on the interfaces
            PvSystem system = new PvSystem();
            system.Find();

            // -> Get all connected devices
            for (uint i = 0; i < system.InterfaceCount; i++)
            {
                PvInterface iface = system.GetInterface(i);
                for (uint j = 0; j < iface.DeviceCount; j++)
                {
                    PvDeviceInfo info = iface.GetDeviceInfo(j);
                    cameraInfos.Add(info);
                }
            }
            return cameraInfos;
        }
        /// <summary>
        /// Copies the device's sensor limits, gain, auto-gain state, exposure, pixel mode and
        /// channel count into the base properties, and clamps the current field size to the
        /// maximum. Without a device or connection it returns early, unless forceReconnect is set;
        /// Connect uses that because IsConnected is not yet true when it calls here.
        /// </summary>
        private void InitCameraFieldSize(bool forceReconnect = false)
        {
            if (_device == null || !IsConnected)
            {
                if (!forceReconnect)
                    return;
            }

            _device.Parameters.SetIntegerValue(rsJAICamera.csPayloadSize, 60000);

            // Averaging is 2 when pixels are combined, and the minimum width is divided by it. For
            // example, a parameter minimum of 256 gives FieldWidthMinPixel 128.
            int averaging = IsCombinePixels ? 2 : 1;
            string pixelGrabMode = IsAveragePixels ? rsJAICamera.csAvgColSum : rsJAICamera.csColSum;
            PvGenInteger pvGenInteger = (PvGenInteger)_device.Parameters.Get(rsJAICamera.csWidthMaxAsString);
            FieldWidthMinPixel = (int)(pvGenInteger).Min / averaging;
            FieldWidthMaxPixel = (int)_device.Parameters.GetIntegerValue(StringTable.GetText372());

            //GET ACTUAL Min of Height
            PvGenInteger pvGenIntegerH = (PvGenInteger)_device.Parameters.Get(rsJAICamera.csHeightMaxAsString);
            FieldHeightMinPixel = (int)pvGenIntegerH.Min;
            FieldHeightMaxPixel = (int)_device.Parameters.GetIntegerValue(StringTable.GetText373());

            // Zero means no field size has been chosen yet and selects the maximum. Otherwise the
            // stored size is clipped: 3000 with a maximum of 2048 becomes 2048.
            FieldWidthPixel = FieldWidthPixel == 0 ? FieldWidthMaxPixel : Math.Min(FieldWidthPixel, FieldWidthMaxPixel);
            FieldHeightPixel = FieldHeightPixel == 0 ? FieldHeightMaxPixel : Math.Min(FieldHeightPixel, FieldHeightMaxPixel);

            Gain = _device.Parameters.GetFloatValue(rsJAICamera.csGainAsString);
            string gainAuto = _device.Parameters.GetEnumValueAsString(rsJAICamera.csGainAutoAsString);
            IsAutoGain = gainAuto == rsJAICamera.csGainAutoOn;

            // The device value is 1000 times the ExposureTime unit, hence the division;
            // SetExposureTimeOnCamera multiplies by 1000 again.
            ExposureTime = _device.Parameters.GetFloatValue(rsJAICamera.csExpAsString) / 1000;

            // When the device has a horizontal binning mode parameter, its value overrides the
            // mode derived from IsAveragePixels.
            if (_device.Parameters.Get(rsJAICamera.csPixelHorizontalBinningMode) != null)
                pixelGrabMode = _device.Parameters.GetEnumValueAsString(rsJAICamera.csPixelHorizontalBinningMode);
            IsAveragePixels = pixelGrabMode == rsJAICamera.csAvgColSum;
            IsCombinePixels = averaging != 1;

            string pixelType = _device.Parameters.GetEnumValueAsString(rsJAICamera.csPixelFormatAsString);
            // A pixel format name containing the mono marker means one channel; any other format
            // means three.
            NumberOfChannels = pixelType.Contains(rsJAICamera.csMonoAsString) ? 1 : 3;

            UpdateFieldSizeProperties();

            if (StandardMeasure == 0.0)
                StandardMeasure = 12000.0;

            IsDirty = true;
        }

        /// <summary>
        /// Opens a stream for the connected device, binds a bitmap to each buffer, queues the
        /// buffers, saves and overwrites the grab mode and test pattern, and starts acquisition.
        /// Any failure is logged, then the device is torn down and reconnected, and a message box
        /// is shown instead of throwing.
        /// </summary>
        public override void StartStreaming()
        {
            Debug(rsJAICamera.csDebugStartStreamingCalled);

            // Fresh collections on each start, so buffer IDs count from zero again and match the
            // new bitmap dictionary.
            _listBuffers = new List<PvBuffer>();
            _iBitmaps = new Dictionary<ulong, Bitmap>();

            try
            {
                // Open the stream
                _stream = PvStream.CreateAndOpen(_cameraInfo);
                // A null stream is only warned about; IsStreaming stays false.
                if (_stream == null)
                {
                    Warning(rsJAICamera.csWarningCouldNotStreamCam);
                    return;
                }

                // NIC setup for GigE Vision. neg.PacketSize
                PvDeviceGEV deviceGEV = _device as PvDeviceGEV;
                // Only GigE Vision devices need the packet size negotiated and the stream
                // destination pointed at this host's local address and port.
                if (deviceGEV != null)
                {
                    // Negotiate packet size
                    deviceGEV.NegotiatePacketSize();

                    // Set stream destination
                    PvStreamGEV streamGEV = (PvStreamGEV)_stream;
                    deviceGEV.SetStreamDestination(streamGEV.LocalIPAddress, streamGEV.LocalPort);
                }

                // Use BUFFER_COUNT or the maximum number of buffers, whichever is smaller
                _queuedBufferCount = _stream.QueuedBufferMaximum < _bufferCount ? _stream.QueuedBufferMaximum : _bufferCount;

                // Allocate buffers
                for (uint i = 0; i < _queuedBufferCount; i++)
                {
                    // Create new buffer object
                    PvBuffer buffer = new PvBuffer();

                    // Add to external list - used to eventually release the buffers
                    _listBuffers.Add(buffer);

                    // Binds the buffer to a bitmap's locked pixels, so acquired frames land
                    // directly in that bitmap.
                    CreateAndAllocateBitmapForBuffer(buffer);
                }


                // Queue all buffers in the stream
                foreach (PvBuffer buffer in _listBuffers)
                {
                    _stream.QueueBuffer(buffer);
                }

                // Enable stream and send the AcquisitionStart command
                if (_device == null)
                    throw new Exception(rsJAICamera.csExceptionDeviceIsNull);

                // The current values are saved before the fixed values below overwrite them, so
                // StopStreaming can restore them.
                _grabOperationModeDefault = _device.Parameters.GetEnumValueAsInt(rsJAICamera.csGrabOperatingModeAsString);
                _testPatternDefault = _device.Parameters.GetEnumValueAsInt(rsJAICamera.csTestPatternAsString);

                _device.Parameters.SetEnumValue(rsJAICamera.csGrabOperatingModeAsString, 1);
                _device.Parameters.SetEnumValue(rsJAICamera.csTestPatternAsString, 2);
                _device.StreamEnable();
                _device.Parameters.ExecuteCommand(rsJAICamera.csAcquisitionStartAsString);

                IsStreaming = true;
            }
            catch (Exception e)
            {
                // UndoInitCamera clears IsConnected, and Connect then reopens the device so the
                // camera can be used after a failed start. An exception thrown by Connect here
                // leaves this method before the message box is shown.
                Error(rsJAICamera.csExceptionWhileStartingCamera, e);
                UndoInitCamera();

                string caption = rsJAICamera.csExceptionWhileStartingCamera;
                string messageText = rsJAICamera.csMessageCouldNotStartCameraStreaming;

                Error(messageText, e);
                Connect();
                Error(messageText, e);
                Connect();

                MessageBox.Show(messageText, caption, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Creates an 8-bit indexed bitmap of FieldWidthMaxPixel by FieldHeightMaxPixel, keeps it
        /// locked for read and write, and attaches the buffer's image to its Scan0 as Mono8, so
        /// frames are written straight into the bitmap. The bitmap and its lock data are stored
        /// under the next free ID, which also becomes buffer.ID; the first buffer gets 0.
        /// TakePictureMat uses buffer.ID to find both again.
        /// </summary>
        private unsafe void CreateAndAllocateBitmapForBuffer(PvBuffer buffer)
        {
            var bitmap = new Bitmap(FieldWidthMaxPixel, FieldHeightMaxPixel, PixelFormat.Format8bppIndexed);
            BitmapData bitmapData = bitmap.LockBits(
                new Rectangle(0, 0, FieldWidthMaxPixel, FieldHeightMaxPixel),
                ImageLockMode.ReadWrite,
                bitmap.PixelFormat);

            buffer.Image.Attach((byte*)bitmapData.Scan0.ToPointer(),
                (uint)bitmapData.Width,
                (uint)bitmapData.Height,
                PvPixelType.Mono8);

            ulong id = (ulong)_iBitmaps.Count;
            _iBitmaps[id] = bitmap;
            _mapBitmapData[id] = bitmapData;
            buffer.ID = id;
        }

        /// <summary>
        /// Called by the SDK when the device link drops. It stops the stream and releases the
        /// device, leaving IsConnected false.
        /// </summary>
        private void OnLinkDisconnected_Callback(PvDevice sender)
        {
            Debug(rsJAICamera.csDebugOnLinkDisconnectedCallback);

            StopStreaming();
            UndoInitCamera();
        }

        /// <summary>
        /// Releases the stream and the device and marks the camera as not connected. Without a
        /// device, it only clears the two flags. An open settings view gets the not-connected text
        /// in every info field.
        /// </summary>
        private void UndoInitCamera()
        {
            IsConnected = false;
            IsInitialized = false;

            if (_device == null)
                return;

            // StopStreaming returns at once when nothing is streaming; the stream is still closed
            // below in that case.
            StopStreaming();

            if (_stream != null)
            {
                _stream.Close();
                _stream = null;
            }

            // Unsubscribed before Disconnect, so a link-lost event from this device no longer
            // reaches OnLinkDisconnected_Callback.
            _device.OnLinkDisconnected -= OnLinkDisconnected_Callback;
            _device.Disconnect();
            _device.Dispose();

            if (_settingsView != null && IsSettingsDialogOpen)
            {
                InfoGuiData infoGuiData = new InfoGuiData
                {
                    VendorName = rsJAICamera.csNotConnected,
                    ModelName = rsJAICamera.csNotConnected,
                    Version = rsJAICamera.csNotConnected,
                    SerialNumber = rsJAICamera.csNotConnected,
                    ConnectionID = rsJAICamera.csNotConnected
                };
                _settingsView.InfoGuiData = infoGuiData;
            }

            // Cleared last, because the steps above still use the device.
            _device = null;

            IsDirty = true;
        }

        /// <summary>
        /// Stops acquisition, disables the stream, drains and closes it, and restores the saved
        /// grab mode and test pattern. It returns at once when not streaming. It waits up to 20
        /// polls of 10 ms for a running TakePictureMat and then proceeds regardless. PvException is
        /// logged, not rethrown.
        /// </summary>
        public override void StopStreaming()
        {
            Debug(rsJAICamera.csDebugStopStreamingCalled);

            if (!IsStreaming)
                return;

            // Cleared before waiting, so a TakePictureMat call starting now fails its IsStreaming
            // check.
            IsStreaming = false;

            int counter = 0;
            // At most 20 polls, about 200 ms in all, before the teardown continues even if a
            // capture is still running.
            while (_isTakePictureBusy && counter++ < 20)
            {
                Info(rsJAICamera.csStopStreamingAwaitingComplete + counter.ToString());

                Thread.Sleep(10);
            }

            try
            {
                PvBuffer operationResult = null;
                PvResult lOperationResult = new PvResult(PvResultCode.OK);

                _device.Parameters.ExecuteCommand(rsJAICamera.csAcquisitionStopAsString);
                _device.StreamDisable();

                if (_stream != null)
                {
                    // Aborted buffers are still held by the stream; each one retrieved
                    // successfully below is disposed.
                    _stream.AbortQueuedBuffers();

                    for (int i = 0; i < (long)_stream.QueuedBufferCount; i++)
                    {
                        PvResult ret = _stream.RetrieveBuffer(ref operationResult, ref lOperationResult);
                        if (ret.IsOK)
                        {
                            operationResult.Dispose();
                            operationResult = null;
                        }
                    }

                    _stream.Close();
                    _stream.Dispose();
                    _stream = null;

                    Debug(rsJAICamera.csDebugStopStreamCloseStream);

                    // The destination is reset only for GigE Vision devices, mirroring
                    // StartStreaming.
                    PvDeviceGEV deviceGEV = _device as PvDeviceGEV;
                    if (deviceGEV != null)
                        deviceGEV.ResetStreamDestination();

                    // The saved values are restored only on the path where a stream existed.
                    _device.Parameters.SetEnumValue(rsJAICamera.csTestPatternAsString, _testPatternDefault);
                    _device.Parameters.SetEnumValue(rsJAICamera.csGrabOperatingModeAsString, _grabOperationModeDefault);
                }
            }
            catch (PvException e)
            {
                string message = rsJAICamera.csWarningCantCloseCameraStream;
                Error(message + e, null);
            }
        }

        public override void Disconnect()
        {
            UndoInitCamera();
        }

        /// <summary>
        /// Only refreshes the settings view's connected flag, queued on the application dispatcher
        /// rather than run inline.
        /// </summary>
        public override void Initialize()
        {
            if (_settingsView != null && IsSettingsDialogOpen)
                Application.Current.Dispatcher?.BeginInvoke(new Action(UpdateSettingsViewIsConnected));
        }

        private void UpdateSettingsViewIsConnected()
        {
            _settingsView.IsConnected = IsConnected;
        }

        /// <summary>
        /// Triggers one frame in software, waits up to 1000 ms for it and turns it into a Mat. The
        /// bitmap bound to the buffer is unlocked, converted, downscaled with an optional crosshair
        /// and optionally rectified around the scan head position, then relocked and rebound. It
        /// returns null when scale is outside 0 to 1, when not streaming, or when the buffer times
        /// out or is corrupted. A retrieved buffer is re-queued for the next call.
        /// </summary>
        public override unsafe Mat TakePictureMat(bool isRectify, bool isCrossHair, double crossHairSize, double crossHairThickness, System.Windows.Media.Color crossHairColor, double scale = 0)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();

            // StopStreaming waits while this flag is set.
            _isTakePictureBusy = true;

            // The accepted range is 0 to 1 inclusive, and 0 is the default.
            if (scale < 0 || scale > 1)
            {
                Error(string.Format(rsJAICamera.csScaleFactorMustBeFormat, scale));
                _isTakePictureBusy = false;
                return null;
            }

            if (_stream == null || !IsStreaming)
            {
                Error(rsJAICamera.csErrorStreamNotRunning);
                _isTakePictureBusy = false;
                return null;
            }

            // Retrieve next buffer for stream
            // Execute the software trigger command

            PvBuffer buffer = null;
            PvResult operationResult = new PvResult(PvResultCode.OK);
            _device.Parameters.ExecuteCommand(rsJAICamera.csSoftwareTriggerAsString);
            PvResult result = _stream.RetrieveBuffer(ref buffer, ref operationResult, 1000);

            Mat downscaledTakenPictureMat = null;

            // x and y are divided by the wavelength scale before the field and process transforms
            // and multiplied by it after them. For example, x = 10 with a factor of 2 enters the
            // transforms as 5.
            var scanHeadPos = new dvec3(
                ScanHeadPosition.x / WaveLengthScaleFactor.x,
                ScanHeadPosition.y / WaveLengthScaleFactor.y,
                ScanHeadPosition.z);

            dvec3 rectifiedCenterPos = (dmat4.Scale(WaveLengthScaleFactor.x, WaveLengthScaleFactor.y, 1)
                    * FieldTrafo
                    * ProcessTrafo
                    * new dvec4(scanHeadPos, 1)).xyz;

            try
            {

                // Make sure buffer filling wasn't corrupted
                if (result.IsOK)
                {
                    if (operationResult.IsOK)
                    {
                        PvImage loadedImage = buffer.Image;   // Reference "native" width/height
                                                              // Create .NET/GDI+ image - wraps buffer data (does not copy)

                        Bitmap currentBitmap = _iBitmaps[buffer.ID];
                        BitmapData bitmapData = _mapBitmapData[buffer.ID];
                        currentBitmap.UnlockBits(bitmapData);  // exit lock on buffer memory
                        try
                        {
                            // The Mat is built while the bitmap is unlocked, between the
                            // UnlockBits above and the relock in finally.
                            Mat originalMat = ConvertBitmapToMat(currentBitmap, isClone: true); // "light" version without resizing
                            Mat downscaledMat = CreateDownscaledTakenPicture(originalMat, isCrossHair, crossHairSize, crossHairThickness, crossHairColor, scale);

                            downscaledTakenPictureMat = isRectify ? Rectify(rectifiedCenterPos, downscaledMat) : downscaledMat;
                        }
                        finally
                        {
                            // The stored lock data is replaced with the new lock, so the next
                            // frame unlocks the current one.
                            _mapBitmapData[buffer.ID] = currentBitmap.LockBits(
                                new Rectangle(0, 0, currentBitmap.Width, currentBitmap.Height),
                                ImageLockMode.ReadWrite,
                                currentBitmap.PixelFormat);
                            loadedImage.Attach(
                                (byte*)_mapBitmapData[buffer.ID].Scan0.ToPointer(),// lock buffer memory again
                                loadedImage.Width,                          // since we changed the image BitmapData
                                loadedImage.Height,                         // object we must also asign the
                                loadedImage.PixelType);                     // buffer to the new locked memory ...

                            _isTakePictureBusy = false;
                        }
                    }
                    else
                    {
                        Warning(rsJAICamera.csWarningBuffcorruptedUnableToDisplay + operationResult);
                    }
                    _stream.QueueBuffer(buffer);  // Re-queue the buffer in the stream object
                }
                else
                {
                    Warning(rsJAICamera.csWarningTimeoutWaitingForBuffer + result);
                }
            }
            finally
            {
                stopwatch.Stop();
                Debug(string.Format(rsJAICamera.csMsgJAICameraTakePictures, stopwatch.ElapsedMilliseconds));
            }

            return downscaledTakenPictureMat;

        }

        /// <summary>
        /// Builds the settings view from the current state. It refreshes the device info, fills the
        /// view with IDs, calibration data, the scan head list and factors, and snapshots the
        /// camera settings. The dialog is then marked open and, until DoShowUICallback runs,
        /// cancelled. DownscaleFactor goes in multiplied by 100, so 0.5 shows as 50; the callback
        /// divides it back.
        /// </summary>
        protected override Control DoShowUI(string id)
        {
            bool isAutoConnect = IsAutoConnect;
            // Snapshot that DoShowUICallback compares against to detect a change of pixel
            // combining.
            _isPreviousCombinePixels = IsCombinePixels;

            FindAndSetCameraInfoForID();

            _settingsView = new JAICameraSettingView
            {
                DataContext = this,
                DeviceManager = _deviceManager,
                InfoGuiData = CreateInfoGuiData(),
                CameraID = CameraID,
                CameraInfos = new ObservableCollection<PvDeviceInfo>(_cameraInfos),
                CameraInfo = _cameraInfo,
                RectificationCropFactor = RectificationCropFactor,
                DownscaleFactor = DownscaleFactor * 100,
                AutoConnect = isAutoConnect,
                IsConnected = _device != null && _device.IsConnected,
                HasScanHeadLensMounted = HasScanHeadLensMounted,
                ShowDevice = InvokeDeviceUIRequested,
                AddScanHead = HandleAddScanHeadRequest,
                ConfigurationManager = ConfigurationManager,
                IsReadingFromGuiForbidden = true // sorry for that
            };

            CreateScanHeadList(_deviceManager, _settingsView.ScanHeads);

            double focusLevel = CalibrationDataSet == null ? 0 : CalibrationDataSet.GetTopFocusLevel();
            _settingsView.CalibrationGuiData = CreateCalibrationGuiData(focusLevel);
            _settingsView.IsDictionaryToKeep = true; // then SetScaleHead also restores CalibrationDataSet
            _settingsView.ScanHead = ScanHead;
            _settingsView.IsDictionaryToKeep = false; // have to reset it back!
            _settingsView.CalibrationDataSet = CalibrationDataSet;

            _settingsView.IsReadingFromGuiForbidden = false;

            // Focus bias is shown as a percentage: a Bias[4] of 0.02 shows as 2.
            if (ScanHead != null)
                _settingsView.calibrationControl.CalibrationGuiData.FocusBias = ScanHead.Calibration.Bias[4] * 100;

            StoreCurrentCameraSettings();

            IsSettingsDialogOpen = true;
            IsSettingsDialogCancelled = true; // here, none of the values have been touched
            IsDirty = true;

            return _settingsView;
        }
        /// <summary>
        /// All fields are null without device info. The connection ID shows the not-connected text
        /// when there is no serial number, and the device's display ID otherwise.
        /// </summary>
        private InfoGuiData CreateInfoGuiData()
        {
            return new InfoGuiData
            {
                VendorName = _cameraInfo?.VendorName,
                ModelName = _cameraInfo?.ModelName,
                Version = _cameraInfo?.Version,
                SerialNumber = _cameraInfo?.SerialNumber,
                ConnectionID = string.IsNullOrEmpty(_cameraInfo?.SerialNumber) ?
                            rsJAICamera.csNotConnected : _cameraInfo?.DisplayID
            };
        }
        private void HandleAddScanHeadRequest(int penNumber)
        {
        }
        /// <summary>
        /// Applies the settings the user confirmed, inside InterruptStreaming's using block. It
        /// copies the view's values back, pushes gain, exposure, field size and pixel combining to
        /// the device, writes the edited calibration entry back into the set and rereads the field
        /// size. If pixel combining changed, both sizes are halved or doubled and the camera
        /// reconnects. Nothing happens when the view is of another type or no device info is
        /// selected.
        /// </summary>
        protected override void DoShowUICallback(PluginSettingsView settingsView)
        {
            JAICameraSettingView customDataView = settingsView.CustomSettingsView as JAICameraSettingView;

            if (customDataView == null)
                return;

            if (customDataView.CameraInfo == null)
                return;

            using (InterruptStreaming())
            {
                // The serial number serves as CameraID, the key that FindAndSetCameraInfoForID
                // matches on.
                CameraID = customDataView.CameraInfo.SerialNumber;

                ScanHead = customDataView.ScanHead;

                _cameraInfo = customDataView.CameraInfo;
                HasScanHeadLensMounted = customDataView.HasScanHeadLensMounted;
                PenNumber = customDataView.PenNumber;
                IsAutoCalibration = customDataView.CalibrationGuiData.IsAutoCalibrationMode;
                RectificationCropFactor = customDataView.RectificationCropFactor;
                // Undoes the ×100 scaling applied when the view was built.
                DownscaleFactor = customDataView.DownscaleFactor / 100;
                IsToFlip = customDataView.IsToFlip;
                SetGain(customDataView.Gain);
                SetIsAutoGain(customDataView.IsAutoGain);
                SetExposureTime(customDataView.ExposureTime);
                StandardMeasure = customDataView.CalibrationGuiData.StandardMeasure;
                FieldWidthWorldFromCalib = customDataView.CalibrationGuiData.FieldWidthWorldFromCalib;
                FieldHeightWorldFromCalib = customDataView.CalibrationGuiData.FieldHeightWorldFromCalib;

                FieldWidthPixel = customDataView.FieldWidthPixel;
                FieldHeightPixel = customDataView.FieldHeightPixel;
                // Binning 0 makes SetCameraFieldSize leave pixel combining alone. The view then
                // gets FieldWidthPixel and FieldHeightPixel as they stand after that call.
                SetCameraFieldSize(FieldWidthPixel, FieldHeightPixel, 0);

                customDataView.FieldWidthPixel = FieldWidthPixel;
                customDataView.FieldHeightPixel = FieldHeightPixel;
                SetIsCombinePixels(
                    customDataView.IsCombinePixels,
                    customDataView.IsAveragePixels);

                CenterOffsetWorld = new dvec2(
                    customDataView.CalibrationGuiData.CenterOffsetX,
                    customDataView.CalibrationGuiData.CenterOffsetY);
                UpperLeftCornerWorld = new dvec2(
                    customDataView.CalibrationGuiData.UpperLeftCornerX,
                    customDataView.CalibrationGuiData.UpperLeftCornerY);
                LowerRightCornerWorld = new dvec2(
                    customDataView.CalibrationGuiData.LowerRightCornerX,
                    customDataView.CalibrationGuiData.LowerRightCornerY);

                WaveLengthScaleFactor = new dvec2(
                    customDataView.CalibrationGuiData.WaveLengthScaleFactorX,
                    customDataView.CalibrationGuiData.WaveLengthScaleFactorY);

                IsConnected = customDataView.IsConnected;

                // Focus levels are keyed in thousandths: a selected level of 1.25 looks up key
                // 1250. The cast truncates, so 1.2349 gives 1234.
                int currentFocusLevel = (int)(customDataView.CalibrationGuiData.SelectedFocusLevel * 1000);
                CalibrationData currentCalibrationData = customDataView.CalibrationDataSet.GetCalibrationData(currentFocusLevel);

                // Only an existing entry is updated; a missing entry stays missing.
                if (currentCalibrationData != null)
                {
                    currentCalibrationData.StandardMeasure = StandardMeasure;
                    currentCalibrationData.FieldWidthWorld = FieldWidthWorld;
                    currentCalibrationData.FieldHeightWorld = FieldHeightWorld;
                    currentCalibrationData.CenterOffsetWorld = CenterOffsetWorld;
                    currentCalibrationData.WaveLengthScaleFactor = WaveLengthScaleFactor;
                    customDataView.CalibrationDataSet.Replace(currentFocusLevel, currentCalibrationData);
                }

                CalibrationDataSet = customDataView.CalibrationDataSet;

                SelectedFocusLevel = (int)(customDataView.CalibrationGuiData.SelectedFocusLevel * 1000);
                IsAutoConnect = customDataView.AutoConnect;

                // The sizes are captured before InitCameraFieldSize, which may clip them to the
                // device maximum.
                int prevFieldWidthPixel = FieldWidthPixel;
                int prevFieldHeightPixel = FieldHeightPixel;
                InitCameraFieldSize();
                IsDirty = true;

                IsSettingsDialogCancelled = false;

                // A change of combining since the dialog opened halves or doubles both sizes, and
                // Connect then rereads the limits. For example, 2048×1088 becomes 1024×544 when
                // combining is switched on.
                if (IsCombinePixels != _isPreviousCombinePixels)
                {
                    if (IsCombinePixels)
                    {
                        FieldWidthPixel = prevFieldWidthPixel / 2;
                        FieldHeightPixel = prevFieldHeightPixel / 2;
                    }
                    else
                    {
                        FieldWidthPixel = prevFieldWidthPixel * 2;
                        FieldHeightPixel = prevFieldHeightPixel * 2;
                    }
                    _isPreviousCombinePixels = IsCombinePixels;
                    Connect();
                }

                // Whether or not Connect ran above, removing before adding leaves exactly one
                // subscription.
                if (_device != null)
                {
                    _device.OnLinkDisconnected -= OnLinkDisconnected_Callback;
                    _device.OnLinkDisconnected += OnLinkDisconnected_Callback;
                }

                // The maximums may have changed through the reconnect, so the view gets fresh
                // limits.
                customDataView.FieldWidthMaxPixel = FieldWidthMaxPixel;
                customDataView.FieldHeightMaxPixel = FieldHeightMaxPixel;
            }
        }

        /// <summary>
        /// Applies a requested size on the device as a centred ROI while streaming is interrupted.
        /// A positive binning value that differs from the device's switches pixel combining (on for
        /// values above 1), rereads the limits and forces a reconnect at the end. Width and height
        /// are written only when they differ from the device's, after
        /// CalcReducedWidthHeightAndOffsets has rounded and centred them. The method returns false
        /// without a device, and otherwise the result of the first base call.
        /// </summary>
        public override bool SetCameraFieldSize(int wantedWidthPixel, int wantedHeightPixel, int wantedBinningValue)
        {
            if (_device == null)
                return false;

            bool reconnected = false;
            long currentWidthPixel = _device.Parameters.GetIntegerValue(rsJAICamera.csWidthMaxAsString);
            long currentHeightPixel = _device.Parameters.GetIntegerValue(rsJAICamera.csHeightMaxAsString);
            int currentBinningValue = (int)_device.Parameters.GetIntegerValue(rsJAICamera.csAvgAsString);

            using (InterruptStreaming())
            {
                if (wantedBinningValue > 0 && currentBinningValue != wantedBinningValue)
                {
                    SetIsCombinePixels(wantedBinningValue > 1, IsAveragePixels);
                    InitCameraFieldSize();
                    reconnected = true;
                }

                if (wantedWidthPixel != currentWidthPixel || wantedHeightPixel != currentHeightPixel)
                {
                    CalcReducedWidthHeightAndOffsets(wantedWidthPixel, wantedHeightPixel,
                        out int w, out int h, out int x, out int y);

                    // Reset the ROI offsets in order to make sure no range violation occurs
                    // while setting width and height.
                    _device.Parameters.SetIntegerValue(rsJAICamera.csROIOffsetXAsString, 0);
                    _device.Parameters.SetIntegerValue(rsJAICamera.csROIOffsetYAsString, 0);

                    // Width and height are written while both offsets are zero, and the centring
                    // offsets only after them.
                    _device.Parameters.SetIntegerValue(rsJAICamera.csWidthMaxAsString, w);
                    _device.Parameters.SetIntegerValue(rsJAICamera.csHeightMaxAsString, h);
                    _device.Parameters.SetIntegerValue(rsJAICamera.csROIOffsetXAsString, x);
                    _device.Parameters.SetIntegerValue(rsJAICamera.csROIOffsetYAsString, y);

                    wantedWidthPixel = w;
                    wantedHeightPixel = h;
                }

                // Connect reruns InitCameraFieldSize, which can overwrite FieldWidthPixel and
                // FieldHeightPixel, so after a reconnect the size is handed to the base class a
                // second time.
                bool result = base.SetCameraFieldSize(wantedWidthPixel, wantedHeightPixel, 0);

                if (reconnected)
                {
                    Connect();
                    base.SetCameraFieldSize(wantedWidthPixel, wantedHeightPixel, 0);
                }

                return result;
            }
        }

        /// <summary>
        /// Turns a wanted size into a width rounded up to a multiple of 16 and a height, plus
        /// offsets that centre both in the maximum field. Values below the minimum are first raised
        /// to the minimum. The height loop keeps the height and adds 2 until the centred vertical
        /// offset is even.
        /// </summary>
        public override void CalcReducedWidthHeightAndOffsets(int wantedWidth, int wantedHeight,
            out int w, out int h, out int x, out int y)
        {
            if (wantedWidth < FieldWidthMinPixel)
                wantedWidth = FieldWidthMinPixel;

            if (wantedHeight < FieldHeightMinPixel)
                wantedHeight = FieldHeightMinPixel;

            const int rangeWidth = 16;
            const int rangeHeight = 1; // smallest height worked with OpenLoopMarking ... but would be 2, resulting in 44666 lines
            bool redoCalc;
            do
            {
                // Example with a maximum width of 2048 and a wanted width of 1000: w = 1008 and x
                // = 520, where 520 % 16 = 8. The wanted width grows to 1016, giving w = 1024 and x
                // = 512, which ends the loop.
                w = (int)Math.Ceiling(wantedWidth / (double)rangeWidth) * rangeWidth;
                x = (FieldWidthMaxPixel - w) / 2;

                // Exact centring on a multiple of 16 is only possible when the maximum width is
                // congruent to 0 or 1 modulo 16; otherwise the offset is rounded down below.
                redoCalc = x % rangeWidth != 0 && FieldWidthMaxPixel % rangeWidth <= 1;
                if (redoCalc) wantedWidth += rangeWidth;
            }
            while (redoCalc);
            // With a maximum width not 0 or 1 modulo 16, the loop runs once and the offset is
            // rounded down here. For example, a maximum of 2056 and a wanted width of 1000 give x
            // = 524, which becomes 512.
            x -= x % rangeWidth;

            do
            {
                // Example with a maximum height of 1088 and a wanted height of 545: y = 271 is
                // odd, so the wanted height becomes 547, giving y = 270.
                h = (int)Math.Ceiling(wantedHeight / (double)rangeHeight) * rangeHeight;
                y = (FieldHeightMaxPixel - h) / 2;

                redoCalc = y % 2 != 0;
                if (redoCalc) wantedHeight += 2;
            }
            while (redoCalc);
        }

        /// <summary>
        /// When isToApply is set, resets the field to the full maximum; a failure there is reported
        /// in a message box, not thrown. An open settings view gets the maximum sizes even when
        /// nothing was applied.
        /// </summary>
        public override void ResetCameraFieldSize(bool isToApply)
        {
            if (isToApply)
            {
                try
                {
                    SetCameraFieldSize(FieldWidthMaxPixel, FieldHeightMaxPixel, 0);
                    FieldWidthPixel = FieldWidthMaxPixel;
                    FieldHeightPixel = FieldHeightMaxPixel;
                }
                catch
                {
                    MessageBox.Show(rsJAICamera.csMessageWarningPreviousCameraWidth,
                        rsJAICamera.csCaptionWarningPreviousCameraWidth,
                        MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }

            if (IsSettingsDialogOpen)
            {
                _settingsView.FieldWidthPixel = FieldWidthMaxPixel;
                _settingsView.FieldHeightPixel = FieldHeightMaxPixel;
            }
        }

        /// <summary>
        /// Reads the device's gain range into GainMin and GainMax and writes the gain only when it
        /// lies within that range. An out-of-range value is dropped without error, and the method
        /// still returns true.
        /// </summary>
        protected override bool SetGainOnCamera(double gain)
        {
            PvGenFloat gainParameter = (PvGenFloat)_device.Parameters.Get(rsJAICamera.csGainAsString);
            GainMin = gainParameter.Min;
            GainMax = gainParameter.Max;

            if (gain >= GainMin && gain <= GainMax)
            {
                _device.Parameters.SetFloatValue(rsJAICamera.csGainAsString, gain);
            }

            return true;
        }

        /// <summary>
        /// Writes the auto gain mode only when the device implements the parameter and allows
        /// writing it; otherwise nothing changes and the method still returns true.
        /// </summary>
        protected override bool SetIsAutoGainOnCamera(bool isAutoGain)
        {
            string autoGainMode = isAutoGain ? rsJAICamera.csGainAutoOn : rsJAICamera.csGainAutoOff;
            var gainAuto = _device.Parameters.Get(rsJAICamera.csGainAutoAsString);
            if (gainAuto.IsImplemented && gainAuto.IsWritable)
            {
                _device.Parameters.SetEnumValue(rsJAICamera.csGainAutoAsString, autoGainMode);
            }

            return true;
        }

        /// <summary>
        /// Uses the same scaling as InitCameraFieldSize: 2.5 is written as 2500, and a device
        /// maximum of 100000 gives an ExposureTimeMax of 100. Out-of-range values are dropped.
        /// </summary>
        protected override bool SetExposureTimeOnCamera(double exposureTime)
        {
            PvGenFloat exposureParameter = (PvGenFloat)_device.Parameters.Get(rsJAICamera.csExposureAsString);
            double tmpExposureTime = exposureTime;
            ExposureTimeMin = exposureParameter.Min / 1000;
            ExposureTimeMax = exposureParameter.Max / 1000;

            if (tmpExposureTime >= ExposureTimeMin && tmpExposureTime <= ExposureTimeMax)
            {
                _device.Parameters.SetFloatValue(rsJAICamera.csExposureAsString, tmpExposureTime * 1000);
            }

            return true;
        }

        /// <summary>
        /// This camera rejects both auto brightness and auto exposure with NotSupportedException.
        /// </summary>
        protected override bool SetIsAutoBrightnessOnCamera(bool autoBrightness)
        {
            throw new NotSupportedException(rsJAICamera.csNotSupportedAutoBrightness);
        }

        protected override bool SetIsAutoExposureOnCamera(bool autoExposure)
        {
            throw new NotSupportedException(rsJAICamera.csNotSupportedAutoExposure);
        }

        /// <summary>
        /// Pushes the stored gain, exposure, auto gain and pixel combining to the open device;
        /// Connect calls this right after opening. It does nothing without a device.
        /// </summary>
        protected override void SetCurrentParameterValuesOnCamera()
        {
            if (_device == null)
                return;

            SetGainOnCamera(Gain);
            SetExposureTimeOnCamera(ExposureTime);
            SetIsAutoGainOnCamera(IsAutoGain);

            SetIsCombinePixelsOnCamera(IsCombinePixels, IsAveragePixels);
        }

        /// <summary>
        /// Writes the averaging factor (2 when combining, 1 otherwise) to two device parameters.
        /// The horizontal binning mode is written only when that parameter exists and is writable.
        /// </summary>
        protected override bool SetIsCombinePixelsOnCamera(bool isCombinePixels, bool isAveragePixels)
        {
            int averaging = isCombinePixels ? 2 : 1;
            string pixelGrabMode = isAveragePixels ? rsJAICamera.csAvgColSum : rsJAICamera.csColSum;

            _device.Parameters.SetIntegerValue("AvgVert", averaging);
            _device.Parameters.SetIntegerValue(StringTable.GetText364(), averaging);

            PvGenParameter phbm = _device.Parameters.Get(rsJAICamera.csPixelHorizontalBinningMode);
            if (phbm != null && phbm.IsImplemented && phbm.IsWritable)
            {
                _device.Parameters.SetEnumValue("PixelHorizontalBinningMode", pixelGrabMode);
            }

            return true;
        }

        /// <summary>
        /// Keeps an open settings view in step with the new factor.
        /// </summary>
        public override void SetRectificationCropFactor(int cropFactor)
        {
            RectificationCropFactor = cropFactor;

            if (IsSettingsDialogOpen)
                _settingsView.RectificationCropFactor = cropFactor;
        }
    }
}

/*
 * Drives a camera through the PvDotNet SDK as a marker camera plugin. Connect finds the device by
 * serial number, pushes the stored gain, exposure and binning onto it, then reads the device's
 * limits and values back into the base-class members. StartStreaming attaches a buffer to locked
 * bitmap memory and switches the camera to software triggering. Each TakePictureMat fires one
 * trigger, waits for the frame, converts it and optionally rectifies it, then requeues the buffer.
 * StopStreaming and DisconnectIntern undo these steps in reverse, restoring the saved trigger
 * settings. DoShowUI builds the settings dialog and DoShowUICallback applies its values.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Plugin;
using Emgu.CV;
using System.Windows.Media;
using System.Linq;
using OBNELIN.Marker.Plugin.GUI;
using System.Drawing;
using System.Drawing.Imaging;
using PvDotNet;
using System.Collections.ObjectModel;
using System.Collections;
using System.Runtime;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using Color = System.Windows.Media.Color;
using System.Threading;
using System.Diagnostics;
using Microsoft.Win32;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Interop;
using System.Windows.Threading;

namespace OBNELIN.Marker.CamerasPlugin.JAICamera
{
    [PluginMetadata("JAI camera", "JAI camera", "JAICamera.cs")]
    public class JAICamera : BasePluginCamera
    {
        /// <summary>
        /// Open device handle; null while disconnected, and most of the *OnCamera setters assume it
        /// is set.
        /// </summary>
        PvDevice _device;
        /// <summary>
        /// Enumeration cache filled by RetrieveCameraInfos; ConnectToDevice reuses it until a
        /// lookup by serial number fails.
        /// </summary>
        List<PvDeviceInfo> _deviceInfos;
        /// <summary>
        /// Device chosen by ConnectToDevice or the settings dialog; also used to open the stream
        /// and to fill the info panel.
        /// </summary>
        PvDeviceInfo _deviceInfo;
        JAICameraSettingView _settingsView;
        PvStream _stream;
        const uint NumBuffers = 1;
        /// <summary>
        /// Number of buffers actually created in StartStreaming: at most one, and zero if the
        /// stream reports a maximum of zero.
        /// </summary>
        uint _numBuffersAllocated;
        List<PvBuffer> _buffers = new List<PvBuffer>();
        /// <summary>
        /// One bitmap per buffer, keyed by the buffer ID that CreateBitmap assigns; rebuilt on
        /// every StartStreaming.
        /// </summary>
        Dictionary<ulong, Bitmap> _bitmaps;
        /// <summary>
        /// Lock handle for each bitmap under the same key; the bitmap stays locked while the SDK
        /// writes into it and is unlocked only while TakePictureMat reads a frame.
        /// </summary>
        readonly Dictionary<ulong, BitmapData> _bitmapDatas = new Dictionary<ulong, BitmapData>();
        /// <summary>
        /// Set while TakePictureMat uses the stream, so StopStreaming can wait briefly before
        /// tearing the stream down.
        /// </summary>
        bool _isTakingPicture;
        /// <summary>
        /// Trigger enum values read from the device in StartStreaming and written back in
        /// StopStreaming.
        /// </summary>
        long _savedTriggerMode, _savedTriggerSource = 13;
        /// <summary>
        /// Binning state when the settings dialog opened; DoShowUICallback compares against it to
        /// rescale the field size and reconnect.
        /// </summary>
        bool _oldIsCombinePixels;

        public override bool HasConnectedStatus => true;

        /// <summary>
        /// Runs once before first use of the type, so the driver check happens a single time per
        /// process.
        /// </summary>
        static JAICamera()
        {
            VerifyProperDriverInstalled();
        }

        /// <summary>
        /// Reads the SDK install folder from the registry, appends the DLL name and compares all
        /// four file version parts with the required constants. Any exception, such as a missing
        /// registry value or file, falls through to the same error box; the method only warns and
        /// never throws, so the type still loads.
        /// </summary>
        private static void VerifyProperDriverInstalled()
        {
            const int REQUIRED_MAJOR_VERSION = 6, REQUIRED_MINOR_VERSION = 2, REQUIRED_PATCH_VERSION = 4, REQUIRED_BUILD_VERSION = 5552;
            string msg;

            try
            {
                var dllLocation = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Pleora Technologies Inc\\ebInstallerLib", "eBUSUniversalProForEthernet", null)
                    + "\\PvDotNet.dll";
                var pvDotNetVersion = FileVersionInfo.GetVersionInfo(dllLocation);
                // All four parts must match exactly, so any other build also leads to the error
                // box.
                if (pvDotNetVersion.FileMajorPart == REQUIRED_MAJOR_VERSION
                    && pvDotNetVersion.FileMinorPart == REQUIRED_MINOR_VERSION
                    && pvDotNetVersion.FileBuildPart == REQUIRED_PATCH_VERSION
                    && pvDotNetVersion.FilePrivatePart == REQUIRED_BUILD_VERSION)
                {
                    return;
                }
            }
            catch
            {
            }

            msg = "JAI camera error";
            MessageBox.Show($"JAI camera driver not found - please install the\n'eBUS SDK 64-bit for JAI', version " 
                + $"{REQUIRED_MAJOR_VERSION}.{REQUIRED_MINOR_VERSION}.{REQUIRED_PATCH_VERSION}.{REQUIRED_BUILD_VERSION}", msg, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public JAICamera(IDeviceManager deviceManager)
            : base(deviceManager)
        {
            _deviceManager = deviceManager;
            CameraState = State.ClickAndTeachDeactivated;
            IsStreaming = false;
        }

        /// <summary>
        /// Stores the ID and forces the streaming flag off before running the full connect
        /// sequence.
        /// </summary>
        public void Connect(string cameraID)
        {
            CameraID = cameraID;
            IsStreaming = false;
            Connect();
        }

        /// <summary>
        /// Releases any previous device, resolves the device info, creates the connection, pushes
        /// the stored settings, reads limits and values back, then recomputes calibration.
        /// IsConnected becomes true only at the end, which is why the read-back is told to ignore
        /// it.
        /// </summary>
        public override void Connect()
        {
            // An empty ID is a silent no-op that leaves the current connection untouched.
            if (string.IsNullOrEmpty(CameraID))
            {
                return;
            }

            // A zero calibrated field size counts as unset and is seeded from the current world
            // field size.
            if (FieldWidthWorldFromCalib == 0)
            {
                FieldWidthWorldFromCalib = FieldWidthWorld;
            }
            if (FieldHeightWorldFromCalib == 0)
            {
                FieldHeightWorldFromCalib = FieldHeightWorld;
            }

            // Closes streaming and the old device so the SDK handle is free before reconnecting.
            Disconnect();

            // Reset before the read-back, which replaces it with 1 or 3 depending on the pixel
            // format.
            NumberOfChannels = 1; //wanted value
            ConnectToDevice();
            if (_deviceInfo == null)
            {
                throw new ApplicationException($"Failed to connect with camera '{CameraID}'.");
            }

            // An SDK failure is rethrown as ApplicationException with a hint that another
            // application may hold the device.
            try
            {
                _device = PvDevice.CreateAndConnect(_deviceInfo);
            }
            catch (Exception)
            {
                throw new ApplicationException($"Failed to connect with camera '{CameraID}'. Is it connected with another application?");
            }

            if (_device == null)
            {
                throw new ApplicationException($"Failed to create camera object using ID '{CameraID}'.");
            }

            // Order matters: stored member values go to the device first, then the device's actual
            // limits and values overwrite the members.
            SetCurrentParameterValuesOnCamera();
            RetrieveCameraParamAndUpdateMembers(true);

            InterpolateCalibrations(0);

            if (_settingsView != null && IsSettingsDialogOpen)
            {
                _settingsView.InfoGuiData = CreateInfoGuiData();
            }

            // Removing before adding guarantees a single subscription even if this handler was
            // already attached.
            _device.OnLinkDisconnected -= OnLinkDisconnected;
            _device.OnLinkDisconnected += OnLinkDisconnected;

            IsInitialized = true;
            IsConnected = true;
        }

        /// <summary>
        /// Looks up CameraID in the cached list first and re-enumerates only when that fails. If
        /// the ID is still not found it picks the first enumerated device while CameraID keeps its
        /// old value; with no devices at all _deviceInfo stays null. When CameraID is null, a
        /// previously chosen _deviceInfo is kept.
        /// </summary>
        private void ConnectToDevice()
        {
            if (_deviceInfos == null || _deviceInfos.Count == 0)
            {
                _deviceInfos = RetrieveCameraInfos();
            }
            if (CameraID != null)
            {
                _deviceInfo = _deviceInfos.FirstOrDefault(Filter);
            }
            if (_deviceInfo != null)
            {
                return;
            }

            _deviceInfos = RetrieveCameraInfos();
            if (_deviceInfos.Count == 0)
            {
                return;
            }
            _deviceInfo = _deviceInfos.FirstOrDefault(AllowConnect) ?? _deviceInfos.FirstOrDefault();
        }

        /// <summary>
        /// Creates a fresh PvSystem, runs a discovery pass and flattens every device of every
        /// interface into one list; an empty list means nothing was found.
        /// </summary>
        internal List<PvDeviceInfo> RetrieveCameraInfos()
        {
            var deviceInfos = new List<PvDeviceInfo>();
            
            var pvSystem = new PvSystem();
            pvSystem.Find();

            // Go through all interfaces
            for (uint i = 0; i < pvSystem.InterfaceCount; i++)
            {
                // Get interface
                var theInterface = pvSystem.GetInterface(i);

                // Go through all devices on interface
                for (uint j = 0; j < theInterface.DeviceCount; j++)
                {
                    // Get device info
                    var devInfo = theInterface.GetDeviceInfo(j);

                    deviceInfos.Add(devInfo);
                }
            }

            return deviceInfos;
        }

        /// <summary>
        /// Reads the device's limits and current values into the base-class members and marks the
        /// object dirty. Without the flag it does nothing unless a device is connected; Connect
        /// passes true because IsConnected is set later, and then _device must already be non-null.
        /// </summary>
        private void RetrieveCameraParamAndUpdateMembers(bool ignoreIsConnectedStatus = false)
        {
            if (((_device == null) || !IsConnected) && !ignoreIsConnectedStatus)
            {
                return;
            }

            // The heartbeat timeout is set to 60000 every time the members are refreshed.
            _device.Parameters.SetIntegerValue("GevHeartbeatTimeout", 60000);

            // The binning factor comes from the member, not the device, so the read-back below
            // leaves IsCombinePixels as it was.
            var factorBinning = IsCombinePixels ? 2 : 1;
            var binningMode   = IsAveragePixels ? "Average" : "Sum";

            var width         = (PvGenInteger)_device.Parameters.Get("Width");
            // Only the minimum width is divided by the binning factor, e.g. a minimum of 64
            // becomes 32 with 2x binning; the minimum height is not divided.
            var rotatedWidth = (int)width.Min / factorBinning;
            FieldWidthMinPixel= rotatedWidth;
            FieldWidthMaxPixel = (int)_device.Parameters.GetIntegerValue("WidthMax");

            var height        = (PvGenInteger)_device.Parameters.Get("Height");
            FieldHeightMinPixel= (int)height.Min;
            FieldHeightMaxPixel = (int)_device.Parameters.GetIntegerValue("HeightMax");

            // Zero means no field size has been chosen yet and selects the maximum; otherwise the
            // value is clamped, e.g. 2000 with a maximum of 1440 becomes 1440.
            FieldWidthPixel = (FieldWidthPixel == 0) ? FieldWidthMaxPixel : Math.Min(FieldWidthPixel, FieldWidthMaxPixel);
            FieldHeightPixel = (FieldHeightPixel == 0) ? FieldHeightMaxPixel : Math.Min(FieldHeightPixel, FieldHeightMaxPixel);

            Gain              = _device.Parameters.GetFloatValue("Gain");
            var gainAuto      = _device.Parameters.GetEnumValueAsString("GainAuto");
            IsAutoGain        = gainAuto == "Continuous";

            // Members hold the device value divided by 1000; SetExposureTimeOnCamera multiplies by
            // 1000 when writing back.
            ExposureTime      = _device.Parameters.GetFloatValue("ExposureTime") / 1000;     //to convert to milliseconds

            // The device's binning mode wins when the node exists; otherwise the mode derived from
            // IsAveragePixels is kept.
            if (_device.Parameters.Get("BinningHorizontalMode") != null)
            {
                binningMode = _device.Parameters.GetEnumValueAsString("BinningHorizontalMode");
            }
            IsAveragePixels = (binningMode == "Average");
            IsCombinePixels = (factorBinning != 1);

            var pixelFormat = _device.Parameters.GetEnumValueAsString("PixelFormat");
            // Any format name containing "Mono" counts as one channel, every other format as
            // three.
            NumberOfChannels = pixelFormat.Contains("Mono") ? 1 : 3;

            UpdateFieldSizeProperties();

            // A zero StandardMeasure counts as unset and gets a default.
            if (StandardMeasure == 0)
            {
                StandardMeasure = 12000;
            }

            IsDirty = true;
        }

        /// <summary>
        /// Opens a stream for the chosen device, attaches buffers to locked bitmap memory and
        /// queues them, switches the camera to software triggering and starts acquisition. On any
        /// failure it tears everything down, reconnects and shows a message, leaving IsStreaming
        /// false.
        /// </summary>
        public override void StartStreaming()
        {
            Debug("JAICamera.StartStreaming() invoked.");
            // Fresh collections for each start, so bitmap keys and buffer IDs restart at zero.
            _buffers = new List<PvBuffer>();
            _bitmaps = new Dictionary<ulong, Bitmap>();
            try
            {
                _stream = PvStream.CreateAndOpen(_deviceInfo);
                // A null stream ends the call with only a warning, before any device settings have
                // been changed.
                if (_stream == null)
                {
                    Warning("JAICamera.StartStreaming() failed.");
                    return;
                }
                // Only GigE Vision devices need packet size negotiation and an explicit
                // destination, here the local address and port the stream listens on.
                var device = _device as PvDeviceGEV;
                if (device != null)
                {
                    device.NegotiatePacketSize();
                    var stream = (PvStreamGEV)_stream;
                    device.SetStreamDestination(stream.LocalIPAddress, stream.LocalPort);
                }

                _numBuffersAllocated = _stream.QueuedBufferMaximum < 1 ? _stream.QueuedBufferMaximum : 1;
                for (uint i = 0; i < _numBuffersAllocated; ++i)
                {
                    var buffer = new PvBuffer();
                    _buffers.Add(buffer);
                    // Each buffer's image memory is the pixel data of its own bitmap, so a
                    // received frame lands directly in that bitmap.
                    CreateBitmap(buffer);
                }

                // Queue all buffers
                foreach (var buffer in _buffers)
                {
                    _stream.QueueBuffer(buffer);
                }
                
                if (_device == null)
                {
                    throw new Exception("JAICamera not connected!");
                }
                // The current trigger enums are saved before being overwritten, so StopStreaming
                // can restore them.
                _savedTriggerMode = _device.Parameters.GetEnumValueAsInt("TriggerMode");
                _savedTriggerSource = _device.Parameters.GetEnumValueAsInt("TriggerSource");
                // Fixed trigger enum values used while streaming; TakePictureMat then starts each
                // frame with TriggerSoftware.
                _device.Parameters.SetEnumValue("TriggerMode", 1L);
                _device.Parameters.SetEnumValue("TriggerSource", 2L);

                // Enable streaming and send the AcquisitionStart command
                _device.StreamEnable();
                // StreamEnable comes before AcquisitionStart so the stream is ready when the
                // camera begins sending.
                _device.Parameters.ExecuteCommand("AcquisitionStart");
                IsStreaming = true;
            }
            catch (Exception e)
            {
                // Recovery path: full teardown first, then reconnecting, then a message box for
                // the user.
                Error("JAI camera error", e);
                DisconnectIntern();

                var msg = "JAI camera error";
                var msgToUser = "Start streaming failed - try again.";
                Error(msgToUser, e);
                Connect();
                Error(msgToUser, e);
                Connect();
                MessageBox.Show(msgToUser, msg, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Allocates a bitmap at the maximum field size, locks it and attaches the buffer's image
        /// to its pixel memory as 8-bit mono data. The key is the number of bitmaps before this
        /// one, so the first buffer gets 0; the same value becomes the buffer ID that
        /// TakePictureMat uses to find the bitmap and its lock.
        /// </summary>
        private unsafe void CreateBitmap(PvBuffer frame)
        {
            var tmpBmp = new Bitmap(FieldWidthMaxPixel, FieldHeightMaxPixel, PixelFormat.Format24bppRgb);
            var bitmapData = tmpBmp.LockBits(new Rectangle(0, 0, FieldWidthMaxPixel, FieldHeightMaxPixel), ImageLockMode.ReadWrite, tmpBmp.PixelFormat);
            frame.Image.Attach((byte*)bitmapData.Scan0.ToPointer(), (uint)bitmapData.Width, (uint)bitmapData.Height, PvPixelType.Mono8);
            var key = (ulong)_bitmaps.Count;
            _bitmaps[key] = tmpBmp;
            _bitmapDatas[key] = bitmapData;
            frame.ID = key;
        }

        /// <summary>
        /// Raised by the SDK when the link drops; streaming is stopped first so buffers and trigger
        /// settings are handled before the device is released.
        /// </summary>
        private void OnLinkDisconnected(PvDevice device)
        {
            Debug("JAICamera.OnLinkDisconnected: Invoked.");
            StopStreaming();
            DisconnectIntern();
        }

        /// <summary>
        /// The flags are cleared before the null check, so the object reports disconnected even
        /// when there is no device.
        /// </summary>
        private void DisconnectIntern()
        {
            IsConnected = false;
            IsInitialized = false;
            if (_device == null)
            {
                return;
            }
            // Stops acquisition first, which also closes the stream when streaming was active.
            StopStreaming();

            // Covers a stream still open when StopStreaming returned early because IsStreaming was
            // false.
            if (_stream != null)
            {
                _stream.Close();
                _stream = null;
            }
            // Unsubscribes so the released device no longer calls back into this object.
            _device.OnLinkDisconnected -= OnLinkDisconnected;

            _device.Disconnect();
            _device.Dispose();

            // Blanks the info panel of an open dialog.
            if (_settingsView != null && IsSettingsDialogOpen)
            {
                InfoGuiData infoGuiData = new InfoGuiData()
                {
                    VendorName = "",
                    ModelName = "",
                    Version = "",
                    SerialNumber = "",
                    ConnectionID = ""
                };
                _settingsView.InfoGuiData = infoGuiData;
            }


            _device = null;
            IsDirty = true;
        }

        /// <summary>
        /// Clears IsStreaming first so a new TakePictureMat call returns early, then waits up to 20
        /// x 10 ms, about 200 ms, for a running one to finish before stopping acquisition. Returns
        /// immediately when not streaming.
        /// </summary>
        public override void StopStreaming()
        {
            Debug("JAICamera.StopStreaming() invoked.");
            if (!IsStreaming)
            {
                return;
            }

            IsStreaming = false;
            var count = 0;
            while (_isTakingPicture && count++ < 20)
            {
                Info($"JAICamera: Waiting for taking picture end: {count}");
                Thread.Sleep(10);
            }

            try
            {
                PvBuffer pvBuffer = null;
                PvResult pvResult = new PvResult(PvResultCode.OK);

                // Acquisition stops before the stream is disabled, the reverse of StartStreaming.
                _device.Parameters.ExecuteCommand("AcquisitionStop");
                _device.StreamDisable();

                if (_stream != null)
                {
                    // Abort all buffers from the stream and dequeue
                    _stream.AbortQueuedBuffers();
                    // Each aborted buffer that RetrieveBuffer hands back successfully is disposed.
                    for (var i = 0; i < _stream.QueuedBufferCount; i++)
                    {
                        if (_stream.RetrieveBuffer(ref pvBuffer, ref pvResult).IsOK)
                        {
                            pvBuffer.Dispose();
                            pvBuffer = null;
                        }
                    }

                    _stream.Close();
                    _stream.Dispose();
                    _stream = null;
                    Debug("JAICamera: _stream closed.");

                    var device = _device as PvDeviceGEV;
                    if (device != null)
                    {
                        // Undoes the stream destination set in StartStreaming.
                        device.ResetStreamDestination();
                    }
                    // Restores the trigger enums in the reverse order of StartStreaming; this
                    // happens only when a stream existed.
                    _device.Parameters.SetEnumValue("TriggerSource", _savedTriggerSource);
                    _device.Parameters.SetEnumValue("TriggerMode", _savedTriggerMode);
                }
            }
            catch (PvException e)
            {
                // Only SDK exceptions are logged here; any other exception propagates to the
                // caller.
                Error("Stopping the image stream failed.\n" + e);
            }
        }

        public override void Disconnect()
        {
            DisconnectIntern();
        }

        /// <summary>
        /// Only refreshes an open settings dialog; the update is posted to the UI dispatcher so it
        /// runs on the UI thread.
        /// </summary>
        public override void Initialize()
        {
            if (_settingsView == null || !IsSettingsDialogOpen)
            {
                return;
            }

            Application.Current.Dispatcher?.BeginInvoke(new Action(HandleCameraConnectedStateChanged));
        }

        /// <summary>
        /// Fires one software trigger, waits up to 1000 ms for the frame and converts the bitmap
        /// behind the returned buffer to a Mat, with optional crosshair, downscaling and
        /// rectification. Returns null on an invalid scale, when not streaming, or when the frame
        /// fails or times out. Scale must lie in [0, 1], with 0 as the default.
        /// </summary>
        public override unsafe Mat TakePictureMat(bool isRectify, bool isCrossHair, double crossHairSize, double crossHairThickness, Color crossHairColor, double scale = 0)
        {
            var stopwatch = Stopwatch.StartNew();
            _isTakingPicture = true;
            if (scale < 0 || scale > 1)
            {
                Error($"TakePictureMat: invalid scale value = {scale}!");
                _isTakingPicture = false;
                return null;
            }
            // The local copy keeps one stream reference for the whole call even if StopStreaming
            // clears the field meanwhile.
            var stream = _stream;
                
            if ((stream == null) || !IsStreaming)
            {
                Error("TakePictureMat: no streaming!");
                _isTakingPicture = false;
                return null;
            }

            PvBuffer buffer = null;
            var operationResult = new PvResult(PvResultCode.OK);

            //Trigger the camera
            _device.Parameters.ExecuteCommand("TriggerSoftware");

            // Retrieve the returned image in 1 second timeout
            PvResult result = stream.RetrieveBuffer(ref buffer, ref operationResult, 1000);

            Mat tmpMat = null;

            // X and y are divided by the wavelength scale factor before the field and process
            // transforms and multiplied by it again after; with factor (2, 1), position (10, 4, 0)
            // and identity transforms, (5, 4, 0) goes in and (10, 4, 0) comes out.
            var scanHeadPosition = new dvec3(ScanHeadPosition.x / WaveLengthScaleFactor.x, ScanHeadPosition.y / WaveLengthScaleFactor.y, ScanHeadPosition.z);
            var transformedPosition = (dmat4.Scale(WaveLengthScaleFactor.x, WaveLengthScaleFactor.y, 1.0) * FieldTrafo * ProcessTrafo * new dvec4(scanHeadPosition, 1.0)).xyz;

            // Make sure image is OK
            if (result.IsOK)
            {
                // result reports the retrieve call itself, operationResult the acquisition of the
                // frame; both must be OK before the pixels are used.
                if (operationResult.IsOK)
                {
                    var image = buffer.Image;
                    var bitmap = _bitmaps[buffer.ID];
                    var bitmapData = _bitmapDatas[buffer.ID];

                    // The bitmap must be unlocked before GDI+ can read it into a Mat.
                    bitmap.UnlockBits(bitmapData);
                    try
                    {
                        var sourceMat = ConvertBitmapToMat(bitmap, true);
                        var takenPic = CreateDownscaledTakenPicture(sourceMat, isCrossHair, crossHairSize, crossHairThickness, crossHairColor, scale);
                        tmpMat = isRectify ? Rectify(transformedPosition, takenPic) : takenPic;
                    }
                    finally
                    {
                        // Relocks and reattaches to the Scan0 of the new lock, so the buffer never
                        // points at memory from the released lock.
                        _bitmapDatas[buffer.ID] = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, bitmap.PixelFormat);
                        image.Attach((byte*)_bitmapDatas[buffer.ID].Scan0.ToPointer(), image.Width, image.Height, image.PixelType);
                        _isTakingPicture = false;
                    }
                }
                else
                {
                    Warning("JAICamera.TakePictureMat: operationResult: " + operationResult.ToString());
                }
                // The buffer is requeued whenever it was retrieved, even if the frame was bad, so
                // the next trigger has a buffer to fill.
                stream.QueueBuffer(buffer);
            }
            else
            {
                // Timeout
                Warning("JAICamera.TakePictureMat(): result: " + result.ToString());
            }
            
            stopwatch.Stop();
            Debug($"JAICamera.TakePictureMat runtime: {stopwatch.ElapsedMilliseconds:N3} ms");
            return tmpMat;
        }

        /// <summary>
        /// Builds the settings view bound to this object and fills it with the device list, current
        /// device, calibration and scan-head data. Reading back from the GUI is forbidden while its
        /// properties are set, and IsSettingsDialogCancelled stays true until DoShowUICallback
        /// applies the values.
        /// </summary>
        protected override Control DoShowUI(string id)
        {
            var oldAutoConnect = this.IsAutoConnect;
            _oldIsCombinePixels = IsCombinePixels;
            // Refreshes the device list and selection shown in the dialog.
            ConnectToDevice();
            _settingsView = new JAICameraSettingView
            {
                DataContext = this,
                DeviceManager = _deviceManager,
                InfoGuiData = CreateInfoGuiData(),
                CameraID = CameraID,
                CameraInfos = new ObservableCollection<PvDeviceInfo>(_deviceInfos),
                CameraInfo = _deviceInfo,
                RectificationCropFactor = RectificationCropFactor,
                DownscaleFactor = DownscaleFactor * 100,
                AutoConnect = oldAutoConnect,
                IsConnected = _device?.IsConnected ?? false,
                HasScanHeadLensMounted = HasScanHeadLensMounted,
                ShowDevice = InvokeDeviceUIRequested,
                AddScanHead = AddScanHead,
                ConfigurationManager = ConfigurationManager,
                IsReadingFromGuiForbidden = true
            };
            CreateScanHeadList(_deviceManager, _settingsView.ScanHeads);
            var currentFocusLevel = CalibrationDataSet == null ? 0.0 : CalibrationDataSet.GetTopFocusLevel();
            _settingsView.CalibrationGuiData = CreateCalibrationGuiData(currentFocusLevel);
            // ScanHead is assigned with IsDictionaryToKeep set, and the flag is cleared again
            // right after.
            _settingsView.IsDictionaryToKeep = true;
            _settingsView.ScanHead = this.ScanHead;
            _settingsView.IsDictionaryToKeep = false;
            _settingsView.CalibrationDataSet = CalibrationDataSet;
            _settingsView.IsReadingFromGuiForbidden = false;
            // The focus bias is shown scaled by 100.
            if(ScanHead != null)
                _settingsView.CalibrationGuiData.FocusBias = ScanHead.Calibration.Bias[(int)PreCorrectionBias.Focus] * 100.0;
            StoreCurrentCameraSettings();
            IsSettingsDialogOpen = true;
            IsSettingsDialogCancelled = true;
            IsDirty = true;
            return _settingsView;
        }

        /// <summary>
        /// Null device info yields null fields; the connection ID stays empty when there is no
        /// serial number.
        /// </summary>
        private InfoGuiData CreateInfoGuiData()
        {
            return new InfoGuiData
            {
                VendorName = _deviceInfo?.VendorName,
                ModelName = _deviceInfo?.ModelName,
                Version = _deviceInfo?.Version,
                SerialNumber = _deviceInfo?.SerialNumber,
                ConnectionID = String.IsNullOrEmpty(_deviceInfo?.SerialNumber) ? "" : _deviceInfo?.DisplayID
            };
        }

        private void AddScanHead(int maxHeadNumber)
        {
        }

        /// <summary>
        /// Applies the dialog values inside an InterruptStreaming scope, and returns without
        /// changes if the view is of another type or no camera is selected. Settings are written to
        /// the device and read back, and the device is reconnected when binning changed since the
        /// dialog opened.
        /// </summary>
        protected override void DoShowUICallback(PluginSettingsView settingsView)
        {
            var view = settingsView.CustomSettingsView as JAICameraSettingView;
            if (view == null)
            {
                return;
            }

            if (view.CameraInfo == null)
            {
                return;
            }

            using (InterruptStreaming())
            {
                // The serial number becomes the camera ID used for later lookups.
                CameraID = view.CameraInfo.SerialNumber;
                ScanHead = view.ScanHead;
                _deviceInfo = view.CameraInfo;
                HasScanHeadLensMounted = view.HasScanHeadLensMounted;
                PenNumber = view.PenNumber;
                IsAutoCalibration = view.CalibrationGuiData.IsAutoCalibrationMode;
                RectificationCropFactor = view.RectificationCropFactor;
                // The dialog shows the downscale factor as a percentage, e.g. 50 becomes 0.5.
                DownscaleFactor = view.DownscaleFactor / 100;
                IsToFlip = view.IsToFlip;

                SetGain(view.Gain);
                SetIsAutoGain(view.IsAutoGain);
                SetExposureTime(view.ExposureTime);

                StandardMeasure = view.CalibrationGuiData.StandardMeasure;
                FieldWidthWorldFromCalib = view.CalibrationGuiData.FieldWidthWorldFromCalib;
                FieldHeightWorldFromCalib = view.CalibrationGuiData.FieldHeightWorldFromCalib;
                FieldWidthPixel = view.FieldWidthPixel;
                FieldHeightPixel = view.FieldHeightPixel;
                // The device may adjust the requested size, so the view receives the final values.
                SetCameraFieldSize(FieldWidthPixel, FieldHeightPixel, 0);
                view.FieldWidthPixel = FieldWidthPixel;
                view.FieldHeightPixel = FieldHeightPixel;
                SetIsCombinePixels(view.IsCombinePixels, view.IsAveragePixels);

                CenterOffsetWorld = new dvec2(view.CalibrationGuiData.CenterOffsetX, view.CalibrationGuiData.CenterOffsetY);
                UpperLeftCornerWorld = new dvec2(view.CalibrationGuiData.UpperLeftCornerX, view.CalibrationGuiData.UpperLeftCornerY);
                LowerRightCornerWorld = new dvec2(view.CalibrationGuiData.LowerRightCornerX, view.CalibrationGuiData.LowerRightCornerY);
                WaveLengthScaleFactor = new dvec2(view.CalibrationGuiData.WaveLengthScaleFactorX, view.CalibrationGuiData.WaveLengthScaleFactorY);

                IsConnected = view.IsConnected;

                // Focus levels are keyed in thousandths, e.g. 1.25 becomes 1250; the cast
                // truncates any remainder.
                var selectedFocusLevel = (int)(view.CalibrationGuiData.SelectedFocusLevel * 1000);
                var calibrationData = view.CalibrationDataSet.GetCalibrationData(selectedFocusLevel);
                // The selected level's entry gets the current measure, field size, offset and
                // scale before it is put back.
                if (calibrationData != null)
                {
                    calibrationData.StandardMeasure = StandardMeasure;
                    calibrationData.FieldWidthWorld = FieldWidthWorld;
                    calibrationData.FieldHeightWorld = FieldHeightWorld;
                    calibrationData.CenterOffsetWorld = CenterOffsetWorld;
                    calibrationData.WaveLengthScaleFactor = WaveLengthScaleFactor;
                    view.CalibrationDataSet.Replace(selectedFocusLevel, calibrationData);
                }
                CalibrationDataSet = view.CalibrationDataSet;
                SelectedFocusLevel = (int)(view.CalibrationGuiData.SelectedFocusLevel * 1000);

                IsAutoConnect = view.AutoConnect;

                var oldCameraWidth = FieldWidthPixel;
                var oldCameraHeight = FieldHeightPixel;
                // Reads back from the device; without a connection this does nothing.
                RetrieveCameraParamAndUpdateMembers();
                IsDirty = true;
                IsSettingsDialogCancelled = false;
                // When binning was toggled, the pixel counts are halved or doubled, e.g. 1440 x
                // 1080 becomes 720 x 540 when combining turns on, and Connect then reapplies the
                // settings.
                if (IsCombinePixels != _oldIsCombinePixels)
                {
                    if (IsCombinePixels)
                    {
                        FieldWidthPixel = oldCameraWidth / 2;
                        FieldHeightPixel = oldCameraHeight / 2;
                    }
                    else
                    {
                        FieldWidthPixel = oldCameraWidth * 2;
                        FieldHeightPixel = oldCameraHeight * 2;
                    }
                    _oldIsCombinePixels = IsCombinePixels;
                    Connect();
                }
                // Resubscribes the disconnect handler, removing it first to avoid a second
                // subscription.
                if (_device != null)
                {
                    _device.OnLinkDisconnected -= OnLinkDisconnected;
                    _device.OnLinkDisconnected += OnLinkDisconnected;
                }

                view.FieldWidthMaxPixel = FieldWidthMaxPixel;
                view.FieldHeightMaxPixel = FieldHeightMaxPixel;
            }
        }

        /// <summary>
        /// Returns false without a device. Binning changes only for a positive wantedBinningValue
        /// that differs from the device; width and height are rounded by
        /// CalcReducedWidthHeightAndOffsets, centred and passed to the base. A binning change also
        /// forces a full reconnect, after which the base size is applied again.
        /// </summary>
        public override bool SetCameraFieldSize(int wantedWidthPixel, int wantedHeightPixel, int wantedBinningValue)
        {
            if (_device == null)
            {
                return false;
            }
            var binningChanged = false;

            long width = _device.Parameters.GetIntegerValue("Width");
            long height = _device.Parameters.GetIntegerValue("Height");
            // Current values are read before streaming is interrupted.
            int binning = (int)_device.Parameters.GetIntegerValue("BinningHorizontal");

            using (InterruptStreaming())
            {
                if (wantedBinningValue > 0 && binning != wantedBinningValue)
                {
                    SetIsCombinePixels(wantedBinningValue > 1, IsAveragePixels);
                    RetrieveCameraParamAndUpdateMembers();
                    binningChanged = true;
                }

                if (wantedWidthPixel != width || wantedHeightPixel != height)
                {
                    CalcReducedWidthHeightAndOffsets(wantedWidthPixel, wantedHeightPixel, out int w, out int h, out int x, out int y);

                    // Offsets go to zero first so the new width and height are not limited by the
                    // old offsets, then the centring offsets are written.
                    _device.Parameters.SetIntegerValue("OffsetX", 0);
                    _device.Parameters.SetIntegerValue("OffsetY", 0);
                    _device.Parameters.SetIntegerValue("Width", w);
                    _device.Parameters.SetIntegerValue("Height", h);
                    _device.Parameters.SetIntegerValue("OffsetX", x);
                    _device.Parameters.SetIntegerValue("OffsetY", y);

                    // Callers and the base see the rounded size, not the requested one.
                    wantedWidthPixel = w;
                    wantedHeightPixel = h;
                }
                var result = base.SetCameraFieldSize(wantedWidthPixel, wantedHeightPixel, 0);

                if (binningChanged)
                {
                    Connect();
                    base.SetCameraFieldSize(wantedWidthPixel, wantedHeightPixel, 0);
                }
                return result;
            }
        }

        /// <summary>
        /// Raises the request to the minimum, rounds the width up to a multiple of 16 and centres
        /// it with an offset that is a multiple of 16, then centres the height with an even offset.
        /// Example with maximum width 1440 and wanted 1000: 1008 gives offset 216, not a multiple
        /// of 16, so the width grows to 1024 with offset 208.
        /// </summary>
        public override void CalcReducedWidthHeightAndOffsets(int wantedWidth, int wantedHeight, out int w, out int h, out int x, out int y)
        {
            if (wantedWidth < FieldWidthMinPixel)
            {
                wantedWidth = FieldWidthMinPixel;
            }
            if (wantedHeight < FieldHeightMinPixel)
            {
                wantedHeight = FieldHeightMinPixel;
            }

            bool ok;
            do
            {
                w = (int)Math.Ceiling(wantedWidth / 16.0) * 16;
                x = (FieldWidthMaxPixel - w) / 2;
                // Exact centring on a multiple of 16 is only possible when the maximum width is
                // congruent to 0 or 1 modulo 16; otherwise the offset is rounded down below.
                ok = x % 16 == 0 || FieldWidthMaxPixel % 16 > 1;
                if (!ok)
                {
                    wantedWidth += 16;
                }
            } while (!ok);
            x -= x % 16;


            // The height is not rounded; if the centring offset is odd the height grows by 2, e.g.
            // maximum 1080 and wanted 502 gives offset 289, so 504 with offset 288 is used.
            do
            {
                h = (int)Math.Ceiling(wantedHeight / 1.0) * 1;
                y = (FieldHeightMaxPixel - h) / 2;
                ok = y % 2 == 0;
                if (!ok)
                {
                    wantedHeight += 2;
                }
            } while (!ok);
        }

        /// <summary>
        /// With isToApply the device goes back to its maximum field size, and a failure is shown to
        /// the user instead of thrown. An open dialog is reset to the maximum either way.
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
                    MessageBox.Show("Use the camera settings dialog to reset the field size.", "Field size reset error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            if (IsSettingsDialogOpen)
            {
                _settingsView.FieldWidthPixel = FieldWidthMaxPixel;
                _settingsView.FieldHeightPixel = FieldHeightMaxPixel;
            }
        }
        
        /// <summary>
        /// Refreshes GainMin and GainMax from the device on each call; an out-of-range gain is
        /// silently ignored and the method still returns true.
        /// </summary>
        protected override bool SetGainOnCamera(double gain)
        {
            var gainGen = (PvGenFloat)_device.Parameters.Get("Gain");
            GainMin = gainGen.Min;
            GainMax= gainGen.Max;
            if (gain >= GainMin && gain <= GainMax)
            {
                _device.Parameters.SetFloatValue("Gain", gain);
            }
            return true;
        }

        /// <summary>
        /// Skips the write when the node is not implemented or not writable, and returns true in
        /// both cases.
        /// </summary>
        protected override bool SetIsAutoGainOnCamera(bool isAutoGain)
        {
            var gainAutoValue = isAutoGain ? "Continuous" : "Off";

            var autoGainGen = _device.Parameters.Get("GainAuto");
            if (autoGainGen.IsImplemented && autoGainGen.IsWritable)
            {
                _device.Parameters.SetEnumValue("GainAuto", gainAutoValue);
            }
            return true;
        }

        /// <summary>
        /// Limits and value are in milliseconds on this side and multiplied by 1000 for the device,
        /// e.g. 2.5 is written as 2500. Out-of-range values are ignored and true is returned.
        /// </summary>
        protected override bool SetExposureTimeOnCamera(double exposureTime)
        {
            var exposureTimeGen = (PvGenFloat)_device.Parameters.Get("ExposureTime");
            var wantedExposureTime = exposureTime;

            ExposureTimeMin = exposureTimeGen.Min / 1000;
            ExposureTimeMax = exposureTimeGen.Max / 1000;
            if (wantedExposureTime >= ExposureTimeMin && wantedExposureTime <= ExposureTimeMax)
            {
                _device.Parameters.SetFloatValue("ExposureTime", wantedExposureTime * 1000);
            }
            return true;
        }

        protected override bool SetIsAutoBrightnessOnCamera(bool autoBrightness)
        {
            throw new NotSupportedException("JAICamera does not support SetIsAutoBrightness");
        }

        protected override bool SetIsAutoExposureOnCamera(bool autoExposure)
        {
            throw new NotSupportedException("JAICamera does not support SetIsAutoExposure");
        }

        /// <summary>
        /// Pushes gain, exposure, auto gain and binning in that order; Connect calls it before
        /// reading the values back.
        /// </summary>
        protected override void SetCurrentParameterValuesOnCamera()
        {
            if (_device == null)
            {
                return;
            }

            SetGainOnCamera(Gain);
            SetExposureTimeOnCamera(ExposureTime);
            SetIsAutoGainOnCamera(IsAutoGain);
            SetIsCombinePixelsOnCamera(IsCombinePixels, IsAveragePixels);
        }

        /// <summary>
        /// Applies the same factor to both axes, 2 when combining and 1 otherwise, and sets the
        /// mode only when that node exists and is writable.
        /// </summary>
        protected override bool SetIsCombinePixelsOnCamera(bool isCombinePixels, bool isAveragePixels)
        {
            var factorBinning = isCombinePixels ? 2 : 1;
            var binningModeValue = isAveragePixels ? "Average" : "Sum";

            _device.Parameters.SetIntegerValue("BinningHorizontal", factorBinning);
            _device.Parameters.SetIntegerValue("BinningVertical", factorBinning);

            var binningModeGen = _device.Parameters.Get("BinningHorizontalMode");
            if (binningModeGen != null && binningModeGen.IsImplemented && binningModeGen.IsWritable)
            {
                _device.Parameters.SetEnumValue("BinningHorizontalMode", binningModeValue);
            }

            return true;
        }

        /// <summary>
        /// Mirrors the value into an open dialog.
        /// </summary>
        public override void SetRectificationCropFactor(int cropFactor)
        {
            RectificationCropFactor = cropFactor;
            if (IsSettingsDialogOpen)
            {
                _settingsView.RectificationCropFactor = cropFactor;
            }
        }

        /// <summary>
        /// Filter and AllowConnect both match a device by comparing its serial number with
        /// CameraID.
        /// </summary>
        private bool Filter(PvDeviceInfo x)
        {
            return (x.SerialNumber == CameraID);
        }

        private bool AllowConnect(PvDeviceInfo x)
        {
            return (x.SerialNumber == CameraID);
        }

        /// <summary>
        /// Runs on the UI thread when posted by Initialize and copies the connection flag into the
        /// dialog.
        /// </summary>
        private void HandleCameraConnectedStateChanged()
        {
            _settingsView.IsConnected = IsConnected;
        }
    }
}

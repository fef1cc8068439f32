/*
 * Abstract base for camera plug-ins that look at a laser scan field. It keeps a calibration per
 * focus level, blends it to the current z, and uses it to map between world coordinates, camera
 * pixels and a downscaled scan-field mosaic. Taken frames are downscaled, optionally marked with a
 * cross hair, cropped, and pasted into ScanFieldImage at the pixel position of their world point.
 * Regions of that mosaic can be cut out, rotated and rectified. Subclasses supply streaming, image
 * capture and the camera parameter setters, which the public wrappers call with range checks. The
 * Tmp properties let a settings dialog take a snapshot with StoreCurrentCameraSettings and roll it
 * back with ResetCameraSettings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows;
using Emgu.CV.CvEnum;
using Emgu.CV;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using GlmSharp;
using Newtonsoft.Json;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.Camera;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Shared;
using OBNELIN.Marker.Common;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using Color = System.Windows.Media.Color;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;

namespace OBNELIN.Marker.CamerasPlugin
{
    /// <summary>
    /// Holds the calibration state, the coordinate conversions and the image helpers that every
    /// concrete camera shares. Members inherited from BaseCamera, such as ScanHead, Logger and
    /// WorkspaceConfiguration, are used throughout without null checks in most conversion methods,
    /// so a scan head should be assigned before any pixel or world conversion is called.
    /// </summary>
    public abstract class BasePluginCamera : BaseCamera
    {

        /// <summary>
        /// The _calibrationDataSet field initializer has already run when this body starts, so
        /// CalibrationDataSet.Add can be called at once. Seeding a default entry at key 0 and
        /// interpolating at z = 0 fills FieldWidthWorld, CenterOffsetWorld, WaveLengthScaleFactor
        /// and RectificationDataSet from that entry. GetRelatedFocusLevel reads the first
        /// dictionary element, so the set must never be empty when InterpolateCalibrations runs.
        /// </summary>
        protected BasePluginCamera(IDeviceManager deviceManager)
        {
            this._deviceManager = deviceManager;
            CameraState = State.ClickAndTeachDeactivated;
            IsStreaming = false;
            PenNumber = 1;
            var calibrationData = new CalibrationData();
            CalibrationDataSet.Add(0, calibrationData);
            InterpolateCalibrations(0);
            // OpenCvInit receives this camera's Info and Error methods as its logging callbacks.
            var opencvInit = new OpenCvInit(Info, Error);
        }

        public override bool IsConnected
        {
            get { return base.IsConnected; }
            // The flag is stored in the base first and then read back, so the event chosen follows
            // the value the base actually kept. Every assignment raises either the connected or
            // the disconnected event, even when the value did not change.
            protected set
            {
                base.IsConnected = value;
                if (base.IsConnected)
                {
                    InvokeConnected();
                }
                else
                {
                    InvokeDisconnected();
                }
            }
        }

        /// <summary>
        /// Static, so one MarkerAPI instance is shared by every camera instance. It is left out of
        /// the JSON settings.
        /// </summary>
        [JsonIgnore]
        public static MarkerAPI MarkerAPI { get; set; }

        #region internal variables/variables with internal getter or setter

        /// <summary>
        /// Only subclasses assign this field; callers outside the hierarchy read it through the
        /// BigPictureMat property.
        /// </summary>
        protected Mat _bigPictureMat;
        protected IDeviceManager _deviceManager;
        protected double _oldFieldWidthWorld;
        protected double _oldFieldHeightWorld;
        /// <summary>
        /// Default scale from camera pixels to mosaic pixels. Callers that pass a scale of 0 or
        /// less to TakePictureAndPutItIntoScanFieldImage or CreateDownscaledTakenPicture get this
        /// value, and TransformScanFieldImage always uses it. Writes go through DownscaleFactor,
        /// which enforces a lower bound of 0.01.
        /// </summary>
        private double _downscaleFactor = 0.1;
        /// <summary>
        /// While true, IsFocusShifter reports false, and RearrangeCalibrationData then treats a
        /// head with a z axis as having one.
        /// </summary>
        internal bool isSettingCamera;

        public bool IsUsedByGUI { get; set; } = true;

        public string CameraID { get; set; }

        private const int _displayMagnification = 9; // display magnification of margin area in the mat

        public bool IsEmulator { get; set; }

        /// <summary>Set in the emulator's settings view (right Shift held while it loads).</summary>
        public bool CalculateCalibration { get; set; }

        public bool HasScanHeadLensMounted { get; set; }

        /// <summary>
        /// Percentage of the frame that CropPicture keeps, centred. With 94, a 1000 × 800 frame
        /// loses 3 % on each side.
        /// </summary>
        public int RectificationCropFactor { get; set; } = 94;

        public double OverlappingCropFactorCorrection { get; set; } = 1d;

        /// <summary>
        /// True only for a head with a z axis but no sensor axis. RearrangeCalibrationData counts
        /// such a head as having no usable z axis, so it collapses the calibration set to a single
        /// entry.
        /// </summary>
        public bool IsFocusShifter
        {
            get
            {
                return !isSettingCamera && ScanHead != null && ScanHead.HasZAxis && !ScanHead.HasSensorAxis;
            }
        }

        public int FocusLevel { get; set; } = 0;

        /// <summary>
        /// The Tmp properties below are written only by StoreCurrentCameraSettings and read back by
        /// ResetCameraSettings. They hold the state from before the settings dialog opened.
        /// </summary>
        [JsonIgnore]
        public BaseScanHead ScanHeadTmp { get; set; }

        [JsonIgnore]
        public double FocusBiasTmp { get; set; }

        [JsonIgnore]
        public double PointerFocusBiasTmp { get; set; }

        [JsonIgnore]
        public bool HasScanHeadLensMountedTmp { get; set; }

        public int RectificationCropFactorTmp { get; set; }

        /// <summary>
        /// The mosaic of the whole scan field at the downscaled resolution.
        /// TakePictureAndPutItIntoScanFieldImage creates it with the size from
        /// GetScanFieldSizePixel. UpdateFieldSizeProperties disposes it and sets it to null when
        /// that size changes, so it is rebuilt on the next picture.
        /// </summary>
        [JsonIgnore]
        public Mat ScanFieldImage { get; set; }

        /// <summary>
        /// Set by TakePictureMatInternal only when a picture was taken. When the camera is
        /// disconnected, the previous frame stays here.
        /// </summary>
        [JsonIgnore]
        public Mat LastTakenImage { get; set; }

        [JsonIgnore]
        public Mat TransformedScanFieldImage { get; set; }

        /// <summary>
        /// The pixel size the camera currently delivers. It can be smaller than FieldWidthMaxPixel
        /// when the sensor area is reduced. UpdateFieldSizeProperties scales the calibrated world
        /// width by the ratio FieldWidthPixel / FieldWidthMaxPixel.
        /// </summary>
        public int FieldWidthPixel { get; set; }

        internal int FieldWidthMinPixel { get; set; }

        public int FieldWidthMaxPixel { get; set; }

        public int FieldHeightPixel { get; set; }

        internal int FieldHeightMinPixel { get; set; }

        public int FieldHeightMaxPixel { get; set; }

        public bool IsCombinePixels { get; set; } = false;

        public bool IsAveragePixels { get; set; } = true;

        /// <summary>
        /// Values below 0.01, including zero and negatives, are stored as 0.01. For example, 0.005
        /// becomes 0.01. There is no upper bound, so 2.0 upsamples. This lower bound keeps the
        /// scale factors and divisions in the pixel conversions away from zero.
        /// </summary>
        public double DownscaleFactor
        {
            get => _downscaleFactor;
            set
            {
                if (value < 0.01d)
                {
                    _downscaleFactor = 0.01d;
                }
                else
                {
                    _downscaleFactor = value;
                }
            }
        }

        /// <summary>
        /// When set, CreateDownscaledTakenPicture mirrors each frame horizontally after resizing
        /// and before drawing the cross hair.
        /// </summary>
        public bool IsToFlip { get; set; }

        /// <summary>
        /// World position of the scan head. GetLastScanHeadPositionFieldRectPixel centres its
        /// rectangle on this value.
        /// </summary>
        public dvec3 ScanHeadPosition { get; set; } = dvec3.Zero;

        /// <summary>
        /// FieldTrafo and ProcessTrafo are always combined as FieldTrafo * ProcessTrafo, so
        /// ProcessTrafo acts on a point first. That happens when world points are placed into the
        /// mosaic, when CorrectedWaveLengthScaleFactor finds its rotation, and in GetRegionInPixel.
        /// </summary>
        public dmat4 FieldTrafo { get; set; } = dmat4.Identity;

        public dmat4 ProcessTrafo { get; set; } = dmat4.Identity;

        [JsonIgnore]
        public Mat BigPictureMat => _bigPictureMat;

        #region camera settings

        /// <summary>
        /// These values mirror what was last confirmed by the camera. The Set… wrappers write them
        /// only after the matching …OnCamera call returns true, and the Min/Max pairs bound SetGain
        /// and SetExposureTime.
        /// </summary>
        public bool IsAutoBrightness { get; set; }

        public double GainMin { get; set; }

        public double GainMax { get; set; }

        public double Gain { get; set; }

        public bool IsAutoGain { get; set; }

        public double ExposureTimeMin { get; set; }

        public double ExposureTimeMax { get; set; }

        public double ExposureTime { get; set; }

        public bool IsAutoExposure { get; set; }

        #endregion

        #region calibration data

        private double _standardMeasure = 12000d; // z-distance with default calibration

        public double StandardMeasure
        {
            get => _standardMeasure;
            set => _standardMeasure = value;
        }

        [JsonIgnore]
        public double StandardMeasureTmp { get; set; }

        /// <summary>
        /// The calibration workflow state. It drives IsCalibrationInProgress and
        /// IsRectificationCalibrationInProgress, and CreateCalibrationGuiData enables calibration
        /// only when the camera is connected and this is not ClickAndTeachDeactivated.
        /// </summary>
        [JsonIgnore]
        public State CameraState { get; set; }

        /// <summary>
        /// Live world offset. TransformWorldPosAndConvertToPixelPos subtracts it before placing
        /// tiles, CreateDownscaledTakenPicture shifts the cross hair by it, and
        /// FieldImageCenterInPixel uses it. InterpolateCalibrations and LoadCalibration overwrite
        /// it from the calibration set.
        /// </summary>
        private dvec2 _centerOffsetWorld = new dvec2(0d, 0d);

        public dvec2 CenterOffsetWorld
        {
            get
            {
                return _centerOffsetWorld;
            }
            set
            {
                this._centerOffsetWorld = value;
            }
        }

        private dvec2 _centerOffsetWorldTmp;

        [JsonIgnore]
        public dvec2 CenterOffsetWorldTmp
        {
            get
            {
                return _centerOffsetWorldTmp;
            }
            set
            {
                this._centerOffsetWorldTmp = value;
            }
        }

        /// <summary>
        /// The corner defaults pair a negative x with a positive y for upper left, which matches
        /// the world y axis growing upward that the pixel conversions flip. The corners are copied
        /// into the GUI data and into the Tmp snapshot.
        /// </summary>
        private dvec2 _upperLeftCornerWorld = new dvec2(-900000d, 900000d);
        public dvec2 UpperLeftCornerWorld
        {
            get
            {
                return _upperLeftCornerWorld;
            }
            set
            {
                this._upperLeftCornerWorld = value;
            }
        }

        private dvec2 _upperLeftCornerWorldTmp;

        [JsonIgnore]
        public dvec2 UpperLeftCornerWorldTmp
        {
            get
            {
                return _upperLeftCornerWorldTmp;
            }
            set
            {
                this._upperLeftCornerWorldTmp = value;
            }
        }

        private dvec2 _lowerRightCornerWorld = new dvec2(900000d, -900000d);
        public dvec2 LowerRightCornerWorld
        {
            get
            {
                return _lowerRightCornerWorld;
            }
            set
            {
                this._lowerRightCornerWorld = value;
            }
        }

        private dvec2 _lowerRightCornerWorldTmp;

        [JsonIgnore]
        public dvec2 LowerRightCornerWorldTmp
        {
            get
            {
                return _lowerRightCornerWorldTmp;
            }
            set
            {
                this._lowerRightCornerWorldTmp = value;
            }
        }

        private dvec2 _upperLeftCornerCalibrationMarkRatio;
        [JsonPropertyAttribute]
        public dvec2 UpperLeftCornerCalibrationMarkRatio
        {
            get
            {
                return _upperLeftCornerCalibrationMarkRatio;
            }
            set
            {
                this._upperLeftCornerCalibrationMarkRatio = value;
            }
        }

        private dvec2 _lowerRightCornerCalibrationMarkRatio;
        [JsonPropertyAttribute]
        public dvec2 LowerRightCornerCalibrationMarkRatio
        {
            get
            {
                return _lowerRightCornerCalibrationMarkRatio;
            }
            set
            {
                this._lowerRightCornerCalibrationMarkRatio = value;
            }
        }

        // Gets or sets the wave length scale fact.
        private dvec2 _waveLengthScaleFactor = new dvec2(1d, 1d);
        /// <summary>
        /// The live per-axis scale. TransformWorldPosAndConvertToPixelPos divides world points by
        /// its rotation-corrected form, CorrectedWaveLengthScaleFactor. The calibration set
        /// overwrites it during interpolation and loading.
        /// </summary>
        public dvec2 WaveLengthScaleFactor
        {
            get
            {
                return _waveLengthScaleFactor;
            }
            set
            {
                this._waveLengthScaleFactor = value;
            }
        }

        /// <summary>
        /// Gets the corrected wave length scale factor.
        /// </summary>
        /// <value>The corrected wave length scale factor.</value>
        public dvec2 CorrectedWaveLengthScaleFactor
        {
            get
            {
                // Blends the two axis factors by twice the rotation angle, which Math.Cos takes in
                // radians. At alpha 0 the result is a, at π/2 it is b, and at π/4 it is their
                // mean. For example, with factors (1.02, 0.98) and a 90° rotation, fx becomes 0.98
                // and fy becomes 1.02, so the axes swap.
                double CalcRotCorrection(double a, double b, double alpha)
                {
                    return (double)Math.Cos(alpha * 2) * (a - b) / 2 + (a + b) / 2;
                }
                // The rotation comes from the same combined transformation that
                // TransformWorldPosAndConvertToPixelPos applies. The correction therefore follows
                // the actual orientation of the field. The scale output is not used here.
                OBNELIN.Marker.VectorGraphicElement.Utils.GetScaleAbsRotation(this.FieldTrafo * this.ProcessTrafo, out var scale, out var rot);
                var fx = CalcRotCorrection(WaveLengthScaleFactor.x, WaveLengthScaleFactor.y, rot);
                var fy = CalcRotCorrection(WaveLengthScaleFactor.y, WaveLengthScaleFactor.x, rot);
                return new dvec2(fx, fy);
            }
        }

        // Gets or sets the left field width calibration mark ratio.
        private double _leftFieldWidthCalibrationMarkRatio;
        [JsonPropertyAttribute]
        public double LeftFieldWidthCalibrationMarkRatio
        {
            get
            {
                return _leftFieldWidthCalibrationMarkRatio;
            }
            set
            {
                this._leftFieldWidthCalibrationMarkRatio = value;
            }
        }

        /// <summary>
        /// The calibrated world width at the full sensor width. IsCalibrated needs this value and
        /// its height counterpart to be above zero, and UpdateFieldSizeProperties derives
        /// FieldWidthWorld from it for a reduced sensor area.
        /// </summary>
        private double _fieldWidthWorldFromCalib = 0d;
        public double FieldWidthWorldFromCalib
        {
            get
            {
                return _fieldWidthWorldFromCalib;
            }
            set
            {
                this._fieldWidthWorldFromCalib = value;
            }
        }

        /// <summary>
        /// Gets or sets the width of the field in world.
        /// </summary>
        /// <value>The width of the field in world.</value>
        private double _fieldWidthWorld = 0d;
        /// <summary>
        /// The world width covered by the current FieldWidthPixel. Three writers change it:
        /// InterpolateCalibrations, LoadCalibration and UpdateFieldSizeProperties, so the last one
        /// to run wins.
        /// </summary>
        public double FieldWidthWorld
        {
            get
            {
                return _fieldWidthWorld;
            }
            set
            {
                this._fieldWidthWorld = value;
            }
        }

        private double _fieldWidthWorldTmp;

        [JsonIgnore]
        public double FieldWidthWorldTmp
        {
            get
            {
                return _fieldWidthWorldTmp;
            }
            set
            {
                this._fieldWidthWorldTmp = value;
            }
        }

        private double _fieldHeightWorldFromCalib = 0d;
        public double FieldHeightWorldFromCalib
        {
            get
            {
                return _fieldHeightWorldFromCalib;
            }
            set
            {
                this._fieldHeightWorldFromCalib = value;
            }
        }

        private double _fieldHeightWorld = 0d;
        public double FieldHeightWorld
        {
            get
            {
                return _fieldHeightWorld;
            }
            set
            {
                this._fieldHeightWorld = value;
            }
        }

        private double _fieldHeightWorldTmp;

        /// <summary>
        /// Gets or sets the height of the field in world.
        /// </summary>
        /// <value>The height of the field in world.</value>
        [JsonIgnore]
        public double FieldHeightWorldTmp
        {
            get
            {
                return _fieldHeightWorldTmp;
            }
            set
            {
                this._fieldHeightWorldTmp = value;
            }
        }

        public double PixelWidthWorld
        {
            // World units per camera pixel. With FieldWidthWorld 40000 and FieldWidthPixel 2000,
            // the result is 20. A FieldWidthPixel of 0 gives infinity or NaN in double arithmetic,
            // and that value then flows into GetScanFieldSizePixel.
            get
            {
                return FieldWidthWorld / FieldWidthPixel;
            }
        }

        /// <summary>
        /// Gets or sets the height of the pixel in world.
        /// </summary>
        /// <value>The height of the pixel in world.</value>
        public double PixelHeightWorld
        {
            get
            {
                return FieldHeightWorld / FieldHeightPixel;
            }
        }

        /// <summary>
        /// Starts as nine null slots. The constructor's InterpolateCalibrations call replaces the
        /// whole array. When z matches a stored level, the array is the stored entry's own
        /// instance, so edits to one also show in the other; otherwise it is a freshly interpolated
        /// array.
        /// </summary>
        private RectificationData[] _rectificationDataSet = new RectificationData[9];

        /// <summary>
        /// Gets or sets the data set of the rectification.
        /// The dataset has the length of 9 (1 center, 8 border calibrations).
        /// </summary>
        /// <value>The rectification data set.</value>
        [JsonIgnore]
        public RectificationData[] RectificationDataSet
        {
            get => _rectificationDataSet;
            set => _rectificationDataSet = value;
        }

        #endregion

        [JsonIgnore]
        public bool IsSettingsDialogOpen { get; set; } = false;
        [JsonIgnore]
        internal bool IsSettingsDialogCancelled { get; set; } = false;
        [JsonIgnore]
        public bool IsDirty { get; set; } = false;

        /// <summary>
        /// Gets or sets a value indicating whether to execute the automatic calibration.
        /// </summary>
        /// <value><c>true</c> if the automatic calibration is executed; otherwise, <c>false</c>.</value>
        [JsonIgnore]
        public bool IsAutoCalibration { get; set; } = false;

        /// <summary>
        /// Gets a value indicating whether this instance is calibrated.
        /// </summary>
        /// <value><c>true</c> if this instance is calibrated; otherwise, <c>false</c>.</value>
        public bool IsCalibrated => FieldWidthWorldFromCalib > 0 && FieldHeightWorldFromCalib > 0;

        /// <summary>
        /// Builds the status text from the calibrated field size divided by 1000 and from the
        /// mosaic size that GetScanFieldSizePixel returns. That method yields zero while no scan
        /// head is set.
        /// </summary>
        [JsonIgnore]
        public string CalibrationInfo
        {
            get
            {
                return (this.IsCalibrated ? Strings.CalibratedString : Strings.NoCalibratedString) +
                string.Format(Strings.HScanFieldInmmDInfoString, this.FieldWidthWorldFromCalib / 1000, this.FieldHeightWorldFromCalib / 1000) +
                Strings.InfoNewLine +
                string.Format(Strings.ScannerResolutionInCameraPixels, this.GetScanFieldSizePixel());
            }
        }

        [JsonIgnore]
        public Brush CalibrationInfoBackground
        {
            get
            {
                if (!this.IsCalibrated)
                {
                    return Brushes.Red;
                }
                return Brushes.Green;
            }
        }

        private int _penNumber;
        /// <summary>
        /// Maps a pen number to an optional colour and a text. Nothing in this class creates the
        /// dictionary, so it stays null until it is assigned.
        /// </summary>
        private Dictionary<int, (Color?, string)> _pens;
        private bool _isStreaming;
        /// <summary>
        /// Created by the field initializer so the constructor can add the default entry.
        /// LoadCalibration and ResetCameraSettings replace the instance wholesale, so references to
        /// the old set go stale.
        /// </summary>
        private CalibrationDataSetClass _calibrationDataSet = new CalibrationDataSetClass();
        private CalibrationDataSetClass _calibrationDataSetTmp;
        private int _selectedFocusLevel;
        private int _numberOfChannels;
        private dvec3? _lastPickedPointWorld;

        /// <summary>
        /// Copies of the five points of rectification tile 0 from the calibration that
        /// CreateCalibrationGuiData chose. Because dvec2 is a struct, these are value copies and
        /// later edits to the tile do not change them.
        /// </summary>
        public dvec2 pointPosMiddle;
        public dvec2 pointPosTopLeft;
        public dvec2 pointPosTopRight;
        public dvec2 pointPosBottomLeft;
        public dvec2 pointPosBottomRight;

        /// <summary>
        /// Gets or sets the pen number.
        /// </summary>
        /// <value>The pen number.</value>
        public int PenNumber
        {
            get => _penNumber;
            set => _penNumber = value;
        }

        /// <summary>
        /// Gets or sets the pens.
        /// </summary>
        /// <value>The pens.</value>
        public Dictionary<int, (Color?, string)> Pens
        {
            get => _pens;
            set => _pens = value;
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is streaming.
        /// </summary>
        /// <value><c>true</c> if this instance is streaming; otherwise, <c>false</c>.</value>
        [JsonIgnore]
        public bool IsStreaming
        {
            get => _isStreaming;
            set => _isStreaming = value;
        }

        /// <summary>
        /// Gets or sets the calibration data set.
        /// The first value is the z-value (µm) and the second is the calibration data (ex: 0 => calibdata at 0 mm).
        /// </summary>
        /// <value>The calibration data set.</value>
        public CalibrationDataSetClass CalibrationDataSet
        {
            get => _calibrationDataSet;
            set => _calibrationDataSet = value;
        }

        [JsonIgnore]
        public CalibrationDataSetClass CalibrationDataSetTmp
        {
            get { return _calibrationDataSetTmp; }
            set { _calibrationDataSetTmp = value; }
        }

        /// <summary>
        /// Gets or sets the selected focus level.
        /// </summary>
        /// <value>The selected focus level.</value>
        public int SelectedFocusLevel
        {
            get => _selectedFocusLevel;
            set => _selectedFocusLevel = value;
        }

        /// <summary>
        /// Gets or sets the number of channels.
        /// </summary>
        /// <value>The number of channels.</value>
        public int NumberOfChannels
        {
            get => _numberOfChannels;
            set => _numberOfChannels = value;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is rectification calibrated.
        /// </summary>
        /// <value><c>true</c> if this instance is rectification calibration in progress; otherwise, <c>false</c>.</value>
        [JsonIgnore]
        public bool IsRectificationCalibrationInProgress
        {
            get
            {
                return CameraState == State.CalibRectificationTopLeft
                    || CameraState == State.CalibRectificationTopMiddle
                    || CameraState == State.CalibRectificationTopRight
                    || CameraState == State.CalibRectificationMiddleLeft
                    || CameraState == State.CalibRectificationMiddleMiddle
                    || CameraState == State.CalibRectificationMiddleRight
                    || CameraState == State.CalibRectificationBottomLeft
                    || CameraState == State.CalibRectificationBottomMiddle
                    || CameraState == State.CalibRectificationBottomRight;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is calibration in progress.
        /// </summary>
        /// <value><c>true</c> if this instance is calibration in progress; otherwise, <c>false</c>.</value>
        [JsonIgnore]
        public bool IsCalibrationInProgress
        {
            get
            {
                return CameraState == State.CalibResolution
                    || CameraState == State.CalibCenter
                    || CameraState == State.CalibWaveLength1
                    || CameraState == State.CalibWaveLength2
                    || IsRectificationCalibrationInProgress;
            }
        }


        /// <summary>
        ///     Last picked point
        /// </summary>
        public dvec3? LastPickedPointWorld
        {
            get => _lastPickedPointWorld;
            set => _lastPickedPointWorld = value;
        }

        /// <summary>
        /// The default rectification marks span 4/5 of the image. RectificationData therefore
        /// places its corners at an inset of (1 − 0.8) / 2 = 0.1, that is at 0.1 and 0.9.
        /// </summary>
        public static double RectificationCalibrationCrossRatio
        {
            get { return 4d / 5d; }
        }

        #endregion

        #region Events     
        /// <summary>
        /// Each raise helper below uses the null-conditional invoke, so raising with no subscribers
        /// does nothing.
        /// </summary>
        public event EventHandler<HandleCalibrationEventArgs> HandleCalibrationEvent;

        internal void HandleCalibration(HandleCalibrationEventArgs e)
        {
            HandleCalibrationEvent?.Invoke(this, e);
        }

        public event EventHandler CalibFocusEvent;

        internal void CalibFocus()
        {
            CalibFocusEvent?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler UpdateFocusEvent;

        internal void UpdateFocus()
        {
            UpdateFocusEvent?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region Subclasses

        /// <summary>
        /// Five calibration points in normalized image coordinates, as fractions of width and
        /// height. Rectify multiplies them by FieldWidthPixel and FieldHeightPixel, so y grows
        /// downward. The points are public fields of the struct type dvec2, so code can assign .x
        /// and .y in place, as InterpolateRectificationData and CopyDeep do.
        /// </summary>
        public class RectificationData
        {
            public dvec2 MiddlePoint;
            public dvec2 TopLeftPoint;
            public dvec2 TopRightPoint;
            public dvec2 BottomLeftPoint;
            public dvec2 BottomRightPoint;

            #region Contractors

            public RectificationData()
            {
                // The defaults are the ideal, undistorted mark positions. The middle is at (0.5,
                // 0.5), the top left at (0.1, 0.1), the top right at (0.9, 0.1), the bottom left
                // at (0.1, 0.9) and the bottom right at (0.9, 0.9).
                double offset = (1 - RectificationCalibrationCrossRatio) / 2;
                double offsetInv = 1 - offset;
                this.MiddlePoint = new dvec2(0.5);
                this.TopLeftPoint = new dvec2(offset);
                this.TopRightPoint = new dvec2(offsetInv, offset);
                this.BottomLeftPoint = new dvec2(offset, offsetInv);
                this.BottomRightPoint = new dvec2(offsetInv);


            }
            #endregion

            #region Operator
            /// <summary>
            /// Implements the == operator.
            /// </summary>
            /// <param name="rd1">The first RectificationData.</param>
            /// <param name="rd2">The second RectificationData.</param>
            /// <returns>The result of the operator.</returns>
            public static bool operator ==(BasePluginCamera.RectificationData rd1, BasePluginCamera.RectificationData rd2)
            {
                // Two references to the same object, including two nulls, are equal. A null left
                // side with a non-null right side is unequal. Otherwise Equals decides, and it
                // returns false for a null right side because of its type pattern.
                if (ReferenceEquals(rd1, rd2))
                {
                    return true;
                }

                if (rd1 is null)
                {
                    return false;
                }

                return rd1.Equals(rd2);
            }

            /// <summary>
            /// Determines whether the specified <see cref="object"/> is equal to the current <see cref="BasePluginCamera.RectificationData"/>.
            /// </summary>
            /// <param name="obj">The object to compare with the current instance.</param>
            /// <returns><c>true</c> if the specified <see cref="object"/> is equal to the current instance; otherwise, <c>false</c>.</returns>
            public override bool Equals(object obj)
            {
                if (!(obj is RectificationData rd2))
                {
                    return false;
                }
                // The non-short-circuit & evaluates all five point comparisons. The result is true
                // only when every one matches within the tolerance of RectificationDataEquality.
                bool m = RectificationDataEquality(this.MiddlePoint, rd2.MiddlePoint);
                bool t1 = RectificationDataEquality(this.TopLeftPoint, rd2.TopLeftPoint);
                bool t2 = RectificationDataEquality(this.TopRightPoint, rd2.TopRightPoint);
                bool b1 = RectificationDataEquality(this.BottomLeftPoint, rd2.BottomLeftPoint);
                bool b2 = RectificationDataEquality(this.BottomRightPoint, rd2.BottomRightPoint);
                return m & t1 & t2 & b1 & b2;
            }

            /// <summary>
            /// Serves as a hash function for a particular type.
            /// </summary>
            /// <returns>A hash code for the current <see cref="BasePluginCamera.RectificationData"/>.</returns>
            public override int GetHashCode()
            {
                return (this.TopLeftPoint, this.TopRightPoint, this.BottomLeftPoint, this.BottomRightPoint).GetHashCode();
            }

            private static bool RectificationDataEquality(dvec2 dv1, dvec2 dv2)
            {
                double delta = 0.00001;
                double diffX = Math.Abs(dv1.x) - Math.Abs(dv2.x);
                double diffY = Math.Abs(dv1.y) - Math.Abs(dv2.y);

                if (Math.Abs(diffX) < delta && Math.Abs(diffY) < delta)
                    return true;
                return false;
            }

            /// <summary>
            /// Implements the != operator.
            /// </summary>
            /// <param name="rd1">The first RectificationData.</param>
            /// <param name="rd2">The second RectificationData.</param>
            /// <returns>The result of the operator.</returns>
            public static bool operator !=(BasePluginCamera.RectificationData rd1, BasePluginCamera.RectificationData rd2)
            {
                return !(rd1 == rd2);
            }

            /// <summary>
            /// Method calculates if Rd has same points like in the given Rd.
            /// </summary>
            /// <param name="rd"></param>
            public bool HaveSamePoint(BasePluginCamera.RectificationData rd)
            {
                bool m = RectificationDataEquality(this.MiddlePoint, rd.MiddlePoint);
                bool t1 = RectificationDataEquality(this.TopLeftPoint, rd.TopLeftPoint);
                bool t2 = RectificationDataEquality(this.TopRightPoint, rd.TopRightPoint);
                bool b1 = RectificationDataEquality(this.BottomLeftPoint, rd.BottomLeftPoint);
                bool b2 = RectificationDataEquality(this.BottomRightPoint, rd.BottomRightPoint);
                return m | t1 | t2 | b1 | b2;
            }

            /// <summary>
            /// Calculates the average deviation of the corner points from their default places.
            /// </summary>
            public double CalcDeviationAve()
            {
                // The mean Euclidean distance of the four corners from their default positions;
                // MiddlePoint is not included. For example, with TopLeft at (0.12, 0.10) and the
                // other corners at their defaults, the result is 0.02 / 4 = 0.005.
                double offset = (1 - RectificationCalibrationCrossRatio) / 2;
                double offsetInv = 1 - offset;
                double val1 = (this.TopLeftPoint - new dvec2(offset, offset)).Length;
                double val2 = (this.TopRightPoint - new dvec2(offsetInv, offset)).Length;
                double val3 = (this.BottomLeftPoint - new dvec2(offset, offsetInv)).Length;
                double val4 = (this.BottomRightPoint - new dvec2(offsetInv)).Length;
                return (val1 + val2 + val3 + val4) / 4;
            }

            #endregion
        }

        /// <summary>
        /// The calibration for one focus level. CalibrationDataSetClass stores one instance per
        /// key, and InterpolateCalibrations copies or blends these values into the camera's live
        /// properties.
        /// </summary>
        public class CalibrationData
        {
            #region internal variables/ variables with internal getter or setter

            private double _standardMeasure = 12000d; // z-distance with default calibration

            public double StandardMeasure
            {
                get => _standardMeasure;
                set => _standardMeasure = value;
            }
            private double _fieldWidthWorld;
            public double FieldWidthWorld
            {
                get
                {
                    return this._fieldWidthWorld;
                }
                set
                {
                    this._fieldWidthWorld = value;
                }
            }
            private double _fieldHeightWorld;
            public double FieldHeightWorld
            {
                get
                {
                    return this._fieldHeightWorld;
                }
                set
                {
                    this._fieldHeightWorld = value;
                }
            }
            private dvec2 _centerOffsetWorld = new dvec2(0d, 0d);
            public dvec2 CenterOffsetWorld
            {
                get
                {
                    return _centerOffsetWorld;
                }
                set
                {
                    this._centerOffsetWorld = value;
                }
            }
            private dvec2 _waveLengthScaleFactor = new dvec2(1d, 1d);

            public dvec2 WaveLengthScaleFactor
            {
                get => _waveLengthScaleFactor;
                set => _waveLengthScaleFactor = value;
            }
            private BasePluginCamera.RectificationData[] _rectificationDataSet;

            public BasePluginCamera.RectificationData[] RectificationDataSet
            {
                get => _rectificationDataSet;
                set => this._rectificationDataSet = value;
            }
            #endregion

            public CalibrationData()
            {
                // Every slot gets its own default tile so that CopyDeep and
                // InterpolateRectificationData can write into the points of each tile without null
                // checks.
                this.RectificationDataSet = new RectificationData[9];
                for (int i = 0; i < 9; i++)
                {
                    RectificationDataSet[i] = new RectificationData();
                }
                // Sets the center position of RectificationDataSet
                this.RectificationDataSet[4] = new RectificationData();
            }

            /// <summary>
            /// The result is built only from the argument; the instance the method is called on is
            /// not read. CalibrationDataSetClass.CloneDeep passes the same object both ways.
            /// </summary>
            public CalibrationData CloneDeep(BasePluginCamera.CalibrationData oldCalibrationData)
            {
                var calibrationDataClone = new CalibrationData();
                CalibrationData.CopyDeep(oldCalibrationData, calibrationDataClone);
                return calibrationDataClone;
            }

            /// <summary>
            /// Copies values into dst's existing tile objects instead of replacing dst's array, so
            /// dst never shares RectificationData instances with src. Both arrays must hold at
            /// least nine non-null tiles; a shorter array, for example from deserialized data,
            /// makes the loop throw IndexOutOfRangeException.
            /// </summary>
            public static void CopyDeep(CalibrationData src, CalibrationData dst)
            {
                dst.StandardMeasure = src.StandardMeasure;
                dst.FieldWidthWorld = src.FieldWidthWorld;
                dst.FieldHeightWorld = src.FieldHeightWorld;
                dst.CenterOffsetWorld = new dvec2(src.CenterOffsetWorld);
                dst.WaveLengthScaleFactor = new dvec2(src.WaveLengthScaleFactor);
                for (int i = 0; i < 9; i++)
                {
                    dst.RectificationDataSet[i].MiddlePoint.x = src.RectificationDataSet[i].MiddlePoint.x;
                    dst.RectificationDataSet[i].MiddlePoint.y = src.RectificationDataSet[i].MiddlePoint.y;
                    dst.RectificationDataSet[i].TopLeftPoint.x = src.RectificationDataSet[i].TopLeftPoint.x;
                    dst.RectificationDataSet[i].TopLeftPoint.y = src.RectificationDataSet[i].TopLeftPoint.y;
                    dst.RectificationDataSet[i].TopRightPoint.x = src.RectificationDataSet[i].TopRightPoint.x;
                    dst.RectificationDataSet[i].TopRightPoint.y = src.RectificationDataSet[i].TopRightPoint.y;
                    dst.RectificationDataSet[i].BottomLeftPoint.x = src.RectificationDataSet[i].BottomLeftPoint.x;
                    dst.RectificationDataSet[i].BottomLeftPoint.y = src.RectificationDataSet[i].BottomLeftPoint.y;
                    dst.RectificationDataSet[i].BottomRightPoint.x = src.RectificationDataSet[i].BottomRightPoint.x;
                    dst.RectificationDataSet[i].BottomRightPoint.y = src.RectificationDataSet[i].BottomRightPoint.y;
                }
            }
        }

        /// <summary>
        /// This CalibrationDataSetClass wraps the code of the former Dictionary (fm) with int key and CalibrationData value.
        /// </summary>
        public class CalibrationDataSetClass
        {
            /// <summary>
            /// Serialized under the short name "A". The keys are focus levels in µm, kept in
            /// ascending order by the SortedDictionary.
            /// </summary>
            [JsonPropertyAttribute("A")]
            internal SortedDictionary<int, CalibrationData> _dicCalibrationData = new SortedDictionary<int, CalibrationData>();

            /// <summary>The calibration data by focus level in µm.</summary>
            [JsonIgnore]
            public SortedDictionary<int, CalibrationData> FocusValuesToCalibrationData => _dicCalibrationData;

            public int Count { get => _dicCalibrationData.Count; }

            /// <summary>
            /// for the new add method, the key must have int-type
            /// </summary>
            public void Add(int focusLevel, CalibrationData calibrationData)
            {
                // Assigning through the indexer overwrites an existing key instead of throwing, so
                // adding a duplicate level replaces its data.
                int key = focusLevel;
                _dicCalibrationData[key] = calibrationData;
            }

            /// <summary>
            /// for the new remove method, the key must have int-type
            /// </summary>
            public void Remove(int focusLevel)
            {
                int key = focusLevel;
                _dicCalibrationData.Remove(key);
            }

            /// <summary>
            /// Has the same outcome as Add, because Add already overwrites. Removing a key that is
            /// not present does nothing.
            /// </summary>
            public void Replace(int focusLevel, CalibrationData calibrationData)
            {
                Remove(focusLevel);
                Add(focusLevel, calibrationData);
            }

            /// <summary>
            /// Moves an entry to a new key. A missing old key makes it a no-op. An entry already at
            /// the new key is overwritten. When both levels are equal, the entry is removed and
            /// re-added unchanged.
            /// </summary>
            public void ChangeFocusLevel(int oldFocusLevel, int newFocusLevel)
            {
                var temp = GetCalibrationData(oldFocusLevel);
                if (temp == null) return;
                Remove(oldFocusLevel);
                Add(newFocusLevel, temp);
            }

            public bool Contains(int focusLevel)
            {
                return _dicCalibrationData.ContainsKey(focusLevel);
            }

            /// <summary>
            /// Returns the calibration data of the focus level or null.
            /// </summary>
            public CalibrationData GetCalibrationData(int focusLevel)
            {
                // Returns null for a missing key instead of throwing, so every caller must handle
                // null.
                int key = focusLevel;
                if (_dicCalibrationData.ContainsKey(key))
                {
                    return _dicCalibrationData[key];
                }
                else
                    return null;
            }

            [JsonIgnore]
            public CalibrationData TopCalibrationData
            {
                get
                {
                    return GetTopCalibrationData();
                }
            }

            /// <summary>
            /// Returns the entry with the highest key. For example, key −1500 gives −1.5 mm, which
            /// rounds back to −1500. Math.Round absorbs floating-point error in the division by
            /// 1000 and the multiplication by 1000, where a plain cast could land one below. An
            /// empty set yields null.
            /// </summary>
            private CalibrationData GetTopCalibrationData()
            {
                if (Count == 0) return null;
                var topFocusLevel = GetFocusLevels()[0];
                // Keys are stored in micrometres while GetFocusLevels returns millimetres, so the
                // top level is multiplied back by 1000 and rounded to the stored key.
                var key = (int)Math.Round(topFocusLevel * 1000);
                return _dicCalibrationData[key];
            }

            /// <summary>
            /// The lowest level in mm. An empty set returns 0, which cannot be told apart from a
            /// real level at 0; check Count when that matters.
            /// </summary>
            public double GetBottomFocusLevel()
            {
                if (Count != 0)
                    return GetFocusLevels()[Count - 1];
                else
                    return 0;
            }

            public double GetTopFocusLevel()
            {
                if (Count != 0)
                    return GetFocusLevels()[0];
                else
                    return 0;
            }

            /// <summary>
            /// FocusLevelss: returns a List of the unit mm
            /// _dicCalibrationData: keys are in the unit μm
            /// The largest value comes first.
            /// </summary>
            public List<double> GetFocusLevels()
            {
                // For keys {−2000, 0, 2000} the result is [2.0, 0.0, −2.0]. Index 0 is therefore
                // the top level and the last index the bottom.
                var focusLevelsInKey = new List<int>();
                var focusLevelsInMM = new List<double>();
                foreach (var item in this._dicCalibrationData)
                {
                    focusLevelsInKey.Add(item.Key);
                }
                focusLevelsInKey.Sort();
                for (int i = focusLevelsInKey.Count - 1; i >= 0; i--)
                {
                    focusLevelsInMM.Add(focusLevelsInKey[i] / 1000d);
                }
                return focusLevelsInMM;
            }


            /// <summary>
            /// Entries whose value is null are skipped, so the clone can have fewer keys than the
            /// original.
            /// </summary>
            public CalibrationDataSetClass CloneDeep()
            {
                var cloneDeep = new CalibrationDataSetClass();
                foreach (var item in this._dicCalibrationData)
                {
                    if (item.Value != null)
                    {
                        cloneDeep._dicCalibrationData[item.Key] = item.Value.CloneDeep(item.Value);
                    }
                }
                return cloneDeep;
            }

            /// <summary>
            /// Reset the RectificationData to the standard value.
            /// </summary>
            public void ResetRectificationData(int focusLevel)
            {
                // A missing key or a null entry leaves the set untouched. Otherwise each tile
                // becomes a new default tile instead of being reset in place.
                if (!this._dicCalibrationData.TryGetValue(focusLevel, out var calibData) || calibData == null) return;
                for (int kk = 0; kk < calibData.RectificationDataSet.Length; kk++)
                {
                    calibData.RectificationDataSet[kk] = new BasePluginCamera.RectificationData();
                }
            }


        }

        #endregion

        #region Event Args
        /// <summary>
        /// The alias members share the numeric values of the members they name, so
        /// ResolutionCalibration equals Resolution. A switch statement cannot list both names as
        /// case labels, because the compiler rejects duplicate case values.
        /// </summary>
        public enum CalibrationCommands
        {
            ShowEmulatorSourceImage,
            Resolution,
            CenterOffset,
            Wavelength,
            Abort,
            Finish,
            CreateJob,
            Auto,
            ShowCenterTile,
            Rectification,
            TileAll,
            RestoreCalibrationState,
            // The names the click & teach plug-in (050) uses for the commands above.
            ResolutionCalibration = Resolution, CenterCalibration = CenterOffset, WaveLengthCalibration = Wavelength,
            AbortCalibration = Abort, CalibrationFinished = Finish, CreateCalibrationJob = CreateJob,
            StartAutoCalibration = Auto, StartRectificationCalibration = Rectification,
        }


        /// <summary>
        /// The command is fixed at construction and cannot change afterwards. The subclasses below
        /// fix it to CreateJob, Wavelength or Rectification.
        /// </summary>
        public class HandleCalibrationEventArgs : EventArgs
        {
            private readonly CalibrationCommands _command;

            public HandleCalibrationEventArgs(CalibrationCommands command)
            {
                _command = command;
            }

            public CalibrationCommands Command
            {
                get { return _command; }
            }
        }


        public class CreateJobCalibrationEventArgs : HandleCalibrationEventArgs
        {
            public CreateJobCalibrationEventArgs() : base(CalibrationCommands.CreateJob)
            {
            }

            /// <summary>
            /// An init-only property, so it can be set only in the object initializer that creates
            /// the event args.
            /// </summary>
            public bool IsRectificationJob { get; init; }
        }

        public class HandleWavelengthCalibrationEventArgs : HandleCalibrationEventArgs
        {
            public HandleWavelengthCalibrationEventArgs() : base(CalibrationCommands.Wavelength)
            {
            }

            public bool IsPartOne { get; init; }
        }

        public class HandleRectificationCalibrationEventArgs : HandleCalibrationEventArgs
        {
            public HandleRectificationCalibrationEventArgs() : base(CalibrationCommands.Rectification)
            {
            }

            /// <summary>
            ///     The lower left tile becomes 0 and is counted from left to right and from bottom to top.
            ///     The middle tile of the scan field is the 4th tile.
            ///     The top right tile is the 8th tile.
            /// </summary>
            public RectificationPositionEnum RectificationTilePosition { get; init; }
        }

        #endregion

        #region internal function

        /// <summary>
        /// Stops the stream if it is running and returns a disposable object that restarts it when disposed.
        /// </summary>
        /// <returns>returns a Disposable object</returns>
        public IDisposable InterruptStreaming()
        {
            // The streaming state is captured before stopping. When the returned object is
            // disposed, streaming restarts only if it was running before. The intended use is a
            // using block around work that needs a still camera.
            bool temp;
            temp = IsStreaming;
            if (IsStreaming) StopStreaming();
            return new DelegateDisposable(() =>
            {
                if (temp) StartStreaming();
            });
        }

        /// <summary>
        /// Same as the overload below, with red as the cross hair colour.
        /// </summary>
        public BitmapHolder TakePicture(bool isRectify, bool isCrossHair, double crossHairSize, int crossHairThickness, double scale = 1)
        {
            return TakePicture(isRectify, isCrossHair, crossHairSize, crossHairThickness, Colors.Red, scale);
        }

        /// <summary>
        /// create a bitmap holder from a bitmap
        /// </summary>
        /// <param name="isRectify">if set to <c>true</c> [is rectify].</param>
        /// <param name="isCrossHair">if set to <c>true</c> [is cross hair].</param>
        /// <param name="crossHairSize">Size of the cross hair in [mm].</param>
        /// <param name="crossHairThickness">The cross hair thickness.</param>
        /// <param name="scale">The scale.</param>
        public BitmapHolder TakePicture(bool isRectify, bool isCrossHair, double crossHairSize, int crossHairThickness, Color crossHairColor, double scale = 1)
        {
            // A holder is always returned. Its Bitmap is null when no frame was taken, because
            // TakePictureMatInternal returns null while disconnected and CreateBitmapSourceFromMat
            // passes null through.
            var bmpHolder = new BitmapHolder();

            SKBitmap skb;

            var bitmapSource = CreateBitmapSourceFromMat(TakePictureMatInternal(isRectify, isCrossHair, crossHairSize, crossHairThickness, crossHairColor, scale));
            skb = bitmapSource?.ToSKBitmap();

            bmpHolder.Bitmap = skb;
            return bmpHolder;
        }

        /// <summary>
        /// create a mat of a bitmap and putting it into scanFieldImage which contains the whole taken image.
        /// scanFieldImage is the picture of the whole scanfield.
        /// </summary>
        public Mat TakePictureAndPutItIntoScanFieldImage(bool isRectify, bool isCrossHairs, double crossHairsSize, double crossHairsThickness, Color crossHairsColor, dvec3 pointWorld, bool isToClear, double scale = 0)
        {
            // A scale of 0 or below selects the camera-wide DownscaleFactor. The same value goes
            // to the subclass capture, so the tile matches the mosaic resolution.
            double usingScale = scale > 0 ? scale : _downscaleFactor;

            Mat taken = TakePictureMatInternal(isRectify, isCrossHairs, crossHairsSize, crossHairsThickness, crossHairsColor, usingScale);
            // Null means the camera is not connected; in that case the mosaic is neither created
            // nor changed.
            if (taken == null)
            {
                return null;
            }

            var fieldSize = GetScanFieldSizePixel();

            // Mat takes rows first, so fieldSize.y is the row count. The mosaic takes its channel
            // count from the first tile. Later tiles with a different count are converted by
            // PutMatIntoMat before copying.
            if (isToClear || this.ScanFieldImage == null)
            {
                // Mat takes rows first, so fieldSize.y is used as the row count here.
                ScanFieldImage = new Mat((int)fieldSize.y, (int)fieldSize.x, DepthType.Cv8U, taken.NumberOfChannels);
                // Fills with black. The fourth channel is set to 255 so that a BGRA mosaic starts
                // fully opaque rather than transparent.
                MCvScalar scalarOfblack;
                if (taken.NumberOfChannels == 1)
                {
                    scalarOfblack = new MCvScalar(0d);
                }
                else if (taken.NumberOfChannels == 3)
                {
                    scalarOfblack = new MCvScalar(0d, 0d, 0d);
                }
                else // 4 channels
                {
                    scalarOfblack = new MCvScalar(0d, 0d, 0d, 255d);
                }
                ScanFieldImage.SetTo(scalarOfblack);
            }

            // The tile's centre in mosaic pixels. Passing true subtracts the centre offset and the
            // rectification middle-point shift, so the tile lands where the scanner actually
            // points.
            var pixelInScanFieldImage = TransformWorldPosAndConvertToPixelPos(pointWorld, true);

            Mat cut;
            // Cropping applies only to rectified frames with a lens mounted on the scan head.
            // Otherwise the whole tile is pasted.
            if (isRectify && HasScanHeadLensMounted)
            {
                cut = CropPicture(taken);
            }
            else
            {
                cut = taken;
            }

            var cutSize = new dvec2(cut.Cols, cut.Rows);

            // Turns the centre position into the tile's top-left corner. For example, centre (500,
            // 300) and a 200 × 100 tile give (400, 250). Tiles that reach past the mosaic are
            // clipped by PutMatIntoMat.
            var rcPosMiddle = pixelInScanFieldImage - ((cutSize / 2));
            var rowcol = new dvec2((int)Math.Round(rcPosMiddle.x), (int)Math.Round(rcPosMiddle.y));
            Debug($"{nameof(TakePictureAndPutItIntoScanFieldImage)}:\r\n\tpointWorld:{pointWorld}\r\n\trowcol:{rowcol}\r\n\tcutSize:{cutSize}");

            //Add Dot to scanFieldImage
            PutMatIntoMat(cut, (int)rowcol.x, (int)rowcol.y, ScanFieldImage);
            // The returned tile is the cropped frame: an ROI view into the taken image when
            // cropping ran, or the taken image itself.
            return cut;
        }

        /// <summary>
        /// get the pixel size of the scanfield, calculated with current downscale-factor
        /// </summary>
        /// <returns>Pixel vector from double</returns>
        public dvec2 GetScanFieldSizePixel()
        {
            // Without a scan head, the size is (0, 0). Callers such as CalibrationInfo and
            // UpdateFieldSizeProperties rely on this instead of a null check.
            if (ScanHead == null)
            {
                return dvec2.Zero;
            }

            // Mosaic pixels = field size × DownscaleFactor / world units per camera pixel. For
            // example, 100000 × 0.1 / 20 = 500. Because PixelWidthWorld equals
            // FieldWidthWorldFromCalib / FieldWidthMaxPixel after UpdateFieldSizeProperties,
            // reducing the sensor area does not change this size.
            double xPixel = ScanHead.FieldSize.x * DownscaleFactor;
            double yPixel = ScanHead.FieldSize.y * DownscaleFactor;

            double width = xPixel / PixelWidthWorld;
            double height = yPixel / PixelHeightWorld;
            return new dvec2(width, height);
        }

        public dvec2 TransformWorldPosAndConvertToPixelPos(dvec3 pointWorld, bool subtractCenterOffset)
        {
            // The order matters. The wavelength correction divides the raw world point before the
            // field and process transformations are applied.
            var trafo = FieldTrafo * ProcessTrafo;
            var titledPointWorld = pointWorld.xy;
            titledPointWorld /= CorrectedWaveLengthScaleFactor;
            var titledPixelPostWorld = (trafo * new dvec4(titledPointWorld, 0, 1)).xy;

            // Subtract center offset to match with the original scanfield image
            if (subtractCenterOffset)
            {
                // We need to take the corresponding rectification data tile into account -
                // based on the corresponding position of the scan head in the scan field.
                var rectData = InterpolateBetweenMeasuredRectificationPoints(titledPixelPostWorld.xy);

                // Full-sensor world size. The rectification middle point is a fraction of the full
                // frame, so its shift must be scaled by the maximum pixel count.
                double fieldWidthMaxPixelWorld = FieldWidthMaxPixel * PixelWidthWorld;
                double fieldHeightMaxPixelWorld = FieldHeightMaxPixel * PixelHeightWorld;

                // The shift is the middle point's distance from the image centre. The default 0.5
                // gives 0. For example, a middle x of 0.51 with a full width of 40000 gives 400.
                double posXmiddle = (fieldWidthMaxPixelWorld * rectData.MiddlePoint.x) - (fieldWidthMaxPixelWorld / 2);
                double posYmiddle = (fieldHeightMaxPixelWorld * rectData.MiddlePoint.y) - (fieldHeightMaxPixelWorld / 2);
                // The y shift is negated because normalized image y grows downward while world y
                // grows upward.
                var pointToAdd = new dvec2(posXmiddle, -posYmiddle);

                titledPixelPostWorld -= CenterOffsetWorld + pointToAdd;
            }

            // Transform the world position to pixel position
            return ConvertWorldPosToPixelPos(titledPixelPostWorld);
        }

        /// <summary>
        /// Maps a world point centred on the scan field to mosaic pixels. It dereferences ScanHead,
        /// so a scan head must be set.
        /// </summary>
        public dvec2 ConvertWorldPosToPixelPos(dvec2 pointWorld)
        {
            var fieldSize = GetScanFieldSizePixel();

            double x = pointWorld.x;
            double y = pointWorld.y;
            double width = this.ScanHead.FieldSize.x;
            double height = this.ScanHead.FieldSize.y;

            // For example, with width 100000 and 500 mosaic columns, x = −50000 maps to 0, x =
            // +50000 maps to 499, and x = 0 maps to 249.5. The y axis is flipped so that positive
            // world y lands nearer row 0.
            double xinImage = ((x + (width / 2)) / width) * (fieldSize.x - 1);
            double yinImage = ((height / 2 - y) / height) * (fieldSize.y - 1);

            return new dvec2(xinImage, yinImage);
        }

        /// <summary>
        /// cut the calibration mark from a Picture, that get from the camera with rotation.
        /// </summary>
        /// <returns>Mat of the calibration mark</returns>
        public Mat CropPicture(Mat srcMat)
        {
            // For example, with a factor of 94, a 1000 × 800 frame gives an offset of 0.03. That
            // yields the rectangle (30, 24, 940, 752), truncated to int.
            var percentResultSize = RectificationCropFactor / 100d;
            double offsetPercent = (1d - percentResultSize) / 2d;

            int width = (int)(srcMat.Cols * percentResultSize);
            int height = (int)(srcMat.Rows * percentResultSize);
            int posX = (int)(srcMat.Cols * offsetPercent);
            int posY = (int)(srcMat.Rows * offsetPercent);

            var recArea = new Rectangle(posX, posY, width, height);
            // This Emgu constructor creates a region-of-interest header over the source's pixel
            // memory. The result shares its data with srcMat.
            Mat cutimg = new Mat(srcMat, recArea);

            return cutimg;
        }

        /// <summary>
        /// put a mat into another mat
        /// </summary>

        public static void PutMatIntoMat(Mat source, int x, int y, Mat dest)
        {
            // A null destination makes the call a no-op. Pasting is clipped to the destination, so
            // callers may pass positions that are negative or that run past the far edge.
            if (dest == null)
            {
                return;
            }

            int width = source.Cols;
            int height = source.Rows;

            // A negative x trims the hidden left part of the source. For example, a 100-wide
            // source at x = −30 becomes columns 30–99 (width 70) pasted at x = 0.
            if (x < 0)
            {
                width = width + x;
                Rectangle roi2 = new Rectangle(-x, 0, width, height);

                if (width > 0 && height > 0)
                {
                    source = new Mat(source, roi2);
                }
                x = 0;
            }

            // This check uses the width already trimmed on the left, so both trims combine
            // correctly when the source is wider than the destination.
            if (x + width > dest.Cols)
            {
                width = dest.Cols - x;
                Rectangle roi2 = new Rectangle(0, 0, width, height);
                if (width > 0 && height > 0)
                {
                    source = new Mat(source, roi2);
                }
            }

            if (y < 0)
            {
                height = height + y;
                Rectangle roi2 = new Rectangle(0, -y, width, height);
                if (width > 0 && height > 0)
                {
                    source = new Mat(source, roi2);
                }
                y = 0;
            }

            if (y + height > dest.Rows)
            {
                height = dest.Rows - y;
                Rectangle roi2 = new Rectangle(0, 0, width, height);
                if (width > 0 && height > 0)
                {
                    source = new Mat(source, roi2);
                }
            }


            // The source lies completely outside the destination, so nothing is copied.
            if (width <= 0 || height <= 0)
            {
                return;
            }

            // The channel count must match before CopyTo into an ROI, or the copy would reallocate
            // the ROI header instead of writing into dest. Only the channel count is harmonized;
            // the bit depth is not.
            ChannelHarmonization(ref source, dest);

            Rectangle destArea = new Rectangle(x, y, width, height);

            // dArea is a view into dest, so CopyTo writes the pixels straight into the destination
            // image.
            Mat dArea = new Mat(dest, destArea);
            source.CopyTo(dArea);
        }

        private static void ChannelHarmonization(ref Mat source, Mat dest)
        {
            source = AdjustNumberOfChannels(source, dest.NumberOfChannels);
        }

        /// <summary>
        /// Converts between 1, 3 and 4 channels with CvtColor, using BGR/BGRA order. When the count
        /// already matches, the source instance itself is returned, so writes to the result also
        /// change the source. Any other channel count throws ApplicationException.
        /// </summary>
        public static Mat AdjustNumberOfChannels(Mat sourceMat, int wantedNumberOfChannels)
        {
            Mat destMat = new Mat();
            switch (wantedNumberOfChannels)
            {
                case 1:
                    switch (sourceMat.NumberOfChannels)
                    {
                        case 1:
                            destMat = sourceMat;
                            break;
                        case 3:
                            CvInvoke.CvtColor(sourceMat, destMat, ColorConversion.Bgr2Gray);
                            break;
                        case 4:
                            CvInvoke.CvtColor(sourceMat, destMat, ColorConversion.Bgra2Gray);
                            break;
                        default:
                            throw new ApplicationException(Strings.ChannelHarmonizationExceptionString + sourceMat.NumberOfChannels);
                    }
                    break;
                case 3:
                    switch (sourceMat.NumberOfChannels)
                    {
                        case 1:
                            CvInvoke.CvtColor(sourceMat, destMat, ColorConversion.Gray2Bgr);
                            break;
                        case 3:
                            destMat = sourceMat;
                            break;
                        case 4:
                            CvInvoke.CvtColor(sourceMat, destMat, ColorConversion.Bgra2Bgr);
                            break;
                        default:
                            throw new ApplicationException(Strings.ChannelHarmonizationExceptionString + sourceMat.NumberOfChannels);
                    }
                    break;
                case 4:
                    switch (sourceMat.NumberOfChannels)
                    {
                        case 1:
                            CvInvoke.CvtColor(sourceMat, destMat, ColorConversion.Gray2Bgra);
                            break;
                        case 3:
                            CvInvoke.CvtColor(sourceMat, destMat, ColorConversion.Bgr2Bgra);
                            break;
                        case 4:
                            destMat = sourceMat;
                            break;
                        default:
                            throw new ApplicationException(Strings.ChannelHarmonizationExceptionString + sourceMat.NumberOfChannels);
                    }
                    break;
                default:
                    throw new ApplicationException(Strings.ChannelHarmonizationNotSupportedExceptionString + wantedNumberOfChannels);
            }
            return destMat;
        }

        /// <summary>
        /// put a picture with centered in a canvas
        /// </summary>
        public static Mat PutPictureCenteredInCanvas(Mat pictureMat, Mat canvasMat, out dvec2 position, out dvec2 scaledSize)
        {
            // Fills the canvas white, resizes the picture to fit while keeping its aspect ratio,
            // and pastes it centred. It returns the resized picture and reports its position and
            // size through the out parameters.
            double pWidth = pictureMat.Cols;
            double pHeight = pictureMat.Rows;
            double cWidth = canvasMat.Cols;
            double cHeight = canvasMat.Rows;

            // Calculation of the size that is to be centered and scaled.
            var tupple = CalcCenteredPicturePositionInCanvas(pWidth, pHeight, cWidth, cHeight);

            position = tupple.pos;
            scaledSize = tupple.newSize;

            var newSize = new Size((int)tupple.newSize.x, (int)tupple.newSize.y);

            Mat newpict = new Mat();

            CvInvoke.Resize(pictureMat, newpict, (Size)newSize, 0, 0);

            // The canvas is always cleared first. A 4-channel canvas gets alpha 255, so the
            // letterbox margins are opaque white.
            if (canvasMat.NumberOfChannels == 4)
            {
                canvasMat.SetTo(new MCvScalar(255, 255, 255, 255));
            }
            else if (canvasMat.NumberOfChannels == 3)
            {
                canvasMat.SetTo(new MCvScalar(255, 255, 255));
            }
            else
            {
                canvasMat.SetTo(new MCvScalar(255));
            }

            PutMatIntoMat(newpict, (int)tupple.pos.x, (int)tupple.pos.y, canvasMat);

            return newpict;
        }

        /// <summary>
        /// Calculation of the size that is to be centered and scaled.
        /// </summary>
        public static (dvec2 pos, dvec2 newSize) CalcCenteredPicturePositionInCanvas(double pictureWidth, double pictureHeight, double canvasWidth, double canvasHeight)
        {
            // When the picture's aspect is at least the canvas aspect, the picture is relatively
            // wider and is fitted to the canvas width. Otherwise it is fitted to the height.
            var oldPictSize = pictureWidth / pictureHeight;
            var canvsAspect = canvasWidth / canvasHeight;
            double newWidth, newHeight, posX, posY;

            // Example: a 400 × 200 picture (aspect 2) on a 300 × 300 canvas becomes 300 × 150 at y
            // = 75.
            if ((oldPictSize >= 1 && canvsAspect >= 1 && oldPictSize >= canvsAspect) ||
                (oldPictSize >= 1 && canvsAspect < 1 && oldPictSize >= canvsAspect) ||
                (oldPictSize < 1 && canvsAspect < 1 && oldPictSize >= canvsAspect))
            {
                newWidth = canvasWidth;
                newHeight = newWidth / oldPictSize;
                posX = 0;
                posY = (canvasHeight - newHeight) / 2;
            }
            else if ((oldPictSize >= 1 && canvsAspect >= 1 && oldPictSize < canvsAspect) ||
                     (oldPictSize < 1 && canvsAspect >= 1 && oldPictSize <= canvsAspect) ||
                     (oldPictSize < 1 && canvsAspect < 1 && oldPictSize < canvsAspect))
            {
                // Example: a 100 × 200 picture (aspect 0.5) on a 400 × 200 canvas stays 100 × 200
                // and is placed at x = 150.
                newHeight = canvasHeight;
                newWidth = newHeight * oldPictSize;
                posX = (canvasWidth - newWidth) / 2;
                posY = 0;
            }
            else
            {
                // Reached only when an aspect is NaN, for example a 0 × 0 picture. In that case
                // the whole canvas is used.
                newWidth = canvasWidth;
                newHeight = canvasHeight;
                posX = 0;
                posY = 0;
            }
            var pos = new dvec2(posX, posY);
            var newSize = new dvec2(newWidth, newHeight);
            return (pos, newSize);
        }

        /// <summary>
        /// Stops streaming before disconnecting, so the subclass is never asked to stream from a
        /// closed device.
        /// </summary>
        protected override void Dispose(bool isDisposing)
        {
            StopStreaming();
            Disconnect();
        }

        /// <summary>
        /// Shared post-processing for subclass captures: resize, optional flip, channel adjustment,
        /// then the cross hair. The cross hair is drawn last, so it is never scaled or mirrored.
        /// </summary>
        protected internal Mat CreateDownscaledTakenPicture(Mat takenPictureMat, bool createCrossHair, double crossHairSize, double crossHairThickness, Color crossHairColor, double scale)
        {
            // Downscaling camera picture
            double usingScale = scale > 0 ? scale : _downscaleFactor;

            // For example, 2000 × 1500 at 0.1 gives 200 × 150. Truncation can produce 0, for
            // example a scale of 0.0004, and then the method returns null before any OpenCV call.
            int width = (int)(takenPictureMat.Cols * usingScale);
            int height = (int)(takenPictureMat.Rows * usingScale);
            Mat downScaledImageMat = new Mat();

            bool isBlack = ((crossHairColor.B == 0) && (crossHairColor.G == 0) && (crossHairColor.R == 0));

            if (width <= 0 || height <= 0)
            {
                return null;
            }

            var size = new Size(width, height);

            CvInvoke.Resize(takenPictureMat, downScaledImageMat, size, 0, 0);
            if (IsToFlip)
            {
                CvInvoke.Flip(downScaledImageMat, downScaledImageMat, FlipType.Horizontal);
            }

            // Converts the frame to the channel count the camera last reported, so every tile
            // pasted into the mosaic has a consistent format.
            Mat destImageMat = AdjustNumberOfChannels(downScaledImageMat, NumberOfChannels);

            if (createCrossHair)
            {
                // calculate correction offset of cross hairs (e. g. mm_value_offset)
                dvec2 correctionOffset = ConvertWorldToPixel(CenterOffsetWorld, usingScale);

                // calculate coordinates of middle of picture
                double xMiddleOfPicture = (downScaledImageMat.Cols / 2f);
                // The centre comes from the downscaled frame. correctionOffset was computed with
                // the same scale, so both are in the same pixel units.
                double yMiddleOfPicture = (downScaledImageMat.Rows / 2f);

                // middle of cross hairs, add the correction offset
                dvec2 middleOfCross = new dvec2(xMiddleOfPicture + correctionOffset.x, yMiddleOfPicture + correctionOffset.y);

                // cross hair length will be defined in mm
                double lengthInPixel = FieldWidthWorld / width;
                // lengthInPixel is world units per downscaled pixel. For example, with
                // FieldWidthWorld 40000 and width 200, one pixel is 200 world units, so a cross
                // hair size of 2000 gives a half-length of 5 px.
                double halfLength = crossHairSize / lengthInPixel / 2;

                Point pUpperLeft = new Point((int)(middleOfCross.x - halfLength), (int)(middleOfCross.y));
                Point pLowerRight = new Point((int)(middleOfCross.x + halfLength), (int)(middleOfCross.y));

                Point pBottomLeft = new Point((int)(middleOfCross.x), (int)(middleOfCross.y - halfLength));
                Point pTopRight = new Point((int)(middleOfCross.x), (int)(middleOfCross.y + halfLength));



                // OpenCV needs an integer thickness, so any fraction is dropped; a value below 1
                // becomes 0.
                int thickness = (int)(crossHairThickness);

                MCvScalar color;
                // A single-channel image can only show black or white, so any colour that is not
                // pure black draws white. Colour images get the colour in BGR order, and 4-channel
                // images also get full alpha.
                if (NumberOfChannels == 1)
                {
                    color = isBlack ? new MCvScalar(0) : new MCvScalar(255);
                }
                else if (NumberOfChannels == 3)
                {
                    color = new MCvScalar(crossHairColor.B, crossHairColor.G, crossHairColor.R);
                }
                else if (NumberOfChannels == 4)
                {
                    color = new MCvScalar(crossHairColor.B, crossHairColor.G, crossHairColor.R, 255);
                }
                else
                {
                    throw new ApplicationException(Strings.ChannelHarmonizationCrossExceptionString + NumberOfChannels);
                }

                CvInvoke.Line(destImageMat, pUpperLeft, pLowerRight, color, thickness, LineType.EightConnected, 0);
                CvInvoke.Line(destImageMat, pBottomLeft, pTopRight, color, thickness, LineType.EightConnected, 0);
            }

            return destImageMat;
        }

        /// <summary>
        /// Converts a world offset, not a position, to pixels: there is no centre shift. With
        /// FieldWidthPixel 2001, a scale of 0.1 and FieldWidthWorld 40000, one world unit equals
        /// 0.005 px, so (1000, 1000) becomes (5, −5).
        /// </summary>
        public dvec2 ConvertWorldToPixel(dvec2 pointWorld, double scale)
        {
            if (FieldWidthWorld == 0 || FieldHeightWorld == 0)
            {
                return new dvec2();
            }
            // Zero world sizes were caught above. FieldWidthPixel − 1 matches the pixel-centre
            // spacing used by ConvertWorldPosToPixelPos.
            var pixelWidthWorld = (this.FieldWidthPixel - 1) * scale / this.FieldWidthWorld;
            var pixelHeightWorld = (this.FieldHeightPixel - 1) * scale / this.FieldHeightWorld;

            double xPixel = (pixelWidthWorld * pointWorld.x);
            // Negated because image rows grow downward while world y grows upward.
            double yPixel = -(pixelHeightWorld * pointWorld.y);

            return new dvec2(xPixel, yPixel);
        }

        public dvec2 ConvertWorldToPixel(dvec3 pointWorld, double scale)
        {
            return ConvertWorldToPixel(pointWorld.xy, scale);
        }

        public dvec2 ConvertWorldToPixel(dvec2 world)
        {
            return ConvertWorldToPixel(world, DownscaleFactor);
        }

        /// <summary>
        /// Maps a pixel in the downscaled camera frame to world coordinates centred on that frame.
        /// Pixel (0, 0) maps to (−W/2, +H/2), the upper-left corner. There is no guard, so a zero
        /// DownscaleFactor or a FieldWidthPixel of 1 divides by zero.
        /// </summary>
        public dvec2 ConvertPixelPosToWorldPos(dvec2 pointPixel)
        {
            double pixelWidthWorld = this.FieldWidthWorld / (this.FieldWidthPixel - 1) / this.DownscaleFactor;
            double pixelHeightWorld = this.FieldHeightWorld / (this.FieldHeightPixel - 1) / this.DownscaleFactor;

            double x = pixelWidthWorld * pointPixel.x - this.FieldWidthWorld / 2;
            double y = this.FieldHeightWorld / 2 - pixelHeightWorld * pointPixel.y;

            return new dvec2(x, y);
        }

        /// <summary>
        /// Creates the transformed image.
        /// </summary>
        /// <returns>Image where the FieldTrafo was applied.</returns>
        public Mat TransformScanFieldImage(Size? transSize = null)
        {
            // No mosaic means nothing to transform. When a mosaic exists, ScanHead is dereferenced
            // further down, so a head must be set.
            if (ScanFieldImage == null)
            {
                return null;
            }

            var size = transSize ?? ScanFieldImage.Size;

            Mat transformedImage = new Mat();
            // Resizing happens only when a different target size is requested; otherwise the
            // method works on a clone. The mosaic itself is never modified.
            if (size != ScanFieldImage.Size)
            {
                CvInvoke.Resize(ScanFieldImage, transformedImage, size);
            }
            else
            {
                transformedImage = ScanFieldImage.Clone();
            }

            // Used with its inverse at both ends of the chain, so scaling and rotation act about
            // the image centre instead of the top-left pixel.
            var translate0_0 = dmat4.Translate(new dvec3(transformedImage.Cols / 2f, transformedImage.Rows / 2f, 0));

            OBNELIN.Marker.VectorGraphicElement.Utils.GetScaleAbsRotation(FieldTrafo, out var scalePointer, out var rotPointer);

            dvec2 translate = new dvec2(0, 0);
            dvec2 scaleInvert = new dvec2(1, 1);
            // The x axis is mirrored only when exactly one of the two scan head axis inversions is
            // set. When both or neither are set, there is no mirroring.
            if (ScanHead.InvertXAxis)
            {
                if (!ScanHead.InvertYAxis)
                {
                    scaleInvert.x = -scaleInvert.x;
                }
            }
            else if (ScanHead.InvertYAxis)
            {
                scaleInvert.x = -scaleInvert.x;
            }

            OBNELIN.Marker.VectorGraphicElement.Utils.GetScaleAbsRotation(ProcessTrafo, out var scaleProcess, out var rotProcess);

            // The process translation is taken from column 3 of ProcessTrafo, negated, and
            // converted to mosaic pixels at the default downscale factor.
            var translateProcess = ConvertWorldToPixel(-ProcessTrafo.Column3.xyz, _downscaleFactor);

            // Read right to left: move the centre to the origin, translate by the zero vector,
            // rotate by the field rotation, mirror, shift by the process translation, rotate by
            // the process rotation, divide by the process scale, and move back to the centre.
            dmat4 trafo = translate0_0 *
              dmat4.Scale(new dvec3(1 / scaleProcess.x, 1 / scaleProcess.y, 1)) *
              dmat4.RotateZ(rotProcess) *
              dmat4.Translate(new dvec3(translateProcess, 0)) *
              dmat4.Scale(new dvec3(1 / scaleInvert.x, 1 / scaleInvert.y, 1)) *
              dmat4.RotateZ(rotPointer) *
              dmat4.Translate(new dvec3(translate, 0)) *
              translate0_0.Inverse;

            Mat returnScanFieldImage;
            // When the chain is effectively the identity, a clone is returned instead of running
            // WarpAffine, which avoids resampling blur.
            if (IsIdentityMatrix(trafo))
            {
                returnScanFieldImage = transformedImage.Clone();
            }
            else
            {
                Mat trafoMat = ConvertDmat4ToEmguMat(trafo);
                returnScanFieldImage = new Mat(size, transformedImage.Depth, transformedImage.NumberOfChannels);
                CvInvoke.WarpAffine(transformedImage, returnScanFieldImage, trafoMat, returnScanFieldImage.Size);
            }
            return returnScanFieldImage;
        }

        /// <summary>
        /// True only when all 16 elements are within 1e-6 of the identity matrix.
        /// </summary>
        private bool IsIdentityMatrix(dmat4 trafo)
        {
            var TOLERANCE = 1E-6;
            Func<double, bool> IsZero = (double x) => { return Math.Abs(x) < TOLERANCE; };
            Func<double, bool> IsOne = (double x) => { return x > 1d - TOLERANCE && x < 1d + TOLERANCE; };

            bool result = false;
            result = result || (
                IsOne(trafo.m00) && IsZero(trafo.m01) && IsZero(trafo.m02) && IsZero(trafo.m03) &&
                IsZero(trafo.m10) && IsOne(trafo.m11) && IsZero(trafo.m12) && IsZero(trafo.m13) &&
                IsZero(trafo.m20) && IsZero(trafo.m21) && IsOne(trafo.m22) && IsZero(trafo.m23) &&
                IsZero(trafo.m30) && IsZero(trafo.m31) && IsZero(trafo.m32) && IsOne(trafo.m33)
            );
            return result;
        }

        /// <summary>
        /// Builds OpenCV's 2 × 3 affine matrix from a 4 × 4. Each element is written by SetTo
        /// through a one-element byte mask, and the z column is skipped.
        /// </summary>
        public static Mat ConvertDmat4ToEmguMat(dmat4 src)
        {
            var result = new Mat(2, 3, DepthType.Cv64F, 1);

            Matrix<byte> m00 = new Matrix<byte>(2, 3);
            m00.Data[0, 0] = 1;
            result.SetTo(new MCvScalar(src.Row0[0]), m00);
            Matrix<byte> m01 = new Matrix<byte>(2, 3);
            m01.Data[0, 1] = 1;
            result.SetTo(new MCvScalar(src.Row0[1]), m01);
            Matrix<byte> m02 = new Matrix<byte>(2, 3);
            m02.Data[0, 2] = 1;
            // Element [0, 2] takes Row0[3], the x translation of the 4 × 4 matrix. Row 1 does the
            // same for y.
            result.SetTo(new MCvScalar(src.Row0[3]), m02);


            Matrix<byte> m10 = new Matrix<byte>(2, 3);
            m10.Data[1, 0] = 1;
            result.SetTo(new MCvScalar(src.Row1[0]), m10);
            Matrix<byte> m11 = new Matrix<byte>(2, 3);
            m11.Data[1, 1] = 1;
            result.SetTo(new MCvScalar(src.Row1[1]), m11);
            Matrix<byte> m12 = new Matrix<byte>(2, 3);
            m12.Data[1, 2] = 1;
            result.SetTo(new MCvScalar(src.Row1[3]), m12);

            return result;
        }

        /// <summary>
        /// Works in place. Rot90 is a transpose followed by a horizontal flip, which is a clockwise
        /// quarter turn. Rot270 is a transpose followed by a vertical flip. Both swap width and
        /// height. Rot0 and any other value leave the image unchanged.
        /// </summary>
        public static void RotateStep90(Mat pictureMat, Rotation angle)
        {
            switch (angle)
            {
                case Rotation.Rot90:
                    CvInvoke.Transpose(pictureMat, pictureMat);
                    CvInvoke.Flip(pictureMat, pictureMat, FlipType.Horizontal);
                    break;
                case Rotation.Rot180:
                    CvInvoke.Flip(pictureMat, pictureMat, FlipType.Horizontal);
                    CvInvoke.Flip(pictureMat, pictureMat, FlipType.Vertical);
                    break;
                case Rotation.Rot270:
                    CvInvoke.Transpose(pictureMat, pictureMat);
                    CvInvoke.Flip(pictureMat, pictureMat, FlipType.Vertical);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Sets NumberOfChannels as a side effect: 1 for 8-bit indexed, 3 for 24-bit, and 3 for
        /// 32-bit ARGB after the alpha is dropped. Any other pixel format throws ArgumentException.
        /// </summary>
        internal Mat ConvertBitmapToMat(Bitmap bmp, bool useOwnFieldSize = false)
        {
            int width;
            int height;
            // With useOwnFieldSize, only the top-left FieldWidthPixel × FieldHeightPixel area of
            // the bitmap is locked and converted.
            if (useOwnFieldSize)
            {
                width = FieldWidthPixel;
                height = FieldHeightPixel;
            }
            else
            {
                width = bmp.Width;
                height = bmp.Height;
            }
            Rectangle bounds = new Rectangle(0, 0, width, height);
            BitmapData bitmapData = bmp.LockBits(bounds, ImageLockMode.ReadWrite, bmp.PixelFormat);
            PixelFormat format = bmp.PixelFormat;
            IntPtr ptr = bitmapData.Scan0;
            // The row step is the bitmap's byte stride, which holds for every pixel format and
            // field size.
            int fieldWidth = bitmapData.Stride;
            Mat mat;
            if (format == PixelFormat.Format8bppIndexed)
            {
                mat = new Mat(height, width, DepthType.Cv8U, 1, ptr, fieldWidth);
                // An 8-bit indexed bitmap is read as raw grey values, so its palette is ignored.
                this.NumberOfChannels = 1;
            }
            else if (format == PixelFormat.Format24bppRgb)
            {
                mat = new Mat(height, width, DepthType.Cv8U, 3, ptr, fieldWidth);
                this.NumberOfChannels = 3;
            }
            else if (format == PixelFormat.Format32bppArgb)
            {
                mat = new Mat(height, width, DepthType.Cv8U, 4, ptr, fieldWidth);
                this.NumberOfChannels = 4;
                // The alpha channel is removed here, so the Mat handed to the rest of the pipeline
                // is 3-channel BGR.
                CvInvoke.CvtColor(mat, mat, ColorConversion.Bgra2Bgr);
                this.NumberOfChannels = 3;
            }
            else
            {
                throw new ArgumentException("Format not convertible.");

            }
            bmp.UnlockBits(bitmapData);

            Mat returnMat = new Mat();
            mat.CopyTo(returnMat);// mat.Clone(); doesn't work.
            return returnMat;
        }

        public static SKBitmap ConvertMatToSKBitmap(Mat mat)
        {
            return CreateBitmapSourceFromMat(mat).ToSKBitmap();
        }

        /// <summary>
        /// Creates wpf BitmapSource from mat file.
        /// </summary>
        /// <returns>
        /// Returns the System.Windows.Media.Imaging.BitmapSource.
        /// If a bitmap source cannot be created from the stream, the method returns null.
        /// </returns>
        public static BitmapSource CreateBitmapSourceFromMat(Mat mat)
        {
            // A null or empty Mat gives null, so TakePicture and CreateBitmapSourceFromMat callers
            // get no bitmap instead of an exception.
            if (mat == null || mat.IsEmpty)
            {
                return null;
            }

            // BitmapSource.Create copies the pixel buffer, so the temporary Bitmap can be disposed
            // when the using block ends.
            using (Bitmap bmp = mat.ToBitmap())
            {
                return CreateBitmapSourceFromBitmap(bmp);
            }
        }

        /// <summary>
        /// Creates wpf BitmapSource from Bitmap.
        /// </summary>
        internal static BitmapSource CreateBitmapSourceFromBitmap(Bitmap bmp)
        {
            Rectangle bounds = new Rectangle(0, 0, bmp.Width, bmp.Height);

            BitmapData bitmapData = bmp.LockBits(bounds, ImageLockMode.ReadOnly, bmp.PixelFormat);
            System.Windows.Media.PixelFormat pixelFormat = GetPixelFormat(bmp.PixelFormat);

            BitmapSource wpfBitmap = BitmapSource.Create(bitmapData.Width, bitmapData.Height, bmp.HorizontalResolution, bmp.VerticalResolution, pixelFormat, null, bitmapData.Scan0, bitmapData.Stride * bitmapData.Height, bitmapData.Stride);

            bmp.UnlockBits(bitmapData);
            return wpfBitmap;
        }

        /// <summary>
        /// Maps the Bitmap pixel format to a wpf media pixel format.
        /// </summary>
        private static System.Windows.Media.PixelFormat GetPixelFormat(System.Drawing.Imaging.PixelFormat pixelFormat)
        {
            // Unlisted formats return a default PixelFormat, which gives BitmapSource.Create no
            // usable format.
            switch (pixelFormat)
            {
                case System.Drawing.Imaging.PixelFormat.Format24bppRgb:
                    return System.Windows.Media.PixelFormats.Bgr24;

                case System.Drawing.Imaging.PixelFormat.Format32bppArgb:
                    return System.Windows.Media.PixelFormats.Bgra32;

                case System.Drawing.Imaging.PixelFormat.Format32bppRgb:
                    return System.Windows.Media.PixelFormats.Bgr32;

                // Indexed 8-bit maps to Gray8, matching ConvertBitmapToMat, which treats palette
                // indices as grey levels.
                case System.Drawing.Imaging.PixelFormat.Format8bppIndexed:
                    return System.Windows.Media.PixelFormats.Gray8;

                default:
                    return new System.Windows.Media.PixelFormat();
            }
        }

        internal static Mat CreateMatAndInitialize(int rows, int cols, DepthType type, int channels, MCvScalar scalar)
        {
            Mat cachedImgMat1 = new Mat(rows, cols, type, channels);
            cachedImgMat1.SetTo(scalar);
            return cachedImgMat1;
        }


        public void SaveCalibration(IConfigurationManager configurationManager, string file, int focusLevel = 0)
        {
            // Writes the live values into the entry for focusLevel and then saves the whole set. A
            // focusLevel that has no entry makes GetCalibrationData return null, and the next line
            // then throws NullReferenceException. RectificationDataSet is not copied here.
            var calibData = CalibrationDataSet.GetCalibrationData(focusLevel);
            calibData.StandardMeasure = StandardMeasure;
            calibData.FieldWidthWorld = FieldWidthWorld;
            calibData.FieldHeightWorld = FieldHeightWorld;
            calibData.CenterOffsetWorld = CenterOffsetWorld;
            calibData.WaveLengthScaleFactor = WaveLengthScaleFactor;
            configurationManager.SaveConfiguration(this.CalibrationDataSet, file, ConfigurationLevel.User);
        }


        public void LoadCalibration(IConfigurationManager configurationManager, string file)
        {
            Logger.Debug($"LoadCalibration of file:{file}");
            // The cached copy is dropped first, so the file is read fresh rather than served from
            // the configuration cache.
            configurationManager.RemoveConfigurationFromCache(file, ConfigurationLevel.User);
            var calibDataSet = configurationManager.LoadConfiguration<CalibrationDataSetClass>(file, ConfigurationLevel.User);
            CalibrationData calibData;
            if (calibDataSet == null)
            {
                Logger.Debug($"LoadCalibration of file:{file} fails.");
            }
            // An empty or unreadable set falls back to the single-entry CalibrationData format. In
            // that case CalibrationDataSet itself is not replaced.
            if (calibDataSet == null || calibDataSet.Count == 0)
            {
                Logger.Debug($"We have no CalibrationSet, so load the older version!");
                configurationManager.RemoveConfigurationFromCache(file, ConfigurationLevel.User);
                calibData = configurationManager.LoadConfiguration<CalibrationData>(file, ConfigurationLevel.User);
                if (calibData == null)
                {
                    Logger.Debug($"LoadCalibration of file:{file} fails.");
                }
            }
            else
            {
                // The order matters. InterpolateCalibrations(0) sets every live value for z = 0,
                // and the lines after this block then overwrite all of them except
                // RectificationDataSet with the top level's values.
                CalibrationDataSet = calibDataSet;
                calibData = calibDataSet.TopCalibrationData;
                Logger.Debug("We have CalibrationDataSets, so interpolate it!");
                this.InterpolateCalibrations(0);
                Logger.Debug("interpolation is finished.");
            }
            if (calibData == null)
            {
                Logger.Debug("Since we couldn't load from the standard location, generate the standard calibData.");
                calibData = new CalibrationData();
            }
            // Loaded values set both the FromCalib sizes and the live sizes, so IsCalibrated
            // reflects the file immediately.
            StandardMeasure = calibData.StandardMeasure;
            FieldWidthWorldFromCalib = calibData.FieldWidthWorld;
            FieldHeightWorldFromCalib = calibData.FieldHeightWorld;
            FieldWidthWorld = calibData.FieldWidthWorld;
            FieldHeightWorld = calibData.FieldHeightWorld;
            CenterOffsetWorld = calibData.CenterOffsetWorld;
            WaveLengthScaleFactor = calibData.WaveLengthScaleFactor;
            Logger.Debug($"LoadCalibration of file:{file} is finished.");
        }

        /// <summary>
        /// Fills the list with every scan head the device manager knows. When left Shift is not
        /// held at call time, heads already assigned to another camera are removed. This camera's
        /// own head is always kept.
        /// </summary>
        internal void CreateScanHeadList(IDeviceManager deviceManager, ObservableCollection<BaseScanHead> scanHeadList)
        {
            // Load all scan heads
            bool emulatorMode = Keyboard.IsKeyDown(Key.LeftShift);
            scanHeadList.Clear();
            foreach (var baseScanHead in deviceManager.Devices.OfType<BaseScanHead>())
            {
                scanHeadList.Add(baseScanHead);
            }

            // Remove scan heads from list which are used and cannot be used again
            if (emulatorMode) // add all scanheads
                return;

            var cameras = deviceManager.Devices.OfType<BasePluginCamera>();
            foreach (var camera in cameras)
            {
                // A head is removed only when another camera uses it and that head differs from
                // this camera's head. Two cameras sharing a head therefore still see it.
                if ((camera != this) && (camera.ScanHead != null) && (this.ScanHead != camera.ScanHead))
                {
                    scanHeadList.Remove(camera.ScanHead);
                }
            }
        }

        /// <summary>
        /// Sets the live calibration for z, which must use the same units as the dictionary keys.
        /// If z matches a key exactly after truncation with (int)z, or the set has one entry, or z
        /// lies below the lowest key, that entry is copied unchanged. Otherwise each value is
        /// blended linearly between the two levels from GetRelatedFocusLevel.
        /// </summary>
        public void InterpolateCalibrations(double z = 0)
        {
            this.Logger.Debug($"InterpolateCalibrations z:{z}");

            this.GetRelatedFocusLevel(z, out var fl1, out var fl2);
            if (fl1 == fl2)
            {
                // An entry that is not found leaves every live value as it was and only logs a
                // message.
                var calibrationData = CalibrationDataSet.GetCalibrationData(fl1);
                if (calibrationData == null)
                {
                    this.Logger.Debug("the CalibData with z = fl1 is not in CalibrationDataSet");
                    return;
                }
                this.FieldWidthWorld = calibrationData.FieldWidthWorld;
                this.FieldHeightWorld = calibrationData.FieldHeightWorld;
                this.StandardMeasure = calibrationData.StandardMeasure;
                this.CenterOffsetWorld = calibrationData.CenterOffsetWorld;
                this.WaveLengthScaleFactor = calibrationData.WaveLengthScaleFactor;
                // The stored entry's array is assigned by reference, so edits to
                // RectificationDataSet also change the stored calibration.
                this.RectificationDataSet = calibrationData.RectificationDataSet;
            }
            else
            {
                var calibrationData1 = CalibrationDataSet.GetCalibrationData(fl1);
                var calibrationData2 = CalibrationDataSet.GetCalibrationData(fl2);
                if ((calibrationData1 == null) || (calibrationData2 == null))
                {
                    this.Logger.Debug("not both CalibData is in CalibrationDataSet");
                    return;
                }
                this.Logger.Debug($"calibrationData1-FieldWidthWorld {calibrationData1.FieldWidthWorld} FieldHeightWorld {calibrationData1.FieldHeightWorld}");
                this.Logger.Debug($"calibrationData2-FieldWidthWorld {calibrationData2.FieldWidthWorld} FieldHeightWorld {calibrationData2.FieldHeightWorld}");

                // Example: keys −2000 and 2000 with widths 39000 and 41000 give 40500 at z = 1000.
                this.FieldWidthWorld = this.InterpolateValue(z, fl1, calibrationData1.FieldWidthWorld, fl2, calibrationData2.FieldWidthWorld);
                this.FieldHeightWorld = this.InterpolateValue(z, fl1, calibrationData1.FieldHeightWorld, fl2, calibrationData2.FieldHeightWorld);
                this.Logger.Debug($"interpolated FieldWidthWorld {this.FieldWidthWorld} FieldHeightWorld {this.FieldHeightWorld}");
                this.StandardMeasure = this.InterpolateValue(z, fl1, calibrationData1.StandardMeasure, fl2, calibrationData2.StandardMeasure);
                var centerOffsetWorldX = this.InterpolateValue(z, fl1, calibrationData1.CenterOffsetWorld.x, fl2, calibrationData2.CenterOffsetWorld.x);
                var centerOffsetWorldY = this.InterpolateValue(z, fl1, calibrationData1.CenterOffsetWorld.y, fl2, calibrationData2.CenterOffsetWorld.y);
                this.CenterOffsetWorld = new dvec2(centerOffsetWorldX, centerOffsetWorldY);

                var waveLengthScaleFactorX = this.InterpolateValue(z, fl1, calibrationData1.WaveLengthScaleFactor.x, fl2, calibrationData2.WaveLengthScaleFactor.x);
                var waveLengthScaleFactorY = this.InterpolateValue(z, fl1, calibrationData1.WaveLengthScaleFactor.y, fl2, calibrationData2.WaveLengthScaleFactor.y);
                this.WaveLengthScaleFactor = new dvec2(waveLengthScaleFactorX, waveLengthScaleFactorY);

                this.RectificationDataSet = this.InterpolateRectificationDataSet(z, fl1, calibrationData1.RectificationDataSet, fl2, calibrationData2.RectificationDataSet);
            }
            this.Logger.Debug("InterpolateCalibrations is finished.");
        }

        /// <summary>
        /// This is the straight line through (z1, value1) and (z2, value2). z1 == z2 would divide
        /// by zero, but the caller uses this method only when the levels differ.
        /// </summary>
        private double InterpolateValue(double z, int z1, double value1, int z2, double value2)
        {
            return (z - z1) * (value2 - value1) / (z2 - z1) + value1;
        }


        /// <summary>
        /// Walks the ascending keys. fl1 becomes the last key below z and fl2 the first key above
        /// it. If z is below every key, both are the lowest key. If z is above every key, fl1 is
        /// the highest and fl2 stays the lowest, so interpolation extrapolates along the line
        /// through those two.
        /// </summary>
        private void GetRelatedFocusLevel(double z, out int fl1, out int fl2)
        {
            this.Logger.Debug($"GetRelatedFocusLevel with z {z}");
            // ElementAt(0) throws when the set is empty, so at least one entry must exist.
            fl1 = CalibrationDataSet._dicCalibrationData.ElementAt(0).Key;
            fl2 = fl1;
            foreach (var calib in this.CalibrationDataSet._dicCalibrationData)
            {
                // The key is compared with z truncated to int, so z = 1000.7 counts as an exact
                // hit on key 1000.
                if (calib.Key == (int)z)
                {
                    fl1 = fl2 = calib.Key;
                    break;
                }
                else if (calib.Key < z)
                {
                    fl1 = calib.Key;
                }
                else
                {
                    fl2 = calib.Key;
                    break;
                }
            }
            this.Logger.Debug($"GetRelatedFocusLevel ist finished with fl1-{fl1}, fl2-{fl2}");
        }

        /// <summary>
        /// Both arrays must hold at least nine tiles. Each output tile is a new object, so the
        /// result shares nothing with either input.
        /// </summary>
        private RectificationData[] InterpolateRectificationDataSet(double z, int z1, RectificationData[] dataSet1, int z2, RectificationData[] dataSet2)
        {
            var resultSet = new RectificationData[9];
            for (int i = 0; i < 9; i++)
            {
                RectificationData rd1 = dataSet1[i];
                RectificationData rd2 = dataSet2[i];
                resultSet[i] = this.InterpolateRectificationData(z, z1, rd1, z2, rd2);
            }
            return resultSet;
        }

        /// <summary>
        /// Starts from a default tile and overwrites every coordinate through the struct fields. No
        /// default value survives.
        /// </summary>
        private RectificationData InterpolateRectificationData(double z, int z1, RectificationData rd1, int z2, RectificationData rd2)
        {
            var result = new RectificationData();
            result.MiddlePoint.x = this.InterpolateValue(z, z1, rd1.MiddlePoint.x, z2, rd2.MiddlePoint.x);
            result.MiddlePoint.y = this.InterpolateValue(z, z1, rd1.MiddlePoint.y, z2, rd2.MiddlePoint.y);

            result.TopLeftPoint.x = this.InterpolateValue(z, z1, rd1.TopLeftPoint.x, z2, rd2.TopLeftPoint.x);
            result.TopLeftPoint.y = this.InterpolateValue(z, z1, rd1.TopLeftPoint.y, z2, rd2.TopLeftPoint.y);

            result.TopRightPoint.x = this.InterpolateValue(z, z1, rd1.TopRightPoint.x, z2, rd2.TopRightPoint.x);
            result.TopRightPoint.y = this.InterpolateValue(z, z1, rd1.TopRightPoint.y, z2, rd2.TopRightPoint.y);

            result.BottomLeftPoint.x = this.InterpolateValue(z, z1, rd1.BottomLeftPoint.x, z2, rd2.BottomLeftPoint.x);
            result.BottomLeftPoint.y = this.InterpolateValue(z, z1, rd1.BottomLeftPoint.y, z2, rd2.BottomLeftPoint.y);

            result.BottomRightPoint.x = this.InterpolateValue(z, z1, rd1.BottomRightPoint.x, z2, rd2.BottomRightPoint.x);
            result.BottomRightPoint.y = this.InterpolateValue(z, z1, rd1.BottomRightPoint.y, z2, rd2.BottomRightPoint.y);

            return result;
        }

        #region Calibration

        /// <summary>
        /// Creates the calibration GUI data.
        /// </summary>
        /// <returns></returns>
        internal CalibrationGuiData CreateCalibrationGuiData(double focusLevel)
        {
            // Enabled only while connected and not deactivated. Auto and manual mode are taken
            // from IsAutoCalibration.
            CalibrationGuiData calibrationGuiData = new CalibrationGuiData(this);
            calibrationGuiData.IsCalibrationEnabled = IsConnected && CameraState != State.ClickAndTeachDeactivated;
            calibrationGuiData.IsAutoCalibrationMode = this.IsAutoCalibration;

            var focusLevels = CalibrationDataSet.GetFocusLevels();
            double topFocusLevel, bottomFocusLevel;
            // Top and bottom levels are reported only when a scan head exists and there are at
            // least two levels; otherwise both are 0.
            if (this.ScanHead != null && focusLevels != null && focusLevels.Count > 1)
            {
                topFocusLevel = focusLevels.First();
                bottomFocusLevel = focusLevels.Last();
            }
            else
            {
                topFocusLevel = 0d;
                bottomFocusLevel = 0d;

            }
            calibrationGuiData.TopFocusLevel = topFocusLevel;
            calibrationGuiData.BottomFocusLevel = bottomFocusLevel;


            CalibrationData calibData;
            // The level in mm is truncated to a µm key, for example 0.5 to 500. When no entry
            // matches, the top level's calibration is used instead.
            var key = (int)(focusLevel * 1000);
            if (CalibrationDataSet._dicCalibrationData.TryGetValue(key, out var value))
            {
                calibData = value;
            }
            else
            {
                // Only an empty set makes TopCalibrationData null. The early return then hands
                // back GUI data with only the enable flags and focus range filled.
                calibData = CalibrationDataSet.TopCalibrationData;
            }

            if (calibData == null)
                return calibrationGuiData;

            calibrationGuiData.IsManualCalibrationMode = !calibrationGuiData.IsAutoCalibrationMode;
            calibrationGuiData.PenIndex = PenNumber - 1;

            calibrationGuiData.StandardMeasure = calibData.StandardMeasure;
            calibrationGuiData.FieldWidthWorldFromCalib = calibData.FieldWidthWorld;
            calibrationGuiData.FieldHeightWorldFromCalib = calibData.FieldHeightWorld;
            calibrationGuiData.FieldWidthWorld = calibData.FieldWidthWorld;
            calibrationGuiData.FieldHeightWorld = calibData.FieldHeightWorld;

            calibrationGuiData.CenterOffsetX = calibData.CenterOffsetWorld.x;
            calibrationGuiData.CenterOffsetY = calibData.CenterOffsetWorld.y;

            // The corners and the pixel sizes come from the live camera state, whereas the sizes,
            // centre offset and wavelength factors come from the chosen calibration entry.
            calibrationGuiData.UpperLeftCornerX = UpperLeftCornerWorld.x;
            calibrationGuiData.UpperLeftCornerY = UpperLeftCornerWorld.y;

            calibrationGuiData.LowerRightCornerX = LowerRightCornerWorld.x;
            calibrationGuiData.LowerRightCornerY = LowerRightCornerWorld.y;

            calibrationGuiData.WaveLengthScaleFactorX = calibData.WaveLengthScaleFactor.x;
            calibrationGuiData.WaveLengthScaleFactorY = calibData.WaveLengthScaleFactor.y;

            calibrationGuiData.PixelWidthWorld = this.PixelWidthWorld;
            calibrationGuiData.PixelHeightWorld = this.PixelHeightWorld;

            calibrationGuiData.ScanHead = this.ScanHead;

            calibrationGuiData.IsCalibrationEnabled = IsConnected && CameraState != State.ClickAndTeachDeactivated;


            calibrationGuiData.CalibrationDataSet = this.CalibrationDataSet;

            // Side effect: stores tile 0 of the chosen calibration in the camera's pointPos
            // fields.
            this.pointPosMiddle = calibData.RectificationDataSet[0].MiddlePoint;
            this.pointPosTopLeft = calibData.RectificationDataSet[0].TopLeftPoint;
            this.pointPosTopRight = calibData.RectificationDataSet[0].TopRightPoint;
            this.pointPosBottomLeft = calibData.RectificationDataSet[0].BottomLeftPoint;
            this.pointPosBottomRight = calibData.RectificationDataSet[0].BottomRightPoint;
            calibrationGuiData.IsTop = true;
            return calibrationGuiData;
        }

        #endregion

        #region Filter

        public static Mat AdjustBrightnessContrast(Mat srcMat, int brightness, int contrast, Mat dstMat = null)
        {
            // When both values are 0, the source instance itself is returned and dstMat is left
            // untouched.
            if (brightness == 0 && contrast == 0)
            {
                return srcMat;
            }

            // Contrast scales exponentially: 0 gives 1, +33.4 gives about 2.72 and −33.4 about
            // 0.37. Brightness is a percentage of 255, so 100 adds 255. For 8-bit images, OpenCV's
            // ConvertTo saturates the result to 0–255. DepthType.Default keeps the source depth.
            double alpha = Math.Exp(contrast / 33.4);

            double beta = brightness * 2.55;

            if (dstMat == null)
            {
                dstMat = new Mat();
            }

            srcMat.ConvertTo(dstMat, DepthType.Default, alpha, beta);
            return dstMat;
        }

        #endregion

        #endregion

        /// <summary>
        /// Example: 1000 world units × 0.1 / 20 = 5 mosaic pixels. The horizontal pixel size is
        /// used for both axes.
        /// </summary>
        public double ConvertWorldLengthToPixelLength(double lengthWorld)
        {
            return lengthWorld * DownscaleFactor / PixelWidthWorld;
        }

        public double ConvertPixelLengthToWorldLength(double lengthPixel)
        {
            return lengthPixel * PixelWidthWorld / DownscaleFactor;
        }

        #region 4.3 Rectification

        public Mat Rectify(dvec3 pointWorld, Mat srcMat)
        {
            // No calibration or no image returns the input unchanged, so callers may rectify
            // unconditionally.
            if (this.CalibrationDataSet == null || CalibrationDataSet._dicCalibrationData == null || this.CalibrationDataSet.Count == 0 || srcMat == null)
            {
                return srcMat;
            }

            // We need to take the corresponding rectification data tile into account - 
            // based on the position of the scan head in the scan field.
            var rectData = this.InterpolateBetweenMeasuredRectificationPoints(pointWorld.xy);

            double ocx = 0;
            double ocy = 0;

            // The measured corners for this scan position, scaled from normalized coordinates to
            // full-sensor pixels. ocx and ocy are zero.
            var srcPointTopLeft = new PointF((float)(rectData.TopLeftPoint.x * FieldWidthPixel + ocx), (float)(rectData.TopLeftPoint.y * FieldHeightPixel + ocy));
            var srcPointTopRight = new PointF((float)(rectData.TopRightPoint.x * FieldWidthPixel + ocx), (float)(rectData.TopRightPoint.y * FieldHeightPixel + ocy));
            var srcPointBottomRight = new PointF((float)(rectData.BottomRightPoint.x * FieldWidthPixel + ocx), (float)(rectData.BottomRightPoint.y * FieldHeightPixel + ocy));
            var srcPointBottomLeft = new PointF((float)(rectData.BottomLeftPoint.x * FieldWidthPixel + ocx), (float)(rectData.BottomLeftPoint.y * FieldHeightPixel + ocy));

            // The target is the default, undistorted corner layout. The transform maps where the
            // marks appear to where they should be.
            var rectCalDefault = new RectificationData();
            var destPointTopLeft = new PointF((float)(rectCalDefault.TopLeftPoint.x * FieldWidthPixel + ocx), (float)(rectCalDefault.TopLeftPoint.y * FieldHeightPixel + ocy));
            var destPointTopRight = new PointF((float)(rectCalDefault.TopRightPoint.x * FieldWidthPixel + ocx), (float)(rectCalDefault.TopRightPoint.y * FieldHeightPixel + ocy));
            var destPointBottomRight = new PointF((float)(rectCalDefault.BottomRightPoint.x * FieldWidthPixel + ocx), (float)(rectCalDefault.BottomRightPoint.y * FieldHeightPixel + ocy));
            var destPointBottomLeft = new PointF((float)(rectCalDefault.BottomLeftPoint.x * FieldWidthPixel + ocx), (float)(rectCalDefault.BottomLeftPoint.y * FieldHeightPixel + ocy));


            PointF[] srcPoints = [ srcPointTopLeft, srcPointTopRight,
                    srcPointBottomRight, srcPointBottomLeft ];

            PointF[] destPoints = [ destPointTopLeft, destPointTopRight,
                    destPointBottomRight, destPointBottomLeft ];

            // Four point pairs define the 3 × 3 homography. The source and destination order must
            // match exactly.
            Mat transformMat = CvInvoke.GetPerspectiveTransform(srcPoints, destPoints);


            // The correction is re-centred on the middle of srcMat, so that point stays fixed and
            // the frame does not drift.
            PointF rotationCenter = new PointF((float)(srcMat.Cols / (float)2 + ocx), (float)((srcMat.Rows / (float)2) + ocy));
            Mat transformMatWithRotation = CalcPerspectiveMatWithRotation(transformMat, rotationCenter);


            Mat rectifiedMat = new Mat();
            // The output keeps the input size, so areas pulled in from outside the frame are
            // filled by OpenCV's default black border.
            CvInvoke.WarpPerspective(srcMat, rectifiedMat, transformMatWithRotation, srcMat.Size);

            return rectifiedMat;
        }

        /// <summary>
        /// Bilinear blend of the four tiles around the position. The tile pair in the centre row is
        /// blended by |x| / w, the outer row likewise, and then both are blended by |y| / h. For
        /// example, with the centre at x = 0 and the right tile at 30000, x = 15000 gives 0.5.
        /// Beyond the outer tiles the ratio exceeds 1 and extrapolates.
        /// </summary>
        protected RectificationData InterpolateBetweenMeasuredRectificationPoints(dvec2 tileCenterPosWorld)
        {
            // The enum values are used as indices into both the position list and
            // RectificationDataSet, so their order must match that list.
            GetRectificationTilePositionEnumsFromScanHeadPos(tileCenterPosWorld, out RectificationPositionEnum toTopLeft, out RectificationPositionEnum toTopRight, out RectificationPositionEnum toBottomLeft, out RectificationPositionEnum toBottomRight);

            var positions = this.GetRectificationCalibrationTilePositions();
            var posTopLeft = positions[(int)toTopLeft];
            var posTopRight = positions[(int)toTopRight];
            var posBottomLeft = positions[(int)toBottomLeft];

            double w = Math.Abs(posTopRight.x - posTopLeft.x);
            double h = Math.Abs(posBottomLeft.y - posTopLeft.y);
            var ratio = new dvec2(Math.Abs(tileCenterPosWorld.x) / w, Math.Abs(tileCenterPosWorld.y) / h);

            if (this.CalibrationDataSet == null)
                throw new ApplicationException("No rectification data at hand!");

            var rdTopLeft = this.RectificationDataSet[(int)toTopLeft];
            var rdTopRight = this.RectificationDataSet[(int)toTopRight];
            var rdBottomLeft = this.RectificationDataSet[(int)toBottomLeft];
            var rdBottomRight = this.RectificationDataSet[(int)toBottomRight];

            // "Top" here is the row that contains the centre tile and "bottom" the outer row, not
            // the screen direction.
            var combinedRdTop = InterpolateBetweenRectificationData(rdTopLeft, rdTopRight, ratio.x);
            var combinedRdBottom = InterpolateBetweenRectificationData(rdBottomLeft, rdBottomRight, ratio.x);
            var combinedRdMiddle = InterpolateBetweenRectificationData(combinedRdTop, combinedRdBottom, ratio.y);
            return combinedRdMiddle;
        }


        /// <summary>
        /// Picks the quadrant: the centre tile, its horizontal neighbour, its vertical neighbour
        /// and the diagonal one. x = 0 counts as right, and on the right half y = 0 counts as up,
        /// so the origin uses the upper-right quadrant.
        /// </summary>
        private void GetRectificationTilePositionEnumsFromScanHeadPos(dvec2 pointPixel, out RectificationPositionEnum toTopLeft, out RectificationPositionEnum toTopRight, out RectificationPositionEnum toBottomLeft, out RectificationPositionEnum toBottomRight)
        {
            if (pointPixel.x >= 0)
            {
                if (pointPixel.y >= 0)
                {
                    toTopLeft = RectificationPositionEnum.MiddleMiddle;
                    toTopRight = RectificationPositionEnum.MiddleRight;
                    toBottomLeft = RectificationPositionEnum.TopMiddle;
                    toBottomRight = RectificationPositionEnum.TopRight;
                }
                else
                {
                    toTopLeft = RectificationPositionEnum.MiddleMiddle;
                    toTopRight = RectificationPositionEnum.MiddleRight;
                    toBottomLeft = RectificationPositionEnum.BottomMiddle;
                    toBottomRight = RectificationPositionEnum.BottomRight;
                }
            }
            else
            {
                if (pointPixel.y < 0)
                {
                    toTopLeft = RectificationPositionEnum.MiddleMiddle;
                    toTopRight = RectificationPositionEnum.MiddleLeft;
                    toBottomLeft = RectificationPositionEnum.BottomMiddle;
                    toBottomRight = RectificationPositionEnum.BottomLeft;
                }
                else
                {
                    toTopLeft = RectificationPositionEnum.MiddleMiddle;
                    toTopRight = RectificationPositionEnum.MiddleLeft;
                    toBottomLeft = RectificationPositionEnum.TopMiddle;
                    toBottomRight = RectificationPositionEnum.TopLeft;
                }
            }
        }

        /// <summary>
        /// Computes the world centres of the nine rectification tiles in the order of the existing
        /// index comment. ScanHead is dereferenced, so a head must be set.
        /// </summary>
        public List<dvec2> GetRectificationCalibrationTilePositions()
        {
            var posXHeadMM = 0.0;
            var posYHeadMM = 0.0;
            var fieldWidthMM = this.ScanHead.FieldSize.x;
            var fieldHeightMM = this.ScanHead.FieldSize.y;

            dmat4 fieldTransformation = this.ScanHead.GetFieldTransformation();

            // With a workspace configured, the workspace size is used and all centres shift by the
            // workspace offset mapped through the head's field transformation. The size is capped
            // at the scan field below.
            if (this.WorkspaceConfiguration != null)
            {
                fieldWidthMM = WorkspaceConfiguration.Workspace.Size.x;
                fieldHeightMM = WorkspaceConfiguration.Workspace.Size.y;
                var pt = new dvec4(WorkspaceConfiguration.Workspace.Offset, 1) ;
                pt = fieldTransformation * pt;
                posXHeadMM = pt.x;
                posYHeadMM = pt.y;
            }

            // Each centre is inset 0.6 camera widths from the edge. For example, a field width of
            // 100000 and a camera width of 40000 give half-width 50000 and inset 24000, so the
            // left and right columns sit at ±26000. A tile then ends 0.1 camera widths inside the
            // field.
            var rectDataOffsetXmm = (double)this.FieldWidthWorld * 1.2 / 2;
            var rectDataOffsetYmm = (double)this.FieldHeightWorld * 1.2 / 2;

            // Workspace size or scanfield size in general.
            var mcx = fieldWidthMM < this.ScanHead.FieldSize.x ? fieldWidthMM / 2 : this.ScanHead.FieldSize.x / 2;
            var mcy = fieldHeightMM < this.ScanHead.FieldSize.y ? fieldHeightMM / 2 : this.ScanHead.FieldSize.y / 2;

            // Get the coordinates of each tile relative to the head position.
            var upperLeft = new dvec2(-mcx + rectDataOffsetXmm + posXHeadMM, mcy - rectDataOffsetYmm + posYHeadMM);
            var middleUp = new dvec2(0 + posXHeadMM, mcy - rectDataOffsetYmm + posYHeadMM);
            var upperRight = new dvec2(mcx - rectDataOffsetXmm + posXHeadMM, mcy - rectDataOffsetYmm + posYHeadMM);
            var middleLeft = new dvec2(-mcx + rectDataOffsetXmm + posXHeadMM, 0 + posYHeadMM);
            var middlePoint = new dvec2(0 + posXHeadMM, 0 + posYHeadMM);
            var middleRight = new dvec2(mcx - rectDataOffsetXmm + posXHeadMM, 0 + posYHeadMM);
            var lowerLeft = new dvec2(-mcx + rectDataOffsetXmm + posXHeadMM, -mcy + rectDataOffsetYmm + posYHeadMM);
            var lowerMiddle = new dvec2(0 + posXHeadMM, -mcy + rectDataOffsetYmm + posYHeadMM);
            var lowerRight = new dvec2(mcx - rectDataOffsetXmm + posXHeadMM, -mcy + rectDataOffsetYmm + posYHeadMM);

            /* the lower left tile becomes 0 and is counted from left to right and from bottom to top.
             * The middle tile of the scan field is the 4th tile.
             * The top right tile is the 8th tile
             */

            var positions = new List<dvec2>(9){ lowerLeft,
            lowerMiddle,
            lowerRight,
            middleLeft,
            middlePoint,
            middleRight,
            upperLeft,
            middleUp,
            upperRight};
            return positions;
        }

        /// <summary>
        /// Linear blend of each point. A ratio of 0 gives rd1, 1 gives rd2, 0.5 gives the midpoint.
        /// The result is a new object with every point overwritten by the initializer.
        /// </summary>
        protected RectificationData InterpolateBetweenRectificationData(RectificationData rd1, RectificationData rd2, double ratio)
        {
            dvec2 diffMiddle = rd2.MiddlePoint - rd1.MiddlePoint;
            dvec2 diffTopLeft = rd2.TopLeftPoint - rd1.TopLeftPoint;
            dvec2 diffTopRight = rd2.TopRightPoint - rd1.TopRightPoint;
            dvec2 diffBottomLeft = rd2.BottomLeftPoint - rd1.BottomLeftPoint;
            dvec2 diffBottomRight = rd2.BottomRightPoint - rd1.BottomRightPoint;

            dvec2 interpolatedMiddle = rd1.MiddlePoint + (diffMiddle * ratio);
            dvec2 interpolatedTopLeft = rd1.TopLeftPoint + (diffTopLeft * ratio);
            dvec2 interpolatedTopRight = rd1.TopRightPoint + (diffTopRight * ratio);
            dvec2 interpolatedBottomLeft = rd1.BottomLeftPoint + (diffBottomLeft * ratio);
            dvec2 interpolatedBottomRight = rd1.BottomRightPoint + (diffBottomRight * ratio);

            RectificationData result = new RectificationData() {
                MiddlePoint = interpolatedMiddle,
                TopLeftPoint = interpolatedTopLeft,
                TopRightPoint = interpolatedTopRight,
                BottomLeftPoint = interpolatedBottomLeft,
                BottomRightPoint = interpolatedBottomRight,
            };
            return result;
        }

        /// <summary>
        /// Builds T(+c) · P · T(−c), so the perspective acts about the centre c. It then measures
        /// where c lands and prepends a translation that moves it back, so the centre maps onto
        /// itself.
        /// </summary>
        private Mat CalcPerspectiveMatWithRotation(Mat perspectiveMat, PointF rotationCenterPoint)
        {
            Mat beforeRotatioMat = new Mat(3, 3, DepthType.Cv64F, 1);
            SetRotMatElement(beforeRotatioMat, 0, 0, 1);
            SetRotMatElement(beforeRotatioMat, 0, 1, 0);
            SetRotMatElement(beforeRotatioMat, 0, 2, -rotationCenterPoint.X);
            SetRotMatElement(beforeRotatioMat, 1, 0, 0);
            SetRotMatElement(beforeRotatioMat, 1, 1, 1);
            SetRotMatElement(beforeRotatioMat, 1, 2, -rotationCenterPoint.Y);
            SetRotMatElement(beforeRotatioMat, 2, 0, 0);
            SetRotMatElement(beforeRotatioMat, 2, 1, 0);
            SetRotMatElement(beforeRotatioMat, 2, 2, 1);

            Mat afterRotatioMat = new Mat(3, 3, DepthType.Cv64F, 1);
            SetRotMatElement(afterRotatioMat, 0, 0, 1);
            SetRotMatElement(afterRotatioMat, 0, 1, 0);
            SetRotMatElement(afterRotatioMat, 0, 2, rotationCenterPoint.X);
            SetRotMatElement(afterRotatioMat, 1, 0, 0);
            SetRotMatElement(afterRotatioMat, 1, 1, 1);
            SetRotMatElement(afterRotatioMat, 1, 2, rotationCenterPoint.Y);
            SetRotMatElement(afterRotatioMat, 2, 0, 0);
            SetRotMatElement(afterRotatioMat, 2, 1, 0);
            SetRotMatElement(afterRotatioMat, 2, 2, 1);


            // CalcAndCallMixMat(a, b) returns the product a · b, so mixedMat2 applies the shift to
            // the origin first and the shift back last.
            Mat mixedMat1 = CalcAndCallMixMat(afterRotatioMat, perspectiveMat);
            Mat mixedMat2 = CalcAndCallMixMat(mixedMat1, beforeRotatioMat);


            PointF[] srcPointsOriginal = [ rotationCenterPoint ];
            var dstPointObj = CvInvoke.PerspectiveTransform(srcPointsOriginal, mixedMat2);


            // The perspective moved the centre. This delta is removed by prepending the opposite
            // translation.
            var deltaOfRotationCenter = new PointF(dstPointObj[0].X - rotationCenterPoint.X, dstPointObj[0].Y - rotationCenterPoint.Y);

            Mat afterRotatioMat2 = new Mat(3, 3, DepthType.Cv64F, 1);
            SetRotMatElement(afterRotatioMat2, 0, 0, 1);
            SetRotMatElement(afterRotatioMat2, 0, 1, 0);
            SetRotMatElement(afterRotatioMat2, 0, 2, -deltaOfRotationCenter.X);
            SetRotMatElement(afterRotatioMat2, 1, 0, 0);
            SetRotMatElement(afterRotatioMat2, 1, 1, 1);
            SetRotMatElement(afterRotatioMat2, 1, 2, -deltaOfRotationCenter.Y);
            SetRotMatElement(afterRotatioMat2, 2, 0, 0);
            SetRotMatElement(afterRotatioMat2, 2, 1, 0);
            SetRotMatElement(afterRotatioMat2, 2, 2, 1);

            Mat mixedMat3 = CalcAndCallMixMat(afterRotatioMat2, mixedMat2);
            // Dividing the homography by its [2, 2] element does not change the mapping, because
            // homogeneous coordinates are scale-invariant.
            double val22 = (double)mixedMat3.GetData(true).GetValue(2, 2);
            CvInvoke.Multiply(mixedMat3, new ScalarArray(1 / val22), mixedMat3);

            //To avoid precision problem. say value nearby
            SetRotMatElement(mixedMat3, 2, 2, 1);

            return mixedMat3;
        }

        /// <summary>
        /// Writes one element through a one-hot 3 × 3 mask, so it only works on 3 × 3 matrices.
        /// </summary>
        private void SetRotMatElement(Mat mat, int row, int col, double value)
        {
            Matrix<byte> mtx00 = new Matrix<byte>(3, 3);
            mtx00.Data[row, col] = 1;
            mat.SetTo(new MCvScalar(value), mtx00);
        }

        /// <summary>
        /// A plain 3 × 3 product m1 · m2 for Cv64F matrices. When points are transformed, m2 acts
        /// first.
        /// </summary>
        private Mat CalcAndCallMixMat(Mat mixMat1, Mat mixMat2)
        {
            double val00m1 = (double)mixMat1.GetData(true).GetValue(0, 0);
            double val01m1 = (double)mixMat1.GetData(true).GetValue(0, 1);
            double val02m1 = (double)mixMat1.GetData(true).GetValue(0, 2);
            double val10m1 = (double)mixMat1.GetData(true).GetValue(1, 0);
            double val11m1 = (double)mixMat1.GetData(true).GetValue(1, 1);
            double val12m1 = (double)mixMat1.GetData(true).GetValue(1, 2);
            double val20m1 = (double)mixMat1.GetData(true).GetValue(2, 0);
            double val21m1 = (double)mixMat1.GetData(true).GetValue(2, 1);
            double val22m1 = (double)mixMat1.GetData(true).GetValue(2, 2);

            double val00m2 = (double)mixMat2.GetData(true).GetValue(0, 0);
            double val01m2 = (double)mixMat2.GetData(true).GetValue(0, 1);
            double val02m2 = (double)mixMat2.GetData(true).GetValue(0, 2);
            double val10m2 = (double)mixMat2.GetData(true).GetValue(1, 0);
            double val11m2 = (double)mixMat2.GetData(true).GetValue(1, 1);
            double val12m2 = (double)mixMat2.GetData(true).GetValue(1, 2);
            double val20m2 = (double)mixMat2.GetData(true).GetValue(2, 0);
            double val21m2 = (double)mixMat2.GetData(true).GetValue(2, 1);
            double val22m2 = (double)mixMat2.GetData(true).GetValue(2, 2);

            Mat destMat = new Mat(3, 3, DepthType.Cv64F, 1);
            SetRotMatElement(destMat, 0, 0,
                         val00m1 * val00m2 + val01m1 * val10m2 + val02m1 * val20m2);
            SetRotMatElement(destMat, 0, 1,
                         val00m1 * val01m2 + val01m1 * val11m2 + val02m1 * val21m2);
            SetRotMatElement(destMat, 0, 2,
                         val00m1 * val02m2 + val01m1 * val12m2 + val02m1 * val22m2);
            SetRotMatElement(destMat, 1, 0,
                         val10m1 * val00m2 + val11m1 * val10m2 + val12m1 * val20m2);
            SetRotMatElement(destMat, 1, 1,
                         val10m1 * val01m2 + val11m1 * val11m2 + val12m1 * val21m2);
            SetRotMatElement(destMat, 1, 2,
                         val10m1 * val02m2 + val11m1 * val12m2 + val12m1 * val22m2);
            SetRotMatElement(destMat, 2, 0,
                         val20m1 * val00m2 + val21m1 * val10m2 + val22m1 * val20m2);
            SetRotMatElement(destMat, 2, 1,
                         val20m1 * val01m2 + val21m1 * val11m2 + val22m1 * val21m2);
            SetRotMatElement(destMat, 2, 2,
                         val20m1 * val02m2 + val21m1 * val12m2 + val22m1 * val22m2);

            return destMat;
        }

        /// <summary>
        /// Only for Cv64F matrices; any other depth makes the cast to double[,] throw
        /// InvalidCastException.
        /// </summary>
        public static double GetMatElement(Mat mat, int row, int col)
        {
            var data = mat.GetData(true);
            return ((double[,])data)[row, col];
        }

        /// <summary>
        /// The inverse of ConvertScanFieldWorldToPixel. For example, with a field width of 100000
        /// and 500 mosaic columns, pixel 250 maps to world x = 0, and row 0 maps to y = +H/2.
        /// </summary>
        public dvec2 ConvertScanFieldPixelToWorld(dvec2 pointPixel)
        {
            var sizePixel = GetScanFieldSizePixel();
            var ptPixel = pointPixel;

            double widthInWorld = this.ScanHead.FieldSize.x;
            double heightInWorld = this.ScanHead.FieldSize.y;


            double x = (widthInWorld * ptPixel.x) / sizePixel.x;
            double y = (heightInWorld * ptPixel.y) / sizePixel.y;

            var xAbsolute = x - (widthInWorld / 2);

            // Flips the row direction so that the top row maps to the largest world y.
            y = heightInWorld - y - (heightInWorld / 2);

            return new dvec2(xAbsolute, y);
        }

        /// <summary>
        /// Maps a centred world point to mosaic pixels using the full pixel count, not count − 1.
        /// For example, x = 0 in a 500-column mosaic gives 250.
        /// </summary>
        public dvec2 ConvertScanFieldWorldToPixel(dvec2 pointWorld)
        {
            var ptWorld = pointWorld;
            var sizePixel = GetScanFieldSizePixel();
            double widthInWorld = this.ScanHead.FieldSize.x;
            double heightInWorld = this.ScanHead.FieldSize.y;


            double xPixel = ((ptWorld.x + (widthInWorld / 2)) / widthInWorld) * sizePixel.x;
            double yPixel = ((heightInWorld / 2) - ptWorld.y) / heightInWorld * sizePixel.y;


            return new dvec2(xPixel, yPixel);
        }

        /// <summary>
        /// Converts the centre offset to a fraction of the field and applies it to the given
        /// rectangle. For example, an offset of 1000 in a width of 40000 on an 800-wide rectangle
        /// gives x = 420. Because screen y grows downward, a positive world offset moves the point
        /// up.
        /// </summary>
        public System.Windows.Point FieldImageCenterInPixel(System.Windows.Rect rt)
        {
            double percOff_x = CenterOffsetWorld.x / FieldWidthWorld;
            double percOff_y = CenterOffsetWorld.y / FieldHeightWorld;

            var x = rt.Width * percOff_x + rt.Width / 2;
            var y = rt.Height / 2 - rt.Height * percOff_y;
            return new System.Windows.Point(x, y);
        }

        /// <summary>
        /// The centre offset as a pixel shift at the current DownscaleFactor, with y negated by
        /// ConvertWorldToPixel.
        /// </summary>
        [JsonIgnore]
        public dvec2 CenterOffsetPixel =>
            // Calculate delta if _centerOffsetWorld is set
            ConvertWorldToPixel(CenterOffsetWorld, DownscaleFactor);


        #endregion

        /// <summary>
        /// Without a connection, a warning is logged and null is returned. LastTakenImage then
        /// keeps its previous frame.
        /// </summary>
        private Mat TakePictureMatInternal(bool isRectify, bool isCrossHair, double crossHairSize, double crossHairThickness, Color crossHairColor, double scale = 0)
        {
            if (IsConnected)
            {
                LastTakenImage = this.TakePictureMat(isRectify, isCrossHair, crossHairSize, crossHairThickness, crossHairColor, scale);
                return LastTakenImage;
            }
            else
            {
                Logger.Warn("Take picture not possible. Device " + PluginMetadata.ShortLabel + " not connected.");
                return null;
            }
        }

        public abstract void StartStreaming();

        public abstract void StopStreaming();

        /// <summary>
        /// Implemented per camera. The scale is passed through unchanged;
        /// CreateDownscaledTakenPicture treats 0 or less as the default factor.
        /// </summary>
        public abstract Mat TakePictureMat(bool isRectify, bool isCrossHair, double crossHairSize, double crossHairThickness, Color crossHairColor, double scale = 0);

        /// <summary>
        /// Each …OnCamera hook reports success. The public Set… wrappers change the cached property
        /// only when the hook returns true.
        /// </summary>
        protected abstract bool SetGainOnCamera(double gain);

        protected abstract bool SetIsAutoGainOnCamera(bool isAutoGain);

        protected abstract bool SetExposureTimeOnCamera(double exposureTime);

        protected abstract bool SetIsAutoExposureOnCamera(bool isAutoExposure);

        protected abstract bool SetIsAutoBrightnessOnCamera(bool isAutoBrightness);

        protected abstract bool SetIsCombinePixelsOnCamera(bool isCombinePixels, bool isAveragePixels);

        public abstract void CalcReducedWidthHeightAndOffsets(int wantedWidth, int wantedHeight, out int w, out int h, out int x, out int y);

        /// <summary>
        /// Gets a region in pixels to cut a region of interest.
        /// If ignoreRotation is set to true: The angle is counted as 0° (no transformation based on angle is executed)
        /// </summary>
        /// <returns></returns>
        public (Rectangle firstRect, Rectangle secondRect, Rotation rotation) GetRegionInPixel(WorkspaceRegion regionOfInterest, bool ignoreRotation = false)
        {
            var roiWidthHeightmm = regionOfInterest.SizeWorld;

            var scanfieldPixelSize = GetScanFieldSizePixel();
            var scanfieldRectFirst = new Rectangle(0, 0, (int)scanfieldPixelSize.x, (int)scanfieldPixelSize.y);


            dvec3 roiCenterInScanfieldWorld = regionOfInterest.CenterInScanFieldWorld;

            // The ROI centre is mapped through the same transformations as the tiles, so it lands
            // on the matching mosaic pixels. With ignoreRotation set, the identity is used and
            // rotation is treated as 0.
            var fieldTransformation = FieldTrafo * ProcessTrafo;

            if (ignoreRotation)
            {
                fieldTransformation = dmat4.Identity;
            }

            dvec2 roiCenterInScanfieldWorldFieldTransTo, roiCenterInScanfieldPixel;
            {
                var WorldPosTransTmp = (fieldTransformation * new dvec4(roiCenterInScanfieldWorld.xy, 0, 1));
                roiCenterInScanfieldWorldFieldTransTo = WorldPosTransTmp.xy;
                roiCenterInScanfieldPixel = ConvertWorldPosToPixelPos(roiCenterInScanfieldWorldFieldTransTo);
            }



            {
                // The ROI size goes through ConvertWorldToPixel, which negates y. The height sign
                // is therefore flipped back, and 1 is added before truncation so the rectangle
                // covers the ROI.
                var roiWHForPixel = ConvertWorldToPixel(roiWidthHeightmm, DownscaleFactor);
                var w = (int)(roiWHForPixel.x + 1);
                var h = (int)(-roiWHForPixel.y + 1);


                OBNELIN.Marker.VectorGraphicElement.Utils.GetScaleAbsRotation(fieldTransformation, out var scale, out var rotRad);
                // Brings the angle into [0, 2π) for angles down to −2π. For example, −π/2 becomes
                // 3π/2, which selects Rot270.
                var rotRad0InTwoPi = (rotRad + 2 * Math.PI) % (2 * Math.PI);

                // The field check uses the untransformed ROI in scan-field world coordinates. Any
                // part outside the half field size returns an empty first rectangle, which
                // GetRegionMat and CutRegionMat show as an error image.
                if (roiCenterInScanfieldWorld.x - roiWidthHeightmm.x / 2 < -ScanHead.FieldSize.x / 2 ||
                    roiCenterInScanfieldWorld.x + roiWidthHeightmm.x / 2 > ScanHead.FieldSize.x / 2 ||
                    roiCenterInScanfieldWorld.y - roiWidthHeightmm.y / 2 < -ScanHead.FieldSize.y / 2 ||
                    roiCenterInScanfieldWorld.y + roiWidthHeightmm.y / 2 > ScanHead.FieldSize.y / 2)
                {
                    return (Rectangle.Empty, scanfieldRectFirst, Rotation.Rot0);
                }


                Rotation rotation;
                dvec2 rectPos; // This is the offset

                // Rounds to the nearest quarter turn. Angles from 45° to 135° (exclusive) give
                // Rot90, 135° to 225° give Rot180, and 225° to 315° give Rot270; exactly 45° stays
                // Rot0. For quarter and three-quarter turns, width and height are swapped because
                // the region lies sideways in the mosaic.
                if (rotRad0InTwoPi > Math.PI / 4 && rotRad0InTwoPi < Math.PI / 4 * 3)
                {
                    rotation = Rotation.Rot90;
                    (w, h) = (h, w);
                    rectPos = new dvec2(roiCenterInScanfieldPixel.x - w / 2f, roiCenterInScanfieldPixel.y - h / 2f);
                }
                else if (rotRad0InTwoPi >= Math.PI / 4 * 3 && rotRad0InTwoPi < Math.PI / 4 * 5)
                {
                    rotation = Rotation.Rot180;
                    rectPos = new dvec2(roiCenterInScanfieldPixel.x - w / 2f, roiCenterInScanfieldPixel.y - h / 2f);
                }
                else if (rotRad0InTwoPi >= Math.PI / 4 * 5 && rotRad0InTwoPi < Math.PI / 4 * 7)
                {
                    rotation = Rotation.Rot270;
                    (w, h) = (h, w);
                    rectPos = new dvec2(roiCenterInScanfieldPixel.x - w / 2f, roiCenterInScanfieldPixel.y - h / 2f);
                }
                else
                {
                    rotation = Rotation.Rot0;
                    rectPos = new dvec2(roiCenterInScanfieldPixel.x - w / 2f, roiCenterInScanfieldPixel.y - h / 2f);
                }
                // The position is clamped at 0 on the left and top only. The second rectangle is
                // always the whole mosaic.
                var roiRectPxX = (int)Math.Round(rectPos.x);
                var roiRectPxY = (int)Math.Round(rectPos.y);
                roiRectPxX = roiRectPxX < 0 ? 0 : roiRectPxX;
                roiRectPxY = roiRectPxY < 0 ? 0 : roiRectPxY;
                Rectangle roiRectPxFirst = new Rectangle(roiRectPxX, roiRectPxY, w, h);

                return (roiRectPxFirst, scanfieldRectFirst, rotation);
            }
        }

        /// <summary>
        /// Crops the WorkspaceRegion from the Scanfieldimage.
        /// </summary>
        /// <returns>Cropped Mat</returns>
        public Mat GetRegionMat(WorkspaceRegion regionOfInterest)
        {
            Rectangle rectFirst = GetRegionInPixel(regionOfInterest).firstRect;

            // An ROI outside the scan field gives a white 400 × 200 BGR image with the message in
            // red, since BGR (0, 0, 255) is red.
            if (rectFirst.IsEmpty)
            {
                var resultMat = new Mat(new Size(400, 200), DepthType.Cv8U, 3);
                resultMat.SetTo(new MCvScalar(255, 255, 255));

                CvInvoke.PutText(resultMat, Strings.RegionNotOnScanfieldString, new Point(10, 114), FontFace.HersheyComplex, 1.9d, new MCvScalar(0, 0, 255), 2, LineType.AntiAlias, false);

                return resultMat;
            }

            // No mosaic yet gives a plain white placeholder of the same size.
            if (this.ScanFieldImage == null)
            {
                var resultMat = new Mat(new Size(400, 200), DepthType.Cv8U, 3);
                resultMat.SetTo(new MCvScalar(255, 255, 255));

                return resultMat;
            }

            Debug($"{nameof(GetRegionMat)}:\r\n\tregionOfInterest.CenterInWorkspaceWorld:{regionOfInterest.CenterInWorkspaceWorld}\r\n\tregionOfInterest.SizeWorld: {regionOfInterest.SizeWorld}\r\n\tregionOfInterest.WorkspaceScanfieldOffset:{regionOfInterest.WorkspaceScanfieldOffset}\r\n\trectFirst:{rectFirst}");


            // CutRegionMat calls GetRegionInPixel again, so the region is computed twice for the
            // same ROI.
            return CutRegionMat(ScanFieldImage, regionOfInterest);
        }

        /// <summary>
        /// Cuts a region from given mat.
        /// </summary>
        /// <returns>Cropped Mat</returns>
        public Mat CutRegionMat(Mat sourceMat, WorkspaceRegion regionOfInterest)
        {
            var (firstRect, secondRect, rotation) = GetRegionInPixel(regionOfInterest);

            if (firstRect == Rectangle.Empty)
            {
                Mat resultMat = new Mat(new Size(400, 200), DepthType.Cv8U, 3);
                resultMat.SetTo(new MCvScalar(255, 255, 255));

                CvInvoke.PutText(resultMat, Strings.RegionNotOnScanfieldString, new Point(10, 114), FontFace.HersheyComplex, 1.9d, new MCvScalar(0, 0, 255), 2, LineType.AntiAlias, false);

                return resultMat;
            }

            if (sourceMat == null)
            {
                Mat resultMat = new Mat(new Size(400, 200), DepthType.Cv8U, 3);
                resultMat.SetTo(new MCvScalar(255, 255, 255));

                return resultMat;
            }

            // An unrotated region is cloned, so the result does not share memory with the mosaic.
            // Any other angle goes through RotateAndCutMat before the quarter-turn step.
            Mat destMat = regionOfInterest.Angle == 0 ? new Mat(sourceMat, firstRect).Clone() : RotateAndCutMat(sourceMat, firstRect, regionOfInterest.Angle);
            // The quarter-turn rotation found by GetRegionInPixel is applied in place to the cut
            // region.
            RotateStep90(destMat, rotation);

            return destMat;
        }

        /// <summary>
        /// Cuts an area rotated by angle degrees: it takes the bounding box of the rotated
        /// rectangle, turns it back by −angle, and cuts the centred window. A zero width or height
        /// returns null.
        /// </summary>
        private Mat RotateAndCutMat(Mat src, Rectangle wantedRect, double angle)
        {
            if (wantedRect.Width == 0 || wantedRect.Height == 0)
            {
                return null;
            }

            // Four extra pixels give a margin, so interpolation at the edges of the rotated cut
            // does not enter the final window. The margin is removed again at the end.
            int enlargePixel = 4;
            wantedRect.Width += enlargePixel;
            wantedRect.Height += enlargePixel;

            var pointCenter = new PointF((wantedRect.X + wantedRect.Width / 2.0f), (wantedRect.Y + wantedRect.Height / 2.0f));
            var rotRect = new RotatedRect(pointCenter, new SizeF(wantedRect.Size), -(float)angle);

            // The axis-aligned box around the rotated rectangle. Only its right and bottom edges
            // are clamped to the source.
            var minAreaRect = rotRect.MinAreaRect();

            if (minAreaRect.X + minAreaRect.Width > src.Width)
            {
                minAreaRect.Width = src.Width - minAreaRect.X;
            }
            if (minAreaRect.Y + minAreaRect.Height > src.Height)
            {
                minAreaRect.Height = src.Height - minAreaRect.Y;
            }

            // Cloned so that rotating the cut in place cannot write into the source image.
            var cuttedMat = new Mat(src, minAreaRect).Clone();

            // RotateMat also enlarges the canvas to the rotated bounds, so no corners are lost.
            RotateMat(ref cuttedMat, -angle);

            var cuttedMatPointCenter = new PointF(cuttedMat.Width / 2.0f, cuttedMat.Height / 2.0f);

            float halfDiffWidth = wantedRect.Width / 2.0f;
            float halfDiffHeight = wantedRect.Height / 2.0f;

            float newLeftX = cuttedMatPointCenter.X - halfDiffWidth;
            float newTopY = cuttedMatPointCenter.Y - halfDiffHeight;

            // Example: a 120 × 80 rotated cut and a wanted area of 104 × 54, margin included. The
            // centre is (60, 40), so left = 60 − 52 + 2 = 10 and top = 40 − 27 + 2 = 15, which
            // gives the rectangle (10, 15, 100, 50).
            int wantedWidth = wantedRect.Width > cuttedMat.Width ? cuttedMat.Width : wantedRect.Width;
            int wantedHeight = wantedRect.Height > cuttedMat.Height ? cuttedMat.Height : wantedRect.Height;
            wantedWidth -= enlargePixel;
            wantedHeight -= enlargePixel;
            newLeftX += enlargePixel / 2;
            newTopY += enlargePixel / 2;
            var newRect = new Rectangle((int)Math.Round(newLeftX), (int)Math.Round(newTopY), wantedWidth, wantedHeight);

            // Returns an ROI view into cuttedMat, not a copy.
            var trim = new Mat(cuttedMat, newRect);
            return trim;
        }

        public static void RotateMat(ref Mat src, double angle)
        {
            // Rotates about the image centre by angle degrees, where OpenCV treats positive values
            // as counter-clockwise. The output is resized to the rotated bounds and replaces src
            // through the ref parameter.
            PointF src_center = new PointF(src.Cols / 2.0f, src.Rows / 2.0f);
            Mat rot_mat = new Mat();

            CvInvoke.GetRotationMatrix2D(src_center, angle, 1.0f, rot_mat);

            //determine bounds of rotated image
            Rectangle bounds = new RotatedRect(new PointF(0, 0), src.Size, (float)angle).MinAreaRect();

            //SET missing matrix values

            SetMatElement(rot_mat, 0, 2, GetMatElement(rot_mat, 0, 2) + (bounds.Width / 2.0f) - src.Width / 2.0f);
            // Shifts the rotation so that the centre of the source moves to the centre of the new
            // bounds. For example, a 200 × 100 image turned 90° gets bounds of about 100 × 200, so
            // x shifts by −50 and y by +50.
            SetMatElement(rot_mat, 1, 2, GetMatElement(rot_mat, 1, 2) + (bounds.Height / 2.0f) - src.Height / 2.0f);

            CvInvoke.WarpAffine(src, src, rot_mat, bounds.Size);

        }

        /// <summary>
        /// Only valid for single-channel 8-bit matrices; GetData returns a different array shape
        /// for other formats, and the cast then throws.
        /// </summary>
        public static byte GetByteMatElement(Mat mat, int row, int col)
        {
            return ((byte[,])mat.GetData(true))[row, col];
        }

        /// <summary>
        /// Unlike SetRotMatElement, the mask is sized to the matrix, so this works for any size
        /// with one channel.
        /// </summary>
        public static void SetMatElement(Mat mat, int row, int col, double value)
        {
            Matrix<byte> m00 = new Matrix<byte>(mat.Rows, mat.Cols);
            m00.Data[row, col] = 1;
            mat.SetTo(new MCvScalar(value), m00);
        }



        /// <summary>
        /// Returns the first scan controller whose heads include this camera's head, compared by
        /// ==. If no controller has it, the result is null.
        /// </summary>
        public OBNELIN.Marker.Device.ScanController.BaseScanController GetUsedScanController()
        {
            var scannerHead = this.ScanHead;
            var scanControllers = _deviceManager.Devices.Where(d => d is BaseScanController).Select(d => (BaseScanController)d).ToList();
            foreach (var scanController in scanControllers)
            {
                BaseScanHead[] scannerHeads = scanController.ScanHeads.ToArray();
                foreach (var currentScannerHead in scannerHeads)
                {
                    if (currentScannerHead == scannerHead)
                    {
                        return scanController;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Grows the image by percentage on each axis and fills the new border by repeating the
        /// outer pixels. For example, 100 × 80 at 20 % becomes 120 × 96 with the original placed at
        /// (10, 8).
        /// </summary>
        public static Mat EnlargeMat(Mat srcMat, int percentage)
        {
            int wid = srcMat.Width;
            int hei = srcMat.Height;

            int destWid = wid + (wid * percentage / 100);
            int destHei = hei + (hei * percentage / 100);
            int left = destWid / 2 - wid / 2;
            int top = destHei / 2 - hei / 2;
            Mat destMat = new Mat(destHei, destWid, srcMat.Depth, srcMat.NumberOfChannels);
            PutMatIntoMat(srcMat, left, top, destMat);

            // The top and bottom rows are replicated first. The left and right columns are then
            // taken from the destination at full height, so the corners are filled as well.
            Mat upperRow = new Mat(srcMat, new Rectangle(0, 0, wid, 1));
            for (int y = 0; y < top; y++)
            {
                PutMatIntoMat(upperRow, left, y, destMat);
            }

            Mat bottomRow = new Mat(srcMat, new Rectangle(0, hei - 1, wid, 1));
            for (int y = top + hei; y < destHei; y++)
            {
                PutMatIntoMat(bottomRow, left, y, destMat);
            }

            Mat leftLine = new Mat(destMat, new Rectangle(left, 0, 1, destHei));
            for (int x = 0; x < left; x++)
            {
                PutMatIntoMat(leftLine, x, 0, destMat);
            }

            Mat rightLine = new Mat(destMat, new Rectangle(left + wid - 1, 0, 1, destHei));
            for (int x = left + wid; x < destWid; x++)
            {
                PutMatIntoMat(rightLine, x, 0, destMat);
            }

            return destMat;
        }

        /// <summary>
        /// Calculates the calibration data set.
        /// </summary>
        /// <param name="oldMinZmm">The old minimum z.</param>
        /// <param name="oldMaxZmm">The old maximum z.</param>
        /// <param name="isDicToKeep">true, if prefents that the current calibration data is reset.</param>
        /// <param name="isNewZRange">true, if the z range was modified.</param>
        /// <param name="minZmm">The minimum z.</param>
        /// <param name="maxZmm">The maximum z.</param>
        /// <param name="minFLmm">The minimum focus level.</param>
        /// <param name="maxFLmm">The maximum focus level.</param>
        public CalibrationDataSetClass InitializeCalibrationDataSet(double oldMinZmm, double oldMaxZmm, bool isDicToKeep, out bool isNewZRange, out double minZmm, out double maxZmm, out double minFLmm, out double maxFLmm)
        {
            minZmm = maxZmm = minFLmm = maxFLmm = 0d;
            isNewZRange = false;
            if (this.ScanHead == null)
            {
                return null;
            }
            // Get ZRange in mm => -2.0 to 2.0
            GetZRangeInMicrometer(out int minZMicrom, out int maxZMicrom);

            minZmm = minZMicrom / 1000.0; // in mm -2.0
            maxZmm = maxZMicrom / 1000.0; //  in mm  2.0
            // A changed z range clears every entry unless the caller asked to keep them. Stored
            // levels then no longer match the new range.
            isNewZRange = (minZmm != oldMinZmm) || (maxZmm != oldMaxZmm);
            if (isNewZRange && !isDicToKeep)
            {
                CalibrationDataSet._dicCalibrationData.Clear();
            }

            // An empty set is seeded: two default entries at the ends of the z range for a head
            // with a sensor axis, otherwise one entry at 0. The reported focus range is the z
            // range in both cases.
            if (CalibrationDataSet._dicCalibrationData.Count == 0)
            {
                if (this.ScanHead.HasSensorAxis)
                {
                    CalibrationDataSet.Add(maxZMicrom, new CalibrationData());
                    CalibrationDataSet.Add(minZMicrom, new CalibrationData());

                }
                else
                {
                    CalibrationDataSet.Add(0, new CalibrationData());
                }
                minFLmm = minZmm;
                maxFLmm = maxZmm;
            }
            else
            {
                // Existing entries decide the reported range: the last level of GetFocusLevels is
                // the minimum and the first is the maximum.
                List<double> focusLevels = CalibrationDataSet.GetFocusLevels();
                minFLmm = focusLevels.Last();
                maxFLmm = focusLevels.First();
            }
            return CalibrationDataSet;
        }

        private void GetZRangeInMicrometer(out int minZInµm, out int maxZInµm)
        {
            minZInµm = 0;
            maxZInµm = 0;

            if (this.ScanHead == null)
            {
                return;
            }

            var fs = this.ScanHead.FieldSize;
            var trafo = this.ScanHead.GetFieldTransformation();
            var zPos = trafo.Column3.z;
            // Half the field's z size around the negated z translation of the field
            // transformation, truncated to int. For example, a z size of 4000 with a translation
            // of 500 gives −2500 to 1500.
            minZInµm = (int)(-(fs.z / 2) - zPos);
            maxZInµm = (int)((fs.z / 2) - zPos);
        }

        /// <summary>
        /// Returns an ROI view centred in the source, sharing its memory. For example, cropping 640
        /// × 480 to 100 × 100 starts at (270, 190).
        /// </summary>
        public static Mat CropMatCenter(Mat srcMat, int width, int height)
        {
            int posX = (srcMat.Width / 2) - (width / 2);
            int posY = (srcMat.Height / 2) - (height / 2);
            Rectangle roi = new Rectangle(posX, posY, width, height);
            return new Mat(srcMat, roi);
        }

        /// <summary>
        /// Rearranges the calibration data set after it was changed via GUI: 
        /// - Before: One calibration data will be kept, all others will be discarded
        /// - After: One calibration data will be generate, all others will be deleted
        /// </summary>
        internal void RearrangeCalibrationData()
        {
            if (this.ScanHead == null)
            {
                return;
            }

            // A focus shifter counts as having no z axis, so it keeps a single calibration.
            var hasZAxis = this.ScanHead.HasZAxis && !this.IsFocusShifter;
            var hasValidCalibDataSet = CalibrationDataSet.Count > 1;
            if (hasValidCalibDataSet && !hasZAxis)
            {
                // There is no z-axis, so one calibration could be kept --> the original calibration data remains and the current CalibrationDataSet will be resetted
                var topFocusLevel = (int)(CalibrationDataSet.GetTopFocusLevel() * 1000);
                // The top entry is deep-copied before the clear, so the kept data survives the
                // removal of every entry.
                var calibData = CalibrationDataSet.GetCalibrationData(topFocusLevel);
                var newCalibData = new CalibrationData();
                CalibrationData.CopyDeep(calibData, newCalibData);
                CalibrationDataSet._dicCalibrationData.Clear();
                CalibrationDataSet.Add(topFocusLevel, newCalibData);

                // There is a calibration stored on the HDD: Keep the focus levels => adapt the structure of the CalibrationDataSet with the current focus levels
                if (!IsCalibrated)
                {
                    // Without a stored calibration, the single entry moves to level 0, which is
                    // where a head without a z axis is interpolated.
                    CalibrationDataSet.ChangeFocusLevel(topFocusLevel, 0);
                }
            }
            else if (!hasValidCalibDataSet && hasZAxis)
            {
                // ScanHead has z axis but the calibration data set is not adapt to this
                GetZRangeInMicrometer(out int minZMicrom, out int maxZMicrom);
                var calibData = new CalibrationData();
                // A new default entry goes to the end of the z range that is still free. For
                // example, {0} with a range of −2000 to 2000 becomes {−2000, 0}, and the remapping
                // below then turns it into {−2000, 2000}.
                if (CalibrationDataSet.Contains(minZMicrom))
                {
                    CalibrationDataSet.Add(maxZMicrom, calibData);
                }
                else
                {
                    CalibrationDataSet.Add(minZMicrom, calibData);
                }

                // There is a calibration stored on the HDD: Keep the focus levels => adapt the structure of the CalibrationDataSet with the current focus levels
                if (!IsCalibrated)
                {
                    var calibFocusLevelBottom = CalibrationDataSet.GetBottomFocusLevel();
                    var calibFocusLevelTop = CalibrationDataSet.GetTopFocusLevel();

                    // Here the z values must be reversed => the focus shifter has to move the scan head in a negative direct. It means that the top focus level equals the low z.
                    // The both lines must not be changed!
                    int bottomFocusLevel = (int)(calibFocusLevelBottom * 1000);
                    int topFocusLevel = (int)(calibFocusLevelTop * 1000);
                    CalibrationDataSet.ChangeFocusLevel(bottomFocusLevel, minZMicrom);
                    CalibrationDataSet.ChangeFocusLevel(topFocusLevel, maxZMicrom);
                }
            }
        }

        /// <summary>
        /// Multiplies the field transformation, or the identity when useFieldTransformation is
        /// false, by the process transformation of the controller that drives this camera's head.
        /// </summary>
        public dmat4 GetFieldAndProcessTrafo(bool useFieldTransformation = false)
        {
            var scanCtrl = GetUsedScanController();
            if (scanCtrl == null)
            {
                return dmat4.Ones;
            }
            var fieldTransformation = !useFieldTransformation ? dmat4.Identity : this.ScanHead.GetFieldTransformation();
            var processTransformation = scanCtrl.GetProcessTransformation();
            return fieldTransformation * processTransformation;
        }

        /// <summary>
        /// A rectangle centred on the scan head's mosaic pixel with the size of one downscaled
        /// camera frame. For example, 2000 pixels × 0.1 gives a width of 200, so X = centre − 100.
        /// </summary>
        public Rect GetLastScanHeadPositionFieldRectPixel()
        {
            var posWorld = this.ScanHeadPosition;
            var posPixel = ConvertScanFieldWorldToPixel(posWorld.xy);
            var fieldRectPixelPosition = new dvec2(posPixel.x - (this.FieldWidthPixel * this.DownscaleFactor / 2), posPixel.y - (this.FieldHeightPixel * this.DownscaleFactor / 2));
            return new Rect()
            {
                X = fieldRectPixelPosition.x,
                Y = fieldRectPixelPosition.y,
                Width = this.FieldWidthPixel * this.DownscaleFactor,
                Height = this.FieldHeightPixel * this.DownscaleFactor,
            };
        }

        public bool CheckCuttingSize(int w, int h)
        {
            // True when the size fits the downscaled maximum and at least one side is strictly
            // smaller. For a maximum of 200 × 150: 199 × 150 passes, 200 × 150 fails, and 201 ×
            // 100 fails.
            double maxWidth = FieldWidthMaxPixel * DownscaleFactor;
            double maxHeight = FieldHeightMaxPixel * DownscaleFactor;

            if ((w < maxWidth && h <= maxHeight) || (h < maxHeight && w <= maxWidth))
            {
                return true;
            }
            return false;
        }

        public virtual bool SetCameraFieldSize(int wantedWidthPixel, int wantedHeightPixel, int wantedBinningValue = 0)
        {
            // The change is detected before assigning, so only an actual change is logged. The
            // base method always reports success.
            bool isPixelChanged = FieldWidthPixel != wantedWidthPixel || FieldHeightPixel != wantedHeightPixel;
            FieldWidthPixel = wantedWidthPixel;
            FieldHeightPixel = wantedHeightPixel;
            UpdateFieldSizeProperties();
            if (isPixelChanged)
            {
                Debug($"{nameof(SetCameraFieldSize)}:\r\n\tFieldWidthPixel{FieldWidthPixel}\r\n\tFieldHeightPixel:{FieldHeightPixel}\r\n\tFieldWidthWorld:{FieldWidthWorld}\r\n\tFieldHeightWorld:{FieldHeightWorld}\r\n\tPixelWidthWorld:{PixelWidthWorld}\r\n\tPixelHeightWorld{PixelHeightWorld}");
            }
            return true;
        }

        protected void UpdateFieldSizeProperties()
        {
            // Example: FromCalib 40000, FieldWidthPixel 1000 and a maximum of 2000 give 20000. A
            // FieldWidthMaxPixel of 0 yields infinity or NaN.
            FieldWidthWorld = FieldWidthWorldFromCalib * (double)FieldWidthPixel / (double)FieldWidthMaxPixel;
            FieldHeightWorld = FieldHeightWorldFromCalib * (double)FieldHeightPixel / (double)FieldHeightMaxPixel;

            // If the mosaic size would change, the existing mosaic is disposed and cleared, so the
            // next TakePictureAndPutItIntoScanFieldImage call builds a fresh one.
            var wantedSize = new Size((int)GetScanFieldSizePixel().x, (int)GetScanFieldSizePixel().y);
            if (ScanFieldImage != null && ScanFieldImage.Size != wantedSize)
            {
                Debug($"{nameof(UpdateFieldSizeProperties)}:ScanFieldImageReseted.GetScanFieldSizePixel:{GetScanFieldSizePixel()}");
                ScanFieldImage?.Dispose();
                ScanFieldImage = null;
            }
        }

        public bool SetGain(double gain)
        {
            // Out-of-range values are rejected without touching the camera. A value within 0.001
            // of the current gain counts as already set and returns true.
            if ((gain <= GainMax) && (gain >= GainMin))
            {
                if (Math.Abs(gain - Gain) < .001)
                {
                    return true;
                }

                // Manual gain needs auto gain and auto brightness switched off first. If either
                // fails to switch off, the method returns false before the gain is sent.
                if (IsAutoGain && !SetIsAutoGain(false))
                {
                    return false;
                }

                if (IsAutoBrightness && !SetIsAutoBrightness(false))
                {
                    return false;
                }

                var result = SetGainOnCamera(gain);
                if (result)
                {
                    Gain = gain;
                }

                return result;
            }
            return false;
        }

        /// <summary>
        /// The cached flag changes only when the camera accepts the new mode.
        /// </summary>
        public bool SetIsAutoGain(bool isAutoGain)
        {
            var result = SetIsAutoGainOnCamera(isAutoGain);
            if (result)
            {
                IsAutoGain = isAutoGain;
            }
            return result;
        }

        public bool SetExposureTime(double exposureTime)
        {
            // Same pattern as SetGain, with a tolerance of 0.01 and auto exposure instead of auto
            // gain.
            if ((exposureTime <= ExposureTimeMax) && (exposureTime >= ExposureTimeMin))
            {
                if (Math.Abs(exposureTime - ExposureTime) < .01)
                {
                    return true;
                }

                if (IsAutoExposure && !SetIsAutoExposure(false))
                {
                    return false;
                }

                if (IsAutoBrightness && !SetIsAutoBrightness(false))
                {
                    return false;
                }

                var result = SetExposureTimeOnCamera(exposureTime);
                if (result)
                {
                    ExposureTime = exposureTime;
                }

                return result;
            }
            return false;
        }

        public bool SetIsAutoExposure(bool isAutoExposure)
        {
            var result = SetIsAutoExposureOnCamera(isAutoExposure);
            if (result)
            {
                IsAutoExposure = isAutoExposure;
            }
            return result;
        }

        public bool SetIsAutoBrightness(bool isAutoBrightness)
        {
            var result = SetIsAutoBrightnessOnCamera(isAutoBrightness);
            if (result)
            {
                IsAutoBrightness = isAutoBrightness;
            }
            return result;
        }

        public bool SetIsCombinePixels(bool isCombinePixels, bool isAveragePixels)
        {
            var result = SetIsCombinePixelsOnCamera(isCombinePixels, isAveragePixels);
            if (result)
            {
                IsCombinePixels = isCombinePixels;
                IsAveragePixels = isAveragePixels;
            }
            return result;
        }

        protected virtual void SetCurrentParameterValuesOnCamera()
        {
            // Pushes the cached values in a fixed order: manual gain and exposure first, then the
            // auto flags and binning. An enabled auto mode therefore takes effect last. The
            // results of the hooks are ignored.
            SetGainOnCamera(Gain);
            SetExposureTimeOnCamera(ExposureTime);
            SetIsAutoBrightnessOnCamera(IsAutoBrightness);
            SetIsAutoExposureOnCamera(IsAutoExposure);
            SetIsAutoGainOnCamera(IsAutoGain);
            SetIsCombinePixelsOnCamera(IsCombinePixels, IsAveragePixels);
        }

        public virtual void ResetCameraFieldSize(bool isToApply)
        {
            // Only restores the maximum pixel size; the world sizes stay as they are until
            // UpdateFieldSizeProperties runs.
            if (isToApply)
            {
                FieldWidthPixel = FieldWidthMaxPixel;
                FieldHeightPixel = FieldHeightMaxPixel;
            }
        }

        public bool IsCameraFieldSizeReduced
        {
            get
            {
                return (FieldWidthPixel != FieldWidthMaxPixel) || (FieldHeightPixel != FieldHeightMaxPixel);
            }
        }

        public virtual void SetRectificationCropFactor(int cropFactor)
        {
            RectificationCropFactor = cropFactor;
        }

        /// <summary>
        /// These wrappers swap the argument order to match the logger, which takes the exception
        /// first.
        /// </summary>
        internal void Trace(string message, Exception ex = null)
        {
            Logger.Trace(ex, message);
        }

        internal void Debug(string message, Exception ex = null)
        {
            Logger.Debug(ex, message);
        }

        internal void Info(string message, Exception ex = null)
        {
            Logger.Info(ex, message);
        }

        internal void Warning(string message, Exception ex = null)
        {
            Logger.Warn(ex, message);
        }

        internal void Error(string message, Exception ex = null)
        {
            Logger.Error(ex, message);
        }

        public dvec2 GetFieldSizePixel()
        {
            dvec2 size = new dvec2(FieldHeightPixel * DownscaleFactor, FieldWidthPixel * DownscaleFactor);
            return size;
        }

        protected void StoreCurrentCameraSettings()
        {
            ScanHeadTmp = this.ScanHead;
            HasScanHeadLensMountedTmp = HasScanHeadLensMounted;
            RectificationCropFactorTmp = RectificationCropFactor;
            // Index 4 of the head's calibration bias and pointer calibration bias is saved.
            // Without a head, 0 is stored.
            FocusBiasTmp = this.ScanHead != null ? this.ScanHead.Calibration.Bias[4] : 0; //Z
            PointerFocusBiasTmp = this.ScanHead != null ? this.ScanHead.PointerCalibration.Bias[4] : 0; // PZ
            StandardMeasureTmp = StandardMeasure;
            FieldWidthWorldTmp = FieldWidthWorld;
            FieldHeightWorldTmp = FieldHeightWorld;
            CenterOffsetWorldTmp = CenterOffsetWorld;
            UpperLeftCornerWorldTmp = UpperLeftCornerWorld;
            LowerRightCornerWorldTmp = LowerRightCornerWorld;
            // Deep-cloned, so edits made while the dialog is open do not reach the snapshot.
            CalibrationDataSetTmp = this.CalibrationDataSet?.CloneDeep();
        }

        public void ResetCameraSettings()
        {
            this.ScanHead = ScanHeadTmp;
            HasScanHeadLensMounted = HasScanHeadLensMountedTmp;
            RectificationCropFactor = RectificationCropFactorTmp;
            StandardMeasure = StandardMeasureTmp;
            FieldWidthWorld = FieldWidthWorldTmp;
            FieldHeightWorld = FieldHeightWorldTmp;
            CenterOffsetWorld = CenterOffsetWorldTmp;
            UpperLeftCornerWorld = UpperLeftCornerWorldTmp;
            LowerRightCornerWorld = LowerRightCornerWorldTmp;
            // The snapshot instance itself becomes the live set, so later edits also change
            // CalibrationDataSetTmp until StoreCurrentCameraSettings runs again.
            CalibrationDataSet = CalibrationDataSetTmp;

            if (this.ScanHead != null)
            {
                if (FocusBiasTmp != this.ScanHead.Calibration.Bias[4] || PointerFocusBiasTmp != this.ScanHead.PointerCalibration.Bias[4])
                {
                    this.ScanHead.Calibration.Bias[4] = FocusBiasTmp; //Z
                }
                this.ScanHead.Calibration.Bias[4] = FocusBiasTmp; // Z
                this.ScanHead.PointerCalibration.Bias[4] = PointerFocusBiasTmp; //PZ

                // After the head biases are restored, this call pushes the configuration to the
                // controller card.
                this.ScanHead.OnUpdateCardConfiguration();
            }
        }

        #region StandardCalibrationStateData

        /// <summary>
        /// State of the camera calibration.
        /// </summary>
        public enum State
        {
            /// <summary>
            /// Uninitialized is an alias of ClickAndTeachDeactivated with the same value, which is
            /// where the constructor starts. The nine rectification states are listed together, and
            /// IsRectificationCalibrationInProgress tests them one by one.
            /// </summary>
            ClickAndTeachDeactivated,
            Uninitialized = ClickAndTeachDeactivated,
            Idle,
            AutoCalib,
            CalibResolution,
            CalibCenter,
            CalibWaveLength1,
            CalibWaveLength2,

            /// <summary>
            /// first calibration of the corresponding tile
            /// </summary>
            CalibRectificationTopLeft,
            CalibRectificationTopMiddle,
            CalibRectificationTopRight,
            CalibRectificationMiddleLeft,
            CalibRectificationMiddleMiddle,
            CalibRectificationMiddleRight,
            CalibRectificationBottomLeft,
            CalibRectificationBottomMiddle,
            CalibRectificationBottomRight,
            // Camera states the click & teach plug-in (050) sets.
            Enabled,
            Selected,
            Default,
            Calibrated,
            LiveWithoutCalibration,
        }

        /// <summary>
        /// The aliases share values with Rot0 to Rot270, so RotateStep90 handles every alias
        /// through the Rot cases.
        /// </summary>
        public enum Rotation
        {
            Rot0,
            Rot90,
            Rot180,
            Rot270,
            // The names the click & teach plug-in (050) uses for the same rotations.
            None = Rot0, Rotate90 = Rot90, Rotate180 = Rot180, Rotate270 = Rot270,
            ClockWise90 = Rot90, ClockWise180 = Rot180, ClockWise270 = Rot270,
            D90 = Rot90, D180 = Rot180, D270 = Rot270
        }

        #endregion
    }
}

/*
 * Models a laser scan head on top of a device controller. It holds optics, field and calibration
 * settings, per-axis tuning state and monitoring configuration, while subclasses supply the
 * hardware calls and a data provider. FetchScanHeadInfo ties these together: it loads the provider
 * once, queries GetInformation for all supported tuning axes, then fills AxesStateMap with presets
 * looked up by each head's article number. Field and pointer transformations are built from the
 * first FieldCalibration of their arrays plus Orientation and the axis inversion flags. Controller
 * communication is injected through delegates that ClearDelegates resets, and requests to the host
 * go out through callback properties and events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using GlmSharp;

using OBNELIN.Marker.Common;
using OBNELIN.Marker.Corrections;
using OBNELIN.Marker.Device.Connector;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Plugin;
using OBNELIN.Shared;
using System.Collections.ObjectModel;

namespace OBNELIN.Marker.Device.ScanHead
{
    /// <summary>
    /// Subclasses implement LoadDataProvider and the abstract hardware methods; the base class
    /// orchestrates them and keeps the configuration state.
    /// </summary>
    public abstract class BaseScanHead : BaseDeviceController
    {
        /// <summary>
        /// Invoked through InvokeFocusTesterRequested with a collection of bias values; nothing
        /// happens when no handler is attached.
        /// </summary>
        public Action<ObservableCollection<double>>? FocusTesterRequested;
        /// <summary>
        /// Called by FetchScanHeadInfo only while DataProvider is still null, so a provider that is
        /// returned is created once per instance.
        /// </summary>
        protected abstract BaseScanHeadDataProvider LoadDataProvider();

        #region Properties

        public BaseDeviceConnector Connector { get; set; }
        /// <summary>
        /// Stays null until the first FetchScanHeadInfo call; while it is null, the model lookup is
        /// skipped and GetTuningPresets returns an empty list.
        /// </summary>
        protected BaseScanHeadDataProvider? DataProvider { get; private set; }

        public override bool HasConnectedStatus => true;

        #region Setup

        public bool IsInError { get; set; }

        /// <summary>
        ///     Gets or sets the transceive delegate.
        /// </summary>
        /// <value>The transceive delegate.</value>
        public Func<uint[], Axes, int, uint[]>? TransceiveEnhancedDelegate { get; set; }

        /// <summary>
        ///     Gets or sets the transmit delegate.
        /// </summary>
        /// <value>The transmit delegate.</value>
        public Action<uint[], Axes>? TransmitEnhancedDelegate { get; set; }

        protected void InvokeFocusTesterRequested(ObservableCollection<double> bias)
        {
            FocusTesterRequested?.Invoke(bias);
        }

        /// <summary>
        ///     Gets or sets the receive delegate.
        /// </summary>
        /// <value>The receive delegate.</value>
        public Func<Axes, int, uint[]>? ReceiveEnhancedDelegate { get; set; }

        /// <summary>
        /// Gets or sets the check controller feature delegate.
        /// </summary>
        /// <value>The check controller feature delegate.</value>
        public Func<ScanControllerAutomationFeatureType, bool>? CheckControllerFeatureDelegate { get; set; }

        /// <summary>
        /// Gets or sets the prepare send Enhanced delegate.
        /// </summary>
        /// <value>The prepare send Enhanced delegate.</value>
        public Func<IList<(Axes axes, uint value)>, int, IOPortCondition, Guid?, Guid>?
            PrepareSendEnhancedDelegate { get; set; }

        /// <summary>
        /// A delegate for selecting the correction file for a specific field configuration.
        /// Note: plugins that support this must register a custom handler
        /// </summary>
        public Action<int>? SelectCorrectionFileDelegate { get; set; }

        #endregion Setup

        /// <summary>
        /// Number of supported axes
        /// </summary>
        public int Axes { get; protected set; } = 2;

        /// <summary>
        /// Values above 3 switch HasMagnification on; the default of 2 leaves it off.
        /// </summary>
        public int Dimensions { get; protected set; } = 2;

        /// <summary>
        /// Whether or not the scanhead has sensor axis
        /// </summary>
        public bool HasSensorAxis { get; protected set; }

        /// <summary>
        /// Whether or not the scanhead has auxiliary axis
        /// </summary>
        public bool HasAuxiliaryAxis { get; protected set; }

        /// <summary>
        /// Whether or not the scanhead has Z Axis
        /// </summary>
        public bool HasZAxis { get; protected set; }

        /// <summary>
        /// Whether or not the scanhead has optical zoom
        /// </summary>
        public bool HasOpticalZoom { get; protected set; }

        /// <summary>
        /// For example, Dimensions = 4 counts as magnifying, while Dimensions = 3 does not.
        /// </summary>
        public bool HasMagnification => Dimensions > 3;

        /// <summary>
        /// List of corresponding correction files in XML format
        /// </summary>
        public virtual string[] CorrectionFiles { get; set; } = new string[1];

        /// <summary>
        /// First provided correction file.
        /// </summary>
        public virtual string? CorrectionFile { get => CorrectionFiles?.FirstOrDefault(); set
            {
                // Recreates a one-element array when CorrectionFiles was set to null, so assigning
                // CorrectionFile always lands in slot 0; the getter returns null for a null or
                // empty array.
                CorrectionFiles ??= [null!];
                CorrectionFiles[0] = value;
            }
        }

        /// <summary>
        /// Enable or Disable field correction
        /// </summary>
        public bool EnableFieldCorrection { get; set; } = true;

        /// <summary>
        /// The working distance in mm
        /// </summary>
        public double WorkingDistance { get; set; }

        /// <summary>
        /// The optical aperture in mm
        /// </summary>
        public double Aperture { get; set; }

        /// <summary>
        /// The laser wavelength in nm
        /// </summary>
        public double Wavelength { get; set; }

        /// <summary>
        /// The focal length in mm
        /// </summary>
        public double FocalLength { get; set; }

        /// <summary>
        /// Contains field dimensions in bits
        /// </summary>
        public GlmSharp.dvec3 FieldSize { get; set; } = new GlmSharp.dvec3(300000, 300000, 0);

        /// <summary>
        /// Max. allowed zoom factor
        /// Default is no zoom
        /// </summary>
        public double MaxMagnification { get; set; } = 1;

        /// <summary>
        /// Absolute spot size in microns
        /// </summary>
        public double SpotSize { get; set; } = 1000;

        /// <summary>
        /// Maximum allowed lens travel in bits
        /// </summary>
        public double MaxLensTravel { get; set; } = 11000;

        /// <summary>
        /// Maximum galvo current in Ampere
        /// </summary>
        public double MaxGalvoCurrent { get; set; } = 3;

        #region Calibration

        /// <summary>
        /// Contains calibration data
        /// </summary>
        public FieldCalibration[] Calibrations { get; set; } = [new FieldCalibration()];

        /// <summary>
        /// The default calibration
        /// </summary>
        public FieldCalibration Calibration => Calibrations?.FirstOrDefault();

        /// <summary>
        /// Contains calibration data
        /// </summary>
        public FieldCalibration[] PointerCalibrations { get; set; } = [new FieldCalibration()];

        /// <summary>
        /// The default pointer calibration
        /// </summary>
        public FieldCalibration PointerCalibration => PointerCalibrations?.FirstOrDefault();

        /// <summary>
        /// Each flag negates the matching gain component in GetScale, mirroring that axis in both
        /// the field and the pointer transformation.
        /// </summary>
        public bool InvertXAxis { get; set; }
        public bool InvertYAxis { get; set; }

        public double? InterpolationTime { get; set; }

        #endregion Calibration

        /// <summary>
        /// Six flags; by default the first two are false and the remaining four are true.
        /// </summary>
        public bool[] DisableAxesOnPreview { get; set; } = { false, false, true, true, true, true };
        public bool[] DisableAxes { get; set; } = new bool[6];

        /// <summary>
        /// ToAngle converts it to radians, and the result is added to the calibration rotation in
        /// both transformations and in GetScaleAndFullRotation.
        /// </summary>
        public Orientation Orientation { get; set; } = Orientation.North;

        /// <summary>
        /// Runtime configured max. galvo axes velocity
        /// </summary>
        public double MaxSpeed { get; set; } = 100;

        /// <summary>
        /// The available optical tuning axes
        /// </summary>
        public IList<Axes> SupportedTuningAxes { get; }

        /// <summary>
        /// The axes states.
        /// </summary>
        public IDictionary<Axes, AxisState> AxesStateMap { get; }

        /// <summary>
        /// The standard info of the XY axes combined
        /// </summary>
        public IDictionary<Axes, ScanHeadInformation> ScanHeadInformationMap { get; set; }

        /// <summary>
        /// Specifies which marking properties should be ignored when a device is marking.
        /// </summary>
        public ScannerProperties IgnoredProperties { get; set; } = ScannerProperties.None;

        /// <summary>
        /// Monitoring configuration for this scan head
        /// </summary>
        public ScanHeadMonitoringConfig Monitoring { get; set; } = new();

        public string CorrectionFileHash { get; set; } = "";

        /// <summary>
        /// Raised only through OnUpdateCardConfiguration.
        /// </summary>
        public event Action? UpdateCardConfiguration;

        /// <summary>
        /// The tuple carries the required bias and a handler that receives a string result.
        /// </summary>
        public Action<(int requiredBias, Action<string> ResultHandler)>? CalibrationRequested { get; set; }

        public Action<double, int, bool>? MarkPatternRequested { get; set; }

        public Action? CancelJobLoopRequested { get; set; }
        public Action<dmat4?>? SetProcessTransformationRequested { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// By default XY is the only supported tuning axis; subclasses can add axes to the list
        /// before FetchScanHeadInfo runs.
        /// </summary>
        protected BaseScanHead()
        {
            // The enum is fully qualified because, inside this class, the bare name Axes binds to
            // the int property of the same name.
            SupportedTuningAxes = new List<Axes>
            {
                OBNELIN.Marker.Common.Axes.XY
            };
            AxesStateMap = new Dictionary<Axes, AxisState>();
            ScanHeadInformationMap = new Dictionary<Axes, ScanHeadInformation>();
        }

        #endregion Constructor

        #region Methods

        public override void Initialize()
        {
        }

        public void FetchScanHeadInfo()
        {
            // Loading here instead of in the constructor lets LoadDataProvider run on a fully
            // constructed subclass.
            DataProvider ??= LoadDataProvider();

            // Any exception in the rest of the method is swallowed, so a failed fetch can leave
            // the maps partly updated instead of propagating an error.
            try
            {
                // ORs all supported axes into one flags value, starting from zero, so a single
                // GetInformation call covers them all; with the default list the result is just
                // XY.
                var axesUsed = SupportedTuningAxes.Aggregate((Axes)0,
                    (current, supportedTuningAxis) => current | supportedTuningAxis);
                // Cleared before the query so that a failed GetInformation leaves the map empty
                // rather than holding stale entries from an earlier fetch.
                ScanHeadInformationMap.Clear();

                try
                {
                    // Uses a 100 millisecond timeout instead of the 1 millisecond default. If the
                    // call throws, the loop below still creates default axis states but skips the
                    // part that needs information.
                    ScanHeadInformationMap.AddRange(GetInformation(axesUsed, 100));
                }
                catch (Exception)
                {
                    // ignored
                }

                // Existing axis states are kept across calls; axes that GetInformation did not
                // report only get a default state.
                foreach (var axes in SupportedTuningAxes)
                {
                    if (!AxesStateMap.ContainsKey(axes))
                    {
                        // A new state starts with one placeholder "Preset 0" in each list, so
                        // neither list starts empty.
                        var axisState = new AxisState();
                        axisState.TuningPresets.Add(new TuningPreset { Name = "Preset 0" });
                        axisState.Tunings.Add(new TuningPreset { Name = "Preset 0" });
                        AxesStateMap.Add(axes, axisState);
                    }

                    if (ScanHeadInformationMap.TryGetValue(axes, out var info))
                    {
                        // The article number, as text, is the key for both the model name and the
                        // tuning presets in the data provider.
                        var id = info.ArticleNumber.ToString();
                        if (DataProvider != null)
                            info.Model = DataProvider.GetModel(id);

                        // TuningPresets is rebuilt from the provider, while Tunings is left as it
                        // is and only receives a placeholder if it is empty.
                        var axisState = AxesStateMap[axes];
                        axisState.TuningPresets.Clear();
                        axisState.TuningPresets.Clear();

                        // GetTuningPresets is virtual; the base version returns an empty list when
                        // there is no provider or no information for these axes.
                        axisState.TuningPresets.AddRange(GetTuningPresets(axes));

                        Logger.Info($"{PluginMetadata.ShortLabel}: found {axisState.TuningPresets.Count} tuning data for axis {axes}.");
                        foreach (var p in axisState.TuningPresets)
                            Logger.Debug($"{PluginMetadata.ShortLabel}:  axis {axes}: {p}");

                        // Guarantees at least one preset, for example when the provider returns
                        // nothing for this article number.
                        if (!axisState.TuningPresets.Any())
                            axisState.TuningPresets.Add(new TuningPreset { Name = "Preset 0" });

                        if (!axisState.Tunings.Any())
                            axisState.Tunings.Add(new TuningPreset { Name = "Preset 0" });
                    }
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// Subclasses can override this to supply presets from another source; FetchScanHeadInfo
        /// puts the result into TuningPresets.
        /// </summary>
        protected virtual IList<TuningPreset> GetTuningPresets(Axes axes)
        {
            return DataProvider != null && ScanHeadInformationMap.TryGetValue(axes, out var info) 
                ? DataProvider.GetTuningPresets(info.ArticleNumber.ToString()) 
                : new List<TuningPreset>();
        }

        /// <summary>
        /// Reset field calibration data and bias
        /// </summary>
        /// <remarks>
        /// Values are taken from filecorrection file, therefore it needs to load the correction files before
        /// </remarks>
        public virtual void ResetCalibration(int index = 0)
        {
            // The index must address both a correction file and a calibration slot; otherwise the
            // exception names the array that is too short.
            if (index >= CorrectionFiles.Length)
                throw new ArgumentOutOfRangeException(nameof(CorrectionFiles), "Index out of bounds.");

            if (index >= Calibrations.Length)
                throw new ArgumentOutOfRangeException(nameof(Calibrations), "Index out of bounds.");

            // The offset stays zero when there is no correction file: File.Exists returns false
            // for a null or missing path, which covers the default one-element array holding null.
            var offset = dvec3.Zero;

            if (File.Exists(CorrectionFiles[index]))
            {
                // The offset is taken from the correction file's own data, so a reset returns to
                // the file's offset rather than to the origin.
                var correctionFileInfo = CorrectionFileAnalyzer.GetCorrectionFileInfo(CorrectionFiles[index]);
                offset = correctionFileInfo.Offset;
            }

            // For example, Gain (1.02, 0.98, 1), Rotation 0.01 and a file offset of (5, -3, 0)
            // become Gain (1, 1, 1), Rotation 0 and Offset (5, -3, 0), with every bias entry set
            // to zero.
            Calibrations[index].Gain = dvec3.Ones;
            Calibrations[index].Rotation = 0.0;
            Calibrations[index].Offset = offset;
            for (int axesIndex = 0; axesIndex < Calibrations[index].Bias.Length; axesIndex++)
                Calibrations[index].Bias[axesIndex] = 0.0;
        }

        /// <summary>
        /// Select correction file by index.
        /// </summary>
        /// <param name="index">Index of correction file</param>
        /// <remarks>
        /// This modifies the active correction data.
        /// </remarks>
        public void SelectCorrectionFile(int index)
        {
            // Has an effect only when a plugin has registered a delegate; otherwise the call does
            // nothing.
            SelectCorrectionFileDelegate?.Invoke(index);
        }

        /// <summary>
        /// Built from Calibration, the first entry of Calibrations.
        /// </summary>
        public dmat4 GetFieldTransformation()
        {
            return GetTransformation(false);
        }

        /// <summary>
        /// isPointer is fixed to false, so both values come from the field Calibration. For
        /// example, Orientation West with Rotation 0.1 gives -π/2 + 0.1 ≈ -1.4708.
        /// </summary>
        public (dvec3 Scale, double Rotation) GetScaleAndFullRotation()
        {
            var isPointer = false;
            var alignmentOffset = Orientation.ToAngle();
            var calibrationData = isPointer ? PointerCalibration : Calibration;
            var scale = GetScale(isPointer);
            return (scale, alignmentOffset + calibrationData.Rotation);
        }

        /// <summary>
        /// Same composition as the field transformation, but built from PointerCalibration, the
        /// first entry of PointerCalibrations.
        /// </summary>
        public dmat4 GetPointerTransformation()
        {
            return GetTransformation(true);
        }

        /// <summary>
        /// Returns false when no delegate is registered.
        /// </summary>
        public bool CheckControllerFeature(ScanControllerAutomationFeatureType feature){
            return CheckControllerFeatureDelegate?.Invoke(feature)
                   ?? false;
        }
        /// <summary>
        /// For example, Gain (1.02, 0.98, 1) with InvertYAxis set gives (1.02, -0.98, 1); the Z
        /// gain is never inverted.
        /// </summary>
        private dvec3 GetScale(bool isPointer)
        {
            var calibrationData = isPointer ? PointerCalibration : Calibration;
            var scaleInvertX = InvertXAxis ? -1 : 1;
            var scaleInvertY = InvertYAxis ? -1 : 1;
            return new dvec3(
                calibrationData.Gain.x * scaleInvertX,
                calibrationData.Gain.y * scaleInvertY,
                calibrationData.Gain.z);
        }

        /// <summary>
        /// Composed as Translate * RotateZ * Scale, so a point is scaled first, then rotated by the
        /// calibration rotation plus the orientation angle, then shifted by the offset.
        /// </summary>
        private dmat4 GetTransformation(bool isPointer)
        {
            var calibrationData = isPointer ? PointerCalibration : Calibration;
            var transformation = dmat4.Translate(calibrationData.Offset) *
            dmat4.RotateZ(calibrationData.Rotation + Orientation.ToAngle()) *
            dmat4.Scale(GetScale(isPointer));

            // Rounding removes floating-point residue from the trigonometry; for East, cos(π/2) ≈
            // 6.1e-17 becomes exactly 0. The translation entries [3, 0..2] keep 3 decimals and the
            // 3x3 rotation-scale block keeps 6.
            for (int column = 0; column < 3; column++)
            {
                transformation[3, column] = Math.Round(transformation[3, column], 3);

                for (int row = 0; row < 3; row++)
                    transformation[row, column] = Math.Round(transformation[row, column], 6);
            }

            return transformation;
        }

        /// <summary>
        /// Raises UpdateCardConfiguration for its subscribers.
        /// </summary>
        public void OnUpdateCardConfiguration()
        {
            UpdateCardConfiguration?.Invoke();
        }

        /// <summary>
        /// Issuing reset command for dynamic bias. Required for shoot-thru applications.
        /// </summary>
        public void SendBias()
        {
            (Connector as BaseScanHeadConnector)?.SendBias();
        }

        /// <summary>
        /// The base implementation ignores the flag; subclasses override it to act on it.
        /// </summary>
        protected internal virtual void SetPreFilterUsageState(bool shouldUse)
        {
            // default do nothing
        }

        /// <summary>
        /// Like SaveSettings, it takes a condition and an optional parent list Guid and returns a
        /// Guid, the same shape as PrepareSendEnhancedDelegate.
        /// </summary>
        public abstract Guid SetTunings(IDictionary<Axes, uint> tuningIndexMap, int delay, IOPortCondition condition, Guid? parentListGuid);

        public abstract IDictionary<Axes, (uint forwardValue, uint backwardValue)> GetTunings(Axes axes);

        public abstract IDictionary<Axes, AxisParameter> FetchAxisParameters(Axes axes);

        public abstract Guid SaveSettings(Axes axes, IOPortCondition condition, Guid? parentListGuid);

        public abstract IDictionary<Axes, uint> GetStatuses(Axes axes, int timeoutMilliseconds = 1);

        /// <summary>
        /// FetchScanHeadInfo calls this with all supported tuning axes combined; the returned map,
        /// keyed per axes value, is added to ScanHeadInformationMap.
        /// </summary>
        public abstract IDictionary<Axes, ScanHeadInformation> GetInformation(Axes axes, int timeoutMilliseconds = 1);

        public abstract bool IsOperational(Axes axes, int timeoutMilliseconds = 1);

        public abstract void StartMonitoring();
        public abstract void StopMonitoring();
        /// <summary>
        /// The base version always reports success, as does VerifyMonitoringSettings below.
        /// </summary>
        public virtual bool VerifyMonitoringStatus()
        {
            // do nothing by default. plugins should check via device controller
            return true;
        }

        public virtual bool VerifyMonitoringSettings()
        {
            // do nothing by default. plugins should check via device controller
            return true;
        }

        /// <summary>
        ///     Clears all the delegates.
        /// </summary>
        public virtual void ClearDelegates()
        {
            // Only these six communication delegates are reset; FocusTesterRequested, request
            // callbacks such as CalibrationRequested, and the events keep their handlers.
            TransceiveEnhancedDelegate = null;
            TransmitEnhancedDelegate = null;
            ReceiveEnhancedDelegate = null;
            CheckControllerFeatureDelegate = null;
            PrepareSendEnhancedDelegate = null;
            SelectCorrectionFileDelegate = null;
        }
        public event Action<ScanHeadMonitoringErrorEventArgs>? MonitoringError;

        /// <summary>
        /// Lets subclasses raise MonitoringError, since an event can only be invoked from its
        /// declaring class.
        /// </summary>
        protected void RaiseMonitoringError(ScanHeadMonitoringErrorEventArgs arg) => MonitoringError?.Invoke(arg);
        #endregion
    }

    /// <summary>
    /// Per-axis tuning state stored in AxesStateMap; both lists are created empty, and
    /// FetchScanHeadInfo fills them.
    /// </summary>
    public class AxisState
    {
        public int ActiveTuningIndex { get; set; }

        public int DefaultTuningIndex { get; set; }

        public bool IsDisabledOnPreview { get; set; }

        public bool IsDisabled { get; set; }

        public IList<TuningPreset> Tunings { get; set; }

        public IList<TuningPreset> TuningPresets { get; set; }

        public AxisState()
        {
            TuningPresets = new List<TuningPreset>();
            Tunings = new List<TuningPreset>();
        }

        /// <summary>
        /// For example, active 2 with default 0 prints "2 (0)".
        /// </summary>
        public override string ToString() => $"{ActiveTuningIndex} ({DefaultTuningIndex})";
    }

    public class TuningPreset
    {
        public int StorageNumber { get; set; }
        public string Name { get; set; } = default!;
        public string Description { get; set; } = default!;

        /// <summary>
        /// Starts with a fresh AxisParameter, so ToString prints its two values unless it is set to
        /// null.
        /// </summary>
        public AxisParameter? AxisParameter { get; set; } = new AxisParameter();

        public override string ToString() => $"{Name}, {StorageNumber} => {AxisParameter}";
    }

    public class AxisParameter
    {
        public double AccelerationTime { get; set; }

        public double TrackingError { get; set; }

        public override string ToString() => $"{TrackingError}, {AccelerationTime}";
    }

    /// <summary>
    /// Defaults are no rotation, zero offset, unit gain and six zero bias values; with North
    /// orientation and no inversion, GetTransformation of a default instance yields the identity
    /// matrix.
    /// </summary>
    public class FieldCalibration
    {
        public double Rotation { get; set; }

        public dvec3 Offset { get; set; } = dvec3.Zero;
        public double[] Bias { get; set; } = new double[6];

        public dvec3 Gain { get; set; } = dvec3.Ones;
    }

    public static class OrientationExtensions
    {
        /// <summary>
        /// Angles are in radians; any value other than the four directions throws.
        /// </summary>
        public static double ToAngle(this Orientation orientation) =>
            orientation switch
            {
                Orientation.North => 0.0,
                Orientation.East => 0.5 * Math.PI,
                Orientation.South => Math.PI,
                Orientation.West => -0.5 * Math.PI,
                _ => throw new ArgumentOutOfRangeException(nameof(orientation), orientation, null)
            };
    }

    /// <summary>
    /// The base provider returns an empty preset list and an empty model string, which
    /// FetchScanHeadInfo writes into ScanHeadInformation.Model.
    /// </summary>
    public abstract class BaseScanHeadDataProvider
    {
        public virtual IList<TuningPreset> GetTuningPresets(string id)
        {
            return new List<TuningPreset>();
        }

        public virtual string GetModel(string id)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Filled by GetInformation implementations; FetchScanHeadInfo then overwrites Model through
    /// the data provider.
    /// </summary>
    public class ScanHeadInformation
    {
        public uint SerialNumber { get; set; }
        public string Model { get; set; } = default!;
        public uint ArticleNumber { get; set; }
        public uint FirmwareVersion { get; set; }
        public uint Aperture { get; set; }
        public uint Wavelength { get; set; }
        public uint[] InterpolationTime { get; set; } = default!;
        public bool AxesOperational { get; set; }
        public bool GalvoTempOk { get; set; }
    }

    public class ScanHeadMonitoringConfig
    {
        /// <summary>
        /// Builds a new list on each call from the current setting instances, in the order Status,
        /// RMS, AuxTemp.
        /// </summary>
        public IEnumerable<ScanHeadMonitoringCommandSetting> GetCommands() => new List<ScanHeadMonitoringCommandSetting>
        {
            Status, RMS, AuxTemp
        };
        public StatusSetting Status { get; set; } = new ();
        public RMSSetting RMS { get; set; } = new ();

        public AuxTempSetting AuxTemp { get; set; } = new ();

        public double Period { get; set; } = 1000;

        public int Timeout { get; set; } = 100;

        /// <summary>
        /// Copies values into the existing setting objects instead of swapping references, so
        /// objects obtained earlier through GetCommands see the new values; returns this for
        /// chaining.
        /// </summary>
        public ScanHeadMonitoringConfig CopyFrom(ScanHeadMonitoringConfig source)
        {
            Period = source.Period;
            Timeout = source.Timeout;
            Status.Enabled = source.Status.Enabled;
            Status.MinConsecutiveErrors = source.Status.MinConsecutiveErrors;
            RMS.Enabled = source.RMS.Enabled;
            RMS.MinConsecutiveErrors = source.RMS.MinConsecutiveErrors;
            RMS.MaxValue = source.RMS.MaxValue;
            AuxTemp.Enabled = source.AuxTemp.Enabled;
            AuxTemp.MinConsecutiveErrors = source.AuxTemp.MinConsecutiveErrors;
            AuxTemp.MaxValue = source.AuxTemp.MaxValue;

            return this;

        }
    }

    /// <summary>
    /// Base of the three monitoring settings; each subclass fixes which command it stands for.
    /// </summary>
    public abstract class ScanHeadMonitoringCommandSetting
    {
        public bool Enabled { get; set; }
        public abstract ScanHeadMonitoringCommand Command { get; }

        public int MinConsecutiveErrors { get; set; } = 3;
    }

    public class StatusSetting : ScanHeadMonitoringCommandSetting
    {
        public override ScanHeadMonitoringCommand Command => ScanHeadMonitoringCommand.StatusWord;
        public uint Mask { get; set; } = 0xEFFF;
        public uint GoodValue { get; set; } = 0xAFFE;
    }

    public class AuxTempSetting : ScanHeadMonitoringCommandSetting
    {
        public override ScanHeadMonitoringCommand Command => ScanHeadMonitoringCommand.AuxTemp;
        public double MaxValue { get; set; } = 999;
    }

    public class RMSSetting : ScanHeadMonitoringCommandSetting
    {
        public override ScanHeadMonitoringCommand Command => ScanHeadMonitoringCommand.RMS;
        public double MaxValue { get; set; } = 5;
    }

    /// <summary>
    /// Adds the monitoring command the error refers to; instances are raised through
    /// RaiseMonitoringError.
    /// </summary>
    public class ScanHeadMonitoringErrorEventArgs : DeviceMonitoringErrorEventArgs
    {
        public ScanHeadMonitoringCommand Command { get; set; }
    }
}

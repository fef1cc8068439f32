/*
 * Abstract base for distance sensor controllers that measure heights at scan-head positions.
 * GetRaydimeMeasurementsAt gathers raw results through InternalGetRaydimeMeasurementsAt and then,
 * when validation is on, lets the subclass revise them in ReEvaluateMeasurements. The corrected
 * variants add cosine angle correction through ResolveAngleError, and GetCheckedHeightDeviationAt
 * averages three readings through SanityCheckMeasurements. IsHWTrigger decides between two paths:
 * either a send task fires the sensor while a parallel task collects readings, or each reading is
 * triggered and awaited in turn. ScanHead must be set through UpdateScanHead before measuring,
 * since it yields the scan controller, the correction file and the working distance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Remoting.Contexts;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using GlmSharp;
using Newtonsoft.Json;
using OBNELIN.Marker.Assets;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Corrections;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.Utils;
using slf4net;

namespace OBNELIN.Marker.Device.DistanceSensor
{
    public abstract class BaseDistanceSensor : BaseDeviceController
    {
        #region Constants

        /// <summary>
        /// Trigger I/O bit numbers and polarities are static, so every sensor instance shares them;
        /// they differ from the values in BaseCamera.
        /// </summary>
        public static readonly int TriggerOutBit = 0;
        public static readonly IOController.Polarity TriggerOutPolarity = IOController.Polarity.ActiveHigh;
        public static readonly int TriggerInBit = 11;
        public static readonly IOController.Polarity TriggerInPolarity = IOController.Polarity.ActiveHigh;

        #endregion Constants

        #region Fields

        /// <summary>
        /// Only recorded by TurnLaserOn and read back by IsLaserOn; no hardware is switched in this
        /// class.
        /// </summary>
        private bool _laserOn = false;

        private bool _isHWTrigger = false;
        /// <summary>
        /// Backing field for FieldCorrection, filled lazily from the scan head's correction file.
        /// </summary>
        private OBNELIN.Marker.Corrections.FieldCorrection _FieldCorrection;

        private DeviceStateType _deviceState = DeviceStateType.Ready;

        #endregion Fields

        #region Properties
        /// <summary>
        /// IP address of the RaydimeMeter
        /// </summary>
        public string IPAddress { get; set; } = null;

        /// <summary>
        /// Largest allowed spread between the three readings in GetCheckedHeightDeviationAt; a
        /// wider spread makes that method return NaN.
        /// </summary>
        public double SanityCheckThreshold { get; set; } = 100;

        #endregion Properties

        #region Events

        /// <summary>
        /// Separate from BaseCamera's event of the same name; it is raised only through this
        /// class's InvokeDeviceUIRequested.
        /// </summary>
        public event Action<BaseDeviceController, Action> DeviceUIRequested = null;

        public uint Averaging { get; set; } = 10;

        public double PeakZeroOffset { get; set; } = 0;

        public dvec2 MeasurementBeamOffsetXY { get; set; } = new dvec2();

        /// <summary>
        /// Not serialized, so it returns to 1 after loading; it is used whenever a caller passes no
        /// jumpSpeed.
        /// </summary>
        [JsonIgnore]
        public double JumpSpeed { get; set; } = 1;

        /// <summary>
        /// Serialized default, used whenever a caller passes no jumpDelay.
        /// </summary>
        public double JumpDelay { get; set; } = 20000;

        /// <summary>
        /// Filled from the paired devices' short labels by UpdateScanHead and UpdateScanController.
        /// </summary>
        public string ScanHeadID { get; set; } = string.Empty;

        public string ScanControllerID { get; set; } = string.Empty;

        public event EventHandler Uninitialized;

        #endregion Events

        #region Settings classes

        /// <summary>
        /// Settings read by the subclass's ReEvaluateMeasurements; IsEnabled decides in
        /// GetRaydimeMeasurementsAt whether that step runs at all.
        /// </summary>
        public class MeasurementValidationProperties
        {
            public bool IsEnabled { get; set; } = true;
            public bool PrependBackgroundCalibration { get; set; } = false;

            public double SignalIntensityThreshold { get; set; } = 10;
            public uint SignalAveraging { get; set; } = 100;
            public int RepeatedMeasurements { get; set; } = 2;
            /// <summary>
            /// µm - max allowed range between all previous values
            /// </summary>
            public double ResultRange { get; set; } = 50;
        }

        public FieldParameter FieldParameter { get; set; } = new FieldParameter();

        [JsonIgnore]
        public virtual double UsableRange { get; } = Double.PositiveInfinity;

        /// <summary>
        /// Get-only, so the same settings object lasts for the sensor's lifetime and is changed
        /// through its properties.
        /// </summary>
        public MeasurementValidationProperties MeasurementValidation { get; } = new MeasurementValidationProperties();

        #endregion

        #region Properties

        public bool IsInError => DeviceState == DeviceStateType.Error;

        /// <summary>
        /// StatusChanged fires only on a real change, so setting Error twice raises it once.
        /// </summary>
        [JsonIgnore]
        public DeviceStateType DeviceState
        {
            get => _deviceState;
            set
            {
                if (_deviceState != value)
                {
                    _deviceState = value;
                    InvokeStatusChanged();
                }
            }
        }

        /// <summary>
        /// Every set raises StatusChanged, even with an unchanged value; setting false raises
        /// Uninitialized first.
        /// </summary>
        public override bool IsInitialized
        {
            get => base.IsInitialized;
            protected set
            {
                base.IsInitialized = value;

                if (!value) InvokeUninitialized();

                InvokeStatusChanged();
            }
        }

        /// <summary>
        /// The setter calls TriggerChanged on every assignment, even when the value is unchanged.
        /// </summary>
        public bool IsHWTrigger
        {
            get => _isHWTrigger;
            set
            {
                _isHWTrigger = value; TriggerChanged(_isHWTrigger);
            }
        }

        protected virtual bool InvertMeasuredDistance => false;

        protected abstract void TriggerChanged(bool isHWTrigger);
        protected abstract void SendSoftwareTrigger();

        public abstract Result WaitForRaydimeMeasurement(CancellationToken token);

        [JsonIgnore]
        public ScanHead.BaseScanHead ScanHead { get; set; }

        [JsonIgnore]
        public ScanController.BaseScanController ScanController { get; set; }

        /// <summary>
        /// results is passed by ref so an override may replace the whole list, not only edit its
        /// items.
        /// </summary>
        protected abstract void ReEvaluateMeasurements(ref List<Result> results, IList<dvec3> positions = null, double auxBiasPercent = 0, double? jumpSpeed = null, double? jumpDelay = null, CancellationToken? cancellationToken = null);

        /// <summary>
        /// Built on first read from ScanHead's correction file and cached. While there is no scan
        /// head or file it stays null, and the next read tries again. Once built, it is kept until
        /// the setter replaces it, even if ScanHead changes.
        /// </summary>
        [JsonIgnore]
        public FieldCorrection FieldCorrection
        {
            get
            {
                if (_FieldCorrection == null)
                {
                    string correctionFile = ScanHead?.CorrectionFile;

                    if (correctionFile is not null)
                    {
                        _FieldCorrection = new FieldCorrection(correctionFile);
                    }
                }
                return _FieldCorrection;
            }
            set
            {
                _FieldCorrection = value;
            }
        }

        /// <summary>
        /// Returns the min and max corners of a field centred on -FieldOffset. For example,
        /// FieldSize.X 100000 and FieldOffset.X 5000 give X from -55000 to 45000. With no
        /// correction, both corners are zero vectors.
        /// </summary>
        public (dvec3, dvec3) GetMovableRange()
        {
            if (FieldCorrection is null) return default;

            Point3D fieldSize = FieldCorrection.OpticalParam.FieldSize;
            Point3D fieldOffset = FieldCorrection.OpticalParam.FieldOffset;

            Point3D min = -fieldSize * 0.5 - fieldOffset;
            Point3D max = fieldSize * 0.5 - fieldOffset;

            return (new dvec3(min.X, min.Y, min.Z), new dvec3(max.X, max.Y, max.Z));
        }

        public override bool HasConnectedStatus => true;

        [JsonIgnore]
        public bool IsLaserOn => _laserOn;

        #endregion Properties

        #region Public methods

        /// <summary>
        /// The callback always runs, with false on failure; the exception is logged and is not
        /// passed on to the caller.
        /// </summary>
        public async void Connect(Action<bool> OnConnected)
        {
            // Being async void, the method hands control back to the caller at this await, so the
            // outcome is known only through OnConnected. The rethrow faults the task, and the
            // continuation then logs the innermost exception's message.
            await Task.Factory.StartNew(() =>
            {
                try
                {
                    Connect();
                    OnConnected(true);
                }
                catch (Exception)
                {
                    OnConnected(false);
                    throw;
                }
            }).ContinueWith(t => { if (t.IsFaulted) Logger.Error($"Connect failed: {t.Exception?.GetBaseException().Message}"); });
        }

        /// <summary>
        /// The default reports success without doing anything.
        /// </summary>
        public virtual bool Calibrate() => true;

        /// <summary>
        /// scanHead must not be null, since its metadata is read; the scan controller and its ID
        /// are rederived from it.
        /// </summary>
        public virtual void UpdateScanHead(ScanHead.BaseScanHead scanHead)
        {
            ScanHead = scanHead;
            ScanHeadID = scanHead.PluginMetadata.ShortLabel;
            UpdateScanController();
        }

        public void UpdateScanController()
        {
            // The controller is the target object of the head's CheckControllerFeatureDelegate. It
            // is null when there is no head, no delegate, or a target that is not a
            // BaseScanController, and the ID then becomes empty.
            ScanController = ScanHead?.CheckControllerFeatureDelegate?.Target as ScanController.BaseScanController;
            ScanControllerID = ScanController?.PluginMetadata.ShortLabel ?? "";
        }

        /// <summary>
        /// The base only records the flag read by IsLaserOn; Dispose calls this with false.
        /// </summary>
        public virtual void TurnLaserOn(bool value)
        {
            _laserOn = value;
        }

        /// <summary>
        /// Results follow the order of positions, normally one per position, or a single result
        /// when positions is null; validation may then revise them.
        /// </summary>
        public List<Result> GetRaydimeMeasurementsAt(IList<dvec3> positions = null, double auxBiasPercent = 0, double? jumpSpeed = null, double? jumpDelay = null, CancellationToken? cancellationToken = null)
        {
            List<Result> result = InternalGetRaydimeMeasurementsAt(positions, auxBiasPercent, jumpSpeed, jumpDelay, cancellationToken);

            if (MeasurementValidation.IsEnabled)
                ReEvaluateMeasurements(ref result, positions, auxBiasPercent, jumpSpeed, jumpDelay, cancellationToken);

            return result;
        }

        protected List<Result> InternalGetRaydimeMeasurementsAt(IList<dvec3> positions = null, double auxBiasPercent = 0, double? jumpSpeed = null, double? jumpDelay = null, CancellationToken? cancellationToken = null)
        {
            List<Result> returnValue = new List<Result>();

            // A null or uninitialized scan controller fails here, before any buffer is cleared or
            // trigger sent.
            if (ScanController?.IsInitialized != true)
                throw new Exception(string.Format(GUIResources.ScanControllerX0OnRAYDIMEMETERX1IsNotReady, ScanController?.PluginMetadata.ShortLabel, PluginMetadata.ShortLabel));

            var token = cancellationToken ?? CancellationToken.None;

            if (IsHWTrigger)
            {
                // A private abort source is linked with the caller's token so that either one can
                // stop the send and receive tasks.
                var receiveAbortSource = new CancellationTokenSource();
                Task sendMeasurementCommandTask = null;
                Task<List<Result>> measurementReceiveTask = null;

                // Earlier readings are discarded first so they are not paired with these positions
                // by the receive loop.
                ClearBuffer();

                using (var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token, receiveAbortSource.Token))
                {
                    var combinedToken = linkedTokenSource.Token;

                    // Without positions, the sensor fires once wherever the head already points.
                    // With positions, the subclass moves through all of them in one GoToAndTrigger
                    // call. Task.Run never starts the work if the combined token is already
                    // cancelled.
                    if (positions is null)
                        sendMeasurementCommandTask = Task.Run(SendClientHardwareTrigger, combinedToken);
                    else
                        sendMeasurementCommandTask = Task.Run(() => GoToAndTrigger(positions, jumpSpeed ?? JumpSpeed, jumpDelay ?? JumpDelay, auxBiasPercent, combinedToken));

                    measurementReceiveTask = Task.Run(() =>
                    {
                        List<Result> measurements = new List<Result>();

                        // Expects one reading per position, or one with no positions, and assigns
                        // positions by arrival order; a cancelled token ends the loop early with a
                        // shorter list.
                        for (int i = 0, count = positions?.Count ?? 1; i < count; i++)
                        {
                            if (combinedToken.IsCancellationRequested)
                            {
                                Logger.Debug("measurementReceiveTask: Cancellation requested");
                                break;
                            }

                            Result result = WaitForRaydimeMeasurement(combinedToken);
                            result.Position = positions?[i];
                            measurements.Add(result);
                        }

                        return measurements;
                    });

                    try
                    {
                        // Waits for both tasks with no timeout; a fault or cancellation in either
                        // surfaces here as an AggregateException.
                        Task.WaitAll(measurementReceiveTask, sendMeasurementCommandTask);

                        if (measurementReceiveTask.Status != TaskStatus.RanToCompletion)
                        {
                            Debug.WriteLine($"{nameof(InternalGetRaydimeMeasurementsAt)}: Measurement task did not complete in time, status: {measurementReceiveTask.Status}.");
                            receiveAbortSource.Cancel();
                            Task.WaitAll(new Task[] { measurementReceiveTask, sendMeasurementCommandTask }, ((int)((jumpDelay ?? JumpDelay) * 0.001)) + 2000);
                        }

                        returnValue = measurementReceiveTask.Result;
                    }
                    catch (Exception e)
                    {
                        // Any failure stops the running scan job before the exception is mapped.
                        ScanController.AbortExecution(false);

                        // Mapping order: a sensor exception is rethrown as is, then the first one
                        // found inside an aggregate, then the internal abort becomes a device
                        // error, then caller cancellation. Anything else is wrapped as a device
                        // error carrying e's inner exception.
                        if (e is RaydimeMeterException) throw;
                        if (e is AggregateException ae && ae.Flatten().InnerExceptions.OfType<RaydimeMeterException>().FirstOrDefault() is RaydimeMeterException sensorError) throw sensorError;
                        if (receiveAbortSource.IsCancellationRequested) throw new RaydimeMeterDeviceException("Failed to receive a distance measurement");
                        if (token.IsCancellationRequested) throw new OperationCanceledException();

                        throw new RaydimeMeterDeviceException(e.Message, e.InnerException);
                    }
                }
            }
            else
            {
                // Software mode moves to and triggers one position at a time, waiting for that
                // reading before the next move.
                try
                {
                    if (positions is null)
                    {
                        // With no positions, the single result keeps a null Position.
                        SendSoftwareTrigger();
                        returnValue.Add(WaitForRaydimeMeasurement(token));
                    }
                    else
                    {
                        foreach (dvec3 pos in positions)
                        {
                            GoToAndTrigger(new List<dvec3>(1) { pos }, jumpSpeed ?? JumpSpeed, jumpDelay ?? JumpDelay, auxBiasPercent, token);
                            Result result = WaitForRaydimeMeasurement(token);
                            result.Position = pos;
                            returnValue.Add(result);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Thrown anew, so the original token is not carried on to the caller.
                    throw new OperationCanceledException();
                }
                catch (RaydimeMeterException) { throw; }
                catch (Exception e) { throw new RaydimeMeterDeviceException(e.Message, e.InnerException); }
            }
            return returnValue;
        }

        public abstract void SendClientHardwareTrigger();

        public abstract void ClearBuffer();

        public abstract void GoToAndTrigger(IList<dvec3> positions, double? jumpSpeed = null, double? jumpDelay = null, double auxBiasPercent = 0, CancellationToken? cancellationToken = null);

        /// <summary>
        /// Single-point wrapper; First throws if the list comes back empty.
        /// </summary>
        public Result GetRaydimeMeasurementAt(dvec3? position = null, double auxBiasPercent = 0, double? jumpSpeed = null, double? jumpDelay = null, CancellationToken? cancellationToken = null)
        {
            return GetRaydimeMeasurementsAt(position.HasValue ? new List<dvec3>(1) { position.Value } : null, auxBiasPercent, jumpSpeed, jumpDelay, cancellationToken).First();
        }

        /// <summary>
        /// positions must not be null, because each result's Position.Value is read and results
        /// carry a Position only when positions were given.
        /// </summary>
        public List<Result> GetCorrectedRaydimeMeasurementsAt(IList<dvec3> positions, double auxBiasPercent = 0, double? jumpSpeed = null, double? jumpDelay = null, CancellationToken? cancellationToken = null)
        {
            List<Result> returnValue = GetRaydimeMeasurementsAt(positions, auxBiasPercent, jumpSpeed, jumpDelay, cancellationToken);

            foreach (var result in returnValue)
            {
                Logger.Info($"Got distance measurement of {result.Peak} µm");
                result.PositionCorrectedHeight = ResolveAngleError(result.Position.Value, result.Peak);
                Logger.Info($"Angle corrected distance measurement: {result.PositionCorrectedHeight} µm");
            }

            return returnValue;
        }

        public Result GetCorrectedRaydimeMeasurementsAt(dvec3 position, double auxBiasPercent = 0, double? jumpSpeed = null, double? jumpDelay = null, CancellationToken? cancellationToken = null) => GetCorrectedRaydimeMeasurementsAt(new List<dvec3>(1) { position }, auxBiasPercent, jumpSpeed, jumpDelay, cancellationToken).First();
        /// <summary>
        /// 2D positions are lifted to z = 0, which ResolveAngleError then measures against the
        /// working distance.
        /// </summary>
        public List<Result> GetCorrectedRaydimeMeasurementsAt(IList<dvec2> positions, double auxBiasPercent = 0, double? jumpSpeed = null, double? jumpDelay = null, CancellationToken? cancellationToken = null) => GetCorrectedRaydimeMeasurementsAt(positions.Select(x => new dvec3(x.xy, 0)).ToList(), auxBiasPercent, jumpSpeed, jumpDelay, cancellationToken);
        public Result GetCorrectedRaydimeMeasurementsAt(dvec2 position, double auxBiasPercent = 0, double? jumpSpeed = null, double? jumpDelay = null, CancellationToken? cancellationToken = null) => GetCorrectedRaydimeMeasurementsAt(new dvec3(position.xy, 0), auxBiasPercent, jumpSpeed, jumpDelay, cancellationToken);

        /// <summary>
        /// Reads the next measurement that arrives, without moving or triggering; with no expected
        /// position, the raw result is returned uncorrected.
        /// </summary>
        public Result WaitForCorrectedRaydimeMeasurement(dvec3? expectedPosition, CancellationToken cancellationToken)
        {
            Result result = WaitForRaydimeMeasurement(cancellationToken);

            Logger.Info($"Got last distance measurement of {result.Peak} µm");

            if (!expectedPosition.HasValue)
                return result;

            result.PositionCorrectedHeight = ResolveAngleError(expectedPosition.Value, result.Peak);
            Logger.Info($"Angle corrected distance measurement: {result.PositionCorrectedHeight} µm on expected position {expectedPosition}");

            return result;
        }

        /// <summary>
        /// Takes three separate single measurements at the same point. Cancellation and measurement
        /// errors propagate, but a failed sanity check is logged and gives NaN, so callers must
        /// test for NaN.
        /// </summary>
        public virtual double GetCheckedHeightDeviationAt(dvec3 position, double auxBiasPercent = 0, double? jumpSpeed = null, double? jumpDelay = null, CancellationToken? cancellationToken = null)
        {
            List<double> measurements = new List<double>();

            for (int i = 0; i < 3; i++)
            {
                cancellationToken?.ThrowIfCancellationRequested();
                double measurement = GetRaydimeMeasurementAt(position, auxBiasPercent, jumpSpeed, jumpDelay, cancellationToken).Peak;
                Logger.Info($"Position {position} got distance measurement of {measurement} µm");
                measurements.Add(measurement);
            }

            double returnValue;

            try
            {
                returnValue = SanityCheckMeasurements(measurements, SanityCheckThreshold);
            }
            catch (Exception e)
            {
                Logger.Error($"{e.Message} The measurement is invalid. Position: {position} µm, AuxBias: {auxBiasPercent} %, jumpSpeed: {jumpSpeed ?? JumpSpeed}, jumpDelay: {jumpDelay ?? JumpDelay}\n" +
                    $"Measured  values: {string.Join(", ", measurements.Select(x => $"({x})"))}");
                returnValue = double.NaN;
            }

            return returnValue;
        }

        /// <summary>
        /// Needs at least two values and rejects exact duplicates and a spread above the threshold.
        /// For example, 100, 150, 180 with threshold 100 has a spread of 80 and averages to 143.33,
        /// while 100, 100, 120 throws for the duplicate.
        /// </summary>
        public static double SanityCheckMeasurements(IList<double> measurements, double sanityCheckThreshold)
        {
            if (measurements.Count < 2)
                throw new Exception("Not enough measurements to check for sanity.");

            if (!(measurements.Distinct().Count() == measurements.Count))
            {
                throw new Exception("Checked distance measurement encountered duplicate values.");
            }
            else if (Math.Abs(measurements.Max() - measurements.Min()) > sanityCheckThreshold)
            {
                throw new Exception($"Checked distance measurement values are not within allowed range (Abs({measurements.Max()} - {measurements.Min()}) > {sanityCheckThreshold}");
            }

            return measurements.Average();
        }

        /// <summary>
        /// Resolves error of distance measurements caused by tilted mirrors (in °) into the correct distance (µm) that would be measured on a flat tooling ball.
        /// </summary>
        /// <param name="position">Position where distance measurement is done</param>
        /// <param name="measuredDistanceError">Measured distance as read from the distance sensor</param>
        /// <returns>Corrected measurement value in µm if sign matches that of measured distance, NaN else</returns>
        public virtual double ResolveAngleError(dvec3 position, double measuredDistanceError)
        {
            if (position.xy == new dvec2(0, 0))
                return measuredDistanceError;

            double radius = position.xy.Length; // µm
            // ScanHead must be set for any off-centre position, because its working distance is
            // read before the correction check.
            double distance = ScanHead.WorkingDistance - position.z; // µm

            // When the correction's Y2Z0 differs from a default OpticalParameters, the distance is
            // Y2Z0 plus half of X2Y rather than the scan head's working distance.
            if (!(FieldCorrection?.OpticalParam is null) && FieldCorrection.OpticalParam.Y2Z0 != new OpticalParameters().Y2Z0)
            {
                distance = FieldCorrection.OpticalParam.Y2Z0 + (0.5 * FieldCorrection.OpticalParam.X2Y) - position.z; // µm
            }

            // Example: radius 30000 µm and distance 400000 µm give atan(0.075) ≈ 0.0749 rad and
            // cos ≈ 0.9972, so 100 µm becomes 99.72 µm.
            double angle = Math.Atan(radius / distance); // radian = Angle(((0, 0, workingDistance) - position), (0, 0, workingDistance))
            double returnValue = Math.Cos(angle) * measuredDistanceError; // µm = measuredDistanceError * Cos(angle)

            return returnValue;
        }

        /// <summary>
        /// Throws if the result carries no Position.
        /// </summary>
        public double ResolveAngleError(Result result) => ResolveAngleError(result.Position.Value, result.Peak);

        #endregion Public methods

        #region Protected Methods

        protected void InvokeDeviceUIRequested(BaseDeviceController deviceController, Action callback)
        {
            DeviceUIRequested?.Invoke(deviceController, callback);
        }

        /// <summary>
        /// Holding left Shift when this runs lists every scan head. Otherwise, heads already paired
        /// with other distance sensors are dropped, while this sensor's own head stays selectable.
        /// </summary>
        protected void CreateScanHeadList(IDeviceManager deviceManager, out List<ScanHead.BaseScanHead> scanHeadList)
        {
            // Get previously assigned RaydimeMeter/ScanHead pairings, to enable reassignments on the same scan head
            bool showUnpairedHeadsOnly = Keyboard.IsKeyDown(Key.LeftShift);

            scanHeadList = new List<ScanHead.BaseScanHead>();

            foreach (var scanHead in deviceManager.Devices.OfType<ScanHead.BaseScanHead>())
                scanHeadList.Add(scanHead);

            if (showUnpairedHeadsOnly == true)
                return;

            foreach (var raydimeMeter in deviceManager.Devices.OfType<BaseDistanceSensor>())
                if (raydimeMeter != this && raydimeMeter.ScanHead != null)
                    scanHeadList.Remove(raydimeMeter.ScanHead);
        }

        #endregion Protected Methods

        #region Methods

        protected void InvokeUninitialized()
        {
            Uninitialized?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Base disposal runs first, then the laser flag is cleared through the virtual
        /// TurnLaserOn, so an override also runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            TurnLaserOn(false);
        }
        #endregion Methods

        public enum DeviceStateType
        {
            Error,
            Ready,
        }

        /// <summary>
        /// Missing measurement values become NaN and missing arrays become empty, so consumers need
        /// no null checks; the internal setters mean only this assembly fills them.
        /// </summary>
        public class Result
        {
            public double Peak { get; internal set; }
            public double RawPeak { get; internal set; }
            public double Intensity { get; internal set; }
            public double RelativeIntensity { get; internal set; }
            public double FWHM { get; internal set; }

            public float[] RawSpectrum { get; internal set; }
            public float[] ProcessedData { get; internal set; }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private dvec3? _position = null;
            public dvec3? Position
            {
                get => _position;
                internal set => _position = value;
            }

            /// <summary>
            /// Stays NaN until angle correction fills it.
            /// </summary>
            public double PositionCorrectedHeight { get; internal set; } = Double.NaN;

            public Result() : this(null, null, null, null, null)
            {
            }

            public Result(double? peak, double? rawPeak, double? intensity, double? fwhm, double? relativeIntensity, float[] rawSpectrum = null, float[] processedData = null, dvec3? position = null)
            {
                Peak = peak ?? Double.NaN;
                RawPeak = rawPeak ?? Double.NaN;
                Intensity = intensity ?? Double.NaN;
                RelativeIntensity = relativeIntensity ?? Double.NaN;
                FWHM = fwhm ?? Double.NaN;
                RawSpectrum = rawSpectrum ?? Array.Empty<float>();
                ProcessedData = processedData ?? Array.Empty<float>();
                Position = position;
            }
        }
    }

    public class LineProfilerConfiguration
    {
        public int Measurements { get; set; } = 10;
    }
}

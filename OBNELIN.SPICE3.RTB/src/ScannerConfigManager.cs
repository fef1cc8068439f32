using System;
using OBNELIN.SPICE3.Driver;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.RTB
{
    /// <summary>
    /// Scanner Configuration Manager: applies the field transforms, field corrections, head biases and
    /// the tracking-error model of every head. Axes 0 to 2 of a format go to the head's own engine
    /// head, axes 3 to 5 to the next one (see ScannerDispatcher.DisableAxes).
    /// </summary>
    internal class ScannerConfigManager : ConfigManager<ScannerConfig>
    {
        internal static ScannerConfigManager Instance { get; } = new ScannerConfigManager();

        private const string _fileName = "ScannerConfig.json";

        /// <summary>
        /// Largest power change setup plus tracking error difference (μs) that still allows a
        /// velocity dependent power correction.
        /// </summary>
        private const double _maxPowerChangeLead = 5000;

        private ScannerConfigManager()
            : base(_fileName)
        {
            AddConverterConfig(new DeprecatedConfig.SC3.ScannerConfigV3());
            AddConverterConfig(new DeprecatedConfig.SC4.ScannerConfigV4());
            AddConverterConfig(new DeprecatedConfig.SC7.ScannerConfigV7());
            AddConverterConfig(new DeprecatedConfig.SC8.ScannerConfigV8());
            AddConverterConfig(new DeprecatedConfig.SC9.ScannerConfigV9());
        }

        internal double MaxTrackingError => maxOverAxes(a => a.TrackingError);

        internal double MaxAcceleration => maxOverAxes(a => a.AccelerationTime);

        /// <summary>
        /// True when for every axis PowerChangeSetup + (MaxTrackingError - TrackingError[axis]) stays
        /// within 5000 μs; true as well before the scanner configuration is loaded.
        /// </summary>
        internal bool VelocityDependentPowerCorrectionAllowed
            => _config == null
               || LaserConfigManager.Instance.Config.PowerChangeSetup + MaxTrackingError - minOverAxes(a => a.TrackingError) <= _maxPowerChangeLead;

        protected override void ApplyConfig()
        {
            Controller.Instance.SetFieldVolume(Config.FieldSize);
            for (int head = 0; head < Config.HeadCount; head++)
            {
                EngineSysOperations.Instance.SetFieldTransform(head, Config.Heads[head].FieldTransform);
                HeadCorrection.Instance.Enable(head, Config.Heads[head].EnableFieldCorrection);
            }
            applyHeadBias();
            UpdateTrackingErrorCompensation();

            MotfConfigManager.Instance.OnFieldSizeUpdated();
            QuadratureDecoderConfigManager.Instance.OnFieldSizeUpdated();
        }

        /// <summary>
        /// Axes that lag less than the slowest one are delayed by the difference, so all axes of all
        /// heads arrive together.
        /// </summary>
        internal void UpdateTrackingErrorCompensation()
        {
            // The laser configuration is applied before this one at start-up.
            if (!_IsInitialized)
                return;

            var driver = EngineSysOperations.Instance;
            var powerChangeSetup = LaserConfigManager.Instance.Config.PowerChangeSetup;
            var maxTrackingError = MaxTrackingError;
            var compensation = new[] { new Point3D(), new Point3D() };
            var trackingError = new Point4D();
            forEachAxis((engineHead, engineAxis, index, axis) =>
            {
                compensation[engineHead][engineAxis] = maxTrackingError - axis.TrackingError;
                if (index < 4 && engineHead == 0)
                    trackingError[index] = axis.TrackingError;
            });
            for (int engineHead = 0; engineHead < compensation.Length; engineHead++)
                driver.SetTrackingErrorCompensation(engineHead, powerChangeSetup, compensation[engineHead]);
            driver.SetMaxLag(Config.ScanHeadDelay, maxTrackingError);
            driver.SetCombinedMaxLag(Config.ScanHeadDelay, powerChangeSetup, maxTrackingError);
            driver.SetScannerModel(Config.ScanHeadDelay, maxTrackingError, trackingError);
            MacroVectorExecutor.Instance.MaxLag = Config.ScanHeadDelay + maxTrackingError;
        }

        /// <summary>
        /// Sets the bias of the given axes of a head, one value per set axis bit in ascending order.
        /// </summary>
        internal void SetHeadBias(int head, Axes axes, double[] biases)
        {
            if (head < 0 || head >= Config.HeadCount)
                throw new ArgumentException($"Cannot set the head bias of head {head}: only {Config.HeadCount} heads are configured.");

            int next = 0;
            for (int bit = 0; bit < 32; bit++)
            {
                if (((int)axes & (1 << bit)) == 0)
                    continue;
                int index = ScannerConfig.GetIndexOfAxis(Config.HeadFormat, (Axis)bit);
                if (index < 0)
                    throw new ArgumentException($"Axis {(Axis)bit} is not part of the head format {Config.HeadFormat}.");
                if (next >= biases.Length)
                    throw new ArgumentException($"{biases.Length} biases given for the axes '{axes}'.");
                Config.Heads[head].Axes[index].HeadBias = biases[next++];
            }
            applyHeadBias();
        }

        private void applyHeadBias()
        {
            var bias = new[] { new Point3D(), new Point3D() };
            forEachAxis((engineHead, engineAxis, index, axis) => bias[engineHead][engineAxis] = axis.HeadBias);
            for (int engineHead = 0; engineHead < bias.Length; engineHead++)
                EngineSysOperations.Instance.SetHeadBias(engineHead, bias[engineHead]);
        }

        private void forEachAxis(Action<int, int, int, AxisParameterSet> action)
        {
            var config = _config;
            for (int head = 0; head < config.HeadCount; head++)
            {
                for (int index = 0; index < config.Heads[head].Axes.Length; index++)
                {
                    var axis = (int)ScannerConfig.GetAxisAtIndex(config.HeadFormat, index);
                    action(head + axis / 3, axis % 3, index, config.Heads[head].Axes[index]);
                }
            }
        }

        private double maxOverAxes(Func<AxisParameterSet, double> value)
        {
            double max = 0;
            if (_config != null)
                forEachAxis((engineHead, engineAxis, index, axis) => max = Math.Max(max, value(axis)));
            return max;
        }

        private double minOverAxes(Func<AxisParameterSet, double> value)
        {
            double min = double.MaxValue;
            forEachAxis((engineHead, engineAxis, index, axis) => min = Math.Min(min, value(axis)));
            return min;
        }
    }
}

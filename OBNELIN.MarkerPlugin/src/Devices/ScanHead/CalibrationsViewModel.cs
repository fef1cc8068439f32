/*
 * Holds the laser and pointer calibrations of a scan head and the lower and upper bias limits for
 * six axes, which start at minus and plus half the maximum lens travel. Setting CorrectionFile
 * drops the cached file info and recomputes the limits unless the file reports two or fewer axes.
 * A background task then reads every table value of the correction, records each axis's minimum
 * and maximum, and posts the converted limits to the synchronization context captured when the
 * file was set. A version counter, checked under a lock, lets only the most recent run write the
 * limits.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Prism.Mvvm;
using OBNELIN.Marker.Corrections;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Shared;

namespace OBNELIN.MarkerPlugin.Devices.ScanHead
{
    public class CalibrationsViewModel : BindableBase, IDisposable
    {
        private readonly double _maxLensTravel;
        private readonly object _limitsLock = new object();
        private int _updateVersion;
        private ObservableCollection<double> _biasMaxima;
        private ObservableCollection<double> _biasMinima;
        private string _correctionFile;
        private CorrectionFileInfo _correctionFileInfo;
        private CalibrationViewModel _fieldCalibration;
        private CalibrationViewModel _pointerCalibration;

        public string CorrectionFile
        {
            get => _correctionFile;
            set
            {
                // UpdateMaxima runs on every set, even when SetProperty finds the value unchanged.
                SetProperty(ref _correctionFile, value);
                _correctionFileInfo = null;
                UpdateMaxima();
            }
        }

        public CalibrationViewModel Laser
        {
            get => _fieldCalibration;
            set => SetProperty(ref _fieldCalibration, value);
        }

        public CalibrationViewModel Pointer
        {
            get => _pointerCalibration;
            set => SetProperty(ref _pointerCalibration, value);
        }

        public CorrectionFileInfo CorrectionFileInfo
        {
            // Without a cached value, the file is analyzed again on each read, because nothing
            // here stores the result.
            get => _correctionFileInfo ?? (_correctionFile != null
                       ? CorrectionFileAnalyzer.GetCorrectionFileInfo(_correctionFile)
                       : null);
            set => SetProperty(ref _correctionFileInfo, value);
        }

        public ObservableCollection<double> BiasMaxima
        {
            get => _biasMaxima;
            set => SetProperty(ref _biasMaxima, value);
        }

        public ObservableCollection<double> BiasMinima
        {
            get => _biasMinima;
            set => SetProperty(ref _biasMinima, value);
        }

        public CalibrationsViewModel(double maxLensTravel)
        {
            Laser = new CalibrationViewModel(new FieldCalibration(), maxLensTravel);
            Pointer = new CalibrationViewModel(new FieldCalibration(), maxLensTravel);
            _maxLensTravel = maxLensTravel;
            // Each collection has six entries, indices 0 to 5; with a travel of 10 the limits
            // start at -5 and 5.
            _biasMaxima =
                new ObservableCollection<double>(Enumerable.Range(0, 6).Select(_ => .5 * _maxLensTravel));
            _biasMinima =
                new ObservableCollection<double>(Enumerable.Range(0, 6).Select(_ => -.5 * _maxLensTravel));
        }

        public void Dispose()
        {
            Laser?.Dispose();
            Pointer?.Dispose();
        }

        private void UpdateMaxima()
        {
            try
            {
                // Any exception here, including one from a null file info, is swallowed and the
                // background run still starts; only a missing file or two or fewer axes stop it.
                if (_correctionFile == null || CorrectionFileInfo.Axes <= 2)
                    return;
            }
            catch
            {
                // ignored
            }

            // Runs in the background, so the limits fill in later; the collections are written on
            // the calling context, and only the latest run applies.
            var context = SynchronizationContext.Current;
            // Each call takes a new version and copies the file name, so a later set neither
            // changes this run's file nor lets this run overwrite newer limits.
            var version = Interlocked.Increment(ref _updateVersion);
            var file = _correctionFile;
            Task.Factory.StartNew(() =>
            {
              try
              {
                var correction = new FieldCorrection(file);
                var minZ = new double[correction.Axes];
                var maxZ = new double[correction.Axes];
                for (var i = 0; i < correction.Axes; i++)
                {
                    // Sentinel values, so the first value read replaces both bounds.
                    minZ[i] = double.MaxValue;
                    maxZ[i] = double.MinValue;
                }

                // Visits every entry, so the cost grows with magnifications × layers × rows ×
                // columns × axes.
                for (var m = 0; m < correction.Magnifications; m++)
                for (var l = 0; l < correction.Layers; l++)
                for (var r = 0; r < correction.Rows; r++)
                for (var c = 0; c < correction.Columns; c++)
                for (var a = 0; a < correction.Axes; a++)
                {
                    // read value...
                    var value = correction[a, m, l, r, c];
                    // ...and compare with boundaries...
                    minZ[a] = Math.Min(minZ[a], value);
                    maxZ[a] = Math.Max(maxZ[a], value);
                }

                // Only the collection writes go to the captured context; the scan above stays on
                // the worker thread.
                RunOnContext(context, version, () =>
                {
                // Indices 0 to 2 always use the first three axis columns of minZ and maxZ.
                for (var i = 0; i < 3; i++)
                {
                    BiasMinima[i] = convert(false, true, i, minZ, maxZ);
                    BiasMaxima[i] = convert(true, true, i, minZ, maxZ);
                }
                if (correction.Axes > 3)
                {
                    // For indices 3 to 5, a false axis flag leaves the default of ±0.5 × travel;
                    // otherwise the flagged axis index picks the column.
                    BiasMinima[3] = convert(false, correction.HasMagnificationAxis, correction.AxisMagnification, minZ, maxZ);
                    BiasMaxima[3] = convert(true, correction.HasMagnificationAxis, correction.AxisMagnification, minZ, maxZ);
                }
                if (correction.Axes > 4)
                {
                    BiasMinima[4] = convert(false, correction.HasSensorAxis, correction.AxisSensor, minZ, maxZ);
                    BiasMaxima[4] = convert(true, correction.HasSensorAxis, correction.AxisSensor, minZ, maxZ);
                }
                if (correction.Axes > 5)
                {
                    BiasMinima[5] = convert(false, correction.HasAuxiliaryAxis, correction.AxisAuxiliary, minZ, maxZ);
                    BiasMaxima[5] = convert(true, correction.HasAuxiliaryAxis, correction.AxisAuxiliary, minZ, maxZ);
                }
                });
              }
              catch
              {
                  // A file that cannot be read keeps the current limits, as the analysis above does.
              }
            });
        }

        /// <summary>
        /// Applies the action only if the version still matches the newest run, checked under the
        /// lock; with no context, it runs at once on the calling thread.
        /// </summary>
        private void RunOnContext(SynchronizationContext context, int version, Action action)
        {
            Action apply = () =>
            {
                lock (_limitsLock)
                {
                    if (version == Volatile.Read(ref _updateVersion))
                        action();
                }
            };
            if (context != null)
                context.Post(_ => apply(), null);
            else
                apply();
        }

        /// <summary>
        /// Turns a table extreme into a bias limit as travel × (±0.5 − value / 1048575). A maximum
        /// of 209715 with a travel of 10 gives 10 × (0.5 − 0.2) = 3, and with hasValue false the
        /// result is ±5.
        /// </summary>
        private double convert(bool isMax, bool hasValue, int index, double[] minZ, double[] maxZ)
        {
            var maxLsb = (1 << 20) - 1;
            var defaultValue = isMax ? .5 : -.5;
            var values = isMax ? maxZ : minZ;
            return _maxLensTravel * (defaultValue - (hasValue ? values[index] / maxLsb : 0));
        }
    }
}

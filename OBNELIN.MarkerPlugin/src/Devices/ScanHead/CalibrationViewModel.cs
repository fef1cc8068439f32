/*
 * Wraps a field calibration (offset, gain, rotation and per-axis bias) for editing. Bias is shown
 * in lens-travel units, while the stored calibration keeps it as a fraction of maxLensTravel. The
 * constructor scales bias up and hooks the change events of the offset and gain points, and CopyTo
 * and ToFieldCalibration divide bias back down. ValuesChanged fires when Rotation is set or when a
 * hooked point reports a change, and Dispose unhooks those handlers.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Prism.Mvvm;
using OBNELIN.Marker.Corrections;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Shared;
using OBNELIN.Shared.GUI;

namespace OBNELIN.MarkerPlugin.Devices.ScanHead
{
    public class CalibrationViewModel : BindableBase, IDisposable
    {
        /// <summary>
        /// Scale factor between stored bias fractions and displayed bias; a value of zero makes
        /// every converted bias 0.
        /// </summary>
        private readonly double _maxLensTravel;
        private ObservableCollection<double> _bias;
        private BindablePoint _gain = new BindablePoint();
        private BindablePoint _offset = new BindablePoint();
        private double _rotation;

        public BindablePoint Offset
        {
            get => _offset;
            set
            {
                _offset = value;
                RaisePropertyChanged();
            }
        }

        public ObservableCollection<double> Bias
        {
            get => _bias;
            set
            {
                _bias = value;
                RaisePropertyChanged();
            }
        }

        public BindablePoint Gain
        {
            get => _gain;
            set
            {
                _gain = value;
                RaisePropertyChanged();
            }
        }

        public double Rotation
        {
            get => _rotation;
            set
            {
                _rotation = value;
                RaisePropertyChanged();
                ValuesChanged?.Invoke();
            }
        }

        /// <summary>
        ///     The action to invoke if any value changed
        /// </summary>
        public Action ValuesChanged { get; set; }

        public CalibrationViewModel(FieldCalibration fieldCalibration, double maxLensTravel)
        {
            Offset = fieldCalibration.Offset.ToBindablePoint();
            // NaN bias entries become 0, and every other fraction is multiplied by the travel, so
            // 0.25 with a travel of 10 becomes 2.5.
            Bias =
                new ObservableCollection<double>(
                    fieldCalibration.Bias.Select(x => double.IsNaN(x) ? 0 : x * maxLensTravel));
            Gain = fieldCalibration.Gain.ToBindablePoint();
            // ValuesChanged has not been assigned yet, so this setter notifies nothing during
            // construction.
            Rotation = fieldCalibration.Rotation;
            _maxLensTravel = maxLensTravel;

            // Edits inside the offset and gain points reach listeners through ValuesChanged, not
            // through a change of the Offset or Gain property.
            Offset.PointChanged += InvokeValuesChanged;
            Gain.PointChanged += InvokeValuesChanged;
        }

        private void InvokeValuesChanged()
        {
            ValuesChanged?.Invoke();
        }

        /// <summary>
        ///     Reset all values to defaults (offset zero, unity gain, bias zero)
        /// </summary>
        public void Reset(bool resetBias = true)
        {
            // The points are updated in place with CopyFrom, so the hooked instances stay the
            // same.
            Gain.CopyFrom(1, 1, 1);
            Offset.CopyFrom(0, 0, 0);
            Rotation = 0;
            if (!resetBias)
                return;
            // Bias entries are zeroed in place, which keeps the same collection and its count.
            for (var i = 0; i < Bias.Count; i++)
                Bias[i] = 0;
        }

        /// <summary>
        ///     Copy all values from the source into this instance
        /// </summary>
        /// <param name="source"></param>
        public void CopyFrom(CalibrationViewModel source)
        {
            Gain.CopyFrom(source.Gain.X, source.Gain.Y, source.Gain.Z);
            Offset.CopyFrom(source.Offset.X, source.Offset.Y, source.Offset.Z);
            Rotation = source.Rotation;
            // Bias is rebuilt to the source's count, and its values are copied as they are,
            // without rescaling.
            Bias.Clear();
            for (var i = 0; i < source.Bias.Count; i++)
                Bias.Add(source.Bias[i]);
        }

        /// <summary>
        ///     Applies the values to a field calibration
        /// </summary>
        /// <param name="target"></param>
        public void CopyTo(FieldCalibration target)
        {
            target.Offset = Offset.ToDvec3();
            // Reverses the constructor's scaling, so 2.5 with a travel of 10 is stored as 0.25; a
            // zero travel stores 0 instead of dividing by zero.
            target.Bias = Bias.Select(x => _maxLensTravel == 0 ? 0 : x / _maxLensTravel).ToArray();
            target.Gain = Gain.ToDvec3();
            target.Rotation = Rotation;
        }

        /// <summary>
        ///     Creates a new <see cref="FieldCalibration" /> instance based on current values
        /// </summary>
        /// <returns></returns>
        public FieldCalibration ToFieldCalibration()
        {
            return new FieldCalibration
            {
                Offset = Offset.ToDvec3(),
                Bias = Bias.Select(x => _maxLensTravel == 0 ? 0 : x / _maxLensTravel).ToArray(),
                Gain = Gain.ToDvec3(),
                Rotation = Rotation
            };
        }

        /// <summary>
        /// Detaches the handlers added in the constructor so the points no longer call into this
        /// instance.
        /// </summary>
        public void Dispose()
        {
            if (Gain != null) Gain.PointChanged -= InvokeValuesChanged;
            if (Offset != null) Offset.PointChanged -= InvokeValuesChanged;
        }
    }
}

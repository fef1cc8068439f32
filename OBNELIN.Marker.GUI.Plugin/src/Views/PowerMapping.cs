/*
 * Models a power curve over pixel intensities 0 to 255: sorted set points are linearly
 * interpolated into Mapping, which holds one point per intensity. PowerMappingPoint setters send
 * every change back through the owner's Move, which validates it, mutates the point and rebuilds
 * Mapping. A mapping given directly as 256 values turns edit mode off, so adds, moves and removals
 * are refused until Reset restores the two endpoints and edit mode.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Prism.Mvvm;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    public class PowerMapping : BindableBase
    {
        #region Properties

        /// <summary>
        /// Highest intensity and the pixel value of the right endpoint, so a full mapping has 256
        /// entries, indices 0 to 255.
        /// </summary>
        public const int _maxIntensity = 255;

        private IReadOnlyCollection<PowerMappingPoint> _mapping;
        /// <summary>
        /// Kept ordered by PixelValue: TryAdd inserts at the sorted position, and moves cannot pass
        /// a neighbor. InterpolatePoints' left and right search relies on this.
        /// </summary>
        private readonly ObservableCollection<PowerMappingPoint> _setPoints;
        /// <summary>
        /// Endpoint powers used by Reset: taken from set points at 0 and 255 when given, otherwise
        /// minPower and maxPower.
        /// </summary>
        private readonly double _initialPowerAtZeroIntensity;
        private readonly double _initialPowerAtMaxIntensity;
        private readonly double _minPower;
        private readonly double _maxPower;

        public ReadOnlyObservableCollection<PowerMappingPoint> SetPoints { get; }

        public IReadOnlyCollection<PowerMappingPoint> Mapping
        {
            get => _mapping;
            private set => SetProperty(ref _mapping, value);
        }

        public bool EditMode
        {
            get => _editMode;
            private set => SetProperty(ref _editMode, value);

        }
        
        private bool _editMode = true;

        #endregion

        #region Constructor

        public PowerMapping(
            (int pixelValue, double power)[] setPoints,
            double[] powerMapping,
            double minPower,
            double maxPower)
        {
            // A non-empty setPoints together with any non-null powerMapping throws, even an empty
            // array. An empty powerMapping passes the length check below.
            if (setPoints is not null && setPoints.Any() && powerMapping is not null)
                throw new ArgumentException("Either set points or mapping can be specified, not both!");
            if (powerMapping is not null && powerMapping.Any() && powerMapping.Length != 256)
                throw new ArgumentException("Specified mapping must be an array of length 256!");
            _minPower = minPower;
            _maxPower = maxPower;
            _setPoints = new ObservableCollection<PowerMappingPoint>(
                (setPoints ?? Array.Empty<(int, double)>())
                .Select(t => new PowerMappingPoint(this, t.Item1, t.Item2)));
            _mapping = powerMapping?.Select((p, i) => new PowerMappingPoint(this, i, p)).ToList() ??
                       new List<PowerMappingPoint>();
            // SingleOrDefault throws if two set points share pixel 0, or 255 on the next line.
            _initialPowerAtZeroIntensity = _setPoints.SingleOrDefault(s => s.PixelValue == 0)?.Power ?? minPower;
            _initialPowerAtMaxIntensity = _setPoints.SingleOrDefault(s => s.PixelValue == _maxIntensity)?.Power ?? maxPower;
            SetPoints = new ReadOnlyObservableCollection<PowerMappingPoint>(_setPoints);
            // With neither input, default endpoints are built. With only a mapping, it is kept as
            // given and editing is locked. Otherwise the set points are interpolated.
            if (!SetPoints.Any() && !Mapping.Any())
                Reset();
            else if (!SetPoints.Any())
                EditMode = false;
            else
                UpdateMappingFromSetPoints();
        }

        #endregion

        #region Methods

        public bool TryAdd(int xValue, double yValue)
        {
            if (!EditMode) return false;
            if (_setPoints.Any(sp => sp.PixelValue == xValue)) return false;
            if (IsNewPositionValid(null, xValue, yValue))
            {
                // The first point to the right also gives the insert index that keeps the order.
                // With endpoints at 0 and 255 present, a valid x always has both neighbors, so 0
                // or -1 means an endpoint is missing.
                var newNextElementIndex = _setPoints.IndexOf(_setPoints.FirstOrDefault(i => i.PixelValue > xValue));
                if (newNextElementIndex == 0 || newNextElementIndex == -1)
                    throw new InvalidOperationException("Added values should always have neighbors!");
                // Power is clamped between the neighbors' powers. For example, neighbors (50, 0.2)
                // and (100, 0.6) turn an added (70, 0.9) into (70, 0.6).
                yValue = Math.Min(Math.Max(_setPoints[newNextElementIndex - 1].Power, yValue),
                    _setPoints[newNextElementIndex].Power);
                var pointToAdd = new PowerMappingPoint(this, xValue, yValue);
                _setPoints.Insert(newNextElementIndex, pointToAdd);
                UpdateMappingFromSetPoints();
                return true;
            }

            return false;
        }

        /// <summary>
        /// A null point, as from TryAdd, needs only the global range check. An existing point may
        /// reach but not pass a neighbor's pixel value, and its power must stay between its
        /// neighbors' powers.
        /// </summary>
        private bool IsNewPositionValid(PowerMappingPoint point, double xValue, double yValue)
        {
            if (xValue > _maxIntensity || xValue < 0 || yValue > _maxPower || yValue < _minPower) return false;
            if (point is null) return true;
            var index = _setPoints.IndexOf(point);
            if (index == -1) throw new InvalidOperationException("point is not in this collection!");
            var leftNeighborCondition = index > 0 &&
                                        (xValue < _setPoints[index - 1].PixelValue || yValue < _setPoints[index - 1].Power);
            if (leftNeighborCondition) return false;
            var rightNeighborCondition = index < _setPoints.Count - 1 &&
                                         (xValue > _setPoints[index + 1].PixelValue || yValue > _setPoints[index + 1].Power);
            if (rightNeighborCondition) return false;
            return true;
        }

        public void Reset()
        {
            // Also drops set points given to the constructor. EditMode is set before the rebuild
            // because UpdateMappingFromSetPoints does nothing while it is false.
            _setPoints.Clear();
            _setPoints.Add(new PowerMappingPoint(this, 0, _initialPowerAtZeroIntensity));
            _setPoints.Add(new PowerMappingPoint(this, _maxIntensity, _initialPowerAtMaxIntensity));
            EditMode = true;
            UpdateMappingFromSetPoints();
        }

        public void Remove(PowerMappingPoint powerMappingPoint)
        {
            // Points whose power sits at or beyond a power limit are never removed, and the
            // endpoints at 0 and 255 are always kept.
            if (!EditMode || powerMappingPoint.Power <= _minPower || powerMappingPoint.Power >= _maxPower) return;
            if (powerMappingPoint.PixelValue is 0 or _maxIntensity) return;
            _setPoints.Remove(powerMappingPoint);
            UpdateMappingFromSetPoints();
        }

        private void UpdateMappingFromSetPoints()
        {
            // Keeps a mapping given to the constructor unchanged while edit mode is off.
            if (!EditMode) return;
            Mapping = InterpolatePoints(SetPoints.ToList());
        }

        /// <summary>
        /// A set point at an intensity is reused as is; other intensities are interpolated between
        /// the nearest set points on each side. For example, (0, 0.1) and (100, 0.5) give 0.1 + 0.4
        /// * 25/100 = 0.2 at x = 25. Without points at 0 and 255, an index of -1 makes the list
        /// indexer throw.
        /// </summary>
        private List<PowerMappingPoint> InterpolatePoints(List<PowerMappingPoint> setPoints)
        {
            var points = new List<PowerMappingPoint>();
            for (var x = 0; x <= _maxIntensity; x++)
            {
                var exact = setPoints.Find(p => p.PixelValue == x);
                if (exact?.PixelValue == x)
                {
                    points.Add(exact);
                    continue;
                }
                var leftIndex = setPoints.FindLastIndex(p => p.PixelValue < x);
                var rightIndex = setPoints.FindIndex(p => p.PixelValue > x);
                var left = setPoints[leftIndex];
                var right = setPoints[rightIndex];
                var y = left.Power + (right.Power - left.Power) * ((x - left.PixelValue)/ (double)(right.PixelValue - left.PixelValue));
                points.Add(new PowerMappingPoint(this, x, y));
            }
            return points;
        }

        public bool Move(PowerMappingPoint powerMappingPoint, int xValue, double yValue)
        {
            if (!EditMode) return false;
            // Rounds to three decimals before validating, so 0.12346 becomes 0.123; TryAdd stores
            // powers unrounded.
            var roundedyValue = Math.Round(yValue, 3);
            if (IsNewPositionValid(powerMappingPoint, xValue, roundedyValue))
            {
                powerMappingPoint.MoveTo(xValue, roundedyValue);
                UpdateMappingFromSetPoints();
                return true;
            }

            return false;
        }
        
        #endregion
    }

    /// <summary>
    /// One pixel/power pair, with power as a fraction. Its setters never write fields; they ask the
    /// owner's Move, so a rejected edit leaves the value unchanged.
    /// </summary>
    public class PowerMappingPoint : BindableBase
    {
        #region Fields

        private readonly PowerMapping _powerMapping;

        private int _pixelValue;

        private double _power;

        /// <summary>
        /// Fixed at construction, so a point created at 0 or 255 keeps that pixel value through
        /// every property edit.
        /// </summary>
        private readonly bool _isPixelValueEdge;

        #endregion

        #region Constructor

        public PowerMappingPoint(PowerMapping powerMapping, int pixelValue, double power)
        {
            _powerMapping = powerMapping;
            _pixelValue = pixelValue;
            _power = power;
            _isPixelValueEdge = _pixelValue is 0 or PowerMapping._maxIntensity;
        }

        #endregion

        #region Properties
        public int PixelValue
        {
            get => _pixelValue;
            set => TryMoveTo(value, Power);
        }

        public double Power
        {
            get => _power;
            set => TryMoveTo(PixelValue, value);
        }

        public double PowerPercentage
        {
            // A Power of 0.25 reads as 25, and setting 40 requests a move to 0.4.
            get => _power * 100;
            set => Power = value / 100;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Writes without checks, so callers must validate first, as Move does through
        /// IsNewPositionValid.
        /// </summary>
        internal void MoveTo(int newPixelValue, double newPowerValue)
        {
            _power = newPowerValue;
            _pixelValue = newPixelValue;
            RaisePropertyChanged(nameof(Power));
            RaisePropertyChanged(nameof(PowerPercentage));
            RaisePropertyChanged(nameof(PixelValue));
        }

        internal bool TryMoveTo(int xValue, double yValue)
        {
            // Edge points may change only their power; any requested pixel value is replaced by
            // the current one.
            if (_isPixelValueEdge)
            {
                xValue = PixelValue;
            }
            return _powerMapping.Move(this, xValue, yValue);
        }

        #endregion
    }
}

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    internal static class ObjectExtensions
    {
        /// <summary>Casts the object to T (the chart's data point behind an ellipse).</summary>
        public static T To<T>(this object value) => (T)value;
    }
}

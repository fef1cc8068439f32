using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using OBNELIN.Marker.Common;
using Prism.Mvvm;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    /// <summary>A point of the ramping chart: x in [ms] or [mm] (end points negative), y the power (-1: default power).</summary>
    public class RampingPoint
    {
        public double X { get; set; }
        public double Y { get; set; }
        public bool IsEndSegment { get; set; }
    }

    /// <summary>
    /// The ramping chart: the start and end segment values as points; a point moved on the chart
    /// raises <see cref="RampingChanged"/>, a selected point is handed to the tables.
    /// </summary>
    public class RampingDesignerViewModel : BindableBase
    {
        private RampingMode _rampingMode;

        public List<(double, double)> StartSegmentValues { get; } = new List<(double, double)>();
        public List<(double, double)> EndSegmentValues { get; } = new List<(double, double)>();
        public ObservableCollection<RampingPoint> Points { get; } = new ObservableCollection<RampingPoint>();
        public double DefaultLaserPower { get; set; }
        public double MarkSpeed { get; set; }
        public RampingMode RampingMode { get => _rampingMode; set => SetProperty(ref _rampingMode, value); }
        public Action<RampingPoint> SelectStartSegmentPointDelegate { get; set; }
        public Action<RampingPoint> SelectEndSegmentPointDelegate { get; set; }

        public event EventHandler RampingChanged;

        /// <summary>Rebuilds the chart points from the segment values; default power is drawn at the default laser power.</summary>
        public void RefreshValues()
        {
            Points.Clear();
            foreach (var (x, y) in StartSegmentValues)
                Points.Add(new RampingPoint { X = x, Y = y < 0 ? DefaultLaserPower : y });
            foreach (var (x, y) in EndSegmentValues)
                Points.Add(new RampingPoint { X = x, Y = y < 0 ? DefaultLaserPower : y, IsEndSegment = true });
        }

        public void SelectPoint(RampingPoint point)
        {
            if (point?.IsEndSegment == true) SelectEndSegmentPointDelegate?.Invoke(point);
            else SelectStartSegmentPointDelegate?.Invoke(point);
        }
    }
}

// Plain stand-in for Telerik's cartesian chart (not served by a registry): scatter line series of
// bound items drawn between axes that span the data (or the axes' Minimum/Maximum), each point
// shown through the series' PointTemplate with a DataPoint as its DataContext; screen points
// convert back to data values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Telerik.Charting;
using Telerik.Windows.Controls.ChartView;

namespace Telerik.Charting
{
    /// <summary>
    /// Only DataItem is declared; Telerik's data points also carry members such as their values and
    /// IsSelected, so a PointTemplate in this stub can bind to DataItem alone.
    /// </summary>
    public class DataPoint
    {
        public object DataItem { get; set; }
    }

    public class DataTuple
    {
        public DataTuple(object firstValue, object secondValue)
        {
            FirstValue = firstValue;
            SecondValue = secondValue;
        }

        public object FirstValue { get; }

        public object SecondValue { get; }
    }
}

namespace Telerik.Windows.Controls.ChartView
{
    public class LinearAxis : FrameworkElement
    {
        public double? Minimum { get; set; }

        public double? Maximum { get; set; }
    }

    public class ScatterLineSeries : FrameworkElement
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            nameof(ItemsSource), typeof(IEnumerable), typeof(ScatterLineSeries), new PropertyMetadata(null, (d, e) => ((ScatterLineSeries)d).OnItemsSourceChanged(e)));

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        /// <summary>Name of the items' property that gives the x value.</summary>
        public string XValueBinding { get; set; }

        /// <summary>Name of the items' property that gives the y value.</summary>
        public string YValueBinding { get; set; }

        public DataTemplate PointTemplate { get; set; }

        internal event Action Changed;

        internal IEnumerable<(object Item, double X, double Y)> Values()
            => (ItemsSource ?? Enumerable.Empty<object>()).Cast<object>()
                .Select(item => (item, Read(item, XValueBinding), Read(item, YValueBinding)));

        private static double Read(object item, string property)
            => Convert.ToDouble(item.GetType().GetProperty(property)?.GetValue(item) ?? 0d);

        private void OnItemsSourceChanged(DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is INotifyCollectionChanged oldItems) oldItems.CollectionChanged -= OnItemsChanged;
            if (e.NewValue is INotifyCollectionChanged newItems) newItems.CollectionChanged += OnItemsChanged;
            Changed?.Invoke();
        }

        private void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e) => Changed?.Invoke();

    }
}

namespace Telerik.Windows.Controls
{
    public class RadCartesianChart : Canvas
    {
        private double _minX, _maxX = 1, _minY, _maxY = 1;

        public RadCartesianChart()
        {
            Background = Brushes.Transparent;
            ClipToBounds = true;
            Series.CollectionChanged += (s, e) =>
            {
                foreach (var series in e.NewItems?.OfType<ScatterLineSeries>() ?? Enumerable.Empty<ScatterLineSeries>())
                {
                    series.Changed += Redraw;
                    AddLogicalChild(series);
                }
                Redraw();
            };
            SizeChanged += (s, e) => Redraw();
            CompositionTarget.Rendering += (s, e) => { if (IsVisible && ItemsMoved()) Redraw(); };
        }

        public LinearAxis HorizontalAxis { get; set; }

        public LinearAxis VerticalAxis { get; set; }

        public ObservableCollection<ScatterLineSeries> Series { get; } = new ObservableCollection<ScatterLineSeries>();

        private List<(double X, double Y)> _drawn = new List<(double, double)>();

        /// <summary>The data values (x, y) at a point of the chart.</summary>
        public DataTuple ConvertPointToData(Point point)
        {
            var x = _minX + point.X / Math.Max(ActualWidth, 1) * (_maxX - _minX);
            var y = _minY + (1 - point.Y / Math.Max(ActualHeight, 1)) * (_maxY - _minY);
            return new DataTuple(x, y);
        }

        private bool ItemsMoved()
            => !Series.SelectMany(s => s.Values()).Select(v => (v.X, v.Y)).SequenceEqual(_drawn);

        /// <summary>
        /// Only each series' line and point markers are placed on the canvas; unlike Telerik's
        /// chart, no axis lines, ticks, labels or grid are drawn, so the plot spans the whole
        /// control.
        /// </summary>
        private void Redraw()
        {
            Children.Clear();
            var values = Series.SelectMany(s => s.Values()).ToList();
            _drawn = values.Select(v => (v.X, v.Y)).ToList();
            _minX = HorizontalAxis?.Minimum ?? (values.Count > 0 ? values.Min(v => v.X) : 0);
            _maxX = HorizontalAxis?.Maximum ?? (values.Count > 0 ? values.Max(v => v.X) : 1);
            _minY = VerticalAxis?.Minimum ?? (values.Count > 0 ? Math.Min(0, values.Min(v => v.Y)) : 0);
            _maxY = VerticalAxis?.Maximum ?? (values.Count > 0 ? values.Max(v => v.Y) : 1);
            if (_maxX <= _minX) _maxX = _minX + 1;
            if (_maxY <= _minY) _maxY = _minY + 1;
            foreach (var series in Series)
            {
                var points = series.Values().OrderBy(v => v.X).ToList();
                // The line is always SteelBlue at 1.5 units thick; Telerik's ScatterLineSeries
                // takes its line colour and thickness from its Stroke and StrokeThickness
                // properties, which this stub does not declare.
                var line = new Polyline { Stroke = Brushes.SteelBlue, StrokeThickness = 1.5 };
                foreach (var (item, x, y) in points)
                {
                    var position = ToScreen(x, y);
                    line.Points.Add(position);
                    if (series.PointTemplate?.LoadContent() is FrameworkElement marker)
                    {
                        marker.DataContext = new DataPoint { DataItem = item };
                        marker.Loaded += (s, e) => { SetLeft(marker, position.X - marker.ActualWidth / 2); SetTop(marker, position.Y - marker.ActualHeight / 2); };
                        SetLeft(marker, position.X);
                        SetTop(marker, position.Y);
                        Children.Add(marker);
                    }
                }
                Children.Insert(0, line);
            }
        }

        private Point ToScreen(double x, double y)
            => new Point((x - _minX) / (_maxX - _minX) * ActualWidth, (1 - (y - _minY) / (_maxY - _minY)) * ActualHeight);
    }
}

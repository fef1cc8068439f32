/*
 * Draws a WPF scatter plot of the two-component errors stored at each grid point of a
 * MeasurementTable. Every render calls CalculateSize, which samples the grid (every _stepSize rows
 * and columns), stores each error vector with its grid point's distance from the field center, and
 * sets PlotWidth from the largest absolute error component. OnRender then draws axes through the
 * canvas center and one dot per stored error. Each dot takes its color from a green-to-red palette
 * according to how far its point lies from the center.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GlmSharp;
using OBNELIN.Marker.Corrections;

namespace MultiPointEditor.Common;

public class ErrorCloudCanvas : Canvas, INotifyPropertyChanged
{
    private MeasurementTable _measurements;
    private readonly Pen _pointPen;
    private readonly Pen _ordinatePen = new Pen(Brushes.Black, 1);
    private readonly Pen[] _PlotPen;

    /// <summary>
    /// Palette size: the first half raises red from 0 toward 252 with green fixed at 160, and the
    /// second half keeps red at 255 while green falls from 160 to about 1.
    /// </summary>
    private readonly int _Colors = 128;

    private double _radius = 1;

    private double _plotWidth;

    /// <summary>
    /// Each entry holds the error vector (dimension 0 as x, dimension 1 as y) and the distance of
    /// its grid point from the field center.
    /// </summary>
    private readonly List<Tuple<dvec2, double>> _errors = [];

    private bool _darkMode;

    private int _stepSize = 1;

    private bool _reduced;

    public ErrorCloudCanvas()
    {
        // The pens are frozen so they cannot be modified and can be reused on every render.
        _pointPen = new Pen((SolidColorBrush)FindResource("MahApps.Brushes.Highlight")!, 0.5);
        _pointPen.Freeze();
        _ordinatePen.Freeze();
        _PlotPen = new Pen[_Colors];
        var width = 0.5;
        for (var i = 0; i < _Colors; i++)
        {
            var color = new Color { A = 255 };
            if (i < _Colors / 2)
            {
                double red = 256 * i / (_Colors / 2f);
                color.R = Convert.ToByte(red);
                color.G = 160;
            }
            else
            {
                color.R = 255;
                double green = 160.0 - 160.0 / (_Colors - 1) * (i - _Colors / 2) * 2;
                color.G = Convert.ToByte(green);
            }
            var pen = new Pen(new SolidColorBrush(color), width);
            pen.Freeze();
            _PlotPen[i] = pen;
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    public MeasurementTable Measurements
    {
        get => _measurements;
        set
        {
            _measurements = value;
            InvalidateVisual();
        }
    }

    public bool Reduced
    {
        get => _reduced;
        set
        {
            _reduced = value;
            // The step size is recomputed from the current Measurements only here.
            UpdateReduction();
            InvalidateVisual();
        }
    }

    private void UpdateReduction()
    {
        // Grids with fewer than 65 rows or columns are never thinned. Example: 257 rows and 300
        // columns give min(256/64, 299/64) = 4, so rows 0, 4, …, 256 are sampled, 65 in total.
        if (!_reduced || _measurements is null || _measurements.Rows < 65 || _measurements.Columns < 65)
        {
            _stepSize = 1;
            return;
        }
        _stepSize = Math.Min((_measurements.Rows - 1) / 64, (_measurements.Columns - 1) / 64);
    }

    public void CalculateSize()
    {
        if (Measurements is null)
        {
            return;
        }
        // Dot radius shrinks as the column count grows and grows with the step. For example, 65
        // columns at step 1 give 1.0.
        _radius = 65.0 / Measurements.Columns * _stepSize;
        _errors.Clear();

        // Despite their names, maxX and minX track the second (y) error component.
        var maxError = double.MinValue;
        var minError = double.MaxValue;

        var maxX = double.MinValue;
        var minX = double.MaxValue;

        for (var i = 0; i < Measurements.Rows; i += _stepSize)
        {
            for (var j = 0; j < Measurements.Columns; j += _stepSize)
            {
                var errorX = Measurements.GetErrorAt(0, i, j);
                var errorY = Measurements.GetErrorAt(1, i, j);
                if (errorX > maxError)
                {
                    maxError = errorX;
                }
                if (errorX < minError)
                {
                    minError = errorX;
                }
                if (errorY > maxX)
                {
                    maxX = errorY;
                }
                if (errorY < minX)
                {
                    minX = errorY;
                }

                // Maps the index to field coordinates centered on zero: j = 0 gives -FieldSizeX/2,
                // and j = Columns-1 gives +FieldSizeX/2.
                var x = -Measurements.FieldParameter.FieldSizeX / 2 + j * Measurements.FieldParameter.FieldSizeX / (Measurements.Columns - 1.0);
                var y = -Measurements.FieldParameter.FieldSizeY / 2 + i * Measurements.FieldParameter.FieldSizeY / (Measurements.Rows - 1.0);
                var distance = Math.Sqrt(x * x + y * y);
                _errors.Add(new Tuple<dvec2, double>(new dvec2(errorX, errorY), distance));
            }
        }

        // The value is twice the largest magnitude, so an error of ±PlotWidth/2 reaches the canvas
        // edge.
        PlotWidth = 2.0 * Math.Max(maxError,Math.Max(maxX,Math.Max(Math.Abs(minError),Math.Abs(minX))));
    }

    public bool DarkMode
    {
        get => _darkMode;
        set
        {
            _darkMode = value;
            if (_darkMode)
            {
                Background = (SolidColorBrush)FindResource("MahApps.Brushes.Accent")!;
            }
            else
            {
                Background = Brushes.White;
            }
            InvalidateVisual();
        }
    }
    
    public double PlotWidth 
    {
        get => _plotWidth;
        set
        {
            _plotWidth = value;
            OnPropertyChanged("PlotWidth");
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);

        if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
        {
            return;
        }

        // The data is rebuilt on every render, so setting PlotWidth here raises PropertyChanged
        // during rendering.
        CalculateSize();

        drawOrdinates(dc);

        if (Measurements is null)
        {
            return;
        }

        var canvasWidth = ActualWidth;
        var canvasHeight = ActualHeight;

        // The origin sits at the canvas center, and y is negated because WPF's y axis points down.
        Func<dvec2, Point> transform = point =>
            new Point(point.x / PlotWidth * canvasWidth + canvasWidth / 2.0,
                -point.y / PlotWidth * canvasHeight + canvasHeight / 2.0);

        // Half the field diagonal is the distance of a grid corner, so corner points map to the
        // last palette entry and the center maps to index 0.
        var maxRadius = Math.Sqrt(Measurements.FieldParameter.FieldSizeX * Measurements.FieldParameter.FieldSizeX + Measurements.FieldParameter.FieldSizeY * Measurements.FieldParameter.FieldSizeY) / 2;
        
        foreach (var (error, radius) in _errors)
        {
            // Example: a distance of half of maxRadius gives (int)(0.5 * 127) = 63.
            var colorIndex = (int)(radius / maxRadius * (_Colors - 1));
            // Only the pen's brush is used, so each dot is filled and has no outline.
            dc.DrawEllipse(_PlotPen[colorIndex].Brush, null, transform(error), _radius, _radius);
        }
    }

    /// <summary>
    /// The axes cross at the canvas center, which matches the origin used by the transform in
    /// OnRender.
    /// </summary>
    private void drawOrdinates(DrawingContext dc)
    {
        //Abszissenachse
        dc.DrawLine(_ordinatePen, new Point(0, ActualHeight / 2),
            new Point(ActualWidth, ActualHeight / 2));

        //Ordinatenachse
        dc.DrawLine(_ordinatePen, new Point(ActualWidth / 2, 0),
            new Point(ActualWidth / 2, ActualHeight));
    }

    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

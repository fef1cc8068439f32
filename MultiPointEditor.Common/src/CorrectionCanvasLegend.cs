using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MultiPointEditor.Common;

/// <summary>
///     Represents a legend on WPF Canvas
/// </summary>
public class CorrectionCanvasLegend : Canvas
{
	private Brush[] _legendBrush;
	/// <summary>
	/// The default range is -524288 to 524287 until UpdateZRange is called.
	/// </summary>
	private double _zMin = ushort.MinValue - (double) 0x80000;
	private double _zMax = 0x80000 - 1d;
    private readonly double _defaultWidth = 100;

    public LegendType LegendType
    {
        get => _legendType;
        set
        {
            _legendType = value;
            RefreshCanvas();
        }
    }
	public Brush LabelBrush { get; private set; } = Brushes.White;

	private const int _colors = 256;
	private const double _height = 716.8;
	private double _dataScale = 1;
	private Func<double, double> _convertToInt = Math.Floor;
	private LegendType _legendType;

	/// <summary>
	/// Constructor of class. Sets the background to the MahApps accent brush.
	/// </summary>
	public CorrectionCanvasLegend()
	{
		Width = _defaultWidth;
		GenerateBrush();

		// Set background to MahApps accent brush
		Background = (Brush)Application.Current.FindResource("MahApps.Brushes.Accent2");

		SizeChanged += (_, _) => {
			DrawLegend();
		};
	}

	/// <summary>
	///     scale of the z value, 1 by default
	/// </summary>
	public double DataScale
	{
		get => _dataScale;
		set
		{
			_dataScale = value;

			// Above a scale of 0.01 the labels are floored. At smaller scales they are rounded
			// instead.
			_convertToInt = DataScale > 0.01 ? Math.Floor : Math.Round;

			DrawLegend();
		}
	}

	/// <summary>
	/// reset the canvas with differen data
	/// </summary>
	private void RefreshCanvas()
	{
        // The power legend is narrower because its labels are short.
        Width = LegendType is LegendType.PowerCorrection ? 55 : _defaultWidth;

        // The brushes must be generated before DrawLegend, since DrawLegend indexes all 256
        // entries of _legendBrush.
        GenerateBrush();
		DrawLegend();
	}

	/// <summary>
	/// Creates a new legend on the current canvas and deletes the old one. Called when the user resizes the window.
	/// </summary>
	private void DrawLegend()
	{
		Children.Clear();
        var count = LegendType is LegendType.PowerCorrection ? 9 : 11;
        // Seventy pixels are kept for the title and margins. Before layout, the 716.8 fallback
        // gives boxes of 2.8 px each.
        var canvasHeight = ActualHeight > 70 ? ActualHeight - 70 : _height;
        var boxHeight = canvasHeight / _colors;
        
        for (var i = 0; i < _colors; i++)
        {
            var box = new Rectangle();
            SetLeft(box, 5);
            SetBottom(box, i * boxHeight + 35);
            box.Fill = _legendBrush[i];
            box.Width = 25;
            // Each box is one pixel taller than its step, so fractional heights overlap instead of
            // leaving seams.
            box.Height = boxHeight + 1;
            box.StrokeThickness = 0;
            Children.Add(box);
        }

        var numStep = _zMax - _zMin;
        for (var i = 0; i < count; i++)
        {
            var label = new Label {Foreground = LabelBrush};
            switch (LegendType)
            {
	            case LegendType.FieldCorrection:
		            // Eleven labels split the range evenly. For the default range they run from
		            // -524288 to 524287.
		            label.Content = _convertToInt((_zMin + numStep / (count - 1d) * i) * DataScale);
		            break;
	            case LegendType.PowerCorrection:
		            // Nine labels run from 0 to 4 in steps of 0.5, times DataScale.
		            label.Content = (0 + i * 4d / (count - 1)*DataScale);
		            break;
	            case LegendType.ErrorCloud:
		            label.Content = $"{100 * i / (count - 1d)} %";
		            break;
            }
            SetLeft(label, 32);
            // The 0.99 factor keeps the top label slightly below the top of the bar.
            SetBottom(label, i * canvasHeight / (count - 1d) * 0.99 + 25);
            Children.Add(label);
        }
        
        // Legend title
        var title = new Label {Foreground = LabelBrush};
        SetLeft(title, 2);
        SetTop(title, 5);
        switch (LegendType)
        {
	        case LegendType.FieldCorrection:
		        title.Content = "Z Value";
		        break;
	        case LegendType.PowerCorrection:
		        title.Content = "Factor";
		        break;
	        case LegendType.ErrorCloud:
		        title.Content = "Radius";
		        break;
        }
        Children.Add(title);
    }

    private void GenerateBrush()
    {
	    _legendBrush = new Brush[_colors];
	    for (var i = 0; i < _colors; i++)
	    {
		    Color color = new(){A = byte.MaxValue};
		    const int halfDenominator = 2;
		    const int quarterDenominator = 4;
		    var isPowerCorrection = LegendType is LegendType.PowerCorrection;
            // For power correction only, the lowest quarter (i 0..63) fades blue from 255 down to
            // about 4 at a fixed green of 160. The other legends skip this branch.
            if (i < _colors / quarterDenominator & isPowerCorrection)
		    {
			    var fact = byte.MaxValue - byte.MaxValue * (i / 64d);
			    color.B = Convert.ToByte(fact);
                color.G = 160;
		    }
            else if (i < _colors / halfDenominator)
		    {
			    // The power denominator is 1 - 0.25 - 0.5 = 0.25, so fact = (i - 64) * 4, giving
			    // red 0..252 for i 64..127. Otherwise red is i * 2, giving 0..254 for i 0..127.
			    var fact = isPowerCorrection ? (i - 64d) / (1d - 1d / quarterDenominator - 1d / halfDenominator) : i * halfDenominator;
				color.R = Convert.ToByte(fact);
				color.G = 160;
		    }
		    else
		    {
			    color.R = byte.MaxValue;
			    // The upper half goes from green 160 at i = 128 down to about 0.6 at i = 255,
			    // which Convert.ToByte rounds to 1.
			    var fact = 160 - (0xA0 / 255.0 * (i - _colors / halfDenominator) * 2);
			    color.G = Convert.ToByte(fact);
		    }
		    
		    SolidColorBrush scb = new(color);
		    scb.Freeze();
		    
		    _legendBrush[i] = scb;
	    }
	}

	/// <summary>
	///     Updates the zRange and redraws the legend.
	/// </summary>
	/// <param name="range">
	///     A tuple containing the minimum and maximum values of the range.
	///     Item1 represents the minimum value, and Item2 represents the maximum value.
	/// </param>
	internal void UpdateZRange(Tuple<double, double> range)
	{
		_zMin = range.Item1;
		_zMax = range.Item2;

		DrawLegend();
	}
}

/// <summary>
/// Names for the type of legend used in the legend tool. 
/// </summary>
public enum LegendType
{
    FieldCorrection, 
    PowerCorrection,
    ErrorCloud
}

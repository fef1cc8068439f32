/*
 * Draws a FieldCorrection on a WPF canvas: a background rectangle, a straight reference grid, then
 * the corrected point positions joined along every row and every column, each segment colored by
 * one axis value through a 256-pen palette. Setting FieldCorrection scans all points for a
 * per-axis minimum and maximum, fits the canvas into its parent with Y flipped, and rebuilds the
 * grid and plot pens. MaxContrast and AxisColorIndex choose the color range and report it through
 * ZRangeChanged, while Reduced thins the drawing to every nth row and column for tables of 65 or
 * more points.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OBNELIN.Marker.Corrections;

namespace MultiPointEditor.Common
{
    /// <summary>
    ///     This class uses a canvas, so the primitives are drawn really fast even for large datasets.
    /// </summary>
    public class FieldCorrectionCanvas : Canvas
    {
        #region Members
        private FieldCorrection _FieldCorrection;
        private bool _isValid;
        private Color _gridColor;
        private Pen _gridPen;
        private Color _plotColor;
        private Pen[] _plotPen;
        /// <summary>
        /// Palette size; color indices are clamped to 0..255 to match it.
        /// </summary>
        private const int _colors = 256;
        /// <summary>
        /// Index into each point's value vector; entries 0 and 1 are drawn as positions, so the
        /// color axis and the _zmin/_zmax slots start at 2.
        /// </summary>
        private int _axisColorIndex = 2;
        private bool _darkMode;
        /// <summary>
        /// Minimum and maximum for axes 2 and up, stored at index axis - 2.
        /// </summary>
        private double[] _zmin, _zmax;
        private bool _maxContrast;
        /// <summary>
        /// Draw every _stepSize-th row and column; 1 draws them all.
        /// </summary>
        public int _stepSize = 1;
        private bool _reduced;
        #endregion
        #region Properties
        public FieldCorrection FieldCorrection
        {
            get { return _FieldCorrection; }
            set
            {
                _FieldCorrection = value;
                UpdateFieldCorrection();
            }
        }

        public Color GridColor
        {
            get { return _gridColor; }
            set
            {
                _gridColor = value;
                // Line width grows with field size and shrinks with row count: FieldSizeX 100000
                // and 65 rows give 200.
                _gridPen = new Pen(new SolidColorBrush(value), 200 * (FieldCorrection is null ? 1 :  FieldCorrection.FieldSizeX / 100000.0 * 65/FieldCorrection.Rows));
                _gridPen.Freeze();
                _isValid = false;
                InvalidateVisual();
            }
        }
        public int AxisColorIndex 
        { 
            get
            {
                return _axisColorIndex;
            }
            set
            {
                _axisColorIndex = value;
                InvokeZRangeChanged();
                InvalidateVisual();
            }
        }

        public bool MaxContrast
        {
            get { return _maxContrast; }
            set
            {
                _maxContrast = value;
                InvokeZRangeChanged();
                InvalidateVisual();
            }
        }
        public Color PlotColor
        {
            get { return _plotColor; }
            set
            {
                _plotColor = value;
                UpdatePlotColor();
            }
        }

        public bool DarkMode
        {
            get
            {
                return _darkMode;
            }
            set
            {
                _darkMode = value;
                this.Background = (
                    _darkMode
                    ? (SolidColorBrush)TryFindResource("MahApps.Brushes.Accent")
                    : new SolidColorBrush(Color.FromArgb(255, 240, 240, 240))
                    );
                this.GridColor = _darkMode
                    ? Color.FromRgb(80, 80, 80)
                    : Colors.White;
                this.InvalidateVisual();
            }
        }

        public bool Reduced
        {
            get
            {
                return _reduced;
            }
            set
            {
                _reduced = value;
                UpdateReduction();
                this.InvalidateVisual();
            }
        }

        public Action<Tuple<double, double>> ZRangeChanged { get; set; }

        private void InvokeZRangeChanged()
        {
            // The measured range is used only with MaxContrast after a correction has been
            // scanned; otherwise the full span from -MaxPower20 to MaxPower20 - 1 is reported.
            bool useRange = _maxContrast && _zmin != null;
            ZRangeChanged?.Invoke(Tuple.Create(
                useRange
                    ? _zmin[AxisColorIndex - 2]
                    : -FieldCorrection.MaxPower20,
                useRange
                    ? _zmax[AxisColorIndex - 2]
                    : FieldCorrection.MaxPower20 - 1));
        }
        #endregion


        private void UpdateReduction()
        {
            int oldStepSize = _stepSize;
            // Reduction applies only when both rows and columns number at least 65; the step keeps
            // about 65 lines in the shorter direction, e.g. 257 by 257 gives step 4.
            if (!_reduced || _FieldCorrection == null || _FieldCorrection.Rows < 65 || _FieldCorrection.Columns < 65)
                _stepSize = 1;
            else
                _stepSize = Math.Min((_FieldCorrection.Rows - 1) / 64, (_FieldCorrection.Columns - 1) / 64);

            // Plot pen width scales with the step, so the pens are rebuilt only when the step
            // changes.
            if (oldStepSize != _stepSize)
                this.UpdatePlotColor();
        }

        private void UpdateFieldCorrection()
        {
            this.UpdateReduction();

            _isValid = false;
            _zmin = new double[_FieldCorrection.Axes - 2];
            _zmax = new double[_FieldCorrection.Axes - 2];
            for (int j = 0; j < _zmin.Length; j++)
            {
                _zmin[j] = double.MaxValue;
                _zmax[j] = double.MinValue;
            }

            // Scans every point, including those skipped by reduction, so the contrast range
            // covers the whole table.
            for (int i = 0; i < _FieldCorrection.Rows; i++)
            {
                for (int j = 0; j < _FieldCorrection.Columns; j++)
                {
                    for (int k = 2; k < _FieldCorrection.Axes; k++)
                    {
                        _zmin[k - 2] = Math.Min(_zmin[k - 2], _FieldCorrection[k, i, j]);
                        _zmax[k - 2] = Math.Max(_zmax[k - 2], _FieldCorrection[k, i, j]);
                    }
                }
            }

            this.InvokeZRangeChanged();


            InvalidateVisual();

            // Fits the field into the parent's size minus margins with one uniform scale; the
            // negative Y scale about the center puts positive Y upward.
            var parent = (FrameworkElement)Parent;
            if (parent != null)
            {
                var width = parent.Width - Margin.Right - Margin.Left;
                var height = parent.Height - Margin.Top - Margin.Bottom;
                var scaleX = width / _FieldCorrection.FieldSizeX;
                var scaleY = height / _FieldCorrection.FieldSizeY;
                var scale = Math.Min(scaleX, scaleY);
                RenderTransform = new ScaleTransform(scale, -scale, 0.5 * width, 0.5 * height);
            }
            // Reassigning the colors rebuilds both pen sets with widths for the new field size and
            // row and column counts.
            GridColor = _gridColor;
            PlotColor = _plotColor;
        }

        private void UpdatePlotColor()
        {
            _plotPen = new Pen[_colors];
            // Same width rule as the grid pen but scaled by 90 over the larger dimension and
            // multiplied by the step, so a step of 4 gives four times the width.
            var size = 200 * (FieldCorrection is null ? 1 : FieldCorrection.FieldSizeX / 100000.0 * 90 / Math.Max(FieldCorrection.Columns, FieldCorrection.Rows) *_stepSize);
            for (int i = 0; i < _colors; i++)
            {
                Color c = new Color { A = 255 };
                // The lower half ramps red from 0 to 254 at green 160; the upper half keeps red at
                // 255 and lowers green from 160 to about 1, ending near pure red.
                if (i < _colors / 2)
                {
                    double r = i * 2;
                    c.R = Convert.ToByte(r);
                    c.G = 160;
                }
                else
                {
                    c.R = 255;
                    double g = 160.0 - 160.0 / (_colors - 1) * (i - _colors / 2) * 2;
                    c.G = Convert.ToByte(g);
                }
                Pen p = new Pen(new SolidColorBrush(c), size);
                p.Freeze();
                _plotPen[i] = p;
            }
            _isValid = false;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            if (_FieldCorrection == null || _isValid)
                return;
            // The background is painted in field coordinates centered on the origin, matching the
            // render transform.
            dc.DrawRectangle(Background, null, new Rect(-0.5 * FieldCorrection.FieldSizeX, -0.5 * _FieldCorrection.FieldSizeY, _FieldCorrection.FieldSizeX, _FieldCorrection.FieldSizeY));
            Point p0 = new Point();
            Point p1 = new Point();
            for (int i = 0; i < _FieldCorrection.Rows; i += _stepSize)
            {
                // Each reference line spans from the edge position to its mirror through the
                // origin.
                var pos = _FieldCorrection.ToPosition(i, 0);
                p0.X = pos[0];
                p1.X = -p0.X;
                p0.Y = p1.Y = pos[1];
                dc.DrawLine(_gridPen, p0, p1);
            }
            for (int i = 0; i < _FieldCorrection.Columns; i += _stepSize)
            {
                var pos = _FieldCorrection.ToPosition(0, i);
                p0.X = p1.X = pos[0];
                p0.Y = pos[1];
                p1.Y = -p0.Y;
                dc.DrawLine(_gridPen, p0, p1);
            }

            const double max = FieldCorrection.MaxPower20;

            // Correction values span plus and minus MaxPower20, and these factors map that onto
            // half the field size on each side.
            var scaleX =  FieldCorrection.FieldSizeX / (max * 2);
            var scaleY = FieldCorrection.FieldSizeY / (max * 2);

            // Without MaxContrast colors cover the full value span; with it zmin is the axis
            // minimum and zmax becomes the measured span, at least 1 so the division below stays
            // finite.
            var zmin = MaxContrast
                ? _zmin[AxisColorIndex - 2]
                : -max;
            var zmax = MaxContrast
                ? Math.Max(1, _zmax[AxisColorIndex - 2] - zmin)
                : max * 2 - 1;

            for (int i = 0; i < _FieldCorrection.Rows; i += _stepSize)
            {
                for (int j = 0; j < _FieldCorrection.Columns; j += _stepSize)
                {
                    // p1 carries the previous point, so each segment joins neighbors in a row; at
                    // j == 0 it still holds the last point of the previous row, which is why no
                    // line is drawn there.
                    p0.X = p1.X;
                    p0.Y = p1.Y;
                    var val = _FieldCorrection[i, j];
                    val[0] = val[0] * scaleX;
                    val[1] = val[1] * scaleY;
                    p1.X = val[0];
                    p1.Y = val[1];
                    if (j != 0)
                    {
                        // Maps the value to a palette index: without MaxContrast a value of 0
                        // gives (0 + max) / (2 max - 1) * 255, rounding to 128; values below zmin
                        // clamp to 0 and values above the span to 255.
                        var index = Math.Min(255, Convert.ToInt32(Math.Max(0, val[_axisColorIndex] - zmin) / zmax * 255));
                        dc.DrawLine(_plotPen[index], p0, p1);
                    }
                }
            }
            // The second pass walks each column across rows, so the mesh is drawn in both
            // directions.
            for (int i = 0; i < _FieldCorrection.Columns; i += _stepSize)
            {
                for (int j = 0; j < _FieldCorrection.Rows; j += _stepSize)
                {
                    p0.X = p1.X;
                    p0.Y = p1.Y;
                    var val = _FieldCorrection[j, i];
                    val[0] = val[0] * scaleX;
                    val[1] = val[1] * scaleY;
                    p1.X = val[0];
                    p1.Y = val[1];
                    if (j != 0)
                    {
                        var index = Math.Min(255, Convert.ToInt32(Math.Max(0, val[_axisColorIndex] - zmin) / zmax * 255));
                        dc.DrawLine(_plotPen[index], p0, p1);
                    }
                }
            }
        }
    }
}

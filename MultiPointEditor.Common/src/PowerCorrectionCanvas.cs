using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OBNELIN.Marker.Corrections;

namespace MultiPointEditor.Common
{
    /// <summary>
    ///     Draws one channel of a power correction: every grid point a cell coloured by its factor
    ///     (0..4, the range of the power correction legend).
    /// </summary>
    public class PowerCorrectionCanvas : Canvas
    {
        private const int _colors = 256;
        private const double _maxFactor = 4;
        private FieldCorrection _fieldCorrection;
        private int _channel;
        private bool _reduced;
        private int _stepSize = 1;
        private readonly Brush[] _brushes = new Brush[_colors];

        public PowerCorrectionCanvas()
        {
            // The same colour ramp as the power correction legend: blue to green in the lowest
            // quarter, green to yellow up to the half, yellow to red above.
            for (int i = 0; i < _colors; i++)
            {
                var color = new Color { A = 255, G = 160 };
                if (i < _colors / 4)
                    color.B = Convert.ToByte(255 - 255 * (i / 64d));
                else if (i < _colors / 2)
                    color.R = Convert.ToByte((i - 64d) * 4);
                else
                {
                    color.R = 255;
                    color.G = Convert.ToByte(160 - 160 / 255.0 * (i - _colors / 2) * 2);
                }
                _brushes[i] = new SolidColorBrush(color);
                _brushes[i].Freeze();
            }
        }

        public FieldCorrection FieldCorrection
        {
            get => _fieldCorrection;
            set
            {
                _fieldCorrection = value;
                UpdateReduction();
                var parent = (FrameworkElement)Parent;
                if (parent != null && _fieldCorrection != null)
                {
                    var width = parent.Width - Margin.Right - Margin.Left;
                    var height = parent.Height - Margin.Top - Margin.Bottom;
                    var scale = Math.Min(width / _fieldCorrection.FieldSizeX, height / _fieldCorrection.FieldSizeY);
                    // As in FieldCorrectionCanvas: +Y points up and the field centre is the origin.
                    RenderTransform = new ScaleTransform(scale, -scale, 0.5 * width, 0.5 * height);
                }
                InvalidateVisual();
            }
        }

        /// <summary>
        /// The channel (axis of the power correction) that is drawn.
        /// </summary>
        public int Channel
        {
            get => _channel;
            set
            {
                _channel = value;
                InvalidateVisual();
            }
        }

        public bool Reduced
        {
            get => _reduced;
            set
            {
                _reduced = value;
                UpdateReduction();
                InvalidateVisual();
            }
        }

        private void UpdateReduction()
        {
            if (!_reduced || _fieldCorrection == null || _fieldCorrection.Rows < 65 || _fieldCorrection.Columns < 65)
                _stepSize = 1;
            else
                _stepSize = Math.Min((_fieldCorrection.Rows - 1) / 64, (_fieldCorrection.Columns - 1) / 64);
        }

        protected override void OnRender(DrawingContext dc)
        {
            var fc = _fieldCorrection;
            if (fc == null || !fc.HasValidCorrections || _channel >= fc.Axes)
                return;
            var cellX = fc.FieldSizeX / (fc.Columns - 1) * _stepSize;
            var cellY = fc.FieldSizeY / (fc.Rows - 1) * _stepSize;
            for (int row = 0; row < fc.Rows; row += _stepSize)
            {
                for (int column = 0; column < fc.Columns; column += _stepSize)
                {
                    var pos = fc.ToPosition(row, column);
                    var index = (int)Math.Max(0, Math.Min(_colors - 1, fc[_channel, row, column] / _maxFactor * (_colors - 1)));
                    dc.DrawRectangle(_brushes[index], null, new Rect(pos[0] - cellX / 2, pos[1] - cellY / 2, cellX, cellY));
                }
            }
        }
    }
}

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace OBNELIN.Marker.Common.GUI
{
    /// <summary>
    /// Draws the timing of a port write: the optional setup time at the old level, the written
    /// bits as a level, then the optional pulse before the level falls back.
    /// </summary>
    public class TimingCanvas : Canvas
    {
        /// <summary>Redraws the diagram and returns the whole interval (setup time plus pulse width).</summary>
        public double UpdateTimeDiagram(bool enableSetupTime, double setupTime, bool enablePulse, double pulseWidth,
                                        int dataSize, uint value, int startingBitOffset)
        {
            var setup = enableSetupTime ? setupTime : 0;
            var pulse = enablePulse ? pulseWidth : 0;
            var interval = setup + pulse;

            Children.Clear();
            var width = ActualWidth > 0 ? ActualWidth : 200;
            var height = ActualHeight > 0 ? ActualHeight : 60;
            var mask = dataSize >= 32 ? uint.MaxValue : (1u << dataSize) - 1;
            var isHigh = ((value >> startingBitOffset) & mask) != 0;

            // Time axis: a quarter of the width before and after the interval.
            var scale = interval > 0 ? width / 2 / interval : 0;
            var x0 = width / 4;
            var x1 = x0 + setup * scale;
            var x2 = interval > 0 ? x1 + pulse * scale : width * 3 / 4;
            double low = height - 5, high = isHigh ? 5 : low;
            var line = new Polyline { Stroke = Brushes.Black, StrokeThickness = 1 };
            foreach (var p in new[] { new Point(0, low), new Point(x1, low), new Point(x1, high), new Point(x2, high),
                                      new Point(x2, enablePulse ? low : high), new Point(width, enablePulse ? low : high) })
                line.Points.Add(p);
            Children.Add(line);
            return interval;
        }
    }
}

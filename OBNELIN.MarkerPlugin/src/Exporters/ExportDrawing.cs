using System.Collections.Generic;
using SkiaSharp;

namespace OBNELIN.MarkerPlugin.Exporters
{
    /// <summary>
    /// What an exporter writes: polylines in mm (Y up) on the workspace rectangle that starts at
    /// MinX/MinY.
    /// </summary>
    public class ExportDrawing
    {
        public ExportDrawing(double minX, double minY, double width, double height)
        {
            MinX = minX;
            MinY = minY;
            Width = width;
            Height = height;
        }

        public double MinX { get; }
        public double MinY { get; }
        public double Width { get; }
        public double Height { get; }
        public IList<ExportPolyline> Polylines { get; } = new List<ExportPolyline>();

        /// <summary>
        /// Draws the polylines with scale canvas units per mm, the workspace's upper left corner
        /// at the canvas origin (canvas Y grows downward).
        /// </summary>
        internal void Draw(SKCanvas canvas, float scale, float strokeWidth)
        {
            using var paint = new SKPaint
            {
                Style = SKPaintStyle.Stroke, StrokeWidth = strokeWidth, IsAntialias = true,
                StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round
            };
            SKPoint ToCanvas((double X, double Y) p) => new SKPoint((float)((p.X - MinX) * scale), (float)((MinY + Height - p.Y) * scale));

            foreach (var polyline in Polylines)
            {
                using var path = new SKPath();
                path.MoveTo(ToCanvas(polyline.Points[0]));
                for (var i = 1; i < polyline.Points.Count; i++) path.LineTo(ToCanvas(polyline.Points[i]));
                paint.Color = new SKColor(polyline.Red, polyline.Green, polyline.Blue);
                canvas.DrawPath(path, paint);
            }
        }
    }

    /// <summary>
    /// A polyline of one pen: its number and colour, and its points in mm.
    /// </summary>
    public class ExportPolyline
    {
        public ExportPolyline(int penNumber, byte red, byte green, byte blue)
        {
            PenNumber = penNumber;
            Red = red;
            Green = green;
            Blue = blue;
        }

        public int PenNumber { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public IList<(double X, double Y)> Points { get; } = new List<(double X, double Y)>();
    }
}

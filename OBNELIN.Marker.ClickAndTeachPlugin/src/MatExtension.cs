/*
 * Extension helpers for Emgu CV Mats and WPF or GDI images. They cover channel conversion, cross
 * and circle markers, fit-to-area sizing, brightness and contrast, decoding, alpha-masked overlay
 * and sampling pixels along a line. They also compute and draw a grey-level histogram, convert
 * between bitmap types, read a raw pixel value and rotate by quarter turns. The methods are mostly
 * independent. DrawHistoramChart builds on GetHistoramData, which uses ToGray, and ToScalar
 * supplies the drawing colors.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using OBNELIN.Marker.CamerasPlugin;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace OBNELIN.Marker.ClickAndTeachPlugin
{
    public static class MatExtension
    {
        /// <summary>
        /// Builds the scalar in B, G, R order to match OpenCV's channel order; the alpha component
        /// is dropped.
        /// </summary>
        public static MCvScalar ToScalar(this System.Windows.Media.Color color)
        {
            return new MCvScalar(color.B, color.G, color.R);
        }

        /// <summary>
        /// Returns a new Mat in every non-null case, including a clone for single-channel input.
        /// Input that has neither one nor four channels is converted as BGR.
        /// </summary>
        public static Mat ToGray(this Mat mat)
        {
            if (mat == null)
                return null;
            var tmp = new Mat();

            if (mat.NumberOfChannels == 1)
                tmp = mat.Clone();
            else if (mat.NumberOfChannels == 4)
                CvInvoke.CvtColor(mat, tmp, ColorConversion.Bgra2Gray);
            else
                CvInvoke.CvtColor(mat, tmp, ColorConversion.Bgr2Gray);
            return tmp;
        }


        /// <summary>
        /// The result is three-channel BGR. Grey is replicated into all channels, and a
        /// four-channel input loses its alpha.
        /// </summary>
        public static Mat ToColor(this Mat mat)
        {
            if (mat == null)
                return null;
            var colorMat = new Mat();

            if (mat.NumberOfChannels == 1)
                CvInvoke.CvtColor(mat, colorMat, ColorConversion.Gray2Bgr);
            else if (mat.NumberOfChannels == 4)
                CvInvoke.CvtColor(mat, colorMat, ColorConversion.Bgra2Bgr);
            else
                colorMat = mat.Clone();
            return colorMat;
        }

        /// <summary>
        /// Writes the same level to every color channel; four-channel images also get alpha 255, so
        /// filled pixels are opaque.
        /// </summary>
        public static void SetTo(this Mat mat, byte color)
        {
            if (mat.NumberOfChannels == 4)
                mat.SetTo(new MCvScalar(color, color, color, 255));
            else if (mat.NumberOfChannels == 3)
                mat.SetTo(new MCvScalar(color, color, color));
            else
                mat.SetTo(new MCvScalar(color));
        }

        /// <summary>
        /// Midpoint of the rectangle, e.g. Left 10, Top 20, Width 100, Height 50 gives (60, 45).
        /// </summary>
        public static System.Windows.Point Center(this Rect rect)
        {
            return new System.Windows.Point(rect.Left + (rect.Width / 2), rect.Top + (rect.Height / 2));
        }

        public static Size ResizeTo(this Mat pictureMat, double controlWidth, double controlHeight)
        {
            // Both dimensions are truncated to whole pixels before fitting.
            var controlSize = new Size((int)controlWidth, (int)controlHeight);
            return ResizeTo(pictureMat, controlSize);
        }
        /// <summary>
        /// Only computes a size and does not resize the Mat. The smaller of the two scale factors
        /// keeps the aspect ratio: a 2000x1000 picture in 800x600 gives 0.4 and 0.6, so 0.4 and
        /// 800x400. A null or empty picture gives 0x0.
        /// </summary>
        public static Size ResizeTo(this Mat pictureMat, Size controlSize)
        {
            if (pictureMat == null || pictureMat.IsEmpty)
                return new Size();
            var scalex = controlSize.Width / (double)pictureMat.Width;
            var scale = Math.Min(controlSize.Height / (double)pictureMat.Height, scalex);
            return new Size((int)(pictureMat.Width * scale), (int)(pictureMat.Height * scale));
        }

        public static void DrawCross(this Mat colorMat, System.Drawing.Point center, int size, MCvScalar colorCorner, MCvScalar? colorCorner2, int lineThickness)
        {
            DrawCross(colorMat, new System.Windows.Point(center.X, center.Y), size, colorCorner, colorCorner2, lineThickness);
        }

        public static void DrawCross(this Mat colorMat, System.Windows.Point center, int size, MCvScalar color, int thickness)
        {
            DrawCross(colorMat, center, size, color, null, thickness);
        }

        /// <summary>
        /// Thickness below 1 is raised to 1. Each arm is size / 2 with integer division, so size 21
        /// draws 10 pixels either side of the center. The horizontal stroke uses colorCorner and
        /// the vertical stroke uses colorCorner2, falling back to colorCorner when it is null.
        /// </summary>
        public static void DrawCross(this Mat colorMat, System.Windows.Point center, int size, MCvScalar colorCorner, MCvScalar? colorCorner2, int lineThickness)
        {
            lineThickness = lineThickness <= 0 ? 1 : lineThickness;
            int length = size / 2;
            var centerPoint = new System.Drawing.Point((int)center.X, (int)center.Y);
            var P1 = new System.Drawing.Point(centerPoint.X, centerPoint.Y);
            P1.Offset(length, 0);
            var P2 = centerPoint;
            P2.Offset(-length, 0);

            CvInvoke.Line(colorMat, P1, P2, colorCorner, lineThickness, LineType.EightConnected);
            P1 = centerPoint;
            P1.Offset(0, length);
            P2 = centerPoint;
            P2.Offset(0, -length);

            CvInvoke.Line(colorMat, P1, P2, colorCorner2 ?? colorCorner, lineThickness, LineType.EightConnected);
        }

        /// <summary>
        /// size is passed as the circle radius; this overload draws without anti-aliasing.
        /// </summary>
        public static void DrawCircle(this Mat colorMat, System.Drawing.Point center, int size, MCvScalar colorPoint, int lineThickness)
        {
            CvInvoke.Circle(colorMat, center, size, colorPoint, lineThickness, LineType.EightConnected);
        }

        public static void DrawCircle(this Mat colorMat, System.Windows.Point center, int size, MCvScalar colorPoint, int lineThickness)
        {
            // Center coordinates are truncated to whole pixels, and the line type includes the
            // AntiAlias flag.
            CvInvoke.Circle(colorMat, new System.Drawing.Point((int)center.X, (int)center.Y), size, colorPoint, lineThickness, LineType.EightConnected | LineType.AntiAlias);
        }
        /// <param name="Brightness">-100 -&gt; 100</param>
        /// <param name="Contrast">-100 -&gt; 100</param>
        public static Mat AdjustBrightnessContrast(this Mat srcMat, double Brightness, double Contrast)
        {
            // With both values zero the source instance itself is returned, not a copy, so
            // disposing the result also disposes the caller's Mat.
            if (Brightness == 0.0d && Contrast == 0.0d)
            {
                return srcMat;
            }

            // Contrast maps exponentially to a gain: 0 gives 1, 100 gives about 20 and -100 about
            // 0.05. Brightness 100 adds 255. ConvertTo computes src * alpha + beta while keeping
            // the source depth, and 8-bit results saturate at 0 and 255.
            double alpha = Math.Exp(Contrast / 33.4);
            double beta = Brightness * 2.55;
            Mat tmp = new Mat();
            srcMat.ConvertTo(tmp, DepthType.Default, alpha, beta);
            return tmp;
        }
        public static Mat CreateFromByteArray(this byte[] bytes)
        {
            Mat output = new Mat();
            // Unchanged mode keeps the stored channel count, including alpha, and the stored bit
            // depth.
            CvInvoke.Imdecode(bytes, ImreadModes.Unchanged, output);
            return output;
        }

        /// <summary>
        /// transp must have four channels. Its color planes are merged back into transp itself, so
        /// the caller's Mat becomes three-channel. Masked CopyTo copies a pixel in full wherever
        /// alpha is non-zero and skips it where alpha is zero, without blending.
        /// </summary>
        public static Mat DrawTransparency(this Mat backgroundMat, Mat transp)
        {
            VectorOfMat planes = new VectorOfMat();
            CvInvoke.Split(transp, planes);
            VectorOfMat transp_fix = new VectorOfMat();
            transp_fix.Push(planes[0]);
            transp_fix.Push(planes[1]);
            transp_fix.Push(planes[2]);

            Mat a_scale = planes[3];
            CvInvoke.Merge(transp_fix, transp);

            var result = backgroundMat.Clone();
            transp.CopyTo(result, a_scale); //using the alpha channel as the mask / opacity
            return result;
        }
        /// <summary>
        /// Returns the gray values of a line
        /// </summary>
        /// <param name="mat">Gray image</param>
        /// <param name="startPoint">Line start point</param>
        /// <param name="endPoint">Line end point</param>
        /// <returns>List of tuple of gray values Item1:point, Item2:gray value</returns>
        public static (Point, int)[] GetGrayValuesOfLine(this Mat mat, Point startPoint, Point endPoint)
        {
            // Walks the line with 8-connectivity, and Count is the number of pixels visited. The
            // cast to Byte below requires 8-bit data.
            var it = new LineIterator(mat, startPoint, endPoint, 8, false);
            (Point, int)[] lineValues = new (Point, int)[it.Count];
            for (int i = 0; i < it.Count; i++)
            {
                // Data and Pos describe the current pixel, so they are read before MoveNext
                // advances to the next one.
                Array arr = it.Data;
                Point p = it.Pos;
                double v = 0;
                for (int j = 0; j < arr.Length; j++)
                {
                    v += (Byte)arr.GetValue(j);
                }
                // Channels are averaged and truncated, e.g. a BGR pixel (10, 20, 31) gives 20.
                v /= arr.Length;
                lineValues[i] = (p, (int)v);
                it.MoveNext();
            }
            return lineValues;
        }

        /// <summary>
        /// Intervallus kalkulálás a histogramhoz
        /// </summary>
        public static Mat GetHistoramData(this Mat mat, int histogrmmSize)
        {
            var channels = new int[1] { 0 };               // only one channel, mono image
            var hBins = new int[] { histogrmmSize };
            // The range covers all 8-bit grey levels, so with 64 bins each bin holds four levels.
            var histRange = new float[] { 0, 256 };           // pixel value range

            var accumulate = false;                            // clear internal buffer before calculation
            var hist = new Mat();
            VectorOfMat hsv = new VectorOfMat();
            // Splitting the grey image yields a single plane, which is the one channel index 0
            // selects.
            CvInvoke.Split(mat.ToGray(), hsv);

            CvInvoke.CalcHist(
                   hsv,                // one image, wrapper to vector
                   channels,               // selected channel for computation
                   new Mat(),              // no mask is used
                   hist,                   // histogram result
                   hBins,                  // number of bins
                   histRange,              // value range
                   accumulate              // accumulate option
            );

            // Returns a histogrmmSize x 1 single-column Mat of float pixel counts.
            return hist;
        }
        /// <summary>
        /// histogram rajzolása
        /// </summary>
        public static Mat DrawHistoramChart(this Mat sourceMat, int histSize = 256, System.Windows.Media.Color? chartBackGround = null, System.Windows.Media.Color? chartForeGround = null)
        {
            // The canvas is 1088 x 848 (1024 x 768 plot plus margins) with three float channels.
            // Each bin is 1024 / histSize pixels wide, e.g. 4 pixels for 256 bins.
            Mat histogramData = GetHistoramData(sourceMat, histSize);
            // Rounds up to a multiple of a power of ten, between 10 and 100000. For example, 3456
            // gives 4000, 57 gives 60 and 256 gives 300.
            double GetPrettyMax(double mx)
            {
                double tens = 10;
                if (mx >= 100000)
                    tens = 100000;
                else if (mx >= 10000)
                    tens = 10000;
                else if (mx >= 1000)
                    tens = 1000;
                else if (mx >= 100)
                    tens = 100;
                return Math.Ceiling(mx / tens) * tens;
            }
            var x0 = 20;
            var y0 = 40;
            MCvScalar gridColor = new MCvScalar(115, 115, 115);
            int Xw = 1024;
            var Yw = 768;
            var fx = (double)Xw / histSize;
            var histImage = new Mat((Yw + (y0 * 2)), (Xw + (x0 * 2)), DepthType.Cv32F, 3);
            histImage.SetTo((chartBackGround ?? System.Windows.Media.Colors.AliceBlue).ToScalar());
            var histData = histogramData.GetData(true);
            List<double> histData2 = new List<double>();
            for (int i = 0; i < histData.Length; i++)
            {
                histData2.Add(Convert.ToDouble(histData.GetValue(i, 0)));
            }
            var mx_xht = histData2.Max();
            var mxFreq = GetPrettyMax(mx_xht);
            var mxSize = GetPrettyMax(histData.Length);
            // Both axes get ten divisions of the rounded maximum; with a peak of 3456 the
            // frequency step is 400 and labels run 400 to 3600.
            var pY = mxFreq / 10;
            var pX = mxSize / 10;
            var ktX = 0.0;
            var ktY = 0.0;
            var textScale = Math.Sqrt(histImage.Width * histImage.Height) * 0.0005;

            // ktX accumulates frequency values for the vertical axis and ktY accumulates bin
            // indices for the horizontal axis, giving nine ticks each.
            for (int i = 1; i < 10; i++)
            {//horizontalis ruler
                ktX += pY;
                ktY += pX;
                var p1 = CreatePoint(0, ktX);
                // p2 is reused further down as the end of each horizontal-axis tick, with its X
                // and Y overwritten there.
                var p2 = CreatePoint(0, ktX);
                p1.X -= 4;
                CvInvoke.Line(histImage, p1, p2, gridColor, 1, LineType.EightConnected, 0);
                var pp = CreatePoint(2, ktX);
                pp.Y += 4;

                CvInvoke.PutText(histImage, $"{ktX}", pp, FontFace.HersheyScriptSimplex, textScale, gridColor, 1, LineType.AntiAlias);

                p1 = CreatePoint(ktY, 0);
                p2.X = p1.X;
                p2.Y = p1.Y + 4;
                CvInvoke.Line(histImage, p1, p2, gridColor, 1, LineType.EightConnected, 0);
                pp = CreatePoint(ktY, 0);
                pp.X -= 10;
                pp.Y += 20;
                CvInvoke.PutText(histImage, $"{ktY}", pp, FontFace.HersheyScriptSimplex, textScale, gridColor, 1, LineType.AntiAlias);
            }
            // Bottom is y0 + Yw, the same row CreatePoint gives for a count of zero, so the
            // horizontal axis sits at the histogram's baseline.
            Rectangle plotBounds = new Rectangle(x0, y0, Xw + x0 - 2, Yw);
            //Axes
            CvInvoke.Line(histImage, new Point(plotBounds.Left, plotBounds.Bottom + 4), new Point(plotBounds.Left, plotBounds.Top), gridColor, 1, LineType.EightConnected, 0);
            CvInvoke.Line(histImage, new Point(plotBounds.Left, plotBounds.Bottom), new Point(plotBounds.Right, plotBounds.Bottom), gridColor, 1, LineType.EightConnected, 0);

            var histColor = (chartForeGround ?? System.Windows.Media.Colors.Black).ToScalar();
            // Connects consecutive bins into a polyline; histData2 holds exactly histSize values,
            // so index i stays in range.
            for (int i = 1; i < histSize; i++)
            {
                double Val0 = histData2[i];
                double Val1 = histData2[i - 1];
                var P1 = CreatePoint(i, Val0);
                var P2 = CreatePoint(i - 1, Val1);
                CvInvoke.Line(histImage, P1, P2, histColor, 1, LineType.EightConnected);
            }
            return histImage;

            // Maps a bin index to x0 + fx * x and a count so that mxFreq lands on y0 and zero on
            // y0 + Yw. For example, a count of 2000 out of 4000 lands at y 424.
            Point CreatePoint(double x, double y) => new Point(x0 + (int)(fx * x), y0 + (int)(Yw * (1 - (y / mxFreq))));
        }
        #region Conversions
        /// <summary>
        /// Bitmap source to bitmap
        /// </summary>
        /// <param name="bitmapSource"></param>
        public static System.Drawing.Bitmap ToBitmap(this BitmapSource bitmapSource)
        {
            System.Drawing.Bitmap bitmap;
            using (var outStream = new System.IO.MemoryStream())
            {
                // Encodes to BMP in memory, and System.Drawing.Bitmap then reads it back from that
                // stream.
                BitmapEncoder enc = new BmpBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bitmapSource));
                enc.Save(outStream);
                // The pixels are copied into a new Bitmap so it does not depend on the stream,
                // which is disposed afterwards.
                using (var streamBitmap = new System.Drawing.Bitmap(outStream))
                    bitmap = new System.Drawing.Bitmap(streamBitmap);
            }
            return bitmap;
        }
        public static BitmapImage ToImageSource(this System.Drawing.Bitmap bitmap)
        {
            using (var memory = new System.IO.MemoryStream())
            {
                bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Bmp);
                memory.Position = 0;
                BitmapImage bitmapimage = new BitmapImage();
                bitmapimage.BeginInit();
                bitmapimage.StreamSource = memory;
                // OnLoad reads all pixels during EndInit, so the image stays usable after the
                // memory stream is disposed on return.
                bitmapimage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapimage.EndInit();
                return bitmapimage;
            }
        }
        #endregion Conversions
        /// <summary>
        /// Reads the first channel of the pixel at row and column; the row offset uses the row step,
        /// so padded rows are accounted for.
        /// </summary>
        public static object GetValues(this Mat mat, int row, int col)
        {
            // The one-element array's type follows the Mat depth, so the Marshal.Copy overload is
            // chosen at runtime from that array type.
            var values = GetValueType(mat.Depth);
            // Copies one element of the depth's type, the first channel of the pixel.
            Marshal.Copy(mat.DataPointer + row * mat.Step + col * mat.ElementSize, values, 0, 1);
            return values[0];
        }
        private static dynamic GetColorType(DepthType type) => type switch
        {
            DepthType.Cv8S => new sbyte[3],
            DepthType.Cv8U => new byte[3],
            DepthType.Cv16S => new short[3],
            DepthType.Cv16U => new ushort[3],
            DepthType.Cv32S => new int[3],
            DepthType.Cv32F => new float[3],
            DepthType.Cv64F => new double[3],
            _ => new float[3]
        };

        /// <summary>
        /// Depths not listed fall back to a float element.
        /// </summary>
        private static dynamic GetValueType(DepthType type) => type switch
        {
            DepthType.Cv8S => new sbyte[1],
            DepthType.Cv8U => new byte[1],
            DepthType.Cv16S => new short[1],
            DepthType.Cv16U => new ushort[1],
            DepthType.Cv32S => new int[1],
            DepthType.Cv32F => new float[1],
            DepthType.Cv64F => new double[1],
            _ => new float[1]
        };

        /// <summary>
        /// Always returns a new Mat. For D90 and D270, width and height swap.
        /// </summary>
        public static Mat Rotate(this Mat pictureMat, BasePluginCamera.Rotation angle)
        {
            var result = new Mat();
            switch (angle)
            {
                case BasePluginCamera.Rotation.None:
                    result = pictureMat.Clone();
                    break;
                case BasePluginCamera.Rotation.D90:
                    // A transpose followed by a horizontal flip rotates the image 90 degrees
                    // clockwise.
                    CvInvoke.Transpose(pictureMat, result);
                    CvInvoke.Flip(result, result, FlipType.Horizontal);
                    break;
                case BasePluginCamera.Rotation.D180:
                    // Flipping on both axes equals a 180-degree rotation.
                    CvInvoke.Flip(pictureMat, result, FlipType.Horizontal);
                    CvInvoke.Flip(result, result, FlipType.Vertical);
                    break;
                case BasePluginCamera.Rotation.D270:
                    // A transpose followed by a vertical flip rotates 90 degrees counterclockwise,
                    // which is 270 degrees clockwise.
                    CvInvoke.Transpose(pictureMat, result);
                    CvInvoke.Flip(result, result, FlipType.Vertical);
                    break;
                default:
                    result = pictureMat.Clone();
                    break;
            }
            return result;
        }
    }
}

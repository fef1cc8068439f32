// Stand-in for Emgu.CV's CvInvoke (not served): Imwrite saves an 8-bit Mat with 1, 3 (BGR) or 4 (BGRA)
// channels through System.Drawing, in the format the file extension names; the image functions the
// camera plug-in calls (colour conversion, resize, flip, transpose, lines, text, affine and perspective
// warps and transforms) are computed here in managed code, with OpenCV's conventions.
using System;
using System.Linq;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Emgu.CV.CvEnum;

namespace Emgu.CV
{
    public static partial class CvInvoke
    {
        public static bool Imwrite(string filename, Mat image)
        {
            // Only 8-bit images are written here, while OpenCV's imwrite also writes 16-bit images
            // to PNG and TIFF.
            if (image.Depth != DepthType.Cv8U)
                throw new NotSupportedException($"Imwrite: depth {image.Depth} is not supported.");
            int channels = image.NumberOfChannels;
            byte[] data = new byte[image.Rows * image.Cols * channels];
            Marshal.Copy(image.DataPointer, data, 0, data.Length);
            using (var bitmap = new Bitmap(image.Cols, image.Rows, PixelFormat.Format32bppArgb))
            {
                for (int y = 0; y < image.Rows; y++)
                    for (int x = 0; x < image.Cols; x++)
                    {
                        int i = (y * image.Cols + x) * channels;
                        // A single-channel image is saved as a 32-bit colour bitmap with equal
                        // red, green and blue, where OpenCV would write a grayscale file.
                        bitmap.SetPixel(x, y, channels < 3
                            ? Color.FromArgb(data[i], data[i], data[i])
                            : Color.FromArgb(channels == 4 ? data[i + 3] : 255, data[i + 2], data[i + 1], data[i]));
                    }
                bitmap.Save(filename, FormatOf(filename));
            }
            return true;
        }

        /// <summary>This stand-in is managed code: there is no native library to load.</summary>
        public static bool CheckLibraryLoaded() => true;

        public static void CvtColor(Mat src, Mat dst, ColorConversion code, int dstCn = 0)
        {
            // Codes other than the four gray and BGR ones named here all give a 4-channel copy
            // with channels kept in order, and dstCn is ignored; OpenCV would, for example, swap
            // blue and red for Bgr2Rgb.
            int outCh = code == ColorConversion.Bgr2Gray || code == ColorConversion.Bgra2Gray ? 1
                : code == ColorConversion.Gray2Bgr || code == ColorConversion.Bgra2Bgr ? 3 : 4;
            var result = new Mat(src.Rows, src.Cols, src.Depth, outCh);
            double max = src.Depth == DepthType.Cv8U ? 255 : src.Depth == DepthType.Cv16U ? 65535 : 1;
            for (int r = 0; r < src.Rows; r++)
                for (int c = 0; c < src.Cols; c++)
                {
                    if (outCh == 1)
                        result.Set(r, c, 0, 0.114 * src.Get(r, c, 0) + 0.587 * src.Get(r, c, 1) + 0.299 * src.Get(r, c, 2));
                    else
                    {
                        for (int ch = 0; ch < 3; ch++)
                            result.Set(r, c, ch, src.Get(r, c, src.NumberOfChannels == 1 ? 0 : ch));
                        if (outCh == 4)
                            result.Set(r, c, 3, src.NumberOfChannels == 4 ? src.Get(r, c, 3) : max);
                    }
                }
            result.MoveTo(dst);
        }

        /// <summary>Bilinear resize to dsize (or by fx, fy when dsize is empty).</summary>
        public static void Resize(Mat src, Mat dst, Size dsize, double fx = 0, double fy = 0, Inter interpolation = Inter.Linear)
        {
            if (dsize.Width == 0 || dsize.Height == 0)
                dsize = new Size((int)Math.Round(src.Cols * fx), (int)Math.Round(src.Rows * fy));
            var result = new Mat(dsize.Height, dsize.Width, src.Depth, src.NumberOfChannels);
            double sx = (double)src.Cols / dsize.Width, sy = (double)src.Rows / dsize.Height;
            for (int r = 0; r < dsize.Height; r++)
                for (int c = 0; c < dsize.Width; c++)
                {
                    double x = (c + 0.5) * sx - 0.5, y = (r + 0.5) * sy - 0.5;
                    // Every interpolation other than Nearest is done bilinearly here, so Cubic,
                    // Area and Lanczos give the same result as Linear, unlike in OpenCV.
                    for (int ch = 0; ch < src.NumberOfChannels; ch++)
                        result.Set(r, c, ch, interpolation == Inter.Nearest
                            ? src.Get(Clamp((int)(r * sy), src.Rows), Clamp((int)(c * sx), src.Cols), ch)
                            : Bilinear(src, x, y, ch, true));
                }
            result.MoveTo(dst);
        }

        public static void Flip(Mat src, Mat dst, FlipType flipType)
        {
            var result = new Mat(src.Rows, src.Cols, src.Depth, src.NumberOfChannels);
            bool h = flipType != FlipType.Vertical, v = flipType != FlipType.Horizontal;
            for (int r = 0; r < src.Rows; r++)
                for (int c = 0; c < src.Cols; c++)
                    for (int ch = 0; ch < src.NumberOfChannels; ch++)
                        result.Set(v ? src.Rows - 1 - r : r, h ? src.Cols - 1 - c : c, ch, src.Get(r, c, ch));
            result.MoveTo(dst);
        }

        public static void Transpose(Mat src, Mat dst)
        {
            var result = new Mat(src.Cols, src.Rows, src.Depth, src.NumberOfChannels);
            for (int r = 0; r < src.Rows; r++)
                for (int c = 0; c < src.Cols; c++)
                    for (int ch = 0; ch < src.NumberOfChannels; ch++)
                        result.Set(c, r, ch, src.Get(r, c, ch));
            result.MoveTo(dst);
        }

        /// <summary>A straight line of the given thickness (a square brush along the points of the line).</summary>
        public static void Line(Mat img, Point pt1, Point pt2, MCvScalar color, int thickness = 1, LineType lineType = LineType.EightConnected, int shift = 0)
        {
            var v = color.ToArray();
            int steps = Math.Max(Math.Abs(pt2.X - pt1.X), Math.Abs(pt2.Y - pt1.Y));
            // lineType and shift are ignored, so there is no anti-aliasing or sub-pixel position,
            // and the square brush is 2*half+1 pixels wide: thickness 2 and thickness 3 both paint
            // 3 pixels, where OpenCV draws thick lines with rounded ends.
            int half = Math.Max(thickness, 1) / 2;
            for (int i = 0; i <= steps; i++)
            {
                int x = pt1.X + (int)Math.Round(steps == 0 ? 0 : (pt2.X - pt1.X) * (double)i / steps);
                int y = pt1.Y + (int)Math.Round(steps == 0 ? 0 : (pt2.Y - pt1.Y) * (double)i / steps);
                for (int yy = y - half; yy <= y + half; yy++)
                    for (int xx = x - half; xx <= x + half; xx++)
                        if (xx >= 0 && yy >= 0 && xx < img.Cols && yy < img.Rows)
                            for (int ch = 0; ch < img.NumberOfChannels && ch < 4; ch++)
                                img.Set(yy, xx, ch, v[ch]);
            }
        }

        /// <summary>Writes text with its baseline at org, drawn by System.Drawing into an 8-bit image.</summary>
        public static void PutText(Mat img, string text, Point org, FontFace fontFace, double fontScale, MCvScalar color, int thickness = 1, LineType lineType = LineType.EightConnected, bool bottomLeftOrigin = false)
        {
            using (var bitmap = img.ToBitmap())
            {
                // fontFace, thickness, lineType and bottomLeftOrigin are ignored: all text uses a
                // generic sans-serif font of fontScale*22 pixels (22 at scale 1), not one of
                // OpenCV's Hershey fonts, so text size and width differ from OpenCV's.
                using (var g = Graphics.FromImage(bitmap))
                using (var font = new Font(FontFamily.GenericSansSerif, (float)(fontScale * 22), FontStyle.Regular, GraphicsUnit.Pixel))
                using (var brush = new SolidBrush(img.NumberOfChannels == 1 ? Color.FromArgb((int)color.V0, (int)color.V0, (int)color.V0) : Color.FromArgb((int)color.V2, (int)color.V1, (int)color.V0)))
                    g.DrawString(text ?? "", font, brush, org.X, org.Y - font.Height);
                for (int r = 0; r < img.Rows; r++)
                    for (int c = 0; c < img.Cols; c++)
                    {
                        var p = bitmap.GetPixel(c, r);
                        if (img.NumberOfChannels == 1) img.Set(r, c, 0, (p.R + p.G + p.B) / 3.0);
                        else { img.Set(r, c, 0, p.B); img.Set(r, c, 1, p.G); img.Set(r, c, 2, p.R); }
                    }
            }
        }

        /// <summary>Fills mapMatrix (2x3, 64F) with OpenCV's rotation about center by angle degrees (counter-clockwise) and scale.</summary>
        public static void GetRotationMatrix2D(PointF center, double angle, double scale, Mat mapMatrix)
        {
            double a = scale * Math.Cos(angle * Math.PI / 180), b = scale * Math.Sin(angle * Math.PI / 180);
            var m = new Mat(2, 3, DepthType.Cv64F, 1);
            double[] v = { a, b, (1 - a) * center.X - b * center.Y, -b, a, b * center.X + (1 - a) * center.Y };
            for (int i = 0; i < 6; i++) m.Set(i / 3, i % 3, 0, v[i]);
            m.MoveTo(mapMatrix);
        }

        /// <summary>Applies the 2x3 affine matrix m to each point of src.</summary>
        public static void Transform(VectorOfPointF src, VectorOfPointF dst, Mat m)
        {
            var result = src.ToArray().Select(p => new PointF(
                (float)(m.Get(0, 0, 0) * p.X + m.Get(0, 1, 0) * p.Y + m.Get(0, 2, 0)),
                (float)(m.Get(1, 0, 0) * p.X + m.Get(1, 1, 0) * p.Y + m.Get(1, 2, 0)))).ToArray();
            dst.Clear();
            dst.Push(result);
        }

        public static Rectangle BoundingRectangle(Point[] points)
        {
            int x0 = points.Min(p => p.X), y0 = points.Min(p => p.Y);
            return new Rectangle(x0, y0, points.Max(p => p.X) - x0 + 1, points.Max(p => p.Y) - y0 + 1);
        }

        /// <summary>dst(x, y) = src(M^-1 (x, y)), bilinear, outside pixels 0.</summary>
        public static void WarpAffine(Mat src, Mat dst, Mat mapMatrix, Size dsize)
        {
            var h = new double[3, 3];
            for (int i = 0; i < 2; i++) for (int j = 0; j < 3; j++) h[i, j] = mapMatrix.Get(i, j, 0);
            h[2, 2] = 1;
            Warp(src, dst, h, dsize);
        }

        public static void WarpPerspective(Mat src, Mat dst, Mat mapMatrix, Size dsize)
        {
            var h = new double[3, 3];
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) h[i, j] = mapMatrix.Get(i, j, 0);
            Warp(src, dst, h, dsize);
        }

        /// <summary>The 3x3 homography (64F) that maps the four src points onto the four dst points.</summary>
        public static Mat GetPerspectiveTransform(PointF[] src, PointF[] dst)
        {
            var a = new double[8, 9];
            for (int i = 0; i < 4; i++)
            {
                double x = src[i].X, y = src[i].Y, u = dst[i].X, v = dst[i].Y;
                double[] r1 = { x, y, 1, 0, 0, 0, -x * u, -y * u, u }, r2 = { 0, 0, 0, x, y, 1, -x * v, -y * v, v };
                for (int j = 0; j < 9; j++) { a[i, j] = r1[j]; a[i + 4, j] = r2[j]; }
            }
            var s = Solve(a, 8);
            var m = new Mat(3, 3, DepthType.Cv64F, 1);
            for (int i = 0; i < 9; i++) m.Set(i / 3, i % 3, 0, i < 8 ? s[i] : 1);
            return m;
        }

        public static PointF[] PerspectiveTransform(PointF[] src, Mat mat)
        {
            return src.Select(p =>
            {
                double w = mat.Get(2, 0, 0) * p.X + mat.Get(2, 1, 0) * p.Y + mat.Get(2, 2, 0);
                return new PointF((float)((mat.Get(0, 0, 0) * p.X + mat.Get(0, 1, 0) * p.Y + mat.Get(0, 2, 0)) / w),
                                  (float)((mat.Get(1, 0, 0) * p.X + mat.Get(1, 1, 0) * p.Y + mat.Get(1, 2, 0)) / w));
            }).ToArray();
        }

        public static void Multiply(Mat src1, ScalarArray src2, Mat dst, double scale = 1)
        {
            var result = new Mat(src1.Rows, src1.Cols, src1.Depth, src1.NumberOfChannels);
            for (int r = 0; r < src1.Rows; r++)
                for (int c = 0; c < src1.Cols; c++)
                    for (int ch = 0; ch < src1.NumberOfChannels; ch++)
                        result.Set(r, c, ch, src1.Get(r, c, ch) * src2.Scalar * scale);
            result.MoveTo(dst);
        }

        private static void Warp(Mat src, Mat dst, double[,] h, Size dsize)
        {
            var inv = Invert3(h);
            var result = new Mat(dsize.Height, dsize.Width, src.Depth, src.NumberOfChannels);
            result.SetTo(new MCvScalar(0));
            for (int r = 0; r < dsize.Height; r++)
                for (int c = 0; c < dsize.Width; c++)
                {
                    double w = inv[2, 0] * c + inv[2, 1] * r + inv[2, 2];
                    double x = (inv[0, 0] * c + inv[0, 1] * r + inv[0, 2]) / w, y = (inv[1, 0] * c + inv[1, 1] * r + inv[1, 2]) / w;
                    if (x < -0.5 || y < -0.5 || x > src.Cols - 0.5 || y > src.Rows - 0.5)
                        continue;
                    for (int ch = 0; ch < src.NumberOfChannels; ch++)
                        result.Set(r, c, ch, Bilinear(src, x, y, ch, true));
                }
            result.MoveTo(dst);
        }

        private static int Clamp(int v, int n) => v < 0 ? 0 : v >= n ? n - 1 : v;

        private static double Bilinear(Mat src, double x, double y, int ch, bool clamp)
        {
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            double fx = x - x0, fy = y - y0;
            double p00 = src.Get(Clamp(y0, src.Rows), Clamp(x0, src.Cols), ch), p01 = src.Get(Clamp(y0, src.Rows), Clamp(x0 + 1, src.Cols), ch);
            double p10 = src.Get(Clamp(y0 + 1, src.Rows), Clamp(x0, src.Cols), ch), p11 = src.Get(Clamp(y0 + 1, src.Rows), Clamp(x0 + 1, src.Cols), ch);
            return (p00 * (1 - fx) + p01 * fx) * (1 - fy) + (p10 * (1 - fx) + p11 * fx) * fy;
        }

        private static double[,] Invert3(double[,] m)
        {
            double det = m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1]) - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0]) + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);
            if (det == 0) throw new ArgumentException("The transformation matrix is singular.");
            var r = new double[3, 3];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    int a = (j + 1) % 3, b = (j + 2) % 3, c = (i + 1) % 3, d = (i + 2) % 3;
                    r[i, j] = (m[a, c] * m[b, d] - m[a, d] * m[b, c]) / det;
                }
            return r;
        }

        /// <summary>Gaussian elimination with partial pivoting of the n x (n+1) augmented matrix.</summary>
        private static double[] Solve(double[,] a, int n)
        {
            for (int col = 0; col < n; col++)
            {
                int piv = col;
                for (int r = col + 1; r < n; r++) if (Math.Abs(a[r, col]) > Math.Abs(a[piv, col])) piv = r;
                if (a[piv, col] == 0) throw new ArgumentException("The points do not define a perspective transform.");
                for (int j = 0; j <= n; j++) { var t = a[col, j]; a[col, j] = a[piv, j]; a[piv, j] = t; }
                for (int r = 0; r < n; r++)
                {
                    if (r == col) continue;
                    double f = a[r, col] / a[col, col];
                    for (int j = col; j <= n; j++) a[r, j] -= f * a[col, j];
                }
            }
            var x = new double[n];
            for (int i = 0; i < n; i++) x[i] = a[i, n] / a[i, i];
            return x;
        }

        private static ImageFormat FormatOf(string filename)
        {
            switch (Path.GetExtension(filename).ToLowerInvariant())
            {
                case ".bmp": return ImageFormat.Bmp;
                case ".jpg":
                case ".jpeg": return ImageFormat.Jpeg;
                case ".tif":
                case ".tiff": return ImageFormat.Tiff;
                case ".png": return ImageFormat.Png;
                default: throw new NotSupportedException($"Imwrite: unknown image format '{filename}'.");
            }
        }
    }
}

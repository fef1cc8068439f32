// Stand-in for Emgu.CV's Mat (not served): an image buffer in unmanaged memory, rows x cols pixels of
// `channels` elements of the given depth, rows `Step` bytes apart. A Mat made from another Mat and a
// rectangle is a view on the same memory (a region of interest), as in OpenCV.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using System.Linq;

namespace Emgu.CV
{
    public partial class Mat : IDisposable
    {
        private bool _ownsData;
        private Mat _parent;

        public Mat() { }

        public Mat(int rows, int cols, DepthType type, int channels)
        {
            Create(rows, cols, type, channels);
        }

        public Mat(Size size, DepthType type, int channels) : this(size.Height, size.Width, type, channels) { }

        /// <summary>Wraps memory that belongs to the caller; nothing is copied.</summary>
        public Mat(int rows, int cols, DepthType type, int channels, IntPtr data, int step)
        {
            Rows = rows; Cols = cols; Depth = type; NumberOfChannels = channels; DataPointer = data; Step = step;
        }

        /// <summary>A view on the rectangle of <paramref name="mat"/>; writes go to its memory.</summary>
        public Mat(Mat mat, Rectangle roi)
        {
            if (roi.X < 0 || roi.Y < 0 || roi.Width < 0 || roi.Height < 0 || roi.Right > mat.Cols || roi.Bottom > mat.Rows)
                throw new ArgumentOutOfRangeException(nameof(roi), $"ROI {roi} is outside the {mat.Cols}x{mat.Rows} image.");
            _parent = mat;
            Rows = roi.Height; Cols = roi.Width; Depth = mat.Depth; NumberOfChannels = mat.NumberOfChannels; Step = mat.Step;
            DataPointer = mat.DataPointer + roi.Y * mat.Step + roi.X * mat.NumberOfChannels * SizeOf(mat.Depth);
        }

        public int Rows { get; private set; }
        public int Cols { get; private set; }
        public int Width => Cols;
        public int Height => Rows;
        public Size Size => new Size(Cols, Rows);
        public int Step { get; private set; }
        public DepthType Depth { get; private set; }
        public int NumberOfChannels { get; private set; }
        public IntPtr DataPointer { get; private set; }
        public bool IsEmpty => Rows == 0 || Cols == 0 || DataPointer == IntPtr.Zero;

        internal static int SizeOf(DepthType type) =>
            type == DepthType.Cv8U || type == DepthType.Cv8S ? 1 : type == DepthType.Cv16U || type == DepthType.Cv16S ? 2 : type == DepthType.Cv64F ? 8 : 4;

        /// <summary>Gives this Mat its own memory of the given shape, unless it has that shape already.</summary>
        internal void Create(int rows, int cols, DepthType type, int channels)
        {
            if (!IsEmpty && Rows == rows && Cols == cols && Depth == type && NumberOfChannels == channels)
                return;
            Release();
            Rows = rows; Cols = cols; Depth = type; NumberOfChannels = channels;
            Step = cols * channels * SizeOf(type);
            DataPointer = Marshal.AllocHGlobal(Math.Max(1, rows * Step));
            Marshal.Copy(new byte[Math.Max(1, rows * Step)], 0, DataPointer, Math.Max(1, rows * Step)); // new memory starts zeroed
            _ownsData = true;
        }

        internal double Get(int row, int col, int channel)
        {
            IntPtr p = DataPointer + row * Step + (col * NumberOfChannels + channel) * SizeOf(Depth);
            switch (Depth)
            {
                case DepthType.Cv8U: return Marshal.ReadByte(p);
                case DepthType.Cv8S: return (sbyte)Marshal.ReadByte(p);
                case DepthType.Cv16U: return (ushort)Marshal.ReadInt16(p);
                case DepthType.Cv16S: return Marshal.ReadInt16(p);
                case DepthType.Cv32S: return Marshal.ReadInt32(p);
                case DepthType.Cv32F: return BitConverter.ToSingle(BitConverter.GetBytes(Marshal.ReadInt32(p)), 0);
                default: return BitConverter.Int64BitsToDouble(Marshal.ReadInt64(p));
            }
        }

        internal void Set(int row, int col, int channel, double value)
        {
            IntPtr p = DataPointer + row * Step + (col * NumberOfChannels + channel) * SizeOf(Depth);
            switch (Depth)
            {
                case DepthType.Cv8U: Marshal.WriteByte(p, (byte)Math.Max(0, Math.Min(255, Math.Round(value)))); break;
                case DepthType.Cv8S: Marshal.WriteByte(p, (byte)(sbyte)Math.Max(-128, Math.Min(127, Math.Round(value)))); break;
                case DepthType.Cv16U: Marshal.WriteInt16(p, (short)(ushort)Math.Max(0, Math.Min(65535, Math.Round(value)))); break;
                case DepthType.Cv16S: Marshal.WriteInt16(p, (short)Math.Max(-32768, Math.Min(32767, Math.Round(value)))); break;
                case DepthType.Cv32S: Marshal.WriteInt32(p, (int)Math.Round(value)); break;
                case DepthType.Cv32F: Marshal.WriteInt32(p, BitConverter.ToInt32(BitConverter.GetBytes((float)value), 0)); break;
                default: Marshal.WriteInt64(p, BitConverter.DoubleToInt64Bits(value)); break;
            }
        }

        /// <summary>Copies the pixels into <paramref name="m"/>: a view of the same shape is written in place,
        /// any other destination gets new memory of this shape.</summary>
        public void CopyTo(Mat m)
        {
            if (m.IsEmpty || m.Rows != Rows || m.Cols != Cols || m.Depth != Depth || m.NumberOfChannels != NumberOfChannels)
                m.Create(Rows, Cols, Depth, NumberOfChannels);
            int rowBytes = Cols * NumberOfChannels * SizeOf(Depth);
            var row = new byte[rowBytes];
            for (int r = 0; r < Rows; r++)
            {
                Marshal.Copy(DataPointer + r * Step, row, 0, rowBytes);
                Marshal.Copy(row, 0, m.DataPointer + r * m.Step, rowBytes);
            }
        }

        public Mat Clone()
        {
            var m = new Mat();
            CopyTo(m);
            return m;
        }

        /// <summary>Sets every element (or those where the mask is not zero) to the scalar, channel by channel.</summary>
        public void SetTo(MCvScalar value, object mask = null)
        {
            var v = value.ToArray();
            for (int r = 0; r < Rows; r++)
                for (int c = 0; c < Cols; c++)
                {
                    if (mask != null && MaskAt(mask, r, c) == 0)
                        continue;
                    for (int ch = 0; ch < NumberOfChannels; ch++)
                        Set(r, c, ch, ch < 4 ? v[ch] : 0);
                }
        }

        private static double MaskAt(object mask, int r, int c)
        {
            if (mask is Matrix<byte> m) return m.Data[r, c];
            if (mask is Mat mat) return mat.Get(r, c, 0);
            throw new ArgumentException("Mask must be a Mat or a Matrix<byte>.", nameof(mask));
        }

        /// <summary>dst = src * alpha + beta, in the given depth (Default: this depth).</summary>
        public void ConvertTo(Mat m, DepthType rtype, double alpha = 1, double beta = 0)
        {
            var depth = rtype == DepthType.Default ? Depth : rtype;
            var result = new Mat(Rows, Cols, depth, NumberOfChannels);
            for (int r = 0; r < Rows; r++)
                for (int c = 0; c < Cols; c++)
                    for (int ch = 0; ch < NumberOfChannels; ch++)
                        result.Set(r, c, ch, Get(r, c, ch) * alpha + beta);
            result.MoveTo(m);
        }

        /// <summary>Hands this Mat's memory to <paramref name="m"/> (used for the outputs of CvInvoke).</summary>
        internal void MoveTo(Mat m)
        {
            if (ReferenceEquals(m, this)) return;
            if (m._parent != null && m.Rows == Rows && m.Cols == Cols && m.Depth == Depth && m.NumberOfChannels == NumberOfChannels)
            {
                CopyTo(m);
                Dispose();
                return;
            }
            m.Release();
            m.Rows = Rows; m.Cols = Cols; m.Depth = Depth; m.NumberOfChannels = NumberOfChannels; m.Step = Step;
            m.DataPointer = DataPointer; m._ownsData = _ownsData; m._parent = _parent;
            _ownsData = false; DataPointer = IntPtr.Zero; Rows = Cols = 0;
        }

        /// <summary>The elements as [rows, cols] (one channel) or [rows, cols, channels] array of the element type.</summary>
        public Array GetData(bool jagged = true)
        {
            Type t = Depth == DepthType.Cv8U ? typeof(byte) : Depth == DepthType.Cv8S ? typeof(sbyte) : Depth == DepthType.Cv16U ? typeof(ushort)
                : Depth == DepthType.Cv16S ? typeof(short) : Depth == DepthType.Cv32S ? typeof(int) : Depth == DepthType.Cv32F ? typeof(float) : typeof(double);
            Array a = NumberOfChannels == 1 ? Array.CreateInstance(t, Rows, Cols) : Array.CreateInstance(t, Rows, Cols, NumberOfChannels);
            for (int r = 0; r < Rows; r++)
                for (int c = 0; c < Cols; c++)
                    for (int ch = 0; ch < NumberOfChannels; ch++)
                    {
                        object v = Convert.ChangeType(Get(r, c, ch), t);
                        if (NumberOfChannels == 1) a.SetValue(v, r, c); else a.SetValue(v, r, c, ch);
                    }
            return a;
        }

        /// <summary>An 8-bit image (gray, BGR or BGRA) as a 32-bit ARGB bitmap.</summary>
        public Bitmap ToBitmap()
        {
            if (Depth != DepthType.Cv8U)
                throw new NotSupportedException($"ToBitmap: depth {Depth} is not supported.");
            var bitmap = new Bitmap(Cols, Rows, PixelFormat.Format32bppArgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, Cols, Rows), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            var row = new byte[Cols * 4];
            for (int r = 0; r < Rows; r++)
            {
                for (int c = 0; c < Cols; c++)
                {
                    bool gray = NumberOfChannels < 3;
                    row[c * 4] = (byte)Get(r, c, 0);
                    row[c * 4 + 1] = (byte)Get(r, c, gray ? 0 : 1);
                    row[c * 4 + 2] = (byte)Get(r, c, gray ? 0 : 2);
                    row[c * 4 + 3] = NumberOfChannels == 4 ? (byte)Get(r, c, 3) : (byte)255;
                }
                Marshal.Copy(row, 0, data.Scan0 + r * data.Stride, row.Length);
            }
            bitmap.UnlockBits(data);
            return bitmap;
        }

        private void Release()
        {
            if (_ownsData && DataPointer != IntPtr.Zero)
                Marshal.FreeHGlobal(DataPointer);
            DataPointer = IntPtr.Zero;
            _ownsData = false;
            _parent = null;
        }

        public void Dispose() => Release();
    }

    /// <summary>A small managed matrix; 049 uses Matrix&lt;byte&gt; as the mask of Mat.SetTo.</summary>
    public class Matrix<TDepth> : IDisposable where TDepth : struct
    {
        public Matrix(int rows, int cols) { Data = new TDepth[rows, cols]; }
        public TDepth[,] Data { get; }
        public int Rows => Data.GetLength(0);
        public int Cols => Data.GetLength(1);
        public void Dispose() { }
    }

    /// <summary>A scalar used as an array argument (CvInvoke.Multiply).</summary>
    public class ScalarArray : IDisposable
    {
        public ScalarArray(double scalar) { Scalar = scalar; }
        public double Scalar { get; }
        public void Dispose() { }
    }
}

namespace Emgu.CV.Structure
{
    public struct MCvScalar
    {
        public double V0, V1, V2, V3;
        public MCvScalar(double v0, double v1 = 0, double v2 = 0, double v3 = 0) { V0 = v0; V1 = v1; V2 = v2; V3 = v3; }
        public double[] ToArray() => new[] { V0, V1, V2, V3 };
    }
}

namespace Emgu.CV.Util
{
    public class VectorOfPointF : IDisposable
    {
        private readonly System.Collections.Generic.List<PointF> _points = new System.Collections.Generic.List<PointF>();
        public VectorOfPointF() { }
        public VectorOfPointF(PointF[] values) { Push(values); }
        public void Push(PointF[] values) => _points.AddRange(values);
        public void Clear() => _points.Clear();
        public int Size => _points.Count;
        public PointF this[int index] { get => _points[index]; internal set => _points[index] = value; }
        public PointF[] ToArray() => _points.ToArray();
        public void Dispose() { }
    }
}

namespace Emgu.CV.CvEnum
{
    public enum DepthType
    {
        Default = -1,
        Cv8U = 0,
        Cv8S = 1,
        Cv16U = 2,
        Cv16S = 3,
        Cv32S = 4,
        Cv32F = 5,
        Cv64F = 6,
    }

    public enum ColorConversion { Bgr2Bgra = 0, Bgra2Bgr = 1, Bgr2Gray = 6, Bgra2Gray = 10, Gray2Bgr = 8, Gray2Bgra = 9 }
    public enum FlipType { Vertical = 0, Horizontal = 1, Both = -1 }
    public enum LineType { Filled = -1, FourConnected = 4, EightConnected = 8, AntiAlias = 16 }
    public enum Inter { Nearest = 0, Linear = 1 }
    public enum FontFace { HersheySimplex = 0, HersheyPlain = 1, HersheyDuplex = 2, HersheyComplex = 3, HersheyScriptSimplex = 6 }
    public enum RotateFlags { Rotate90Clockwise = 0, Rotate180 = 1, Rotate90CounterClockwise = 2 }
}

namespace Emgu.CV.Structure
{
    public struct RotatedRect
    {
        public RotatedRect(PointF center, SizeF size, float angle) { Center = center; Size = size; Angle = angle; }
        public PointF Center;
        public SizeF Size;
        public float Angle;

        /// <summary>The upright integer rectangle that holds the rotated rectangle.</summary>
        public Rectangle MinAreaRect()
        {
            double a = Angle * Math.PI / 180, cos = Math.Cos(a), sin = Math.Sin(a);
            double hw = Size.Width / 2.0, hh = Size.Height / 2.0;
            double[] xs = new double[4], ys = new double[4];
            int i = 0;
            foreach (var (dx, dy) in new[] { (-hw, -hh), (hw, -hh), (hw, hh), (-hw, hh) })
            {
                xs[i] = Center.X + dx * cos - dy * sin;
                ys[i++] = Center.Y + dx * sin + dy * cos;
            }
            int x0 = (int)Math.Floor(xs.Min()), y0 = (int)Math.Floor(ys.Min());
            return new Rectangle(x0, y0, (int)Math.Ceiling(xs.Max()) - x0, (int)Math.Ceiling(ys.Max()) - y0);
        }
    }
}

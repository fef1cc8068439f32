// Stand-in for Emgu.CV's Mat (not served): a packed image buffer in unmanaged memory,
// rows x cols pixels of `channels` elements of the given depth.
using System;
using System.Runtime.InteropServices;
using Emgu.CV.CvEnum;

namespace Emgu.CV
{
    public class Mat : IDisposable
    {
        public Mat(int rows, int cols, DepthType type, int channels)
        {
            Rows = rows;
            Cols = cols;
            Depth = type;
            NumberOfChannels = channels;
            DataPointer = Marshal.AllocHGlobal(Math.Max(1, rows * cols * channels * ElementSize(type)));
        }

        public int Rows { get; }
        public int Cols { get; }
        public DepthType Depth { get; }
        public int NumberOfChannels { get; }
        public IntPtr DataPointer { get; private set; }

        internal static int ElementSize(DepthType type) =>
            type == DepthType.Cv8U || type == DepthType.Cv8S ? 1 : type == DepthType.Cv16U || type == DepthType.Cv16S ? 2 : type == DepthType.Cv64F ? 8 : 4;

        public void Dispose()
        {
            if (DataPointer != IntPtr.Zero)
                Marshal.FreeHGlobal(DataPointer);
            DataPointer = IntPtr.Zero;
        }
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
}

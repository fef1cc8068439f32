// Stand-in for Emgu.CV's CvInvoke (not served): Imwrite saves an 8-bit Mat with 1, 3 (BGR) or 4 (BGRA)
// channels through System.Drawing, in the format the file extension names.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Emgu.CV.CvEnum;

namespace Emgu.CV
{
    public static class CvInvoke
    {
        public static bool Imwrite(string filename, Mat image)
        {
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
                        bitmap.SetPixel(x, y, channels < 3
                            ? Color.FromArgb(data[i], data[i], data[i])
                            : Color.FromArgb(channels == 4 ? data[i + 3] : 255, data[i + 2], data[i + 1], data[i]));
                    }
                bitmap.Save(filename, FormatOf(filename));
            }
            return true;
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

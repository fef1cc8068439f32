// Stand-in for SkiaSharp.Views.WPF (not served by the registry): the conversion the project
// calls, copying pixels between SkiaSharp and WPF bitmaps.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SkiaSharp.Views.WPF
{
    public static class WPFExtensions
    {
        public static WriteableBitmap ToWriteableBitmap(this SKBitmap skiaBitmap)
        {
            var info = new SKImageInfo(skiaBitmap.Width, skiaBitmap.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            var bitmap = new WriteableBitmap(info.Width, info.Height, 96, 96, PixelFormats.Pbgra32, null);
            var pixels = new byte[info.BytesSize];
            using (var converted = new SKBitmap(info))
            {
                skiaBitmap.CopyTo(converted, SKColorType.Bgra8888);
                System.Runtime.InteropServices.Marshal.Copy(converted.GetPixels(), pixels, 0, pixels.Length);
            }
            bitmap.WritePixels(new Int32Rect(0, 0, info.Width, info.Height), pixels, info.RowBytes, 0);
            return bitmap;
        }

        public static SKBitmap ToSKBitmap(this BitmapSource bitmap)
        {
            var converted = new FormatConvertedBitmap(bitmap, PixelFormats.Pbgra32, null, 0);
            var skiaBitmap = new SKBitmap(new SKImageInfo(converted.PixelWidth, converted.PixelHeight, SKColorType.Bgra8888, SKAlphaType.Premul));
            converted.CopyPixels(new Int32Rect(0, 0, converted.PixelWidth, converted.PixelHeight), skiaBitmap.GetPixels(), skiaBitmap.ByteCount, skiaBitmap.RowBytes);
            return skiaBitmap;
        }
    }
}

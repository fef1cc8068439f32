// Stand-in for SkiaSharp.Views.WPF's SKElement (not served by the registry): on each render the
// element gives its PaintSurface handlers a SkiaSharp surface over a bitmap of its size, then
// shows that bitmap.
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp.Views.Desktop;

namespace SkiaSharp.Views.Desktop
{
    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }

        public SKSurface Surface { get; }

        public SKImageInfo Info { get; }
    }
}

namespace SkiaSharp.Views.WPF
{
    public class SKElement : FrameworkElement
    {
        private WriteableBitmap _bitmap;

        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        /// <summary>When true the surface has the element's size in device-independent units, else in pixels.</summary>
        public bool IgnorePixelScaling { get; set; }

        public SKSize CanvasSize => _bitmap == null ? SKSize.Empty : new SKSize(_bitmap.PixelWidth, _bitmap.PixelHeight);

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            var scale = IgnorePixelScaling ? 1.0 : VisualTreeHelper.GetDpi(this).DpiScaleX;
            var width = (int)(ActualWidth * scale);
            var height = (int)(ActualHeight * scale);
            if (width <= 0 || height <= 0) return;
            if (_bitmap == null || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height)
                _bitmap = new WriteableBitmap(width, height, 96 * scale, 96 * scale, PixelFormats.Pbgra32, null);
            var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
            _bitmap.Lock();
            using (var surface = SKSurface.Create(info, _bitmap.BackBuffer, _bitmap.BackBufferStride))
            {
                PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
                surface.Canvas.Flush();
            }
            _bitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
            _bitmap.Unlock();
            drawingContext.DrawImage(_bitmap, new Rect(0, 0, ActualWidth, ActualHeight));
        }
    }
}

using GlmSharp;
using SkiaSharp;

namespace OBNELIN.Marker.Common
{
    /// <summary>
    /// A bitmap with where it comes from (the file Path, or embedded in the job) and its
    /// dimensions: pixels, resolution in dots per inch and size in µm.
    /// </summary>
    public class BitmapHolder
    {
        private const double InchToUm = 25400;
        private dvec2? _size;

        public SKBitmap Bitmap { get; set; }

        public string Path { get; set; }

        public bool IsEmbedded { get; set; }

        public dvec2 Resolution { get; set; }

        public ivec2 PixelSize => Bitmap == null ? ivec2.Zero : new ivec2(Bitmap.Width, Bitmap.Height);

        /// <summary>Size in µm: as set, else the pixels at the resolution.</summary>
        public dvec2 Size
        {
            get => _size ?? (Resolution.x > 0 && Resolution.y > 0 ? (dvec2)PixelSize * InchToUm / Resolution : dvec2.Zero);
            set => _size = value;
        }

        /// <summary>Takes the size and resolution of another holder; the bitmap is left as it is.</summary>
        public BitmapHolder CopyDimensionFrom(BitmapHolder source)
        {
            _size = source._size;
            Resolution = source.Resolution;
            return this;
        }
    }
}

using GlmSharp;
using SkiaSharp;

namespace OBNELIN.Marker.Common
{
    /// <summary>
    /// A bitmap with where it comes from: the file Path, or embedded in the job (IsEmbedded).
    /// </summary>
    public class BitmapHolder
    {
        public SKBitmap Bitmap { get; set; }

        public string Path { get; set; }

        public bool IsEmbedded { get; set; }

        /// <summary>Dots per inch in x and y.</summary>
        public dvec2 Resolution { get; set; }
    }
}

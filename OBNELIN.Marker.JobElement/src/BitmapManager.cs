using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OBNELIN.Marker.Common;
using SkiaSharp;

namespace OBNELIN.Marker.JobElement
{
    /// <summary>
    /// The bitmaps of one job, by resource ID (from 1 on; 0 stands for no bitmap). A bitmap is
    /// either embedded in the job or loaded from its file.
    /// </summary>
    public class BitmapManager : IBitmapManager
    {
        private readonly Dictionary<int, BitmapHolder> _bitmapMap = new Dictionary<int, BitmapHolder>();
        private int _lastResourceID;

        public IReadOnlyDictionary<int, BitmapHolder> BitmapMap => _bitmapMap;

        /// <summary>
        /// With useFromCache, a file that is loaded (not embedded) already gives its resource
        /// again.
        /// </summary>
        public int LoadFromFile(string filePath, bool useFromCache = true) => Load(filePath, useFromCache, false);

        public int LoadFromFileAndEmbed(string filePath, bool useFromCache) => Load(filePath, useFromCache, true);

        public int EmbedBitmap(SKBitmap bitmap, string filePath) => Add(new BitmapHolder { Bitmap = bitmap, Path = filePath, IsEmbedded = true });

        public void MoveResource(int sourceID, int targetID)
        {
            _bitmapMap[targetID] = _bitmapMap[sourceID];
            _bitmapMap.Remove(sourceID);
            _lastResourceID = Math.Max(_lastResourceID, targetID);
        }

        public bool HasResource(int resourceID) => _bitmapMap.ContainsKey(resourceID);

        public BitmapHolder GetBitmapHolder(int resourceID) => _bitmapMap.TryGetValue(resourceID, out var bitmapHolder) ? bitmapHolder : null;

        public void RemoveBitmap(int resourceID) => _bitmapMap.Remove(resourceID);

        public bool IsEmbedded(int resourceID) => _bitmapMap[resourceID].IsEmbedded;

        /// <summary>
        /// Every element that uses the resource gets the embedded bitmap.
        /// </summary>
        public void GlobalConvertToEmbedded(int resourceID) => _bitmapMap[resourceID].IsEmbedded = true;

        /// <summary>
        /// Writes the bitmap to the file, which every element that uses the resource then refers to.
        /// </summary>
        public void GlobalConvertToNonEmbedded(int resourceID, string filePath, bool shouldOverwrite = false)
        {
            var bitmapHolder = _bitmapMap[resourceID];
            Save(bitmapHolder.Bitmap, filePath, shouldOverwrite);
            bitmapHolder.Path = filePath;
            bitmapHolder.IsEmbedded = false;
        }

        public int CopyToEmbedded(int resourceID)
        {
            var source = _bitmapMap[resourceID];
            return Add(new BitmapHolder { Bitmap = source.Bitmap, Path = source.Path, IsEmbedded = true }.CopyDimensionFrom(source));
        }

        public int CopyToNonEmbedded(int resourceID, string filePath, bool shouldOverwrite)
        {
            var source = _bitmapMap[resourceID];
            Save(source.Bitmap, filePath, shouldOverwrite);
            return Add(new BitmapHolder { Bitmap = source.Bitmap, Path = filePath, IsEmbedded = false }.CopyDimensionFrom(source));
        }

        private int Load(string filePath, bool useFromCache, bool embed)
        {
            if (useFromCache)
            {
                var cached = _bitmapMap.FirstOrDefault(x => x.Value.IsEmbedded == embed && string.Equals(x.Value.Path, filePath, StringComparison.OrdinalIgnoreCase));
                if (cached.Value != null) return cached.Key;
            }

            var bitmap = SKBitmap.Decode(filePath) ?? throw new InvalidDataException($"'{filePath}' is no readable bitmap.");
            return Add(new BitmapHolder { Bitmap = bitmap, Path = filePath, IsEmbedded = embed });
        }

        private int Add(BitmapHolder bitmapHolder)
        {
            _bitmapMap[++_lastResourceID] = bitmapHolder;
            return _lastResourceID;
        }

        /// <summary>
        /// An existing file is kept unless shouldOverwrite is set. The format follows the file
        /// extension (JPEG or WEBP, else PNG).
        /// </summary>
        private static void Save(SKBitmap bitmap, string filePath, bool shouldOverwrite)
        {
            if (File.Exists(filePath) && !shouldOverwrite) return;
            var format = Path.GetExtension(filePath).ToLowerInvariant() switch
            {
                ".jpg" or ".jpeg" => SKEncodedImageFormat.Jpeg,
                ".webp" => SKEncodedImageFormat.Webp,
                _ => SKEncodedImageFormat.Png
            };
            using var data = bitmap.Encode(format, 100);
            using var stream = File.Create(filePath);
            data.SaveTo(stream);
        }
    }
}

/*
 * Declares a bitmap store keyed by integer resource ids. Bitmaps are loaded from files, optionally
 * reusing a cache, or embedded from SkiaSharp bitmaps, and each id can be queried, moved, removed,
 * or converted or copied between embedded and non-embedded form.
 */
using System.Collections.Generic;
using SkiaSharp;

namespace OBNELIN.Marker.JobElement
{
	public interface IBitmapManager
	{
		int LoadFromFile(string filePath, bool useFromCache = true);
		int EmbedBitmap(SKBitmap bitmap, string filePath);
		int LoadFromFileAndEmbed(string filePath, bool useFromCache);
		void MoveResource(int sourceID, int targetID);
		bool HasResource(int resourceID);
		Common.BitmapHolder GetBitmapHolder(int resourceID);
		void RemoveBitmap(int resourceID);
		bool IsEmbedded(int resourceID);
		void GlobalConvertToEmbedded(int resourceID);
		void GlobalConvertToNonEmbedded(int resourceID, string filePath, bool shouldOverwrite = false);
		int CopyToEmbedded(int resourceID);
		int CopyToNonEmbedded(int resourceID, string filePath, bool shouldOverwrite);
		IReadOnlyDictionary<int, Common.BitmapHolder> BitmapMap { get; }
	}
}

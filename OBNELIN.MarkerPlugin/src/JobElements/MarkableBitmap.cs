/*
 * Turns an imported raster image into a grayscale coverage bitmap for marking, and connects its
 * settings to an editor view. GetProcessedBitmap resamples the source to the requested scale and
 * clips it to the Mask polygon. It then converts each pixel to alpha-weighted luminance and stores
 * it as black with varying alpha. It caches one unit-scale result and one result for the last
 * other scale in _processedBitmap. DoShowUI fills a MarkableBitmapSettingView from MarkerProfile,
 * seeding user defaults when no resource is set; DoShowUICallback writes the edited values back;
 * DoCompareWith flags settings that differ across a multi-selection. The cache is cleared by
 * BuildContent and whenever resolution, size keeping, inversion, mask or source bitmap change.
 */
using GlmSharp;
using Newtonsoft.Json;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Shared.GUI;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;

namespace OBNELIN.MarkerPlugin.JobElements
{
    /// <summary>
    /// Bitmap importer. Supports depth of upto 32bpp, including alpha channel, Transparent areas will not be marked
    /// </summary>
    [PluginMetadata("Bitmap", "Simple bitmap", "")]
    public class MarkableBitmap : BaseMarkableBitmapGraphic
    {
        /// <summary>
        /// Editor view last built by DoShowUI. GetProcessedBitmap refreshes it after each new
        /// result, and DisposeUI clears it only when the disposed view is this same instance.
        /// </summary>
        private MarkableBitmapSettingView _markableBitmapSettingView;

        /// <summary>
        /// Two-slot cache. The first item holds the result for the last scale other than one, with
        /// that scale in PreProcessedScale. The second holds the unit-scale result. Both share one
        /// key of resolution, KeepSize, inversion and a copy of the mask points, so a change to any
        /// of these discards both slots together.
        /// </summary>
        private (SKBitmap Original, SKBitmap Processed, dvec2? PreProcessedScale, dvec2? PreProcessedDpi, bool? KeepSize, bool? InvertColor, List<dvec2> Mask)
            _processedBitmap;

        public MarkableBitmap()
        {
            // Set for every new instance, before any configuration or UI values are applied.
            MarkerProfile.ShouldStream = true;
        }

        /// <summary>
        /// Initialization only resets state; the pixel work waits until GetProcessedBitmap is first
        /// called.
        /// </summary>
        public override void Initialize() => BuildContent();


        protected override void BuildContent()
        {
            Logger.Debug($"Rebuilding bitmap {PluginMetadata.ShortLabel}, center in {MarkableConfiguration.Offset}");

            // All seven items are cleared together, so the next GetProcessedBitmap call rebuilds
            // from the current source and settings.
            _processedBitmap = (null, null, null, null, null, null, null);
        }
        /// <inheritdoc />
        public override BitmapHolder GetProcessedBitmap(dmat4 transformation)
        {
            // Returns null when there is no source holder or its bitmap is missing. The result
            // holder copies only the source's dimensions and receives its bitmap below.
            if (BitmapHolder == null) return null;
            var originalBitmap = BitmapHolder.Bitmap;
            var result = new BitmapHolder().CopyDimensionFrom(BitmapHolder);
            if (originalBitmap == null) return null;
            var scale = Utils.GetScaleAbs(transformation);
            var isFinal = false;
            // Drops both cached results when any key they were built with differs from the current
            // settings. The mask test fires only when a mask was cached, because the
            // null-conditional yields null rather than false.
            if (_processedBitmap.Mask?.SequenceEqual(Mask) == false
                || _processedBitmap.KeepSize != MarkerProfile.KeepSize || _processedBitmap.PreProcessedDpi != MarkerProfile.Resolution
                || _processedBitmap.InvertColor != InvertPixel)
            {
                _processedBitmap = (null, null, null, null, null, null, null);
            }
            // Reuses the non-unit result when the requested scale lies within 0.001 of the scale
            // it was built for (squared distance below 1E-6).
            if (_processedBitmap.PreProcessedScale != null && _processedBitmap.Original != null
                && dvec2.DistanceSqr(scale, _processedBitmap.PreProcessedScale.Value) < 1E-6)
            {
                result.Bitmap = _processedBitmap.Original;
                return result;
            }
            // A scale of one is kept in the second slot, so it survives alternating calls at other
            // scales. It is returned directly when already built.
            if (dvec2.DistanceSqr(scale, dvec2.Ones) < 1E-6)
            {
                isFinal = true;
                if (_processedBitmap.Processed != null)
                {
                    result.Bitmap = _processedBitmap.Processed;
                    return result;
                }
            }
            // Target size is PixelSize times scale, rounded per axis; for example 200x100 at scale
            // (1.5, 1.5) gives 300x150.
            var newDim = new ivec2((int)Math.Round(PixelSize.x * scale.x), (int)Math.Round(PixelSize.y * scale.y));
            var resizedBitmap = new SKBitmap(new SKImageInfo(newDim.x, newDim.y));
            // The source is resampled with high filter quality before any color conversion, so the
            // conversion runs on the final pixel grid.
            originalBitmap.ScalePixels(resizedBitmap, SKFilterQuality.High);
            var nPixels = resizedBitmap.Pixels.Length;
            var originalPixels = resizedBitmap.Pixels;
            var newPixels = new SKColor[nPixels];
            // Maps pixels onto element coordinates centred on the origin, with the first column at
            // -Size.x/2 and the last at +Size.x/2. For example, Size.x 10 and Width 11 give a step
            // of 1, so columns 0..10 land on -5..5.
            var startingPoint = -Size / 2;
            var xIter = -2 * startingPoint.x / (resizedBitmap.Width - 1);
            var yIter = -2 * startingPoint.y / (resizedBitmap.Height - 1);
            // Mask points are lifted to z = 0 to match the three-component points
            // PointInsidePolygon receives.
            var mask = Mask.Select(x => new dvec3(x, 0)).ToList();
            for (int i = 0; i < nPixels; i++)
            {
                var originalColor = originalPixels[i];
                // Pixels are stored top row first, so the row index is flipped to make y increase
                // upward. With Height 150, the first stored row becomes row 149, at y = +Size.y/2.
                var row = resizedBitmap.Height - 1 - i / resizedBitmap.Width;
                var col = i % resizedBitmap.Width;
                var position = new dvec3(startingPoint.x + col * xIter, startingPoint.y + row * yIter, 0);
                // Fewer than three mask points cannot form a polygon, so the whole bitmap then
                // counts as inside.
                bool insideMask = mask.Count < 3 || VectorOperations.PointInsidePolygon(mask, position);
                // Pixels outside the mask become white with alpha 1.
                if (!insideMask) newPixels[i] = new SKColor(byte.MaxValue, byte.MaxValue, byte.MaxValue, 1);
                else
                {
                    // Gray uses weights 0.21/0.72/0.07 and is blended toward white by
                    // transparency: gray*a/255 + (255 - a). Opaque pure red gives 53. Any fully
                    // transparent pixel gives 255 whatever its color, which is how transparent
                    // areas end up white. The sum never exceeds 255, so the byte cast fits.
                    var color = (byte)((0.21 * originalColor.Red + 0.72 * originalColor.Green + 0.07 * originalColor.Blue)
                                    * (originalColor.Alpha / 255.0) + (255 - originalColor.Alpha));
                    // Inversion is applied after the blend, so transparent areas become 0 as well.
                    if (InvertPixel) color = (byte)(255 - color);
                    // Darkness is encoded as alpha on black: gray 53 gives alpha 202, and white
                    // 255 gives alpha 0.
                    newPixels[i] = new SKColor(0, 0, 0, (byte)(255 - color));
                }
            }
            // The new bitmap keeps the resampled dimensions with Bgra8888 as its color type and
            // takes the converted pixel array.
            var newDimNoAlpha = resizedBitmap.Info.WithColorType(SKColorType.Bgra8888);
            var newScaledBitmap = new SKBitmap(newDimNoAlpha) { Pixels = newPixels };
            // Stores the result in the slot for its scale and keeps the other slot, stamping both
            // with the current keys. PreProcessedScale changes only in the non-unit branch. The
            // mask is copied, so later in-place edits to Mask are caught by the SequenceEqual test
            // above.
            _processedBitmap = isFinal ? (_processedBitmap.Original, newScaledBitmap, _processedBitmap.PreProcessedScale,
                MarkerProfile.Resolution, MarkerProfile.KeepSize, InvertPixel, new List<dvec2>(Mask))
                : (newScaledBitmap, _processedBitmap.Processed, scale, MarkerProfile.Resolution, MarkerProfile.KeepSize,
                   InvertPixel, Mask.ToList());
            result.Bitmap = newScaledBitmap;
            // Keeps the open editor preview in step with the new result.
            _markableBitmapSettingView?.RefreshBitmapHolder();
            return result;
        }
        /// <summary>
        /// Same view with no dirty-status mask, so every setting is applied on confirmation.
        /// </summary>
        protected override System.Windows.Controls.Control DoShowUI(JobElementHolder jobElementHolder, string id)
            => DoShowUI(jobElementHolder, id, null);
        /// <summary>
        /// Builds the editor view from this element's current profile values. dirtyStatusMask is
        /// non-null when several elements are edited together.
        /// </summary>
        protected override System.Windows.Controls.Control DoShowUI(JobElementHolder jobElementHolder, string id, PropertyMask dirtyStatusMask)
        {
            // The DPI field starts from the profile resolution and is replaced below for an
            // element without a resource.
            NullableBindablePoint dpiObject = new NullableBindablePoint(MarkerProfile.Resolution.x, MarkerProfile.Resolution.y);
            // With no holder the source counts as embedded.
            var isEmbedded = BitmapHolder?.IsEmbedded ?? true;
            // ResourceID is 0 after DoShowUICallback found neither path nor bitmap. Such an
            // element gets user-level defaults, falling back to a new PluginConfiguration. These
            // defaults are written straight into MarkerProfile and InvertPixel, before the dialog
            // is confirmed.
            if (ResourceID == 0)
            {
                var defaultConfig = ConfigurationManager.LoadConfiguration<PluginConfiguration>("Plugin", 
                    ConfigurationLevel.User) ?? new PluginConfiguration();
                MarkerProfile.BitmapMode = defaultConfig.Bitmap.BitmapMode;
                MarkerProfile.Bidirectional = defaultConfig.Bitmap.Bidirectional;
                MarkerProfile.ScanDirection = defaultConfig.Bitmap.ScanDirection;
                InvertPixel = defaultConfig.Bitmap.InvertPixel;
                MarkerProfile.MinScale = defaultConfig.Bitmap.MinPower;
                MarkerProfile.MaxScale = defaultConfig.Bitmap.MaxPower;
                // Power mapping and its set points are emptied rather than taken from
                // configuration.
                MarkerProfile.PowerMapping = Array.Empty<double>();
                MarkerProfile.PowerMappingSetPoints = Array.Empty<(int, double)>();
                MarkerProfile.ExposureTime = defaultConfig.Bitmap.ExposureTime;
                MarkerProfile.PointAndShootModulation = defaultConfig.Bitmap.ModulationType;
                MarkerProfile.KeepSize = defaultConfig.Bitmap.KeepSize;
                MarkerProfile.TrimScanLine = defaultConfig.Bitmap.TrimScanLine;
                MarkerProfile.WhitePixelThreshold = defaultConfig.Bitmap.WhitePixelThreshold;
                dpiObject = new NullableBindablePoint(defaultConfig.Bitmap.Dpi.x, defaultConfig.Bitmap.Dpi.y);
                isEmbedded = true;
            }
            // Locks the DPI x/y ratio, so editing one axis keeps the other in proportion.
            dpiObject.LockXyRatio = true;
            // The preview is computed before the new view is assigned, so the refresh inside
            // GetProcessedBitmap reaches the previous view, if any. The new view receives the
            // bitmap through ProcessedBitmap. PixelScale falls back to ones when no non-unit
            // result is cached.
            var bitmap = GetProcessedBitmap(dmat4.Identity)?.Bitmap;
            _markableBitmapSettingView = new MarkableBitmapSettingView
            {
                Mask = dirtyStatusMask,
                Dpi = dpiObject,
                IsEmbedded = isEmbedded,
                BitmapMode = MarkerProfile.BitmapMode,
                Bidirectional = MarkerProfile.Bidirectional,
                ScanDirection = MarkerProfile.ScanDirection,
                InvertPixel = InvertPixel,
                KeepSize = MarkerProfile.KeepSize,
                ExposureTime = MarkerProfile.ExposureTime,
                MinPower = MarkerProfile.MinScale,
                MaxPower = MarkerProfile.MaxScale,
                PowerMapping = MarkerProfile.PowerMapping,
                PowerMappingSetPoints = MarkerProfile.PowerMappingSetPoints,
                ModulationType = MarkerProfile.PointAndShootModulation,
                ConfigurationManager = ConfigurationManager,
                RequestPowerScaleDialog = OnPowerMappingDialogRequested,
                SkipWhiteFrame = MarkerProfile.TrimScanLine,
                WhiteFrameThreshold = MarkerProfile.WhitePixelThreshold,
                ProcessedBitmap = bitmap,
                PixelScale = _processedBitmap.PreProcessedScale ?? dvec2.Ones
            };
            // The view's holder gets the source path, bitmap and the embedding flag decided above.
            // DoShowUICallback later compares that holder against BitmapHolder to detect a newly
            // chosen image.
            if (BitmapHolder != null)
            {
                _markableBitmapSettingView.BitmapHolder.Bitmap = BitmapHolder.Bitmap;
                _markableBitmapSettingView.BitmapHolder.Path = BitmapHolder.Path;
                _markableBitmapSettingView.BitmapHolder.IsEmbedded = isEmbedded;
                _markableBitmapSettingView.RefreshBitmapHolder();
            }
            return _markableBitmapSettingView;

        }


        /// <summary>
        /// Writes view values back into MarkerProfile and InvertPixel. With a
        /// MarkableJobElementMask (multi-selection), each setting is applied only when its flag
        /// includes Unset; with no mask every setting is applied.
        /// </summary>
        protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
            // Views of other types are ignored.
            if (settingsView.CustomSettingsView is not MarkableBitmapSettingView markableBitmapSettingView) return;
            var mask = markableBitmapSettingView.Mask as MarkableJobElementMask;
            // The flags keep their default values when there is no mask, where the mask == null
            // checks below apply everything anyway.
            MultipleValuesFlag flagBitmapMode = default;
            MultipleValuesFlag flagBidirectional = default;
            MultipleValuesFlag flagScanDirection = default;
            MultipleValuesFlag flagInvertPixel = default;
            MultipleValuesFlag flagExpsoureTime = default;
            MultipleValuesFlag flagModulationType = default;
            MultipleValuesFlag flagMinPower = default;
            MultipleValuesFlag flagMaxPower = default;
            MultipleValuesFlag flagPowerMapping = default;
            MultipleValuesFlag flagPowerPoints = default;
            MultipleValuesFlag flagSkipWhiteFrame = default;
            MultipleValuesFlag flagWhiteFrameThreshold = default;
            MultipleValuesFlag flagDpiX = default;
            MultipleValuesFlag flagDpiY = default;
            MultipleValuesFlag flagKeepSize = default;
            if (mask != null)
            {
                var markableBitmapType = typeof(MarkableBitmapSettingView);
                // Each flag is looked up in PropertyMap under the full name of the matching view
                // property.
                var maskName = mask.GetPropertyFullName(markableBitmapType, nameof(MarkableBitmapSettingView.BitmapMode)); flagBitmapMode = mask.PropertyMap[maskName];
                maskName = mask.GetPropertyFullName(markableBitmapType, nameof(MarkableBitmapSettingView.Bidirectional)); flagBidirectional = mask.PropertyMap[maskName];
                maskName = mask.GetPropertyFullName(markableBitmapType, nameof(MarkableBitmapSettingView.ScanDirection)); flagScanDirection = mask.PropertyMap[maskName];
                maskName = mask.GetPropertyFullName(markableBitmapType, nameof(MarkableBitmapSettingView.InvertPixel)); flagInvertPixel = mask.PropertyMap[maskName];
                maskName = mask.GetPropertyFullName(markableBitmapType, nameof(MarkableBitmapSettingView.ExposureTime)); flagExpsoureTime = mask.PropertyMap[maskName];
                maskName = mask.GetPropertyFullName(markableBitmapType, nameof(MarkableBitmapSettingView.ModulationType)); flagModulationType = mask.PropertyMap[maskName];
                maskName = mask.GetPropertyFullName(markableBitmapType, nameof(MarkableBitmapSettingView.MinPower)); flagMinPower = mask.PropertyMap[maskName];
                maskName = mask.GetPropertyFullName(markableBitmapType, nameof(MarkableBitmapSettingView.MaxPower)); flagMaxPower = mask.PropertyMap[maskName];
                maskName = mask.GetPropertyFullName(markableBitmapType, nameof(MarkableBitmapSettingView.PowerMapping)); flagPowerMapping = mask.PropertyMap[maskName];
                maskName = mask.GetPropertyFullName(markableBitmapType, nameof(MarkableBitmapSettingView.PowerMappingSetPoints)); flagPowerPoints = mask.PropertyMap[maskName];
                maskName = mask.GetPropertyFullName(markableBitmapType, nameof(MarkableBitmapSettingView.SkipWhiteFrame)); flagSkipWhiteFrame = mask.PropertyMap[maskName];
                maskName = mask.GetPropertyFullName(markableBitmapType, nameof(MarkableBitmapSettingView.WhiteFrameThreshold)); flagWhiteFrameThreshold = mask.PropertyMap[maskName];
                maskName = mask.GetPropertyFullName(markableBitmapType, nameof(MarkableBitmapSettingView.DpiX)); flagDpiX = mask.PropertyMap[maskName];
                maskName = mask.GetPropertyFullName(markableBitmapType, nameof(MarkableBitmapSettingView.DpiY)); flagDpiY = mask.PropertyMap[maskName];
                maskName = mask.GetPropertyFullName(markableBitmapType, nameof(MarkableBitmapSettingView.KeepSize)); flagKeepSize = mask.PropertyMap[maskName];
            }
            var singleDpiX = flagDpiX.HasFlag(MultipleValuesFlag.Unset);
            var singleDpiY = flagDpiY.HasFlag(MultipleValuesFlag.Unset);
            // A DPI axis comes from the view only when it has a value and applies; otherwise that
            // axis keeps the profile value. For example, view X 300 with Y empty and profile (254,
            // 254) gives (300, 254).
            var dpiX = markableBitmapSettingView.Dpi.X.HasValue && (mask == null || singleDpiX)
                    ? markableBitmapSettingView.Dpi.X.Value : MarkerProfile.Resolution.x;
            var dpiY = markableBitmapSettingView.Dpi.Y.HasValue && (mask == null || singleDpiY)
                    ? markableBitmapSettingView.Dpi.Y.Value : MarkerProfile.Resolution.y;
            var singleDpi = new dvec2(dpiX, dpiY);
            
            // Must run before InvertPixel is overwritten below, so the comparison sees the old
            // value. The bitmap is compared by reference. With a mask, the check needs the
            // inversion flag to include Unset and at least one DPI axis to apply.
            if ((mask == null || (flagInvertPixel.HasFlag(MultipleValuesFlag.Unset) && (singleDpiX || singleDpiY)))
                && (BitmapHolder?.Bitmap != markableBitmapSettingView.BitmapHolder.Bitmap
                    || InvertPixel != markableBitmapSettingView.InvertPixel))
            {
                _processedBitmap = (null, null, null, null, null, null, null);
            }
            // Empty view fields fall back through GetValueOrDefault to the type default, except
            // modulation (PWM) and max power (1).
            if (mask == null || flagBitmapMode.HasFlag(MultipleValuesFlag.Unset))
                MarkerProfile.BitmapMode = markableBitmapSettingView.BitmapMode.GetValueOrDefault();
            if (mask == null || flagBidirectional.HasFlag(MultipleValuesFlag.Unset))
                MarkerProfile.Bidirectional = markableBitmapSettingView.Bidirectional.GetValueOrDefault();
            if (mask == null || flagScanDirection.HasFlag(MultipleValuesFlag.Unset))
                MarkerProfile.ScanDirection = markableBitmapSettingView.ScanDirection.GetValueOrDefault();
            if (mask == null || flagInvertPixel.HasFlag(MultipleValuesFlag.Unset))
                InvertPixel = markableBitmapSettingView.InvertPixel.GetValueOrDefault();
            if (mask == null || flagExpsoureTime.HasFlag(MultipleValuesFlag.Unset))
                MarkerProfile.ExposureTime = markableBitmapSettingView.ExposureTime.GetValueOrDefault();
            if (mask == null || flagModulationType.HasFlag(MultipleValuesFlag.Unset))
                MarkerProfile.PointAndShootModulation = markableBitmapSettingView.ModulationType.GetValueOrDefault(ModulationType.PWM);
            if (mask == null || flagMinPower.HasFlag(MultipleValuesFlag.Unset))
                MarkerProfile.MinScale = markableBitmapSettingView.MinPower.GetValueOrDefault();
            if (mask == null || flagMaxPower.HasFlag(MultipleValuesFlag.Unset))
                MarkerProfile.MaxScale = markableBitmapSettingView.MaxPower.GetValueOrDefault(1);
            // Null arrays are stored as empty so later Zip and Count comparisons never see null.
            if (mask == null || flagPowerMapping.HasFlag(MultipleValuesFlag.Unset))
                MarkerProfile.PowerMapping = markableBitmapSettingView.PowerMapping ?? Array.Empty<double>();
            if (mask == null || flagPowerPoints.HasFlag(MultipleValuesFlag.Unset))
                MarkerProfile.PowerMappingSetPoints = markableBitmapSettingView.PowerMappingSetPoints ?? Array.Empty<(int, double)>();
            if (mask == null || flagSkipWhiteFrame.HasFlag(MultipleValuesFlag.Unset))
                MarkerProfile.TrimScanLine = markableBitmapSettingView.SkipWhiteFrame.GetValueOrDefault();
            if (mask == null || flagWhiteFrameThreshold.HasFlag(MultipleValuesFlag.Unset))
                MarkerProfile.WhitePixelThreshold = markableBitmapSettingView.WhiteFrameThreshold.GetValueOrDefault();
            // Resolution is written as a whole when either axis applies; the axis not taken keeps
            // its old value through singleDpi.
            if (mask == null || singleDpiX || singleDpiY)
                MarkerProfile.Resolution = singleDpi;
            if (mask == null || flagKeepSize.HasFlag(MultipleValuesFlag.Unset))
                MarkerProfile.KeepSize = markableBitmapSettingView.KeepSize.GetValueOrDefault();
            // The image source changes only when a single element is edited.
            if (mask == null)
            {
                var newBitmapHolder = markableBitmapSettingView.BitmapHolder;
                if (BitmapManager != null)
                {
                    // An empty path and bitmap reset ResourceID to 0, so the next DoShowUI seeds
                    // defaults. A path different from the current one is registered anew, either
                    // embedded with its bitmap or loaded from the file. The returned id becomes
                    // ResourceID, and an unchanged path keeps the existing id.
                    if (newBitmapHolder.Path == null && newBitmapHolder.Bitmap == null) ResourceID = 0;
                    else if (newBitmapHolder.Path != BitmapHolder?.Path) 
                        ResourceID = newBitmapHolder.IsEmbedded ? BitmapManager.EmbedBitmap(newBitmapHolder.Bitmap, newBitmapHolder.Path)
                                                                : BitmapManager.LoadFromFile(newBitmapHolder.Path);
                    // && binds tighter than ||, so conversion runs whenever a path is set, or when
                    // only a bitmap exists and the embedding flag changed. It acts on ResourceID
                    // as assigned just above.
                    if (newBitmapHolder.Path != null || newBitmapHolder.Bitmap != null && newBitmapHolder.IsEmbedded != BitmapHolder?.IsEmbedded)
                    {
                        if (newBitmapHolder.IsEmbedded) BitmapManager.GlobalConvertToEmbedded(ResourceID);
                        else BitmapManager.GlobalConvertToNonEmbedded(ResourceID, markableBitmapSettingView.NonEmbeddedTargetFilename);
                    }
                }
                else
                {
                    // Without a BitmapManager, the chosen source is kept in CachedBitmapHolder
                    // field by field.
                    CachedBitmapHolder.Path = newBitmapHolder.Path;
                    CachedBitmapHolder.Bitmap = newBitmapHolder.Bitmap;
                    CachedBitmapHolder.IsEmbedded = newBitmapHolder.IsEmbedded;
                }
                // The label becomes the file name only while it still reads "Bitmap": a path
                // ending in logo.png gives "logo". A label that has already been renamed is kept.
                if (PluginMetadata.ShortLabel == "Bitmap" 
                    && newBitmapHolder != null && !string.IsNullOrWhiteSpace(newBitmapHolder.Path)) 
                    PluginMetadata.ShortLabel = Path.GetFileNameWithoutExtension(newBitmapHolder.Path);
            }
        }

        /// <summary>
        /// A fresh MarkableJobElementMask is the dirty-status mask that DoCompareWith fills and
        /// DoShowUI passes to the view.
        /// </summary>
        protected override PropertyMask DoGetUIMask()
        {
            return new MarkableJobElementMask();
        }

        /// <summary>
        /// Compares this element with another MarkableBitmap and adds Modified to each property
        /// whose values differ. Properties already Modified are skipped, so flags build up over
        /// successive comparisons. Other element or mask types leave the mask untouched.
        /// </summary>
        protected override void DoCompareWith(JobElementHolder jobElementHolder, JobElementHolder other, PropertyMask dirtyStatusMask)
        {
            if (dirtyStatusMask is MarkableJobElementMask && other.JobElement is MarkableBitmap markableBitmap)
            {
                var markableBitmapType = typeof(MarkableBitmapSettingView);
                var maskName = dirtyStatusMask.GetPropertyFullName(markableBitmapType, nameof(MarkableBitmapSettingView.BitmapMode));
                var attribute = dirtyStatusMask.PropertyMap[maskName];
                if (!attribute.HasFlag(MultipleValuesFlag.Modified) && MarkerProfile.BitmapMode != markableBitmap.MarkerProfile.BitmapMode)
                    dirtyStatusMask.AddFlag(maskName, MultipleValuesFlag.Modified);
                maskName = dirtyStatusMask.GetPropertyFullName(markableBitmapType, nameof(MarkableBitmapSettingView.Bidirectional));
                attribute = dirtyStatusMask.PropertyMap[maskName];
                if (!attribute.HasFlag(MultipleValuesFlag.Modified) && MarkerProfile.Bidirectional != markableBitmap.MarkerProfile.Bidirectional)
                    dirtyStatusMask.AddFlag(maskName, MultipleValuesFlag.Modified);
                maskName = dirtyStatusMask.GetPropertyFullName(markableBitmapType, nameof(MarkableBitmapSettingView.ScanDirection));
                attribute = dirtyStatusMask.PropertyMap[maskName];
                if (!attribute.HasFlag(MultipleValuesFlag.Modified) && MarkerProfile.ScanDirection != markableBitmap.MarkerProfile.ScanDirection)
                    dirtyStatusMask.AddFlag(maskName, MultipleValuesFlag.Modified);
                maskName = dirtyStatusMask.GetPropertyFullName(markableBitmapType, nameof(MarkableBitmapSettingView.InvertPixel));
                attribute = dirtyStatusMask.PropertyMap[maskName];
                if (!attribute.HasFlag(MultipleValuesFlag.Modified) && InvertPixel != markableBitmap.InvertPixel)
                    dirtyStatusMask.AddFlag(maskName, MultipleValuesFlag.Modified);
                maskName = dirtyStatusMask.GetPropertyFullName(markableBitmapType, nameof(MarkableBitmapSettingView.ExposureTime));
                attribute = dirtyStatusMask.PropertyMap[maskName];
                // Double settings count as different when they differ by 5E-7 or more.
                if (!attribute.HasFlag(MultipleValuesFlag.Modified) 
                && Math.Abs(MarkerProfile.ExposureTime - markableBitmap.MarkerProfile.ExposureTime) >= 5E-7)
                    dirtyStatusMask.AddFlag(maskName, MultipleValuesFlag.Modified);
                maskName = dirtyStatusMask.GetPropertyFullName(markableBitmapType, nameof(MarkableBitmapSettingView.ModulationType));
                attribute = dirtyStatusMask.PropertyMap[maskName];
                if (!attribute.HasFlag(MultipleValuesFlag.Modified) && MarkerProfile.PointAndShootModulation != markableBitmap.MarkerProfile.PointAndShootModulation)
                    dirtyStatusMask.AddFlag(maskName, MultipleValuesFlag.Modified);
                maskName = dirtyStatusMask.GetPropertyFullName(markableBitmapType, nameof(MarkableBitmapSettingView.MinPower));
                attribute = dirtyStatusMask.PropertyMap[maskName];
                if (!attribute.HasFlag(MultipleValuesFlag.Modified) && Math.Abs(MarkerProfile.MinScale - markableBitmap.MarkerProfile.MinScale) >= 5E-7)
                    dirtyStatusMask.AddFlag(maskName, MultipleValuesFlag.Modified);
                maskName = dirtyStatusMask.GetPropertyFullName(markableBitmapType, nameof(MarkableBitmapSettingView.MaxPower));
                attribute = dirtyStatusMask.PropertyMap[maskName];
                if (!attribute.HasFlag(MultipleValuesFlag.Modified) && Math.Abs(MarkerProfile.MaxScale - markableBitmap.MarkerProfile.MaxScale) >= 5E-7)
                    dirtyStatusMask.AddFlag(maskName, MultipleValuesFlag.Modified);
                maskName = dirtyStatusMask.GetPropertyFullName(markableBitmapType, nameof(MarkableBitmapSettingView.PowerMapping));
                attribute = dirtyStatusMask.PropertyMap[maskName];
                // Power mapping values are compared pairwise over the pairs Zip forms, each with
                // the 5E-7 tolerance.
                if (!attribute.HasFlag(MultipleValuesFlag.Modified)
                    && MarkerProfile.PowerMapping.Zip(markableBitmap.MarkerProfile.PowerMapping, (m1, m2) => Math.Abs(m2 - m1) >= 5E-7).Any(d => d))
                    dirtyStatusMask.AddFlag(maskName, MultipleValuesFlag.Modified);
                maskName = dirtyStatusMask.GetPropertyFullName(markableBitmapType, nameof(MarkableBitmapSettingView.PowerMappingSetPoints));
                attribute = dirtyStatusMask.PropertyMap[maskName];
                // Set points differ when their counts differ. Otherwise the integer parts must
                // match exactly and the double parts within 5E-7.
                if (!attribute.HasFlag(MultipleValuesFlag.Modified)
                    && (MarkerProfile.PowerMappingSetPoints.Count() != markableBitmap.MarkerProfile.PowerMappingSetPoints.Count()
                        || MarkerProfile.PowerMappingSetPoints.Zip(markableBitmap.MarkerProfile.PowerMappingSetPoints,
                            (p1, p2) => p1.Item1 != p2.Item1 || Math.Abs(p2.Item2 - p1.Item2) >= 5E-7).Any(d => d)))
                    dirtyStatusMask.AddFlag(maskName, MultipleValuesFlag.Modified);
                maskName = dirtyStatusMask.GetPropertyFullName(markableBitmapType, nameof(MarkableBitmapSettingView.SkipWhiteFrame));
                attribute = dirtyStatusMask.PropertyMap[maskName];
                if (!attribute.HasFlag(MultipleValuesFlag.Modified) && MarkerProfile.TrimScanLine != markableBitmap.MarkerProfile.TrimScanLine)
                    dirtyStatusMask.AddFlag(maskName, MultipleValuesFlag.Modified);
                maskName = dirtyStatusMask.GetPropertyFullName(markableBitmapType, nameof(MarkableBitmapSettingView.WhiteFrameThreshold));
                attribute = dirtyStatusMask.PropertyMap[maskName];
                if (!attribute.HasFlag(MultipleValuesFlag.Modified) && MarkerProfile.WhitePixelThreshold != markableBitmap.MarkerProfile.WhitePixelThreshold)
                    dirtyStatusMask.AddFlag(maskName, MultipleValuesFlag.Modified);
                maskName = dirtyStatusMask.GetPropertyFullName(markableBitmapType, nameof(MarkableBitmapSettingView.Dpi));
                attribute = dirtyStatusMask.PropertyMap[maskName];
                // Dpi is flagged when either axis differs by 5E-7 or more; DpiX and DpiY are
                // flagged separately below.
                if (!attribute.HasFlag(MultipleValuesFlag.Modified) 
                && (dvec2.Abs(MarkerProfile.Resolution - markableBitmap.MarkerProfile.Resolution) >= new dvec2(5E-7)).Any)
                    dirtyStatusMask.AddFlag(maskName, MultipleValuesFlag.Modified);
                maskName = dirtyStatusMask.GetPropertyFullName(markableBitmapType, nameof(MarkableBitmapSettingView.DpiX));
                attribute = dirtyStatusMask.PropertyMap[maskName];
                if (!attribute.HasFlag(MultipleValuesFlag.Modified) 
                && Math.Abs(MarkerProfile.Resolution.x - markableBitmap.MarkerProfile.Resolution.x) >= 5E-7)
                    dirtyStatusMask.AddFlag(maskName, MultipleValuesFlag.Modified);
                maskName = dirtyStatusMask.GetPropertyFullName(markableBitmapType, nameof(MarkableBitmapSettingView.DpiY));
                attribute = dirtyStatusMask.PropertyMap[maskName];
                if (!attribute.HasFlag(MultipleValuesFlag.Modified) 
                && Math.Abs(MarkerProfile.Resolution.y - markableBitmap.MarkerProfile.Resolution.y) >= 5E-7)
                    dirtyStatusMask.AddFlag(maskName, MultipleValuesFlag.Modified);
                maskName = dirtyStatusMask.GetPropertyFullName(markableBitmapType, nameof(MarkableBitmapSettingView.KeepSize));
                attribute = dirtyStatusMask.PropertyMap[maskName];
                if (!attribute.HasFlag(MultipleValuesFlag.Modified) && MarkerProfile.KeepSize != markableBitmap.MarkerProfile.KeepSize)
                    dirtyStatusMask.AddFlag(maskName, MultipleValuesFlag.Modified);
            }
        }

        /// <summary>
        /// The base disposal runs first. The stored reference is cleared only for the same
        /// instance, so disposing an older view does not detach the current one. After clearing,
        /// GetProcessedBitmap no longer refreshes a view.
        /// </summary>
        public override void DisposeUI(PluginSettingsView settingsView)
        {
            base.DisposeUI(settingsView);
            if (settingsView.CustomSettingsView is MarkableBitmapSettingView markableBitmapSettingView)
            {
                if (_markableBitmapSettingView == markableBitmapSettingView)
                    _markableBitmapSettingView = null;
            }
        }

        /// <summary>
        /// Only a missing holder counts as empty. A holder whose bitmap is null is not empty here,
        /// although GetProcessedBitmap returns null for it.
        /// </summary>
        public override bool IsEmpty() => BitmapHolder == null;
    }
}

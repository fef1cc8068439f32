using System;
using GlmSharp;
using OBNELIN.Marker.Common;

namespace OBNELIN.Marker.Profile.Model
{
    /// <summary>
    /// Marking settings of a markable job element: its pens, whether it is marked, and the
    /// mark-on-the-fly trigger of its list.
    /// </summary>
    public class GenericMarkerProfile
    {
        public PenSet PenSet { get; set; } = new PenSet();

        public MarkerPen DefaultPen => PenSet.DefaultPen;

        public bool ShouldMark { get; set; } = true;

        public MarkOnTheFlyTriggerProfile MotfTriggerProfile { get; set; }

        /// <summary>
        /// Port bits a cluster copy sets for this copy instead of the element's own.
        /// </summary>
        public uint? BitMaskOverride { get; set; }

        /// <summary>
        /// Copies the settings of the source; pen set and trigger profile are copied, not shared.
        /// </summary>
        public virtual GenericMarkerProfile CopyFrom(GenericMarkerProfile source)
        {
            PenSet = source.PenSet == null ? null : new PenSet().CopyFrom(source.PenSet, false);
            ShouldMark = source.ShouldMark;
            MotfTriggerProfile = source.MotfTriggerProfile == null ? null : new MarkOnTheFlyTriggerProfile().CopyFrom(source.MotfTriggerProfile);
            BitMaskOverride = source.BitMaskOverride;
            return this;
        }
    }

    public class VectorGraphicMarkerProfile : GenericMarkerProfile
    {
        public MarkingMode MarkingMode { get; set; }

        public IterationLevel IterationLevel { get; set; }

        /// <summary>
        /// Outline and filling passes alternate within each execution instead of following one
        /// another.
        /// </summary>
        public bool IsAlternate { get; set; }

        public override GenericMarkerProfile CopyFrom(GenericMarkerProfile source)
        {
            base.CopyFrom(source);
            if (source is VectorGraphicMarkerProfile vectorGraphicSource)
            {
                MarkingMode = vectorGraphicSource.MarkingMode;
                IterationLevel = vectorGraphicSource.IterationLevel;
                IsAlternate = vectorGraphicSource.IsAlternate;
            }
            return this;
        }
    }

    /// <summary>
    /// How a bitmap is marked: scan lines, resolution, and the mapping of grey values to power.
    /// </summary>
    public class BitmapMarkerProfile : GenericMarkerProfile
    {
        public BitmapMode BitmapMode { get; set; }

        public bool Bidirectional { get; set; }

        public ScanDirection ScanDirection { get; set; }

        /// <summary>
        /// Scan lines run along x (TopDown, BelowUp).
        /// </summary>
        public bool IsHorizontalScanDirection => ScanDirection is ScanDirection.TopDown or ScanDirection.BelowUp;

        /// <summary>
        /// Dots per inch in x and y.
        /// </summary>
        public dvec2 Resolution { get; set; } = new dvec2(96);

        public bool KeepSize { get; set; }

        public bool TrimScanLine { get; set; }

        /// <summary>
        /// Pixels brighter than 255 minus this value are not marked.
        /// </summary>
        public byte WhitePixelThreshold { get; set; }

        public double MinScale { get; set; }

        public double MaxScale { get; set; } = 1;

        /// <summary>
        /// Power of each of the 256 grey values; used instead of MinScale..MaxScale when it has
        /// 256 entries.
        /// </summary>
        public double[] PowerMapping { get; set; } = Array.Empty<double>();

        public (int, double)[] PowerMappingSetPoints { get; set; } = Array.Empty<(int, double)>();

        /// <summary>
        /// Time a point-and-shoot pixel is exposed, µs.
        /// </summary>
        public double ExposureTime { get; set; }

        public ModulationType PointAndShootModulation { get; set; }

        public bool ShouldStream { get; set; }

        public override GenericMarkerProfile CopyFrom(GenericMarkerProfile source)
        {
            base.CopyFrom(source);
            if (source is BitmapMarkerProfile bitmapSource)
            {
                BitmapMode = bitmapSource.BitmapMode;
                Bidirectional = bitmapSource.Bidirectional;
                ScanDirection = bitmapSource.ScanDirection;
                Resolution = bitmapSource.Resolution;
                KeepSize = bitmapSource.KeepSize;
                TrimScanLine = bitmapSource.TrimScanLine;
                WhitePixelThreshold = bitmapSource.WhitePixelThreshold;
                MinScale = bitmapSource.MinScale;
                MaxScale = bitmapSource.MaxScale;
                PowerMapping = (double[])bitmapSource.PowerMapping?.Clone();
                PowerMappingSetPoints = ((int, double)[])bitmapSource.PowerMappingSetPoints?.Clone();
                ExposureTime = bitmapSource.ExposureTime;
                PointAndShootModulation = bitmapSource.PointAndShootModulation;
                ShouldStream = bitmapSource.ShouldStream;
            }
            return this;
        }
    }

    /// <summary>
    /// Marking settings of one layer of a vector graphic: only layers that should be marked are
    /// sent to the scan controller, the others are contours.
    /// </summary>
    public class VectorGraphicElementMarkerProfile
    {
        public bool ShouldMark { get; set; } = true;

        public VectorGraphicElementMarkerProfile CopyFrom(VectorGraphicElementMarkerProfile source)
        {
            ShouldMark = source.ShouldMark;
            return this;
        }
    }
}

/*
 * Describes the layout of eight toolbar entries plus an icon size that defaults to 16. Each entry
 * has a band, an index within the band, and a visibility flag. The defaults give the entries
 * BandIndex 0 through 7, all in band 0, with Slicer and Transform hidden. CopyFrom copies values
 * into the existing ToolbarItem objects instead of swapping the references. It returns this, so it
 * can be chained.
 */
namespace OBNELIN.Marker.GUI.Common
{
    public class ToolbarConfig
    {
        public int IconSize { get; set; } = 16;

        public ToolbarItem File { get; set; } = new ToolbarItem { BandIndex = 0 };
        public ToolbarItem View { get; set; } = new ToolbarItem { BandIndex = 1 };
        public ToolbarItem Zoom { get; set; } = new ToolbarItem { BandIndex = 2 };
        public ToolbarItem StrokeThickness { get; set; } = new ToolbarItem { BandIndex = 3 };
        public ToolbarItem Measure { get; set; } = new ToolbarItem { BandIndex = 4 };
        public ToolbarItem Slicer { get; set; } = new ToolbarItem { BandIndex = 5, IsVisible = false };
        public ToolbarItem Transform { get; set; } = new ToolbarItem { BandIndex = 6, IsVisible = false };
        public ToolbarItem BackgroundOpacity { get; set; } = new ToolbarItem { BandIndex = 7 };

        /// <summary>
        /// The source and each of its items must be non-null. References already held to this
        /// config's items stay valid and see the copied values.
        /// </summary>
        public ToolbarConfig CopyFrom(ToolbarConfig source)
        {
            IconSize = source.IconSize;
            File.CopyFrom(source.File);
            View.CopyFrom(source.View);
            Zoom.CopyFrom(source.Zoom);
            StrokeThickness.CopyFrom(source.StrokeThickness);
            Measure.CopyFrom(source.Measure);
            Slicer.CopyFrom(source.Slicer);
            Transform.CopyFrom(source.Transform);
            BackgroundOpacity.CopyFrom(source.BackgroundOpacity);
            return this;
        }
    }

    public class ToolbarItem
    {
        public int Band { get; set; }
        public int BandIndex { get; set; }
        public bool IsVisible { get; set; } = true;

        /// <summary>
        /// Copies all three values and returns this, so ToolbarConfig.CopyFrom can stay a flat
        /// sequence of calls.
        /// </summary>
        public ToolbarItem CopyFrom(ToolbarItem source)
        {
            Band = source.Band;
            BandIndex = source.BandIndex;
            IsVisible = source.IsVisible;
            return this;
        }
    }
}

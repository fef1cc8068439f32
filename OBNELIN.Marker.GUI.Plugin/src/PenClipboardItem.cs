/*
 * Plain data holder for one copied pen: the set it came from, its number, the pen, and a second
 * MarkerPen in ResolvedPen.
 */
using OBNELIN.Marker.Common;

namespace OBNELIN.Marker.GUI.Plugin
{
    public class PenClipboardItem
    {
        public PenSet SourcePenSet { get; set; }
        public int PenNumber { get; set; }
        public MarkerPen Pen { get; set; }
        public MarkerPen ResolvedPen { get; set; }
    }
}

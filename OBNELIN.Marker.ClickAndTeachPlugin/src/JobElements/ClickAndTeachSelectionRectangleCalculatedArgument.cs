/*
 * Turns a three-part tuple of selection rectangle results into named properties: two world-space
 * points and an optional size.
 */
using GlmSharp;

namespace OBNELIN.Marker.ClickAndTeachPlugin.JobElements
{
    public class ClickAndTeachSelectionRectangleCalculatedArgument
    {
        public dvec3 PointWorld { get; set; }
        public dvec3 PointScannerWorld { get; set; }
        public dvec2? SizeWorld { get; set; }

        /// <summary>
        /// Item1 goes to PointWorld, Item2 to PointScannerWorld and Item3 to SizeWorld, which may
        /// be null.
        /// </summary>
        public ClickAndTeachSelectionRectangleCalculatedArgument((dvec3, dvec3, dvec2?) evntArg)
        {
            PointWorld = evntArg.Item1;
            PointScannerWorld = evntArg.Item2;
            SizeWorld = evntArg.Item3;
        }


    }
}

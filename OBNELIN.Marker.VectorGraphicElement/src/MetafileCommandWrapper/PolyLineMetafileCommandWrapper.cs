/*
 * Draws a polyline command as straight Skia segments and derives an arrow and a corner entry per
 * segment. Transformed path points are cached on the first AddToPath call, and arrows and corners
 * come from one shared pass guarded by a flag. The path uses offsets and TransformPointDelegate,
 * while arrows and corners use unshifted points mapped by trafo.
 */
using System.Collections.Generic;
using GlmSharp;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using SkiaSharp;

namespace OBNELIN.Marker.VectorGraphicElement.MetafileCommandWrapper
{
    internal class PolyLineMetafileCommandWrapper : BaseMetafileCommandWrapper
    {
        public PolyLineMetafileCommand PolyLineMetafileCommand => (PolyLineMetafileCommand)this.MetafileCommand;

        private List<SKPoint> _points;
        /// <summary>
        /// Set once the combined pass has run, so a repeated CalculateArrows call adds nothing.
        /// </summary>
        private bool _buildArrowsAndSharpCorners = false;

        public override void AddToPath(SKPath path, dmat4 trafo, dvec2 scale, double rotation, IDictionary<int, dvec3> offsetMap)
        {
            this.UpdatePoints(offsetMap);
            foreach (SKPoint p in this._points)
                path.LineTo(p);
        }

        protected override void CalculateArrows(dmat4 trafo) => this.CalculateArrowsAndSharpCorners(trafo);

        protected override void CalculateSharpCorners(dmat4 trafo)
        {
            // Clearing the guard reruns the combined pass even after CalculateArrows ran; that
            // pass appends to both Arrows and the corner list.
            this._buildArrowsAndSharpCorners = false;
            this.CalculateArrowsAndSharpCorners(trafo);
        }

        private void CalculateArrowsAndSharpCorners(dmat4 trafo)
        {
            if (this._buildArrowsAndSharpCorners)
                return;
            this._buildArrowsAndSharpCorners = true;
            double lastAngle = 0;
            for (int i = 0; i < this.PolyLineMetafileCommand.Points.Count; i++)
            {
                // Segment i runs from the previous vertex, or for i = 0 from the command's start
                // point, to vertex i.
                dvec3 transformedStartPoint = Utils.TransformPoint(
                        i != 0 ? this.PolyLineMetafileCommand.Points[i - 1] : this.PolyLineMetafileCommand.SegmentEndPointPair.Item1, trafo);
                dvec3 transformedEndPoint = Utils.TransformPoint(this.PolyLineMetafileCommand.Points[i], trafo);
                dvec2 angle = (transformedEndPoint - transformedStartPoint).xy;
                dvec2 transformedEndPointForArrow = transformedEndPoint.xy;
                this.Arrows.Add((transformedEndPointForArrow, angle.Normalized));
                double entryAngle = angle.Angle;
                // Negative angles are shifted into 0 to 2π, so -π/2 becomes 3π/2.
                if (entryAngle < 0)
                    entryAngle += 2 * System.Math.PI;
                dvec2 transformedStartPointForSharpCorners = transformedStartPoint.xy;
                this.SharpCornersTuple.Item1.Add((entryAngle, transformedStartPointForSharpCorners));
                lastAngle = entryAngle;
            }
            // The end heading is the last segment's angle, or 0 when there are no points.
            this.SharpCornersTuple = (this.SharpCornersTuple.Item1, lastAngle);
        }

        private void UpdatePoints(IDictionary<int, dvec3> offsetMap)
        {
            // Points are built only once, so offsets passed on later calls have no effect.
            if (this._points != null)
                return;
            this._points = new List<SKPoint>();
            for (int i = 0; i < this.PolyLineMetafileCommand.Points.Count; i++)
            {
                dvec3 p = this.PolyLineMetafileCommand.Points[i];
                if (offsetMap != null && offsetMap.ContainsKey(i))
                    p += offsetMap[i];
                this._points.Add(this.TransformPointDelegate(p));
            }
        }
    }
}

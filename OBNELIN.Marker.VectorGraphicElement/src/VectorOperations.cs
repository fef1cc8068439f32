using System;
using System.Collections.Generic;
using System.Linq;

using Clipper2Lib;

using GlmSharp;

using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;

namespace OBNELIN.Marker.VectorGraphicElement
{
    /// <summary>
    /// Provides additional functionality for list of vectors.
    /// </summary>
    public static class VectorOperations
    {
        #region Private Fields

        /// <summary>
        /// Coordinates are multiplied by 100 and truncated to integers for Clipper, so detail below
        /// 0.01 units is lost, e.g. 12.345 becomes 1234.
        /// </summary>
        private const long _scaleFactor = 100;

        #endregion

        #region Public Methods

        /// <summary>
        /// Gets whether the vector graphic path is positive oriented or not.
        /// </summary>
        /// <param name="commands">The commands.</param>
        /// <returns>
        /// Returns <c>true</c> when the vector graphic path is positive oriented; otherwise <c>false</c>.
        /// </returns>
        public static bool PositiveOrientation(IEnumerable<BaseMetafileCommand> commands)
        {
            double orientationSum = 0;
            foreach (var command in commands)
            {
                // Segments with an end at the exact origin are skipped, so a contour that passes
                // through (0,0) loses those edges from the sum.
                if (command.SegmentEndPointPair.Item1 != dvec3.Zero && command.SegmentEndPointPair.Item2 != dvec3.Zero)
                {
                    // This is the shoelace sum (x2 - x1)(y2 + y1); a non-negative total counts as
                    // positive, so a degenerate zero-area path counts as positive.
                    orientationSum += (command.SegmentEndPointPair.Item2.x - command.SegmentEndPointPair.Item1.x) * (command.SegmentEndPointPair.Item2.y + command.SegmentEndPointPair.Item1.y);
                }
            }

            return orientationSum >= 0;
        }

        /// <summary>
        /// Gets whether the points is positive oriented or not.
        /// </summary>
        /// <param name="commands">The points.</param>
        /// <returns>
        /// Returns <c>true</c> when the points are positive oriented; otherwise <c>false</c>.
        /// </returns>
        public static bool PositiveOrientation(IList<dvec3> commands)
        {
            double orientationSum = 0;
            for (int i = 0; i < commands.Count; i++)
            {
                // The modulo closes the polygon by pairing the last vertex with the first.
                int j = (i + 1) % commands.Count;
                orientationSum += (commands[j].x - commands[i].x) * (commands[j].y + commands[i].y);
            }

            return orientationSum >= 0;
        }

        /// <summary>
        /// Gets whether the inner polygon lies within the first outer polygon.
        /// </summary>
        /// <param name="outerPolygon">The outer polygon.</param>
        /// <param name="innerPolygon">The inner polygon.</param>
        /// <returns>
        /// Returns <c>true</c> when the inner polygon lies within the outer polygon; otherwise <c>false</c>.
        /// </returns>
        public static bool PolygonInsidePolygon(IList<dvec3> outerPolygon, IList<dvec3> innerPolygon) => PolygonInsidePolygon(new List<IList<dvec3>>(1) {
            outerPolygon
        }, innerPolygon);


        /// <summary>
        /// Gets whether the inner polygon lies within the outer polygons.
        /// </summary>
        /// <param name="outerPolygonsVertices">The list of outer polygons.</param>
        /// <param name="innerPolygonVertices">The inner polygon.</param>
        /// <returns>
        /// Returns <c>true</c> when the inner polygon lies within the outer polygons; otherwise <c>false</c>.
        /// </returns>
        public static bool PolygonInsidePolygon(IList<IList<dvec3>> outerPolygonsVertices, IList<dvec3> innerPolygonVertices)
        {
            var outerPolygons = new Paths64();
            var innerPolygons = new Paths64();
            foreach (var outerPolygon in outerPolygonsVertices)
            {
                Path64 outerPoly = ToInternalPath(outerPolygon);
                outerPolygons.Add(outerPoly);
            }

            // The outer polygons are merged first so the inner one may span several touching
            // outers and still count as inside.
            Paths64 cloneresult = Clipper.Union(outerPolygons, FillRule.NonZero);

            Path64 innerPoly = ToInternalPath(innerPolygonVertices);
            innerPolygons.Add(innerPoly);
            Paths64 insideParts = Clipper.Intersect(innerPolygons, cloneresult, FillRule.NonZero);
            // The inner polygon is inside only when nothing of it is left after removing the part
            // that overlaps the outers.
            Paths64 outsideParts = Clipper.Difference(innerPolygons, insideParts, FillRule.NonZero);
            return !outsideParts.Any();
        }

        private static Path64 ToInternalPath(IList<dvec3> outerPolygonVertices)
        {
            var points = new List<long>();
            foreach (var vector in outerPolygonVertices)
            {
                var curVec = (dvec2)vector;
                //scale
                points.Add((long)(curVec.x * _scaleFactor));
                points.Add((long)(curVec.y * _scaleFactor));
            }

            Path64 outerPoly = Clipper.MakePath(points.ToArray());
            return outerPoly;
        }

        /// <summary>
        /// Returns whether the point p is inside the given polygon.
        /// </summary>
        /// <param name="polygon">The polygon.</param>
        /// <param name="p">The point in 2D or 3D.</param>
        /// <returns>
        /// Returns whether the point p is inside the polygon (true)
        /// or outside (false).
        /// </returns>
        public static bool PointInsidePolygon(IList<dvec3> polygon, dvec3 p)
        {
            // Fewer than three vertices enclose no area, so the point is always reported outside.
            if (polygon.Count < 3)
            {
                return false;
            }

            Path64 poly = ToInternalPath(polygon);
            var pointStatus = Clipper.PointInPolygon(new Point64(p.x * _scaleFactor, p.y * _scaleFactor), poly);
            // Points that lie on the boundary count as inside.
            return pointStatus != PointInPolygonResult.IsOutside;
        }

        /// <summary>
        /// Extra check on the triangle if point q lies on edge (p, r).
        /// </summary>
        private static bool OnSegment(dvec2 p, dvec2 q, dvec2 r)
        {
            if (q.x <= Math.Max(p.x, r.x) && q.x >= Math.Min(p.x, r.x) && q.y <= Math.Max(p.y, r.y) && q.y >= Math.Min(p.y, r.y))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Find the orientation of points p,q,r
        /// </summary>
        private static int Orientation(dvec2 p, dvec2 q, dvec2 r, double delta)
        {
            // This is the cross product of (q - p) and (r - q); a magnitude below delta is treated
            // as collinear.
            double val = ((q.y - p.y) * (r.x - q.x)) - ((q.x - p.x) * (r.y - q.y));
            if (Math.Abs(val) < delta)
            {
                return 0;
            }

            // The sign convention assumes y grows upward.
            return val > 0 ? 1 : 2; // 1 for clockwise and 2 for counter clock wise
        }

        /// <summary>
        /// Returns true if the segment (p1,q1) intersects (p2,q2).
        /// </summary>
        private static bool DoIntersect(dvec2 p1, dvec2 q1, dvec2 p2, dvec2 q2)
        {
            // Find the four orientations needed for general and special cases
            var orientation1 = Orientation(p1, q1, p2, 1);
            var orientation2 = Orientation(p1, q1, q2, 0);
            var orientation3 = Orientation(p2, q2, p1, 0);
            var orientation4 = Orientation(p2, q2, q1, 0);

            // CASE 1: General case
            if (orientation1 != orientation2 && orientation3 != orientation4)
            {
                return true;
            }

            // CASE 2: Special Cases
            // p1, q1 and p2 are colinear and p2 lies on segment p1q1
            if (orientation1 == 0 && OnSegment(p1, p2, q1))
            {
                return true;
            }

            // p1, q1 and q2 are colinear and q2 lies on segment p1q1
            if (orientation2 == 0 && OnSegment(p1, q2, q1))
            {
                return true;
            }

            // p2, q2 and p1 are colinear and p1 lies on segment p2q2
            if (orientation3 == 0 && OnSegment(p2, p1, q2))
            {
                return true;
            }

            // p2, q2 and q1 are colinear and q1 lies on segment p2q2
            if (orientation4 == 0 && OnSegment(p2, q1, q2))
            {
                return true;
            }

            return false; // Doesn't fall in any of the above cases
        }

        #endregion
    }
}

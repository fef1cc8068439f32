// Stand-in for the MIConvexHull package (not served by the registry): a real 2D convex hull
// (monotone chain), with only the members the project calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MIConvexHull
{
    public class DefaultVertex2D
    {
        public DefaultVertex2D(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
    }

    public class ConvexHullCreationResult<TVertex>
    {
        internal ConvexHullCreationResult(IList<TVertex> result) => Result = result;

        /// <summary>The hull's corners, counter-clockwise, without collinear points.</summary>
        public IList<TVertex> Result { get; }
    }

    public static class ConvexHull
    {
        /// <summary>Convex hull of points given as [x, y] arrays.</summary>
        public static ConvexHullCreationResult<DefaultVertex2D> Create2D(IList<double[]> data, double tolerance = 0)
        {
            var pts = data.Select(p => new DefaultVertex2D(p[0], p[1]))
                          .OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
            if (pts.Count < 3)
                return new ConvexHullCreationResult<DefaultVertex2D>(pts);

            var hull = new List<DefaultVertex2D>();
            // Lower chain left to right, then upper chain right to left.
            for (int pass = 0; pass < 2; pass++)
            {
                int start = hull.Count;
                foreach (var p in pass == 0 ? pts : Enumerable.Reverse(pts))
                {
                    while (hull.Count >= start + 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], p) <= tolerance)
                        hull.RemoveAt(hull.Count - 1);
                    hull.Add(p);
                }
                hull.RemoveAt(hull.Count - 1);
            }
            return new ConvexHullCreationResult<DefaultVertex2D>(hull);
        }

        private static double Cross(DefaultVertex2D o, DefaultVertex2D a, DefaultVertex2D b)
            => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
    }
}

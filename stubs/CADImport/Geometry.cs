// Stand-in for the CADImport CAD library (not served): the entities of an image as point runs in
// world coordinates (curves as short lines), which the extents and the HPGL writer use.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CADImport
{
    internal static class CADGeometry
    {
        /// <summary>Lines a full circle is drawn with.</summary>
        internal const int CircleParts = 64;

        /// <summary>The entity as runs of points; a point entity gives a run of one point.</summary>
        internal static IEnumerable<List<DPoint>> Runs(CADEntity entity)
        {
            switch (entity)
            {
                case CADLine line:
                    return new[] { new List<DPoint> { line.Point, line.Point1 } };
                case CADEllipse ellipse:
                    return new[] { EllipsePoints(ellipse) };
                case CADArc arc:
                    return new[] { arc.PolyPoints.Count > 0 ? arc.PolyPoints.ToList() : ArcPoints(arc.Point, arc.Radius, arc.StartParam, arc.EndParam) };
                case CADCircle circle:
                    return new[] { circle.PolyPoints.Count > 0 ? circle.PolyPoints.ToList() : ArcPoints(circle.Point, circle.Radius, 0, 360) };
                case CADPolyLine polyline:
                    return new[] { PolylinePoints(polyline) };
                case CADSpline spline:
                    return new[] { SplinePoints(spline) };
                case CADHatch hatch:
                    return hatch.BoundaryData.SelectMany(list => list).Select(boundary =>
                        boundary.Select(p => new DPoint(p.X, p.Y, 0)).Concat(boundary.Take(boundary.Closed ? 1 : 0).Select(p => new DPoint(p.X, p.Y, 0))).ToList());
                case CAD3dFace face:
                    return new[] { new List<DPoint> { face.Point, face.Point1, face.Point2, face.Point3, face.Point } };
                case CADInsert insert:
                    return insert.Block.Entities.SelectMany(Runs).Select(run => run.Select(p => p + insert.Point).ToList()).ToList();
                case CADPoint point:
                    return new[] { new List<DPoint> { point.Point } };
                default:
                    return Enumerable.Empty<List<DPoint>>();
            }
        }

        /// <summary>The box around the entities (an empty box at the origin when there are none).</summary>
        internal static DRect Extents(IEnumerable<CADEntity> entities)
        {
            var points = entities.SelectMany(Runs).SelectMany(run => run).ToList();
            if (points.Count == 0)
                return new DRect();
            return new DRect
            {
                TopLeft = new DPoint(points.Min(p => p.X), points.Max(p => p.Y), points.Min(p => p.Z)),
                BottomRight = new DPoint(points.Max(p => p.X), points.Min(p => p.Y), points.Max(p => p.Z))
            };
        }

        /// <summary>Counterclockwise from start to end (degrees); an end at or below the start adds a turn.</summary>
        internal static List<DPoint> ArcPoints(DPoint center, double radius, double startDegrees, double endDegrees)
        {
            var sweep = endDegrees - startDegrees;
            if (sweep <= 0)
                sweep += 360;
            var parts = Math.Max(2, (int)Math.Ceiling(CircleParts * sweep / 360));
            return Enumerable.Range(0, parts + 1).Select(i => (startDegrees + sweep * i / parts) * Math.PI / 180)
                .Select(a => new DPoint(center.X + radius * Math.Cos(a), center.Y + radius * Math.Sin(a), center.Z)).ToList();
        }

        /// <summary>RadPt is the major axis from the centre; the parameters run in degrees.</summary>
        private static List<DPoint> EllipsePoints(CADEllipse ellipse)
        {
            var major = ellipse.RadPt;
            var sweep = ellipse.EndParam - ellipse.StartParam;
            if (sweep <= 0)
                sweep += 360;
            var parts = Math.Max(2, (int)Math.Ceiling(CircleParts * sweep / 360));
            return Enumerable.Range(0, parts + 1).Select(i => (ellipse.StartParam + sweep * i / parts) * Math.PI / 180)
                .Select(t => new DPoint(ellipse.Point.X + major.X * Math.Cos(t) - ellipse.Ratio * major.Y * Math.Sin(t),
                    ellipse.Point.Y + major.Y * Math.Cos(t) + ellipse.Ratio * major.X * Math.Sin(t), ellipse.Point.Z)).ToList();
        }

        /// <summary>
        /// The vertices, with each bulged segment as an arc: the bulge is tan(sweep / 4), positive
        /// counterclockwise. A closed polyline ends at its first vertex.
        /// </summary>
        private static List<DPoint> PolylinePoints(CADPolyLine polyline)
        {
            var vertices = polyline.Entities.OfType<CADVertex>().ToList();
            if (vertices.Count == 0)
                return polyline.PolyPoints.ToList();
            var points = new List<DPoint> { vertices[0].Point };
            var segments = polyline.Closed ? vertices.Count : vertices.Count - 1;
            for (var i = 0; i < segments; i++)
            {
                var p1 = vertices[i].Point;
                var p2 = vertices[(i + 1) % vertices.Count].Point;
                var bulge = vertices[i].Bulge;
                if (Math.Abs(bulge) > 1e-9)
                {
                    // The centre lies left of the chord for a positive bulge, at (1 - b²) / 4b chords.
                    var f = (1 - bulge * bulge) / (4 * bulge);
                    var center = new DPoint((p1.X + p2.X) / 2 - f * (p2.Y - p1.Y), (p1.Y + p2.Y) / 2 + f * (p2.X - p1.X), p1.Z);
                    var radius = Math.Sqrt((p1.X - center.X) * (p1.X - center.X) + (p1.Y - center.Y) * (p1.Y - center.Y));
                    var start = Math.Atan2(p1.Y - center.Y, p1.X - center.X);
                    var sweep = 4 * Math.Atan(bulge);
                    var parts = Math.Max(2, (int)Math.Ceiling(CircleParts * Math.Abs(sweep) / (2 * Math.PI)));
                    for (var j = 1; j < parts; j++)
                    {
                        var a = start + sweep * j / parts;
                        points.Add(new DPoint(center.X + radius * Math.Cos(a), center.Y + radius * Math.Sin(a), p1.Z + (p2.Z - p1.Z) * j / parts));
                    }
                }
                points.Add(p2);
            }
            return points;
        }

        /// <summary>A B-spline by de Boor's algorithm; without a full knot vector, its control polygon.</summary>
        private static List<DPoint> SplinePoints(CADSpline spline)
        {
            int degree = spline.Degree, count = spline.Controls.Count;
            var knots = spline.Knots;
            if (count <= degree || knots.Count != count + degree + 1)
                return spline.Controls.Count > 0 ? spline.Controls.ToList() : spline.Fit.ToList();
            double first = knots[degree], last = knots[count];
            return Enumerable.Range(0, CircleParts + 1).Select(i =>
            {
                var t = first + (last - first) * i / CircleParts;
                var k = degree;
                while (k < count - 1 && t >= knots[k + 1])
                    k++;
                var d = Enumerable.Range(0, degree + 1).Select(j => spline.Controls[j + k - degree]).ToArray();
                for (var r = 1; r <= degree; r++)
                    for (var j = degree; j >= r; j--)
                    {
                        var span = knots[j + 1 + k - r] - knots[j + k - degree];
                        var alpha = span == 0 ? 0 : (t - knots[j + k - degree]) / span;
                        d[j] = (1 - alpha) * d[j - 1] + alpha * d[j];
                    }
                return d[degree];
            }).ToList();
        }
    }
}

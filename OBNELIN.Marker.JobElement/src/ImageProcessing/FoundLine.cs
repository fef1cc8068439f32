/*
 * Represents a detected straight line by two end points P1 and P2 and derives from them its
 * length, center and direction angle. It also derives the Hessian normal form (R, Phi) and the
 * foot of the perpendicular from the origin; each is computed on first read and then cached.
 * Constructors accept end point pairs, a point plus a direction angle, or (r, phi) relative to the
 * ROI center, and the last two build a second point far along the direction. Helpers intersect
 * lines, measure distances and clip the infinite line to a rectangle, and ObjectFields turns the
 * values into rounded display rows.
 */
using GlmSharp;
using OBNELIN.Marker.Assets;
using OBNELIN.Shared;
using System;
using System.Windows;

namespace OBNELIN.Marker.JobElement.ImageProcessing
{
    /// <summary>
    /// P1 and P2 are assigned only in constructors, so the cached R, Phi and PlumbPoint of an
    /// instance cannot go stale.
    /// </summary>
    public class FoundLine : BaseFoundImageProcessingObject, IFoundObject
    {
        public dvec3 P1 { get; private set; }
        public dvec3 P2 { get; private set; }

        /// <summary>
        /// The cast to int truncates toward zero, so (2.9, -1.7) becomes (2, -1), and z is dropped.
        /// </summary>
        public System.Drawing.Point Point1 { get => new System.Drawing.Point((int)P1.x, (int)P1.y); }
        public System.Drawing.Point Point2 { get => new System.Drawing.Point((int)P2.x, (int)P2.y); }

        public override double Length { get => (P2 - P1).Length; }

        public override dvec3 Center { get => (P2 + P1) / 2d; }

        public override double DistanceToOrigin => base.DistanceToOrigin;

        /// <summary>
        /// Direction of P1 to P2 in radians, taken from Atan2 and cached in _angle after the first
        /// read.
        /// </summary>
        public override double Angle
        {
            get
            {
                if (!_angle.HasValue)
                {
                    double x = P2.x - P1.x, y = P2.y - P1.y;

                    // A vertical segment is decided before Atan2: it gets +π/2 when pointing
                    // toward negative y and -π/2 otherwise, and the second case also covers a
                    // zero-length segment.
                    if (x == 0)
                    {
                        if (y < 0)
                            _angle = +Math.PI / 2d;
                        else
                            _angle = -Math.PI / 2d;
                    }
                    else
                        _angle = Math.Atan2(y, x);
                }
                return _angle.Value;
            }
        }

        /// <summary>
        /// Filled together by CalcHessianNormalForm; the internal setters let code in the assembly
        /// overwrite them without touching P1 or P2.
        /// </summary>
        private double? _r = null, _phi = null;

        public double R
        {
            get
            {
                if (!_r.HasValue)
                    CalcHessianNormalForm();

                return _r.Value;
            }
            internal set => _r = value;
        }

        public double Phi
        {
            get
            {
                if (!_phi.HasValue)
                    CalcHessianNormalForm();
                return _phi.Value;
            }
            internal set => _phi = value;
        }

        private dvec3? _plumbPoint = null;
        /// <summary>
        /// Foot of the perpendicular from the coordinate origin, R units along the normal at angle
        /// Phi; R ≈ 0.7071 and Phi = 3π/4 give (-0.5, 0.5).
        /// </summary>
        public dvec3 PlumbPoint
        {
            get
            {
                if (!_plumbPoint.HasValue)
                {
                    var x = R * Math.Cos(Phi);
                    var y = R * Math.Sin(Phi);
                    var z = 0d;
                    _plumbPoint = new dvec3(x, y, z);
                }
                return _plumbPoint.Value;
            }
        }

        public FoundLine(dvec3 p1, dvec3 p2, dvec3 roiCenter)
        {
            P1 = p1;
            P2 = p2;
            RoiCenter = roiCenter;
        }

        /// <summary>
        /// The 2D overloads add z = 0, so the line lies in the xy plane.
        /// </summary>
        public FoundLine(dvec2 p1, dvec2 p2, dvec3 roiCenter)
        {
            P1 = new dvec3(p1, 0);
            P2 = new dvec3(p2, 0);
            RoiCenter = roiCenter;
        }

        public FoundLine(System.Drawing.Point p1, System.Drawing.Point p2, dvec3 roiCenter)
        {
            P1 = new dvec3(p1.X, p1.Y, 0);
            P2 = new dvec3(p2.X, p2.Y, 0);
            RoiCenter = roiCenter;
        }

        public FoundLine(System.Drawing.PointF p1, System.Drawing.PointF p2, dvec3 roiCenter)
        {
            P1 = new dvec3(p1.X, p1.Y, 0);
            P2 = new dvec3(p2.X, p2.Y, 0);
            RoiCenter = roiCenter;
        }

        /// <summary>
        /// Places the second point 100000 units along x on the slope tan(angle); p = (0, 0) with
        /// angle = π/4 gives P2 = (100000, 100000). Only an angle whose remainder by 2π equals π/2
        /// exactly is treated as vertical and steps along y instead, because tan has no finite
        /// value there.
        /// </summary>
        public FoundLine(dvec3 p, double angle, dvec3 roiCenter)
        {
            double x2, y2;
            if ((angle % (2 * Math.PI)) == (Math.PI / 2))
            {
                x2 = p.x;
                y2 = p.y + 100000;
            }
            else
            {
                var m = Math.Tan(angle);
                var d = p.y - m * p.x;
                x2 = p.x + 100000;
                y2 = m * x2 + d;
            }
            P1 = new dvec3(p.x, p.y, 0);
            P2 = new dvec3(x2, y2, 0);
            RoiCenter = roiCenter;
        }

        /// <summary>
        /// The foot point lies r along direction phi from roiCenter, and the line runs
        /// perpendicular to that normal, hence phi + π/2.
        /// </summary>
        public FoundLine(double r, double phi, dvec3 roiCenter)
        {
            var x = r * Math.Cos(phi) + roiCenter.x;
            var y = r * Math.Sin(phi) + roiCenter.y;
            var p = new dvec3(x, y, 0);
            var line = new FoundLine(p, phi + Math.PI / 2, roiCenter);
            P1 = line.P1;
            P2 = line.P2;
            RoiCenter = roiCenter;
        }

        public FoundLine(System.Drawing.Point p, double angle, dvec3 roiCenter)
        {
            var p1 = new dvec3(p.X, p.Y, 0);

            var line = new FoundLine(p1, angle, roiCenter);
            P1 = line.P1;
            P2 = line.P2;
            RoiCenter = line.RoiCenter;
        }

        /// <summary>
        /// The cached R, Phi and PlumbPoint are copied too, so the copy needs no recomputation.
        /// </summary>
        public FoundLine(FoundLine line) : base(line)
        {
            _r = line._r;
            _phi = line._phi;
            _plumbPoint = line._plumbPoint;
            P1 = new dvec3(line.P1);
            P2 = new dvec3(line.P2);
            RoiCenter = new dvec3(line.RoiCenter);
        }

        /// <summary>
        /// Points from P2 to P1; only the direction matters in AngleBetween, where the sign folds
        /// away.
        /// </summary>
        public Vector Vector()
        {
            return new Vector(P1.x - P2.x, P1.y - P2.y);
        }

        /// <summary>
        /// Acute angle between the lines in degrees, 0 to 90, whichever way each segment points.
        /// Vector.AngleBetween returns a signed angle, Abs removes the sign, and the min with 180 -
        /// n1 folds obtuse angles, so 135° becomes 45°.
        /// </summary>
        public double AngleBetween(FoundLine line)
        {
            var u = Vector();
            var v = line.Vector();

            var n1 = Math.Abs(System.Windows.Vector.AngleBetween(u, v));
            var n2 = 180 - n1;
            return Math.Min(n1, n2);
        }

        /// <summary>
        /// Slope-intercept form y = m·x + d; for a vertical segment x is 0 and the double division
        /// makes m infinite or NaN.
        /// </summary>
        public (double m, double d) LinearFunction()
        {
            var y = P2.y - P1.y;
            var x = P2.x - P1.x;
            var m = y / x;
            var d = P2.y - m * P2.x;
            return (m, d);
        }

        public override BaseFoundImageProcessingObject CloneDeep()
        {
            return new FoundLine(this);
        }

        /// <summary>
        /// Sets R and Phi so that a point q lies on the line when q.x·cos(Phi) + q.y·sin(Phi) = R,
        /// measured from the coordinate origin. For P1 = (0, 1) and P2 = (1, 2): m = 1, c = 1, Phi
        /// = Atan2(1, -1) = 3π/4 and R = sin(3π/4) ≈ 0.7071, the distance from the origin to y = x
        /// + 1.
        /// </summary>
        private void CalcHessianNormalForm()
        {
            double xDiff = P2.x - P1.x, yDiff = P2.y - P1.y;

            // Vertical segments skip the slope, which would be infinite.
            if (xDiff == 0)
            {
                _r = P1.x;
                _phi = 0.0;
            }
            else if (yDiff == 0)
            {
                _r = P1.y;
                _phi = Math.PI / 2;
            }
            else
            {
                var m = yDiff / xDiff;
                var c = P1.y - m * P1.x;

                _phi = Math.Atan2(xDiff, -yDiff);
                _r = c * Math.Sin(_phi.Value);
            }

            // Keeps R non-negative by turning the normal around: a vertical line at x = -3 starts
            // as R = -3, Phi = 0 and ends as R = 3, Phi = -π.
            if (_r < 0)
            {
                _r = Math.Abs(_r.Value);
                _phi -= Math.PI;
            }
        }

        /// <summary>
        /// Calculates the intersection point of this line with another line.
        /// </summary>
        /// <param name="line">Other line</param>
        /// <param name="intersectionPoint">Resulting intersection point.</param>
        /// <returns>If this line is parallel to the other line returns <see langword="true"/> and <paramref name="intersectionPoint"/> is <see langword="null"/>.
        /// Otherwise <see langword="false"/>.</returns>
        public bool CalcIntersectionPoint(FoundLine line, out dvec3? intersectionPoint, double isParallelThreshold = 100000d)
        {
            double p1x = P1.x, p1y = P1.y,
                    p2x = P2.x, p2y = P2.y,
                    p3x = line.P1.x, p3y = line.P1.y,
                    p4x = line.P2.x, p4y = line.P2.y;

            // denom is the cross product of the two direction vectors, |d1|·|d2|·sin of the angle
            // between them, so the threshold is compared with a product of segment lengths and not
            // with an angle. For (0,0)-(2,2) against (0,2)-(2,0), denom = -8: with threshold 0 the
            // crossing is (1, 1), while with the default 100000 the pair counts as parallel.
            double denom = (p1x - p2x) * (p3y - p4y) - (p1y - p2y) * (p3x - p4x);

            intersectionPoint = null;
            if (Math.Abs(denom) < isParallelThreshold)
                return true;

            // Determinant formula for the crossing of the two infinite lines, so the point may lie
            // outside both segments.
            var x = ((p1x * p2y - p1y * p2x) * (p3x - p4x) - (p1x - p2x) * (p3x * p4y - p3y * p4x)) / denom;
            var y = ((p1x * p2y - p1y * p2x) * (p3y - p4y) - (p1y - p2y) * (p3x * p4y - p3y * p4x)) / denom;

            intersectionPoint = new dvec3(x, y, 0);

            return false;
        }

        /// <summary>
        /// Calculates the intersection point of this line with another line.
        /// </summary>
        /// <param name="line">Other line</param>
        /// <param name="intersectionPoint">Resulting intersection point.</param>
        /// <returns>If this line is parallel to the other line returns <see langword="false"/>.
        /// Otherwise <see langword="true"/>.</returns>
        public bool CalcIntersectionPoint(FoundLine line, out System.Drawing.PointF intersectionPoint)
        {
            bool isParallel;
            // Stays (0, 0) when the lines count as parallel.
            intersectionPoint = new System.Drawing.PointF();

            isParallel = CalcIntersectionPoint(line, out dvec3? p, 100000d);

            // The inner call returns true for parallel, so the result here is inverted.
            if (isParallel)
                return false;

            intersectionPoint.X = (float)p.Value.x;
            intersectionPoint.Y = (float)p.Value.y;

            return true;
        }

        /// <summary>
        /// In midpoint mode, projects the other line's midpoint onto this line and returns the
        /// non-negative gap, with offset pointing from the foot to the midpoint. Otherwise, returns
        /// the signed difference line.R - R and turns it into an offset along this line's normal
        /// Phi. That difference equals the perpendicular gap when both normals point the same way.
        /// </summary>
        public double CalcDistance(FoundLine line, bool isMidpointBased, out dvec3 offset)
        {
            double distance;

            if (isMidpointBased)
            {
                var midpoint = (line.P2 + line.P1) / 2;
                var plumbPoint = GetPlumbPoint(midpoint);

                offset = midpoint - plumbPoint;
                distance = (plumbPoint - midpoint).Length;
            }
            else
            {
                distance = line.R - R;

                double x = distance * Math.Cos(Phi);
                double y = distance * Math.Sin(Phi);

                offset = new dvec3(x, y, 0);
            }

            return distance;
        }

        /// <summary>
        /// Orthogonal projection onto the line through the midpoint A with direction n: t = (P -
        /// A)·n / (n·n), D = A + t·n, and z is forced to 0. For segment (0,0)-(4,0) and P = (1,3):
        /// A = (2,0), t = -4/16 = -0.25 and D = (1,0). Coincident end points make n·n zero, and t
        /// becomes infinite or NaN.
        /// </summary>
        private dvec3 GetPlumbPoint(dvec3 P)
        {
            var A = (P2 + P1) / 2;
            var n = P2 - P1;

            var t = (glm.Dot(P, n) - glm.Dot(A, n)) / glm.Dot(n, n);
            var D = A + t * n;
            var res = new dvec3(D.x, D.y, 0);

            return res;
        }

        /// <summary>
        /// Calculates the distance between p and line.
        /// https://en.wikipedia.org/wiki/Distance_from_a_point_to_a_line#Line_defined_by_two_points
        /// </summary>
        public double CalcDistance(dvec3 p)
        {
            // For segment (0,0)-(4,0) and p = (1,3): xyProduct = |4·(-3) - (-1)·0| = 12 and xySum
            // = 4, giving distance 3.
            double xDiff = P2.x - P1.x, yDiff = P2.y - P1.y;
            double xDiff2 = P1.x - p.x, yDiff2 = P1.y - p.y;
            var xyProduct = Math.Abs(xDiff * yDiff2 - (xDiff2 * yDiff));
            var xySum = Math.Sqrt(Math.Pow(xDiff, 2) + Math.Pow(yDiff, 2));

            // Coincident end points define no direction, so the method throws instead of dividing
            // by zero.
            if (xySum == 0)
                throw new ApplicationException("Line defining points too near.");

            return xyProduct / xySum;
        }

        public double CalcDistance(System.Drawing.PointF p) => CalcDistance(new dvec3(p.X, p.Y, 0));

        /// <summary>
        /// Clips this infinite line to a rectangle given by four corners, testing the edges in the
        /// order left, top, right, bottom. p1 is the first edge crossed; p2 comes from a later
        /// crossed edge, with the bottom crossing used unchecked as the last fallback after left. A
        /// line through a corner is therefore credited to the earlier edge. The method returns
        /// false only when right is the first edge crossed and bottom is not. When none of left,
        /// top and right is crossed, it returns true with p1 and p2 at zero.
        /// </summary>
        public bool GetBorderPoints(dvec2 topLeftPoint, dvec2 topRightPoint, dvec2 bottomLeftPoint, dvec2 bottomRightPoint,
                                    out dvec2 p1, out dvec2 p2)
        {
            FoundLine topEdge = new FoundLine(topLeftPoint, topRightPoint, RoiCenter);
            FoundLine bottomEdge = new FoundLine(bottomLeftPoint, bottomRightPoint, RoiCenter);
            FoundLine leftEdge = new FoundLine(topLeftPoint, bottomLeftPoint, RoiCenter);
            FoundLine rightEdge = new FoundLine(topRightPoint, bottomRightPoint, RoiCenter);
            var foundP1P2 = true;
            p1 = p2 = dvec2.Zero;

            // Threshold 0 disables the parallel shortcut, so every out value is set. For an edge
            // parallel to this line, dividing by a zero denom yields infinite or NaN coordinates,
            // which fail the bounds checks below.
            CalcIntersectionPoint(topEdge, out dvec3? intersectionPointTop, 0);
            CalcIntersectionPoint(bottomEdge, out dvec3? intersectionPointBottom, 0);
            CalcIntersectionPoint(leftEdge, out dvec3? intersectionPointLeft, 0);
            CalcIntersectionPoint(rightEdge, out dvec3? intersectionPointRight, 0);

            if (checkLeftEdge())
            {
                p1.x = intersectionPointLeft.Value.x;
                p1.y = intersectionPointLeft.Value.y;

                if (checkTopEdge())
                {
                    p2.x = intersectionPointTop.Value.x;
                    p2.y = intersectionPointTop.Value.y;
                }
                else if (checkRightEdge())
                {
                    p2.x = intersectionPointRight.Value.x;
                    p2.y = intersectionPointRight.Value.y;
                }
                else
                {
                    p2.x = intersectionPointBottom.Value.x;
                    p2.y = intersectionPointBottom.Value.y;
                }
            }
            else if (checkTopEdge())
            {
                p1.x = intersectionPointTop.Value.x;
                p1.y = intersectionPointTop.Value.y;

                if (checkRightEdge())
                {
                    p2.x = intersectionPointRight.Value.x;
                    p2.y = intersectionPointRight.Value.y;
                }
                else
                {
                    p2.x = intersectionPointBottom.Value.x;
                    p2.y = intersectionPointBottom.Value.y;
                }
            }
            else if (checkRightEdge())
            {
                p1.x = intersectionPointRight.Value.x;
                p1.y = intersectionPointRight.Value.y;

                if (checkBottomEdge())
                {
                    p2.x = intersectionPointBottom.Value.x;
                    p2.y = intersectionPointBottom.Value.y;
                }
                else
                    foundP1P2 = false;
            }

            return foundP1P2;

            // Each check rounds the crossing to two decimals, so a point computed on the edge with
            // floating error still falls within the edge's x and y range. The ranges rely on the
            // corners as named (for example topLeft.x ≤ topRight.x), and for an axis-aligned edge
            // one of the ranges collapses to a single value.
            bool checkTopEdge()
            {
                var inBounds = intersectionPointTop != null;
                if (!inBounds)
                    return false;

                var x = Math.Round(intersectionPointTop.Value.x, 2);
                var y = Math.Round(intersectionPointTop.Value.y, 2);

                inBounds = inBounds && x >= topLeftPoint.x && x <= topRightPoint.x;
                inBounds = inBounds && y >= topLeftPoint.y && y <= topRightPoint.y;
                return inBounds;
            }
            bool checkRightEdge()
            {
                var inBounds = intersectionPointRight != null;
                if (!inBounds)
                    return false;
                var x = Math.Round(intersectionPointRight.Value.x, 2);
                var y = Math.Round(intersectionPointRight.Value.y, 2);
                inBounds = inBounds && x >= topRightPoint.x && x <= bottomRightPoint.x;
                inBounds = inBounds && y >= topRightPoint.y && y <= bottomRightPoint.y;
                return inBounds;
            }
            bool checkBottomEdge()
            {
                var inBounds = intersectionPointBottom != null;
                if (!inBounds)
                    return false;

                var x = Math.Round(intersectionPointBottom.Value.x, 2);
                var y = Math.Round(intersectionPointBottom.Value.y, 2);

                inBounds = inBounds && x >= bottomLeftPoint.x && x <= bottomRightPoint.x;
                inBounds = inBounds && y >= bottomLeftPoint.y && y <= bottomRightPoint.y;
                return inBounds;
            }
            bool checkLeftEdge()
            {
                var inBounds = intersectionPointLeft != null;
                if (!inBounds)
                    return false;

                var x = Math.Round(intersectionPointLeft.Value.x, 2);
                var y = Math.Round(intersectionPointLeft.Value.y, 2);

                inBounds = inBounds && x >= topLeftPoint.x && x <= bottomLeftPoint.x;
                inBounds = inBounds && y >= topLeftPoint.y && y <= bottomLeftPoint.y;
                return inBounds;
            }
        }

        public string ObjectTypeTitle => GUIResources.FoLineTitle;
        public string ObjectText => FoundObjectProperty.ToString(ObjectFields);
        /// <summary>
        /// Coordinates and lengths are divided by UnitFactor and rounded to three decimals, and
        /// angles are converted to degrees. The padded labels make all colons line up. Rows with
        /// PropertyName keep the unscaled value in PropertyValue, except alpha, which is given in
        /// degrees.
        /// </summary>
        public FoundObjectProperty[] ObjectFields
        {
            get
            {
                var fields = new System.Collections.Generic.List<FoundObjectProperty>();

                var x = Math.Round(Center.x / UnitFactor, 3);
                var y = Math.Round(Center.y / UnitFactor, 3);
                var p1x = Math.Round(P1.x / UnitFactor, 3);
                var p1y = Math.Round(P1.y / UnitFactor, 3);
                var p2x = Math.Round(P2.x / UnitFactor, 3);
                var p2y = Math.Round(P2.y / UnitFactor, 3);

                var length = Math.Round(Length / UnitFactor, 3);
                var angle = Math.Round(Extensions.ToDegree(Angle), 3);
                // Reading R and PlumbPoint triggers CalcHessianNormalForm on first use, and Phi is
                // converted to degrees by hand.
                var r = Math.Round(R / UnitFactor, 3);
                var phi = Math.Round(Phi * 180 / Math.PI, 3);
                var plumbPointX = Math.Round(PlumbPoint.x / UnitFactor, 3);
                var plumbPointY = Math.Round(PlumbPoint.y / UnitFactor, 3);
                var distanceToOrigin = Math.Round(DistanceToOrigin / UnitFactor, 3);
                var distanceToRoiCenter = Math.Round(DistanceToRoiCenter / UnitFactor, 3);

                var field = new FoundObjectProperty
                {
                    Title = $"                center: ({x}; {y})",
                    ToolTip = GUIResources.FoLineFilterByDominantLineTooltip,
                    PropertyName = nameof(Center),
                    PropertyValue = Center,
                };
                fields.Add(field);

                field = new FoundObjectProperty
                {
                    PropertyName = nameof(Length),
                    PropertyValue = Length,
                    Title = $"                length: {length}",
                    ToolTip = GUIResources.FoLineFilterByLengthTooltip
                };
                // SetFilter is applied to the length, alpha, distance and r rows, but not to the
                // center, end point, phi and plumb point rows.
                SetFilter(FilterFields, ref field);
                fields.Add(field);

                field = new FoundObjectProperty
                {
                    Title = $"                 alpha: {angle}°",
                    ToolTip = GUIResources.FoLineFilterByAlphaTooltip,
                    PropertyName = nameof(Angle),
                    PropertyValue = Math.Round(Angle.ToDegree(), 3),
                };
                SetFilter(FilterFields, ref field);
                fields.Add(field);

                field = new FoundObjectProperty
                {
                    Title = $"    distance to origin: {distanceToOrigin:N3}"
                };
                SetFilter(FilterFields, ref field);
                fields.Add(field);

                field = new FoundObjectProperty
                {
                    Title = $"distance to ROI center: {distanceToRoiCenter:N3}",
                    ToolTip = GUIResources.FoLineFilterByDistanceTooltip,
                    PropertyName = nameof(DistanceToRoiCenter),
                    PropertyValue = DistanceToRoiCenter
                };
                SetFilter(FilterFields, ref field);
                fields.Add(field);

                field = new FoundObjectProperty
                {
                    Title = $"                     r: {r}"
                };
                SetFilter(FilterFields, ref field);
                fields.Add(field);

                field = new FoundObjectProperty
                {
                    Title = $"                P1, P2: ({p1x}; {p1y}), ({p2x}; {p2y})"
                };
                fields.Add(field);

                field = new FoundObjectProperty
                {
                    Title = $"                   phi: {phi}°"
                };
                fields.Add(field);

                field = new FoundObjectProperty
                {
                    Title = $"            plumbPoint: ({plumbPointX}; {plumbPointY})"
                };
                fields.Add(field);

                return fields.ToArray();
            }
        }
        public string[] FilterFields { get; set; }
    }
}

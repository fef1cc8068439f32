/*
 * Converts an elliptical arc given by start point, center, rotation and Y/X aspect ratio into
 * semi-axes and a start angle, then derives axis-aligned bounding boxes from them.
 * ConvertParameters2D is the shared first step. EllipseBoundingBox uses its axes to box the whole
 * ellipse. GetEllipseArcBoundingBox takes the mirrored start angle, transforms the ellipse by a
 * matrix, and adds the extreme points from GetEllipseExtremeAngles that fall inside the swept
 * range. EllipseArcBoundingBox2D works instead from two endpoints, radii and arc flags, and uses
 * GetAngle for its range tests.
 */
using GlmSharp;
using System;
using System.Windows;
using System.Windows.Media.Media3D;

namespace OBNELIN.Marker.VectorGraphicElement
{
    public class Ellipse3D
    {
        /// <summary>
        /// Rotation angles with a magnitude up to this value are treated as zero, and the offset is
        /// left unrotated.
        /// </summary>
        private const double _dELTA = 1E-05;

        private static void Swap(ref double a, ref double b)
        {
            double arr = a;
            double b_tmp = b;

            b = arr;
            a = b_tmp;
        }

        /// <summary>
        /// Direction of (bx, by) in [0, 2π). Acos gives 0 to π, the sign of by picks the half
        /// plane, and adding 2π before the modulo lifts negative results. For example, (0, -1)
        /// gives 3π/2 and (-1, 0) gives π. A zero vector yields NaN.
        /// </summary>
        private static double GetAngle(double bx, double by)
        {
            double u = 2 * Math.PI + (by > 0 ? +1 : -1) * Math.Acos(bx / Math.Sqrt(bx * bx + by * by));
            double v = 2 * Math.PI;

            return u % v;
        }

        /// <summary>
        ///  Convert Start, Center, RotationAngle, RatioYX Parameters into Width, Height, StartAngle
        /// </summary>
        /// <param name="p0">Ellipse arc startPoint</param>
        /// <param name="c0">Ellipse arc center</param>
        /// <param name="rotationAngle">Ellipse arc Rotation angle(radian)</param>
        /// <param name="ratio"> Ellipse arc aspect ratio RatioYX</param>
        /// <param name="width">Ellipse arc width, output value</param>
        /// <param name="height">Ellipse arc height, output value</param>
        /// <param name="startAngle"> Ellipse arc startAngle(radian), output value. </param>
        public static void ConvertParameters2D(dvec3 p0, dvec3 c0, double rotationAngle, double ratio, out double width, out double height, out double startAngle)
        {
            double x = p0.x - c0.x;
            double y = p0.y - c0.y;

            if (Math.Abs(rotationAngle) > _dELTA)
            {
                // Rotates the offset by -rotationAngle through polar form, expressing it in the
                // ellipse's own axes.
                double theta = Math.Atan2(y, x);
                double r = Math.Sqrt(Math.Pow(x, 2) + Math.Pow(y, 2));

                y = r * Math.Sin(theta - rotationAngle);
                x = r * Math.Cos(theta - rotationAngle);
            }

            // Picks a branch by |x/y|. If y = 0 this is Infinity, or NaN when x is also 0, and
            // either goes to the else branch. Both branches solve x²/w² + y²/h² = 1 with h =
            // ratio·w. Example: x = 0, y = 1, ratio = 0.5 gives height 1 and width 2.
            double t = Math.Abs(x / y);

            if (t < 1)
            {
                height = Math.Sqrt((Math.Pow(x, 2) + Math.Pow(1 / ratio, 2) * Math.Pow(y, 2)) / Math.Pow(1 / ratio, 2));
                width = height / ratio;
            }
            else
            {
                width = Math.Sqrt((Math.Pow(ratio, 2) * Math.Pow(x, 2) + Math.Pow(y, 2)) / Math.Pow(ratio, 2));
                height = width * ratio;
            }

            // Parametric angle with y negated, matching Evaluate2DEllipseAt. The example above
            // gives atan2(-2, 0) = -π/2, and evaluating at -π/2 with rotation 0 returns the offset
            // (0, 1).
            startAngle = Math.Atan2(-y * width, x * height);
        }

        // Evaluate an Ellipse2D at a given angle
        public static Point Evaluate2DEllipseAt(Point center, double width, double height, double angle_rotation, double t)
        {
            // Point (width·cos t, -height·sin t) rotated by angle_rotation and shifted to the
            // center. At rotation 0, t = π/2 lands at (0, -height) from the center.
            double x = width * Math.Cos(t) * Math.Cos(angle_rotation) + height * Math.Sin(t) * Math.Sin(angle_rotation) + center.X;
            double y = width * Math.Cos(t) * Math.Sin(angle_rotation) - height * Math.Sin(t) * Math.Cos(angle_rotation) + center.Y;
            return new Point(x, y);
        }

        /// <summary>
        /// Calculate 3D Bounding 3D cube of 2D Ellipse
        /// </summary>
        /// <param name="p0"> 2DEllipse Start Point</param>
        /// <param name="c0"> 2DEllipse Center</param>
        /// <param name="sweepAngle"> 2DEllipse sweep angle</param>
        /// <param name="rotationAngle"> 2DEllipse rotationAngle</param>
        /// <param name="aspectRatio"> 2DEllipse ratioYX</param>
        public static Rect3D EllipseBoundingBox(dvec3 p0, dvec3 c0, double sweepAngle, double rotationAngle, double aspectRatio)
        {
            double w, h, startAngle;

            ConvertParameters2D(p0, c0, rotationAngle, aspectRatio, out w, out h, out startAngle);

            // Half-extents of the rotated full ellipse, so the box covers the whole ellipse
            // whatever the sweep, in the z = 0 plane with zero depth. Example: w = 2, h = 1,
            // rotation 0 gives dx = 2, dy = 1 and a 4 by 2 box.
            double dx = Math.Sqrt(Math.Pow(w, 2) * Math.Pow(Math.Cos(rotationAngle), 2) + Math.Pow(h, 2) * Math.Pow(Math.Sin(rotationAngle), 2));
            double dy = Math.Sqrt(Math.Pow(w, 2) * Math.Pow(Math.Sin(rotationAngle), 2) + Math.Pow(h, 2) * Math.Pow(Math.Cos(rotationAngle), 2));

            return new Rect3D(c0.x - dx, c0.y - dy, 0, dx * 2, dy * 2, 0);
        }

        private static void CenterToEndPoint(Point center, double rx, double ry, double angle_rotation, double start_angle, double sweep_angle, out Point p0, out Point p1, out bool fA, out bool fS)
        {
            p0 = Evaluate2DEllipseAt(center, rx, ry, angle_rotation, start_angle);
            p1 = Evaluate2DEllipseAt(center, rx, ry, angle_rotation, start_angle + sweep_angle);

            // The large-arc flag is set when the sweep exceeds half a turn in either direction.
            // The sweep flag is set only for sweeps above π.
            fA = Math.Abs(sweep_angle) > Math.PI;
            fS = sweep_angle > Math.PI;
        }

        /// <summary>
        /// Bounds an arc given by its endpoints, radii, rotation phi and the large-arc and sweep
        /// flags. It first rebuilds the center, then tests whether each axis extreme lies on the
        /// arc.
        /// </summary>
        private static Rect EllipseArcBoundingBox2D(Point p0, double rx, double ry, double phi, bool largeArc, bool sweep, Point p1)
        {
            if (rx < 0) rx *= -1;
            if (ry < 0) ry *= -1;

            double xMin, xMax, yMin, yMax;

            if (rx == 0 || ry == 0)
            {
                xMin = p0.X < p1.X ? p0.X : p1.X;
                xMax = p0.X > p1.X ? p0.X : p1.X;
                yMin = p0.Y < p1.Y ? p0.Y : p1.Y;
                yMax = p0.Y > p1.Y ? p0.Y : p1.Y;
                return new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
            }
            else
            {
                // Compute the center of the ellipse.
                double x = Math.Cos(phi) * (p0.X - p1.X) / 2 + Math.Sin(phi) * (p0.Y - p1.Y) / 2;
                double y = -Math.Sin(phi) * (p0.X - p1.X) / 2 + Math.Cos(phi) * (p0.Y - p1.Y) / 2;
                // x1p2 is the squared factor that scales the center offset so both endpoints lie
                // on the ellipse. A negative value means the radii are too small to reach them.
                double x1p2 = rx * rx * ry * ry - rx * rx * y * y - ry * ry * x * x;
                x1p2 /= rx * rx * y * y + ry * ry * x * x;
                double cxp = 0;
                double cyp = 0;

                if (x1p2 < 0)
                {
                    // Check if is possible to scale the ellipse (rx and/or ry)
                    double rapp = rx / ry;
                    // Radii grow while keeping their ratio, and the center stays at the chord
                    // midpoint because cxp and cyp remain 0.
                    x1p2 = y * y + x * x / (rapp * rapp);
                    if (x1p2 < 0)
                    {
                        // Ops, not possible :(
                        xMin = p0.X < p1.X ? p0.X : p1.X;
                        xMax = p0.X > p1.X ? p0.X : p1.X;
                        yMin = p0.Y < p1.Y ? p0.Y : p1.Y;
                        yMax = p0.Y > p1.Y ? p0.Y : p1.Y;
                        return new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
                    }

                    ry = Math.Sqrt(x1p2);
                    rx = rapp * ry;
                }
                else
                {
                    // The center goes to one side of the chord or the other, depending on whether
                    // the two flags are equal.
                    double cc = ((largeArc == sweep) ? -1 : 1) * Math.Sqrt(x1p2);
                    cxp = cc * rx * y / ry;
                    cyp = -cc * ry * x / rx;
                }

                double cx = cxp * Math.Cos(phi) - cyp * Math.Sin(phi) + (p0.X + p1.X) / 2;
                double cy = cxp * Math.Sin(phi) + cyp * Math.Cos(phi) + (p0.Y + p1.Y) / 2;

                double minAngleX;
                double maxAngleX;
                double minAngleY;
                double maxAngleY;

                // In the axis-aligned cases the extremes lie at the axis ends, at angles 0, π/2, π
                // and 3π/2, with rx and ry exchanged for π/2 and 3π/2. Exact equality is used, so
                // nearby phi values take the general branch.
                if (phi == 0.0 || phi == Math.PI)
                {
                    xMin = cx - rx;
                    minAngleX = GetAngle(-rx, 0);
                    xMax = cx + rx;
                    maxAngleX = GetAngle(rx, 0);
                    yMin = cy - ry;
                    minAngleY = GetAngle(0, -ry);
                    yMax = cy + ry;
                    maxAngleY = GetAngle(0, ry);
                }
                else if (phi == Math.PI / 2.0 || phi == 3 * Math.PI / 2.0)
                {
                    xMin = cx - ry;
                    minAngleX = GetAngle(-ry, 0);
                    xMax = cx + ry;
                    maxAngleX = GetAngle(ry, 0);
                    yMin = cy - rx;
                    minAngleY = GetAngle(0, -rx);
                    yMax = cy + rx;
                    maxAngleY = GetAngle(0, rx);
                }
                else
                {
                    // Parametric angles where dx/dt = 0, a half-turn apart. x is evaluated at
                    // both, and the pair is swapped so that xMin is the smaller.
                    minAngleX = -Math.Atan(ry * Math.Tan(phi) / rx);
                    maxAngleX = Math.PI - Math.Atan(ry * Math.Tan(phi) / rx);
                    xMin = cx + rx * Math.Cos(minAngleX) * Math.Cos(phi) - ry * Math.Sin(minAngleX) * Math.Sin(phi);
                    xMax = cx + rx * Math.Cos(maxAngleX) * Math.Cos(phi) - ry * Math.Sin(maxAngleX) * Math.Sin(phi);
                    if (xMin > xMax)
                    {
                        Swap(ref xMin, ref xMax);
                        Swap(ref minAngleX, ref maxAngleX);
                    }
                    var yTemp = cy + rx * Math.Cos(minAngleX) * Math.Sin(phi) + ry * Math.Sin(minAngleX) * Math.Cos(phi);
                    // Replaces each parametric angle by the direction of its extreme point from
                    // the center, so it can be compared with the endpoint angles a1 and a2.
                    minAngleX = GetAngle(xMin - cx, yTemp - cy);
                    yTemp = cy + rx * Math.Cos(maxAngleX) * Math.Sin(phi) + ry * Math.Sin(maxAngleX) * Math.Cos(phi);
                    maxAngleX = GetAngle(xMax - cx, yTemp - cy);
                    // Same procedure for y, using the angles where dy/dt = 0.
                    minAngleY = Math.Atan(ry / (Math.Tan(phi) * rx));
                    maxAngleY = Math.Atan(ry / (Math.Tan(phi) * rx)) + Math.PI;
                    yMin = cy + rx * Math.Cos(minAngleY) * Math.Sin(phi) + ry * Math.Sin(minAngleY) * Math.Cos(phi);
                    yMax = cy + rx * Math.Cos(maxAngleY) * Math.Sin(phi) + ry * Math.Sin(maxAngleY) * Math.Cos(phi);
                    if (yMin > yMax)
                    {
                        Swap(ref yMin, ref yMax);
                        Swap(ref minAngleY, ref maxAngleY);
                    }
                    var xTemp = cx + rx * Math.Cos(minAngleY) * Math.Cos(phi) - ry * Math.Sin(minAngleY) * Math.Sin(phi);
                    minAngleY = GetAngle(xTemp - cx, yMin - cy);
                    xTemp = cx + rx * Math.Cos(maxAngleY) * Math.Cos(phi) - ry * Math.Sin(maxAngleY) * Math.Sin(phi);
                    maxAngleY = GetAngle(xTemp - cx, yMax - cy);
                }

                // Directions of the endpoints from the center. For a non-sweep arc they are
                // exchanged, so the arc always runs from a1 towards a2 with increasing angle.
                double a1 = GetAngle(p0.X - cx, p0.Y - cy),
                       a2 = GetAngle(p1.X - cx, p1.Y - cy);

                if (!sweep) Swap(ref a1, ref a2);

                // When a1 > a2 the arc crosses angle 0. After the swap it covers everything
                // outside [a1, a2], so the tests below invert.
                bool swapped = false;
                if (a1 > a2)
                {
                    Swap(ref a1, ref a2);
                    swapped = true;
                }

                // An extreme that lies off the arc is replaced by the matching endpoint
                // coordinate. Example: a1 = 3π/2, a2 = π/2 swaps to π/2, 3π/2 with swapped set.
                // maxAngleX = 0 stays on the arc and keeps cx + rx, while minAngleX = π is off it,
                // so xMin becomes the smaller endpoint x.
                if ((!swapped && (a1 > minAngleX || a2 < minAngleX)) || (swapped && !(a1 > minAngleX || a2 < minAngleX)))
                    xMin = p0.X < p1.X ? p0.X : p1.X;

                if ((!swapped && (a1 > maxAngleX || a2 < maxAngleX)) || (swapped && !(a1 > maxAngleX || a2 < maxAngleX)))
                    xMax = p0.X > p1.X ? p0.X : p1.X;

                if ((!swapped && (a1 > minAngleY || a2 < minAngleY)) || (swapped && !(a1 > minAngleY || a2 < minAngleY)))
                    yMin = p0.Y < p1.Y ? p0.Y : p1.Y;

                if ((!swapped && (a1 > maxAngleY || a2 < maxAngleY)) || (swapped && !(a1 > maxAngleY || a2 < maxAngleY)))
                    yMax = p0.Y > p1.Y ? p0.Y : p1.Y;

                return new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
            }
        }

        public static Rect3D GetEllipseArcBoundingBox(dvec3 startPoint, dvec3 center, double sweepAngle, double phi,
                                                      double aspectRatio, dmat4 transformation, bool isHelix = false)
        {
            double startAngle;
            Rect3D rectangle3D;
            // Holds the four extreme angles in [0, 2π] plus copies shifted by -2π, -4π and +2π,
            // together spanning -4π to 4π.
            double[] extremesAngles = new double[16];

            double xMin, xMax, yMin, yMax;

            double width, height, startAngle_;

            dvec3 transfStartPoint, e1;

            ConvertParameters2DWithCorr(startPoint, center, phi, aspectRatio, out width, out height, out startAngle_);

            // startAngle now holds the end parameter, start plus sweep. A negative sweep makes it
            // smaller than startAngle_, which the swap below handles.
            startAngle = startAngle_ + sweepAngle;
            transfStartPoint = Utils.TransformPoint(startPoint, transformation, true);

            dvec3 transfCenter, direction1, direction2;
            double xAxisAngle;
            double r1, r2;
            double zMin, zMax, zDelta;

            transfCenter = Utils.TransformPoint(center, transformation, true);
            // The transformed images of parameters 0 and π/2, taken from the transformed center,
            // give the axis directions after transformation. Their lengths become r1 and r2, and
            // the first one's xy angle becomes the rotation.
            direction1 = Utils.TransformPoint(Utils.EvaluateEllipse2D(center, width, height, phi, 0), transformation, true) - transfCenter;
            direction2 = Utils.TransformPoint(Utils.EvaluateEllipse2D(center, width, height, phi, Math.PI / 2), transformation, true) - transfCenter;
            xAxisAngle = Math.Atan2(direction1.y, direction1.x);

            // A transform with a negative determinant reverses orientation, so the rotation angle
            // is negated.
            if (transformation.Determinant < 0) xAxisAngle *= -1;

            r1 = direction1.Length;
            r2 = direction2.Length;

            // Oriented Ellipse extreme points method
            GetEllipseExtremeAngles(r1, r2, xAxisAngle, extremesAngles);

            // Move extreme points in both directions (of multiple of 2PI)
            for (int i = 0; i < 4; i++) extremesAngles[i + 4] = extremesAngles[i] - 2 * Math.PI;
            for (int i = 0; i < 4; i++) extremesAngles[i + 8] = extremesAngles[i] - 4 * Math.PI;
            for (int i = 0; i < 4; i++) extremesAngles[i + 12] = extremesAngles[i] + 2 * Math.PI;

            // Orders the range so that startAngle_ ≤ startAngle. For example, start 1 with sweep
            // -2 becomes the range -1 to 1.
            if (startAngle_ > startAngle) Swap(ref startAngle_, ref startAngle);

            var minPtX = Utils.TransformPoint(Utils.EvaluateEllipse2D(center, width, height, phi, startAngle_), transformation, true);
            var maxPtX = Utils.TransformPoint(Utils.EvaluateEllipse2D(center, width, height, phi, startAngle), transformation, true);

            xMin = minPtX.x < maxPtX.x ? minPtX.x : maxPtX.x;
            xMax = minPtX.x > maxPtX.x ? minPtX.x : maxPtX.x;
            yMin = minPtX.y < maxPtX.y ? minPtX.y : maxPtX.y;
            yMax = minPtX.y > maxPtX.y ? minPtX.y : maxPtX.y;

            // Update bounding box if extreme points are in sweeping angle
            for (int i = 0; i < 16; i++)
            {
                // Comparisons are strict, because an extreme exactly at an endpoint is already in
                // the endpoint box.
                if (extremesAngles[i] > startAngle_ && extremesAngles[i] < startAngle)
                {
                    e1 = Utils.TransformPoint(Utils.EvaluateEllipse2D(center, width, height, phi, extremesAngles[i]), transformation, true);
                    xMin = e1.x < xMin ? e1.x : xMin;
                    xMax = e1.x > xMax ? e1.x : xMax;
                    yMin = e1.y < yMin ? e1.y : yMin;
                    yMax = e1.y > yMax ? e1.y : yMax;
                }
            }

            // The z range spans the transformed start point and center. Only helix arcs get that
            // depth; other arcs are flat at zMin.
            zMin = Math.Min(transfStartPoint.z, transfCenter.z);
            zMax = Math.Max(transfStartPoint.z, transfCenter.z);
            zDelta = isHelix ? zMax - zMin : 0;

            rectangle3D = new Rect3D(xMin, yMin, zMin, xMax - xMin, yMax - yMin, zDelta);

            return rectangle3D;
        }

        /// <summary>
        /// Writes four entries into a caller-supplied array that must hold at least four. Entries 0
        /// and 1 solve dx/dt = 0 for x = a·cos t·cos phi - b·sin t·sin phi. Entries 2 and 3 solve
        /// dy/dt = 0 for y = a·cos t·sin phi + b·sin t·cos phi. Each pair is a half-turn apart and
        /// kept in [0, 2π]. With phi = 0 they are 0, π, π/2 and 3π/2, since b / 0 is infinite and
        /// Atan gives π/2.
        /// </summary>
        public static void GetEllipseExtremeAngles(double a, double b, double phi, double[] extremeAngles)
        {
            extremeAngles[0] = Math.Atan((-b) * Math.Tan(phi) / a);

            // Force value between 0 and 2PI
            extremeAngles[0] = extremeAngles[0] >= 0 ? extremeAngles[0] : extremeAngles[0] + 2 * Math.PI;

            extremeAngles[1] = extremeAngles[0] + Math.PI;

            // Force value between 0 and 2PI
            extremeAngles[1] = extremeAngles[1] <= 2 * Math.PI ? extremeAngles[1] : extremeAngles[1] - 2 * Math.PI;

            extremeAngles[2] = Math.Atan(b / (Math.Tan(phi) * a));

            // Force value between 0 and 2PI
            extremeAngles[2] = extremeAngles[2] >= 0 ? extremeAngles[2] : extremeAngles[2] + 2 * Math.PI;

            extremeAngles[3] = extremeAngles[2] + Math.PI;

            // Force value between 0 and 2PI
            extremeAngles[3] = extremeAngles[3] <= 2 * Math.PI ? extremeAngles[3] : extremeAngles[3] - 2 * Math.PI;
        }

        public static void ConvertParameters2DWithCorr(dvec3 startPoint, dvec3 center, double phi,
                                                       double aspectRatio, out double width, out double height, out double startAngle)
        {
            ConvertParameters2D(startPoint, center, phi, aspectRatio, out width, out height, out startAngle);

            startAngle = MirrorAngle(startAngle);
        }

        /// <summary>
        /// Negates the angle modulo 2π. Inputs in (-π/2, π/2) return their negation, and others
        /// return 2π minus the angle, reduced by %. Examples: 0.3 gives -0.3, -3π/4 gives 3π/4 and
        /// π/2 gives 3π/2.
        /// </summary>
        public static double MirrorAngle(double angle)
        {
            if (angle < Math.PI / 2 && angle > -Math.PI / 2)
                angle = -angle;
            else
                angle = 2 * Math.PI - angle;

            angle %= 2 * Math.PI;

            return angle;
        }
    }
}

/*
 * Computes the axis-aligned bounding box of a 3D cubic Bézier segment from its start point, two
 * control points and end point. For each axis, A, B and C give the derivative's coefficients and
 * Solve finds its real roots. Roots inside [0, 1] are then evaluated and boxed together with the
 * two endpoints.
 */
using GlmSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;

namespace OBNELIN.Marker.VectorGraphicElement
{
    internal class CubicBezier3D
    {
        /// <summary>
        /// Power-basis form of one coordinate. The values 0, 1, 1, 0 at t = 0.5 give -0.75 + 1.5 =
        /// 0.75.
        /// </summary>
        public static Func<double, double, double, double, double, double> EvaluateCubicBezier3D = (p0,p1,p2,p3, t) =>
        {
            return ((p3 - (3 * p2) + (3*p1)- p0) * Math.Pow(t, 3.0)) + ((3 * p2) - (6 * p1) + (3 * p0)) * Math.Pow(t, 2.0) + ((3 * p1) - (3 * p0)) * t + p0;
        };

        /// <summary>
        /// Coefficients of the derivative's t², t and constant terms. For the values 0, 1, 1, 0
        /// they are 0, -6 and 3.
        /// </summary>
        private static readonly Func<double, double, double, double, double> A = (p0, p1, p2, p3) => (3 * p3) - (9 * p2) + (9 * p1) - (3 * p0);
        private static readonly Func<double, double, double, double> B = (p0, p1, p2) => (6 * p2) - (12 * p1) + (6 * p0);
        private static readonly Func<double, double, double> C = (p0, p1) => (3 * p1) - (3 * p0);

        private static readonly Func<double, double, double, double> Determinant = (a, b, c) => (Math.Pow(b, 2.0)) - (4 * a * c);

        /// <summary>
        /// With a = 0 the linear root is taken, so a = 0, b = -6, c = 3 gives 0.5. If b is also
        /// zero, -c / b is infinite or NaN, and the caller's range filter drops it.
        /// </summary>
        private static readonly Func<double, double, double, double[]> Solve = (a, b, c) =>
        {
            var determinant = Determinant(a, b, c);
            if (determinant < 0)
                return Array.Empty<double>();

            if (a == 0)
                return new[] { -c / b };

            if (determinant == 0)
                return new[] { er(a, b, c, true) };

            return new[] { er(a, b, c, true), er(a, b, c, false) };
        };

        /// <summary>
        /// Quadratic formula root, using the + square-root branch when s is true and the - branch
        /// otherwise.
        /// </summary>
        internal static double er(double a_, double b_, double c_, bool s) => (-1 * b_ + Math.Sqrt(Math.Pow(b_, 2.0) - (4 * a_ * c_)) * (s ? 1 : -1)) / (2 * a_);

        public static Rect3D CubicBezierBoundingBox(dvec3 p0, dvec3 c0, dvec3 c1, dvec3 p1)
        {
            var ax = A(p0.x, c0.x, c1.x, p1.x);
            var bx = B(p0.x, c0.x, c1.x);
            var cx = C(p0.x, c0.x);

            var ay = A(p0.y, c0.y, c1.y, p1.y);
            var by = B(p0.y, c0.y, c1.y);
            var cy = C(p0.y, c0.y);

            var az = A(p0.z, c0.z, c1.z, p1.z);
            var bz = B(p0.z, c0.z, c1.z);
            var cz = C(p0.z, c0.z);

            var tx = Solve(ax, bx, cx).Where((t) => t >= 00 && t <= 01);
            var ty = Solve(ay, by, cy).Where((t) => t >= 00 && t <= 01);
            var tz = Solve(az, bz, cz).Where((t) => t >= 00 && t <= 01);

            List<dvec3> list = new List<dvec3>(2) { p0, p1 };

            // Union drops parameters found on more than one axis, so each extreme point is added
            // once.
            foreach (var t in tx.Union(ty).Union(tz))
            {
                var x = EvaluateCubicBezier3D(p0.x, c0.x, c1.x, p1.x, t);
                var y = EvaluateCubicBezier3D(p0.y, c0.y, c1.y, p1.y, t);
                var z = EvaluateCubicBezier3D(p0.z, c0.z, c1.z, p1.z, t);

                list.Add(new dvec3(x, y, z));
            }

            // Compute bounding volume
            var minX = double.MaxValue;
            var minY = double.MaxValue;
            var minZ = double.MaxValue;
            var maxX = double.MinValue;
            var maxY = double.MinValue;
            var maxZ = double.MinValue;

            // The list always holds p0 and p1, so every sentinel is replaced.
            foreach (var item in list)
            {
                minX = Math.Min(item.x, minX);
                minY = Math.Min(item.y, minY);
                minZ = Math.Min(item.z, minZ);

                maxX = Math.Max(item.x, maxX);
                maxY = Math.Max(item.y, maxY);
                maxZ = Math.Max(item.z, maxZ);
            }

            return new Rect3D(minX, minY, minZ, maxX - minX, maxY - minY, maxZ - minZ);
        }

        /// <summary>
        /// For x and y only, takes the larger squared value of three times each control point's
        /// offset from the chord point at one or two thirds, and adds the two. A result of 0 means
        /// both control points sit on those chord points.
        /// </summary>
        public double Flatness(dvec3 p0, dvec3 c0, dvec3 c1, dvec3 p1)
        {
            double ux = Math.Pow(3.0 * c0.x - 2.0 * p0.x - p1.x, 2.0);
            double uy = Math.Pow(3.0 * c0.y - 2.0 * p0.y - p1.y, 2.0);
            double vx = Math.Pow(3.0 * c1.x - 2.0 * p1.x - p0.x, 2.0);
            double vy = Math.Pow(3.0 * c1.y - 2.0 * p1.y - p0.y, 2.0);

            if (ux < vx)
            {
                ux = vx;
            }
            if (uy < vy)
            {
                uy = vy;
            }

            return ux + uy;
        }
    }
}

/*
 * Computes the axis-aligned bounding box of a 3D quadratic Bézier segment. For each axis, the
 * parameter where that coordinate's derivative vanishes is found, clamped to the segment and
 * evaluated on all three axes. Those three points and both endpoints are folded into a Rect3D.
 */
using GlmSharp;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Media3D;

namespace OBNELIN.Marker.VectorGraphicElement
{
    internal class QuadraticBezier3D
    {
        // is to prevent division by ZERO in calculation of bezier derivative.
        public static double Epsilon { get; set; } = 1E-06;

        /// <summary>
        /// Bernstein form with p0 and p2 as ends and c0 as control. The values 0, 2, 0 at t = 0.5
        /// give 2·2·0.5·0.5 = 1.
        /// </summary>
        public static double EvaluateQuadraticBezier3D(double p0, double c0, double p2, double t) => (p0 * Math.Pow(1 - t, 2)) + (c0 * (2 * t) * (1 - t)) + (p2 * Math.Pow(t, 2));

        private static double AvoidDivisionByZero(double v) { return v == 0 ? Epsilon : v; }

        /// <summary>
        /// A parameter outside [0, 1] becomes 0, which evaluates to p0, a point already in the
        /// list.
        /// </summary>
        private static double CheckBezierInterval(double t) { return t > 1 || t < 0 ? 0 : t; }

        public static Rect3D QuadraticBezierBoundingBox(dvec3 p0, dvec3 c0, dvec3 p1)
        {
            // Setting the derivative 2[(c0 - p0) + t(p0 - 2c0 + p1)] to zero gives t = (p0 - c0) /
            // sub, so 0, 2, 0 gives -2 / -4 = 0.5. A zero sub becomes Epsilon, which makes t very
            // large unless p0 equals c0, and the interval check then maps it to 0.
            double subX = p0.x - 2 * c0.x + p1.x;
            double subY = p0.y - 2 * c0.y + p1.y;
            double subZ = p0.z - 2 * c0.z + p1.z;

            subX = AvoidDivisionByZero(subX);
            subY = AvoidDivisionByZero(subY);
            subZ = AvoidDivisionByZero(subZ);

            double tx = ((p0.x - c0.x) / (subX));
            double ty = ((p0.y - c0.y) / (subY));
            double tz = ((p0.z - c0.z) / (subZ));

            tx = CheckBezierInterval(tx);
            ty = CheckBezierInterval(ty);
            tz = CheckBezierInterval(tz);

            List<dvec3> list = new List<dvec3>(2) { p0, p1 };

            // Each extremum parameter is evaluated on all three axes, because the extreme point of
            // one axis still contributes its other coordinates.
            double x = EvaluateQuadraticBezier3D(p0.x, c0.x, p1.x, tx);
            double y = EvaluateQuadraticBezier3D(p0.y, c0.y, p1.y, tx);
            double z = EvaluateQuadraticBezier3D(p0.z, c0.z, p1.z, tx);
            list.Add(new dvec3(x, y, z));

            x = EvaluateQuadraticBezier3D(p0.x, c0.x, p1.x, ty);
            y = EvaluateQuadraticBezier3D(p0.y, c0.y, p1.y, ty);
            z = EvaluateQuadraticBezier3D(p0.z, c0.z, p1.z, ty);
            list.Add(new dvec3(x, y, z));

            x = EvaluateQuadraticBezier3D(p0.x, c0.x, p1.x, tz);
            y = EvaluateQuadraticBezier3D(p0.y, c0.y, p1.y, tz);
            z = EvaluateQuadraticBezier3D(p0.z, c0.z, p1.z, tz);
            list.Add(new dvec3(x, y, z));

            // Compute bounding volume
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double minZ = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            double maxZ = double.MinValue;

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
    }
}

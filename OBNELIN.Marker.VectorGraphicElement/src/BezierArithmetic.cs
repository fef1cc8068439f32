using System;

using GlmSharp;

using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;

namespace OBNELIN.Marker.VectorGraphicElement
{
    /// <summary>
    /// Provides functions to do arithmetic with Bezier curves.
    /// </summary>
    public static class BezierArithmetic
    {
        /// <summary>
        /// These matrices are mathematically defined by the following:
        ///
        /// (1 -3 3 -1
        /// 0 3 -6 3
        /// 0 0 3 -3
        /// 0 0 0 1)
        /// </summary>
        private static readonly dmat4 _cubicMatrix = new dmat4(
            new dvec4(1, -3, 3, -1),
            new dvec4(0, 3, -6, 3),
            new dvec4(0, 0, 3, -3),
            new dvec4(0, 0, 0, 1));

        /// <summary>
        /// These matrices are mathematically defined by the following:
        ///
        /// (1 -2 1
        /// 0 2 -2
        /// 0 0 1)
        /// </summary>
        private static readonly dmat3 _quadraticMatrix = new dmat3(
            new dvec3(1, -2, 1),
            new dvec3(0, 2, -2),
            new dvec3(0, 0, 1));

        /// <summary>
        /// Calculates the points of a split from a quadratic Bezier curve.
        /// </summary>
        /// <param name="t">The t value where the split should be made.</param>
        /// <param name="p1">The first 3D point that defines the source curve.</param>
        /// <param name="p2">The second 3D point that defines the source curve.</param>
        /// <param name="p3">The third 3D point that defines the source curve.</param>
        /// <param name="p1Split">An array that is always of length 2 with the two points of the new curve.</param>
        /// <param name="p2Split">An array that is always of length 2 with the two points of the new curve.</param>
        /// <param name="p3Split">An array that is always of length 2 with the two points of the new curve.</param>
        public static void SplitQuadratic(
            double t,
            dvec3 p1, dvec3 p2, dvec3 p3,

            out dvec3[] p1Split, out dvec3[] p2Split, out dvec3[] p3Split)
        {
            dvec3 a = p1;
            // De Casteljau split: (t-1)*p1 subtracted equals (1-t)*p1 added, so b is the lerp
            // p1→p2 at t. Example: t=0.5 gives b=(p1+p2)/2.
            dvec3 b = (t * p2) - ((t - 1) * p1);
            // c is the curve point at t and is shared as the end of the left curve and the start
            // of the right one (d).
            dvec3 c = (t * t * p3) - (2 * t * (t - 1) * p2) + (Math.Pow(t - 1, 2) * p1);

            dvec3 d = c;
            dvec3 e = (t * p3) - ((t - 1) * p2);
            dvec3 f = p3;

            // Index 0 of each array belongs to the left curve and index 1 to the right curve.
            p1Split = new dvec3[] { a, d };
            p2Split = new dvec3[] { b, e };
            p3Split = new dvec3[] { c, f };
        }

        /// <summary>
        /// Calculates the points of a split from a cubic Bezier curve.
        /// </summary>
        /// <param name="t">The t value where the split should be made.</param>
        /// <param name="p1">The first 3D point that defines the source curve.</param>
        /// <param name="p2">The second 3D point that defines the source curve.</param>
        /// <param name="p3">The third 3D point that defines the source curve.</param>
        /// <param name="p4">The fourth 3D point that defines the source curve.</param>
        /// <param name="p1Split">An array that is always of length 2 with the two points of the new curve.</param>
        /// <param name="p2Split">An array that is always of length 2 with the two points of the new curve.</param>
        /// <param name="p3Split">An array that is always of length 2 with the two points of the new curve.</param>
        /// <param name="p4Split">An array that is always of length 2 with the two points of the new curve.</param>
        public static void SplitCubic(
            double t,
            dvec3 p1, dvec3 p2, dvec3 p3, dvec3 p4,

            out dvec3[] p1Split, out dvec3[] p2Split, out dvec3[] p3Split, out dvec3[] p4Split)
        {
            dvec3 a = p1;
            // Same lerp pattern as the quadratic split; b, c and d are the left curve, d, f, g and
            // h the right one, with d the curve point at t.
            dvec3 b = (t * p2) - ((t - 1) * p1);
            dvec3 c = (t * t * p3) - (2 * t * (t - 1) * p2) + (Math.Pow(t - 1, 2) * p1);
            dvec3 d = (Math.Pow(t, 3) * p4) - (3 * Math.Pow(t, 2) * (t - 1) * p3) + (3 * t * Math.Pow(t - 1, 2) * p2) - (Math.Pow(t - 1, 3) * p1);

            dvec3 e = d;
            // f is the quadratic De Casteljau level over p2..p4, the mirror of c.
            dvec3 f = (t * t * p4) - (2 * t * (t - 1) * p3) + (Math.Pow(t - 1, 2) * p2);
            dvec3 g = (t * p4) - ((t - 1) * p3);
            dvec3 h = p4;

            p1Split = new dvec3[] { a, e };
            p2Split = new dvec3[] { b, f };
            p3Split = new dvec3[] { c, g };
            p4Split = new dvec3[] { d, h };
        }

        /// <summary>
        /// Splits a <see cref="BaseMetafileCommand"/> at a given t value unless it is a horizontal or vertical line.
        /// </summary>
        /// <param name="t">The t value where the split should be made.</param>
        /// <param name="command">The command to split.</param>
        /// <param name="left">The command split to the left of t.</param>
        /// <param name="right">The command split to the right of t.</param>
        public static void SplitMetafileCommand(double t, BaseMetafileCommand command, out BaseMetafileCommand left, out BaseMetafileCommand right)
        {
            // Compares against a NaN vector; if dvec3 equality follows IEEE comparison, NaN never
            // equals NaN and this check never fires.
            if (command.SegmentEndPointPair.Item1 == dvec3.NaN) throw new Exception("Start point of the command to split must be set.");

            switch (command)
            {
                case QuadraticCurveToMetafileCommand curve:
                    // The start point comes from SegmentEndPointPair.Item1, since curve commands
                    // only store control and end points.
                    SplitQuadratic(t, command.SegmentEndPointPair.Item1, curve.ControlPoint, curve.EndPoint,
                        out var p1Split, out var p2Split, out var p3Split);

                    left = new QuadraticCurveToMetafileCommand
                    {
                        ControlPoint = p2Split[0],
                        EndPoint = p3Split[0],
                        SegmentEndPointPair = (p1Split[0], p3Split[0])
                    };
                    right = new QuadraticCurveToMetafileCommand
                    {
                        ControlPoint = p2Split[1],
                        EndPoint = p3Split[1],
                        SegmentEndPointPair = (p1Split[1], p3Split[1])
                    };
                    break;
                case CubicCurveToMetafileCommand curve:
                    SplitCubic(t, command.SegmentEndPointPair.Item1, curve.FirstControlPoint, curve.SecondControlPoint, curve.EndPoint,
                        out var p1Split2, out var p2Split2, out var p3Split2, out var p4Split2);

                    left = new CubicCurveToMetafileCommand
                    {
                        FirstControlPoint = p2Split2[0],
                        SecondControlPoint = p3Split2[0],
                        EndPoint = p4Split2[0],
                        SegmentEndPointPair = (p1Split2[0], p4Split2[0])
                    };
                    right = new CubicCurveToMetafileCommand
                    {
                        FirstControlPoint = p2Split2[1],
                        SecondControlPoint = p3Split2[1],
                        EndPoint = p4Split2[1],
                        SegmentEndPointPair = (p1Split2[1], p4Split2[1])
                    };
                    break;
                default:
                    throw new ArgumentException($"Not supported command type: {command.GetType()}");
            }
        }

        /// <summary>
        /// Splits a <see cref="BaseMetafileCommand"/> at a given length from the beginning using delta as the desired accuracy.
        /// </summary>
        /// <param name="length">The length where the split should be made.</param>
        /// <param name="command">The command to split.</param>
        /// <param name="transformation">The transformation to apply to the command to determine length.
        /// Only supports quadratic and cubic curve to commands.</param>
        /// <param name="delta">The desired accuracy. Can not be negative.</param>
        /// <param name="left">The command split to the left of t.</param>
        /// <param name="right">The command split to the right of t.</param>
        public static void SplitMetafileCommandByLength(double length, BaseMetafileCommand command, dmat4 transformation, double delta,
            out BaseMetafileCommand left, out BaseMetafileCommand right)
        {
            BaseMetafileCommand transformed = null;

            switch (command)
            {
                case QuadraticCurveToMetafileCommand curve:
                    // The endpoint is transformed once and reused for both EndPoint and the
                    // segment pair so they stay identical.
                    dvec3 endpoint = Utils.TransformPoint(curve.EndPoint, transformation, false);

                    transformed = new QuadraticCurveToMetafileCommand
                    {
                        ControlPoint = Utils.TransformPoint(curve.ControlPoint, transformation, false),
                        EndPoint = endpoint,
                        SegmentEndPointPair = (Utils.TransformPoint(command.SegmentEndPointPair.Item1, transformation, false), endpoint)
                    };
                    break;
                case CubicCurveToMetafileCommand curve:
                    dvec3 endpoint2 = Utils.TransformPoint(curve.EndPoint, transformation, false);

                    transformed = new CubicCurveToMetafileCommand
                    {
                        FirstControlPoint = Utils.TransformPoint(curve.FirstControlPoint, transformation, false),
                        SecondControlPoint = Utils.TransformPoint(curve.SecondControlPoint, transformation, false),
                        EndPoint = endpoint2,
                        SegmentEndPointPair = (Utils.TransformPoint(command.SegmentEndPointPair.Item1, transformation, false), endpoint2)
                    };
                    break;
            }

            // If null, command is not curve.
            if (transformed == null)
            {
                throw new ArgumentException($"Not supported command type: {command.GetType()}");
            }

            // Gets the t value the curve should be split at.
            double t = GetTFromLength(length, transformed, delta);

            // Splits the transformed curve.
            SplitMetafileCommand(t, transformed, out left, out right);

            // The split metafile commands were split in view coordinates, not in the original coordinates.
            // We need to transform them back.
            dmat4 inverted = transformation.Inverse;

            // Relies on left and right having the same PointCount, which holds because both halves
            // are of the same curve type.
            for (int i = 0; i < left.PointCount; i++)
            {
                left[i] = Utils.TransformPoint(left[i], inverted, false);
                right[i] = Utils.TransformPoint(right[i], inverted, false);
            }

            // Fixes the segment endpoint pairs.
            dvec3 convertToInput = Utils.TransformPoint(left.SegmentEndPointPair.Item2, inverted, false);

            left.SegmentEndPointPair = (command.SegmentEndPointPair.Item1, convertToInput);
            right.SegmentEndPointPair = (convertToInput, command.SegmentEndPointPair.Item2);
        }

        /// <summary>
        /// Returns the length of a curve
        /// </summary>
        /// <param name="command">The curve command to check.</param>
        /// <param name="segments">The minimum number of segments the curve length is determined from
        /// Higher yields better results.</param>
        /// <returns>The length.</returns>
        public static double GetLength(BaseMetafileCommand command, int segments = 10)
        {
            return GetLengthAt(1.0, command, segments);
        }

        /// <summary>
        /// Gets the length of a command at t.
        /// </summary>
        /// <param name="z">The t value to check the length until.</param>
        /// <param name="command">The command to check.</param>
        /// <param name="segments">The minimum number of segments the curve length is determined from
        /// Higher yields better results.</param>
        /// <returns>The length until t.</returns>
        public static double GetLengthAt(double z, BaseMetafileCommand command, int segments = 10)
        {
            if (command.SegmentEndPointPair.Item1 == dvec3.NaN) throw new Exception("Start point of the command must be set.");

            // Despite its name, length is the step in t. Example: z=0.5 with 10 segments steps t
            // by 0.05; the sum of chords is a lower bound that improves as segments grow.
            double length = z / segments;
            // Chords start at the segment start point, which matches GetPoint(0) for both curve
            // types.
            dvec3 prev = command.SegmentEndPointPair.Item1;
            double sum = 0;

            for (int i = 1; i <= segments; i++)
            {
                dvec3 curr = GetPoint(i * length, command);

                sum += (curr - prev).Length;

                prev = curr;
            }

            return sum;
        }

        /// <summary>
        /// Gets a 3D point from a <see cref="BaseMetafileCommand"/> at a t value.
        /// </summary>
        /// <param name="t">The t value to get the point at.</param>
        /// <param name="command">The command to find a 3D point in.</param>
        /// <returns>A 3D point.</returns>
        public static dvec3 GetPoint(double t, BaseMetafileCommand command)
        {
            if (command.SegmentEndPointPair.Item1 == dvec3.NaN) throw new Exception("Start point of the command must be set.");

            switch (command)
            {
                case QuadraticCurveToMetafileCommand curve:
                    return GetPointQuadratic(t, command.SegmentEndPointPair.Item1, curve.ControlPoint, curve.EndPoint);
                case CubicCurveToMetafileCommand curve:
                    return GetPointCubic(t, command.SegmentEndPointPair.Item1, curve.FirstControlPoint, curve.SecondControlPoint, curve.EndPoint);
                default:
                    throw new ArgumentException($"Not supported command type: {command.GetType()}");
            }
        }

        /// <summary>
        /// Gets a 3D point located on a quadratic bezier curve defined by the parameters at t.
        /// </summary>
        /// <param name="t">The t value to get the point from.</param>
        /// <param name="p1">The first 3D point that defines the curve.</param>
        /// <param name="p2">The second 3D point that defines the curve.</param>
        /// <param name="p3">The third 3D point that defines the curve.</param>
        /// <returns>A 3D point.</returns>
        public static dvec3 GetPointQuadratic(double t, dvec3 p1, dvec3 p2, dvec3 p3)
        {
            // Power basis [1,t,t²] times the Bernstein matrix times the control coordinates gives
            // one coordinate per pass. Example: t=0 yields p1 and t=1 yields p3.
            dvec3 tValue = new dvec3(1, t, t * t);
            double[] c = new double[3];

            for (int i = 0; i < 3; i++)
            {
                // Each pass builds the vector from one axis (x, y, then z) of the three control
                // points.
                dvec3 p = new dvec3(p1[i], p2[i], p3[i]);
                c[i] = dvec3.Dot(tValue, _quadraticMatrix * p);
            }

            return new dvec3(c);
        }

        /// <summary>
        /// Gets a 3D poin located on a cubic bezier curve defined by the parameters t.
        /// </summary>
        /// <param name="t">The t value to get the point from.</param>
        /// <param name="p1">The first 3D point that defines the curve.</param>
        /// <param name="p2">The second 3D point that defines the curve.</param>
        /// <param name="p3">The third 3D point that defines the curve.</param>
        /// <param name="p4">The fourth 3D point that defines the curve.</param>
        /// <returns>A 3D point.</returns>
        public static dvec3 GetPointCubic(double t, dvec3 p1, dvec3 p2, dvec3 p3, dvec3 p4)
        {
            // The same scheme as the quadratic with [1,t,t²,t³] and the cubic Bernstein matrix;
            // t=0 yields p1 and t=1 yields p4.
            dvec4 tValue = new dvec4(1, t, t * t, Math.Pow(t, 3));
            double[] c = new double[3];

            for (int i = 0; i < 3; i++)
            {
                dvec4 p = new dvec4(p1[i], p2[i], p3[i], p4[i]);
                c[i] = dvec4.Dot(tValue, _cubicMatrix * p);
            }

            return new dvec3(c);
        }

        /// <summary>
        /// Returns the t value that is associated with the position on the curve at a length from the start.
        /// This method divides the curve into segments and measures the length of those segments. This means
        /// that the higher the accuracy, the lower the performance. When a division results in a length shorter
        /// than the wanted length, the length of the last division becomes the new denominator, and the process
        /// is repeated. Thus, it is recommended that the denominator is a positive number not higher than 1.
        /// </summary>
        /// <param name="length">The legnth from the start of the curve.</param>
        /// <param name="command">The command to check.</param>
        /// <param name="delta">The desired accuracy. Should be below 1.</param>
        /// <returns>A t value.</returns>
        public static double GetTFromLength(double length, BaseMetafileCommand command, double delta)
        {
            // Zero is accepted and is reached by bisecting toward t=0.
            if (length < 0) throw new ArgumentException("Length must be positive");

            // Number of segments is arbitraily set, since there is no "perfect" choice for the minimum.
            int segments = 100;

            // Measured at the same 100 segments used in the search, so lengths compared in the
            // loop are consistent with this maximum.
            double maxLength = GetLengthAt(1.0, command, segments);

            if (maxLength < length) throw new ArgumentException("Curve is shorter than the specified length.");

            // Bisection on t: the step halves each pass (0.25, 0.125, ...), so t stays within
            // (0,1) and its change shrinks toward zero.
            double t = 0.5;

            int i = 1;

            // Assumes t will always be positive.
            while (true)
            {
                double curr = GetLengthAt(t, command, segments);

                // Stops only when within delta; with delta at or below zero, or a target the
                // doubles cannot reach, the loop never ends since there is no iteration limit.
                if (Math.Abs(length - curr) <= delta) break;

                // After about 1075 passes the step underflows to 0 and t stops changing, so exit
                // still depends on reaching delta.
                double next = Math.Pow(2, -(++i));

                if (curr > length) t -= next;
                else t += next;
            };

            return t;
        }
    }
}

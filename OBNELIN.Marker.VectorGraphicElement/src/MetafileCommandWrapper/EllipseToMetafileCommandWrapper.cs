/*
 * Turns an elliptical arc command into Skia arc segments plus an end arrow and corner data.
 * AddToPath applies offsets, flips the angles under a mirroring transform, gets the scaled radii
 * and axis rotation from EllipseArithmetic and draws SVG-style ArcTo segments, splitting a full
 * turn into two halves. CalculateArrows and CalculateSharpCorners use the command's unshifted
 * points mapped by trafo.
 */
using System;
using System.Collections.Generic;
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.Shared;
using SkiaSharp;
using static System.Math;

namespace OBNELIN.Marker.VectorGraphicElement.MetafileCommandWrapper
{
    internal class EllipseToMetafileCommandWrapper : BaseMetafileCommandWrapper
    {
        public EllipseToMetafileCommand EllipseToMetafileCommand => (EllipseToMetafileCommand)this.MetafileCommand;

        public override void AddToPath(SKPath path, dmat4 trafo, dvec2 scale, double rotation, IDictionary<int, dvec3> offsetMap)
        {
            dvec3 p = EllipseToMetafileCommand.CenterPoint;
            // Offset keys: 0 shifts the center, 2 adds its x component to the sweep angle in
            // radians, and 4 shifts the start point.
            if (offsetMap != null && offsetMap.ContainsKey(0))
                p += offsetMap[0];
            dvec3 q = EllipseToMetafileCommand.SegmentEndPointPair.Item2;
            if (offsetMap != null && offsetMap.ContainsKey(1))
                q += offsetMap[1];
            double r = EllipseToMetafileCommand.SweepAngle;
            if (offsetMap != null && offsetMap.ContainsKey(2))
                r += offsetMap[2].x;
            dvec3 s = EllipseToMetafileCommand.SegmentEndPointPair.Item1;
            if (offsetMap != null && offsetMap.ContainsKey(4))
                s += offsetMap[4];
            double t = EllipseToMetafileCommand.OrientationAngle;

            // A negative determinant means trafo mirrors the drawing and reverses the turning
            // direction, so sweep and orientation change sign to keep the arc on its side.
            if (trafo.Determinant < 0)
            {
                r *= -1;
                t *= -1;
            }

            SKPoint center = this.TransformPointDelegate(p);
            // The first call gives radii and axis rotation for the given scale and its returned
            // point is dropped; the second, with unit scale, gives the untransformed end point,
            // which then goes through TransformPointDelegate like the center.
            EllipseArithmetic.CalcScaledEllipsesEndpoint(s, p, t, r, EllipseToMetafileCommand.AxesRatio, scale, out double rx, out double ry, out double rot);
            dvec3 endPoint = EllipseArithmetic.CalcScaledEllipsesEndpoint(s, p, t, r, EllipseToMetafileCommand.AxesRatio, dvec2.Ones, out double _, out double _, out double _);
            SKPoint endPointScaled = this.TransformPointDelegate(endPoint);

            // Despite its name this is the ellipse's x-axis rotation in degrees for ArcTo, negated
            // together with the extra rotation.
            double sweepDeg = -(rot + rotation).ToDegree();
            bool circle = false;
            SKPathDirection direction = r >= 0 ? SKPathDirection.CounterClockwise : SKPathDirection.Clockwise;
            // An arc whose start and end coincide draws nothing, so a sweep within Delta of a full
            // turn is drawn as two halves through the point opposite the start across the center.
            if (Abs(r) >= 2 * PI - Delta)
            {
                circle = true;
                SKPoint startPoint = this.TransformPointDelegate(s);
                dvec2 halfCircleEndPoint = center.ToDvec2() * 2 - startPoint.ToDvec2();
                path.ArcTo(
                                (float)rx, (float)ry, (float)sweepDeg,
                                Abs(r) > PI ? SKPathArcSize.Large : SKPathArcSize.Small,
                                direction,
                                (float)halfCircleEndPoint.x, (float)halfCircleEndPoint.y);
                path.ArcTo(
                                (float)rx, (float)ry, (float)sweepDeg,
                                Abs(r) > PI ? SKPathArcSize.Large : SKPathArcSize.Small,
                                direction,
                                startPoint.X, startPoint.Y);
            }

            int sign = Math.Sign(r);
            // Only the sweep beyond whole turns remains: r = 2π + 0.5 gives 0.5, r = 2π gives 0
            // and no third arc, and the Delta shift makes a sweep just under a full turn count as
            // zero too.
            double test = circle ? ((r + sign * Delta) % (2 * PI)) - sign * Delta : r;
            if (Abs(test) >= Delta)
                path.ArcTo(
                                (float)rx, (float)ry, (float)sweepDeg,
                                Abs(test) > PI ? SKPathArcSize.Large : SKPathArcSize.Small,
                                direction,
                                endPointScaled.X, endPointScaled.Y);
        }

        protected override void CalculateArrows(dmat4 trafo)
        {
            dvec2 transformedEndPoint = Utils.TransformPoint(EllipseToMetafileCommand.SegmentEndPointPair.Item2, trafo).xy;
            dvec2 transformedStartPoint = Utils.TransformPoint(EllipseToMetafileCommand.CenterPoint, trafo).xy;
            int det = trafo.Determinant >= 0 ? 1 : -1;
            dvec2 angle;
            angle = transformedEndPoint - transformedStartPoint;
            angle = angle.Normalized;
            // A quarter turn of the center-to-end radius gives the end tangent; sweep sign and
            // mirroring pick the side, and a zero sweep leaves the radius unrotated.
            angle = angle.Rotated(PI / 2 * det * Math.Sign(EllipseToMetafileCommand.SweepAngle));
            this.Arrows.Add((transformedEndPoint, angle.Normalized));
        }

        protected override void CalculateSharpCorners(dmat4 trafo)
        {
            (double? commandStartHeading, double? commandEndHeading) = Utils.GetCommandHeading(this.MetafileCommand, trafo);
            dvec2 transformedStartPoint = Utils.TransformPoint(EllipseToMetafileCommand.SegmentEndPointPair.Item1, trafo).xy;
            this.SharpCornersTuple.Item1.Add((commandStartHeading.Value, transformedStartPoint));
            this.SharpCornersTuple = (this.SharpCornersTuple.Item1, commandEndHeading.Value);
        }
    }
}

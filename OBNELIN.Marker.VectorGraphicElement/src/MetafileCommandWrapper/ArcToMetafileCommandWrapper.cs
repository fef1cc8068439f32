using System;
using System.Collections.Generic;
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using SkiaSharp;

namespace OBNELIN.Marker.VectorGraphicElement.MetafileCommandWrapper;

/// <summary>
/// Implements the appending of a arc segment that has been defined by an <see cref="ArcToMetafileCommand"/> command.
/// </summary>
internal class ArcToMetafileCommandWrapper : BaseMetafileCommandWrapper
{
    #region Private Variables

    /// <summary>
    /// Use a new way of calculation the arc thumb.
    /// </summary>
    private readonly bool _newArcThumb = true;

    #endregion

    #region Properties

    /// <summary>
    /// The cast throws if a different command type was assigned to this wrapper.
    /// </summary>
    public ArcToMetafileCommand ArcToMetafileCommand => (ArcToMetafileCommand)MetafileCommand;

    #endregion

    #region Methods

    /// <summary>
    /// offsetMap keys in use are 0 for the center offset, 1 for the end offset, 2 for the angle
    /// offset in x, 3 for the arc thumb position and 4 for the start offset. Keys 0 and 2 are
    /// written back here.
    /// </summary>
    public override void AddToPath(SKPath path, dmat4 trafo, dvec2 scale, double rotation, IDictionary<int, dvec3> offsetMap)
    {
        // Get the command points.
        dvec3 centerPoint = ArcToMetafileCommand.CenterPoint;
        dvec3 startPoint = ArcToMetafileCommand.SegmentEndPointPair.Item1;
        dvec3 endPoint = ArcToMetafileCommand.SegmentEndPointPair.Item2;
        double angle = ArcToMetafileCommand.Angle;

        if (offsetMap != null)
        {
            if (offsetMap.ContainsKey(0))
                centerPoint += offsetMap[0];
            if (offsetMap.ContainsKey(1))
            {
                // Test whether we have a full circle until we implemented middle point creation.
                if ((endPoint - startPoint).LengthSqr < 1 && !offsetMap.ContainsKey(4))
                    startPoint += offsetMap[1];

                endPoint += offsetMap[1];
            }
            if (offsetMap.ContainsKey(2))
                angle += offsetMap[2].x;
            if (offsetMap.ContainsKey(4))
                startPoint += offsetMap[4];

            if (_newArcThumb)
            {
                var  arcThumb = dvec3.Zero;
                if (offsetMap.ContainsKey(3))
                    arcThumb = offsetMap[3];

                // For a full circle the thumb marks the opposite side, so the center is the
                // midpoint between the end and the thumb. The z coordinate is dropped here.
                if ((startPoint - endPoint).LengthSqr < 1)
                {
                    // Its a full circle arc. So move the arc center point to the pooint that is inline with the arc thumb.
                    centerPoint = new dvec3(endPoint.xy + ((arcThumb.xy - endPoint.xy) / 2), 0);
                }
                else
                {
                    // Take the three points startPoint, endPoint and arcThumb and find the circles center point.
                    // When the points are colinear, set the center point to the middle of the start and the end point.
                    dvec2 newCenterPoint = Utils.GetCircleCenter(startPoint.xy, endPoint.xy, arcThumb.xy);
                    // Collinear points produce NaN or infinity, and the fallback uses the midpoint
                    // of the chord.
                    if (double.IsNaN(newCenterPoint.x) || double.IsNaN(newCenterPoint.y) || double.IsInfinity(newCenterPoint.x) || double.IsInfinity(newCenterPoint.y))
                        newCenterPoint = (startPoint.xy + endPoint.xy) / 2;
                    centerPoint = new dvec3(newCenterPoint, ArcToMetafileCommand.CenterPoint.z);

                    // Calculate the arc angle
                    dvec2 startVec = startPoint.xy - centerPoint.xy;
                    dvec2 endVec = endPoint.xy - centerPoint.xy;

                    dvec2 startToEnd = endPoint.xy - startPoint.xy;
                    dvec2 startToThumb = arcThumb.xy - startPoint.xy;

                    // The sign of the cross product tells which side of the chord the thumb lies
                    // on. The angle is wrapped by 2 pi so the sweep passes through the thumb.
                    double newArcAngle = endVec.Angle - startVec.Angle;

                    // Test, whether we are moving outside the other otherside of the arc and change angle sign.
                    bool isThumbLeftOf = dvec2.Cross(startToEnd, startToThumb) > 0;
                    if (newArcAngle < 0 && !isThumbLeftOf)
                        newArcAngle += 2 * Math.PI;
                    else if (newArcAngle > 0 && isThumbLeftOf)
                        newArcAngle -= 2 * Math.PI;

                    // Stores the new angle as an offset relative to the command so that callers
                    // can apply it later.
                    offsetMap[2] = new dvec3(newArcAngle - ArcToMetafileCommand.Angle);
                    angle = newArcAngle;
                }

                offsetMap[0] = centerPoint - ArcToMetafileCommand.CenterPoint;
            }
        }

        // A mirroring transform reverses the sweep direction.
        if (trafo.Determinant < 0)
            angle *= -1;

        // Build the arc from end point to end point.
        SKPoint transformedStart = TransformPointDelegate(centerPoint);
        SKPoint transformedEnd = TransformPointDelegate(endPoint);

        // Calculate the arc radius.
        double arcRadius = (centerPoint - endPoint).xy.Length;

        // Transform into world coordinates (as summary of local ones), because of the local to world transformation
        // within the arc to path command. The value will be transformed back later.
        var xVec = Utils.TransformPoint(new dvec3(arcRadius, 0, 0), UnrotatedMatrix, false).xy;
        var yVec = Utils.TransformPoint(new dvec3(0, arcRadius, 0), UnrotatedMatrix, false).xy;

        float xRad, yRad;
        switch (Projection)
        {
            case CartesianAxis.X:
                xRad = (float)Math.Abs(yVec.x);
                yRad = (float)Math.Abs(xVec.y);
                break;
            case CartesianAxis.Y:
                xRad = (float)Math.Abs(xVec.x);
                yRad = (float)Math.Abs(yVec.y);
                break;
            default:
                xRad = (float)Math.Abs(xVec.x);
                yRad = (float)Math.Abs(yVec.y);
                break;
        }

        // This value is in radiant, scaling has to happen within the path. Be sure not to scale it here.
        var angleInDegrees = -(float)((rotation / Math.PI) * 180);

        bool isFullCircle = false;
        // An angle within Delta of 2 pi or more is drawn as two half arcs, because a single ArcTo
        // cannot draw a closed circle whose start equals its end.
        if (Math.Abs(angle) >= 2 * Math.PI - Delta)
        {
            isFullCircle = true;

            // We have something that seems to be a complete circle step by step. But we have to move slightly.
            SKPoint transformedMiddle = TransformPointDelegate(startPoint);
            // The total angle is something like 2pi - epsilon, so rotate complete angle 
            // and on top again the negative sign of epsilon.
            var stepEnd = new global::GlmSharp.dvec2(transformedStart.ToDvec2()) * new global::GlmSharp.dvec2(2, 2) - transformedMiddle.ToDvec2();
            // Do the first half of the arc, until we have the start - end
            SKPathDirection sweepDirection = angle >= 0 ? SKPathDirection.CounterClockwise : SKPathDirection.Clockwise;
            path.ArcTo(xRad, yRad, angleInDegrees, SKPathArcSize.Small, sweepDirection, (float)stepEnd.x, (float)stepEnd.y);

            path.ArcTo(xRad, yRad, angleInDegrees, SKPathArcSize.Small, sweepDirection, transformedMiddle.X, transformedMiddle.Y);
        }

        int sign = Math.Sign(angle);
        double multiple = 2 * Math.PI;
        // Do angles around n * 2 pi
        double modAngle = isFullCircle ? (angle + sign * Delta) % multiple - sign * Delta : angle;
        if (Math.Abs(modAngle) >= Delta)
        {
            SKPathDirection sweepDirection = modAngle >= 0 ? SKPathDirection.CounterClockwise : SKPathDirection.Clockwise;
            // A Large arc flag is needed once the sweep exceeds pi, or SkiaSharp picks the short
            // way round.
            path.ArcTo(xRad, yRad, angleInDegrees, Math.Abs(modAngle) > Math.PI ? SKPathArcSize.Large : SKPathArcSize.Small, sweepDirection, transformedEnd.X, transformedEnd.Y);
        }
    }

    protected override void CalculateArrows(dmat4 trafo)
    {
        var endPoint = Utils.TransformPoint(ArcToMetafileCommand.SegmentEndPointPair.Item2, trafo, false).xy;
        var centerPoint = Utils.TransformPoint(ArcToMetafileCommand.CenterPoint, trafo, false).xy;

        // A mirroring transform flips the tangent direction.
        int multiplier = trafo.Determinant >= 0d ? 1 : -1;

        // Calculate the direction along the arc at its end point.
        dvec2 line, perpendicular;
        line = endPoint - centerPoint;
        // Normalize.
        line = line.Normalized;

        // Rotate by 90 degrees.
        perpendicular = line.Rotated(Math.PI / 2d * multiplier * Math.Sign(ArcToMetafileCommand.Angle));
        // Normalize.
        perpendicular = perpendicular.Normalized;

        Arrows.Add((endPoint, perpendicular));
    }

    protected override void CalculateSharpCorners(dmat4 trafo)
    {
        // Create a corner when heading changed. Save heading.
        (double? firstHeading, double? secondHeading) = Utils.GetCommandHeading(MetafileCommand, trafo);
        var point = Utils.TransformPoint(ArcToMetafileCommand.SegmentEndPointPair.Item1, trafo, false).xy;

        // Throws if GetCommandHeading returns a null heading. The end heading becomes the running
        // heading for the next command.
        SharpCornersTuple.Item1.Add((firstHeading.Value, point));
        SharpCornersTuple = (SharpCornersTuple.Item1, secondHeading.Value);
    }
    #endregion
}

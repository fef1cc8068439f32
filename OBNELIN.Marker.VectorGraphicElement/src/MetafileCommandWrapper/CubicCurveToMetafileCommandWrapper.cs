/*
 * Turns a cubic curve command into a Skia path segment plus an end arrow and corner data.
 * AddToPath shifts the three curve points by optional offsets, maps them through the inherited
 * TransformPointDelegate rather than the trafo argument, and appends a CubicTo from the path's
 * current point. CalculateArrows and CalculateSharpCorners map the command's unshifted points
 * through trafo, so offsets never reach arrows or corners.
 */
using System.Collections.Generic;
using GlmSharp;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using SkiaSharp;

namespace OBNELIN.Marker.VectorGraphicElement.MetafileCommandWrapper
{
    internal class CubicCurveToMetafileCommandWrapper : BaseMetafileCommandWrapper
    {
        public CubicCurveToMetafileCommand CubicCurveToMetafileCommand => (CubicCurveToMetafileCommand)this.MetafileCommand;

        public override void AddToPath(SKPath path, dmat4 trafo, dvec2 scale, double rotation, IDictionary<int, dvec3> offsetMap)
        {
            dvec3 p1 = CubicCurveToMetafileCommand.FirstControlPoint;
            // Offset keys are point indices: 0 moves the first control point, 1 the second and 2
            // the end point; a null map or a missing key leaves that point as stored.
            if (offsetMap != null && offsetMap.ContainsKey(0))
                p1 += offsetMap[0];
            dvec3 p2 = CubicCurveToMetafileCommand.SecondControlPoint;
            if (offsetMap != null && offsetMap.ContainsKey(1))
                p2 += offsetMap[1];
            dvec3 endPoint = CubicCurveToMetafileCommand.EndPoint;
            if (offsetMap != null && offsetMap.ContainsKey(2))
                endPoint += offsetMap[2];
            SKPoint transformedP1 = this.TransformPointDelegate(p1);
            SKPoint transformedP2 = this.TransformPointDelegate(p2);
            SKPoint transformedEndPoint = this.TransformPointDelegate(endPoint);
            path.CubicTo(transformedP1, transformedP2, transformedEndPoint);
        }

        protected override void CalculateArrows(dmat4 trafo)
        {
            // The arrow direction is the curve's end tangent, the vector from the transformed
            // second control point to the transformed end point.
            dvec2 transformedStartPoint = Utils.TransformPoint(CubicCurveToMetafileCommand.EndPoint, trafo).xy - Utils.TransformPoint(CubicCurveToMetafileCommand.SecondControlPoint, trafo).xy;
            dvec2 transformedEndPoint = Utils.TransformPoint(CubicCurveToMetafileCommand.EndPoint, trafo).xy;
            this.Arrows.Add((transformedEndPoint, transformedStartPoint.Normalized));
        }

        protected override void CalculateSharpCorners(dmat4 trafo)
        {
            (double? commandStartHeading, double? commandEndHeading) = Utils.GetCommandHeading(this.MetafileCommand, trafo);
            dvec2 transformedStartPoint = Utils.TransformPoint(CubicCurveToMetafileCommand.SegmentEndPointPair.Item1, trafo).xy;
            // Both headings must be non-null, since .Value on a null heading throws
            // InvalidOperationException.
            this.SharpCornersTuple.Item1.Add((commandStartHeading.Value, transformedStartPoint));
            this.SharpCornersTuple = (this.SharpCornersTuple.Item1, commandEndHeading.Value);
        }
    }
}

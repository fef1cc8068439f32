/*
 * Turns a quadratic curve command into a Skia QuadTo segment plus an end arrow and corner data.
 * AddToPath shifts the control and end points by optional offsets and maps them through
 * TransformPointDelegate, while arrows and corners use the unshifted points mapped by trafo.
 */
using System.Collections.Generic;
using GlmSharp;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using SkiaSharp;

namespace OBNELIN.Marker.VectorGraphicElement.MetafileCommandWrapper
{
    internal class QuadraticCurveToMetafileCommandWrapper : BaseMetafileCommandWrapper
    {
        public QuadraticCurveToMetafileCommand QuadraticCurveToMetafileCommand => (QuadraticCurveToMetafileCommand)this.MetafileCommand;

        public override void AddToPath(SKPath path, dmat4 trafo, dvec2 scale, double rotation, IDictionary<int, dvec3> offsetMap)
        {
            dvec3 p1 = QuadraticCurveToMetafileCommand.ControlPoint;
            // Offset key 0 moves the control point and key 1 the end point; a null map or missing
            // key leaves a point unchanged.
            if (offsetMap != null && offsetMap.ContainsKey(0))
                p1 += offsetMap[0];
            dvec3 endPoint = QuadraticCurveToMetafileCommand.EndPoint;
            if (offsetMap != null && offsetMap.ContainsKey(1))
                endPoint += offsetMap[1];
            SKPoint transformedP1 = this.TransformPointDelegate(p1);
            SKPoint transformedEndPoint = this.TransformPointDelegate(endPoint);
            path.QuadTo(transformedP1, transformedEndPoint);
        }

        protected override void CalculateArrows(dmat4 trafo)
        {
            // The end tangent and end point are transformed by trafo, like
            // the cubic wrapper.
            dvec2 transformedEndPoint = Utils.TransformPoint(QuadraticCurveToMetafileCommand.EndPoint, trafo).xy;
            // Despite its name this holds the end tangent, the vector from the transformed control
            // point to the transformed end point.
            dvec2 transformedStartPoint = transformedEndPoint - Utils.TransformPoint(QuadraticCurveToMetafileCommand.ControlPoint, trafo).xy;
            this.Arrows.Add((transformedEndPoint, transformedStartPoint.Normalized));
        }

        protected override void CalculateSharpCorners(dmat4 trafo)
        {
            (double? commandStartHeading, double? commandEndHeading) = Utils.GetCommandHeading(this.MetafileCommand, trafo);
            dvec2 transformedStartPoint = Utils.TransformPoint(QuadraticCurveToMetafileCommand.SegmentEndPointPair.Item1, trafo).xy;
            // Both headings from GetCommandHeading must be non-null, since .Value throws on a null
            // heading.
            this.SharpCornersTuple.Item1.Add((commandStartHeading.Value, transformedStartPoint));
            this.SharpCornersTuple = (this.SharpCornersTuple.Item1, commandEndHeading.Value);
        }
    }
}

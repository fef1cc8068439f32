/*
 * Records a laser-on command as a drill point instead of path geometry: AddToPath adds the
 * command's start point, mapped by trafo, to Drills and ignores offsets, while the arrow and
 * corner overrides add nothing.
 */
using System.Collections.Generic;
using GlmSharp;
using SkiaSharp;

namespace OBNELIN.Marker.VectorGraphicElement.MetafileCommandWrapper
{
    internal class LaserOnMetafileCommandWrapper : BaseMetafileCommandWrapper
    {
        public override void AddToPath(SKPath path, dmat4 trafo, dvec2 scale, double rotation, IDictionary<int, dvec3> offsetMap)
        {
            this.Drills.Add(Utils.TransformPoint(this.MetafileCommand.SegmentEndPointPair.Item1, trafo).xy);
        }

        protected override void CalculateArrows(dmat4 trafo)
        {

        }

        protected override void CalculateSharpCorners(dmat4 trafo)
        {

        }
    }
}

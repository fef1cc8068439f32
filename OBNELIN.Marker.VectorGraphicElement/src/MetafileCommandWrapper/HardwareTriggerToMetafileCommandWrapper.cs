/*
 * Stands for a hardware trigger command among the wrappers but adds no path geometry, arrows or
 * sharp corners, since every override is empty.
 */
using System.Collections.Generic;
using GlmSharp;
using SkiaSharp;

namespace OBNELIN.Marker.VectorGraphicElement.MetafileCommandWrapper
{
    internal class HardwareTriggerToMetafileCommandWrapper : BaseMetafileCommandWrapper
    {
        public override void AddToPath(SKPath path, dmat4 trafo, dvec2 scale, double rotation, IDictionary<int, dvec3> offsetMap)
        {

        }

        protected override void CalculateArrows(dmat4 trafo)
        {

        }

        protected override void CalculateSharpCorners(dmat4 trafo)
        {

        }
    }
}

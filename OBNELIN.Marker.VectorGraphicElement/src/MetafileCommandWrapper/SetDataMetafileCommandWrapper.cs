/*
 * Stands for a set-data command among the wrappers but contributes nothing to drawing, since its
 * path, arrow and sharp-corner overrides are all empty.
 */
using System.Collections.Generic;
using GlmSharp;
using SkiaSharp;

namespace OBNELIN.Marker.VectorGraphicElement.MetafileCommandWrapper
{
    internal class SetDataMetafileCommandWrapper : BaseMetafileCommandWrapper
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

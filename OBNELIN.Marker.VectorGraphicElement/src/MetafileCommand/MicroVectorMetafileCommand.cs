/*
 * A polyline command subtype with a step period and a vector type. The AddPoint and AddPoints
 * methods wrap the base class's add operations and cast the result back to this type, so calls can
 * be chained without a cast at the call site. ToString shows the single point's coordinates, or
 * otherwise the point count.
 */
using System;
using System.Collections.Generic;

using OBNELIN.Marker.Common;
using OBNELIN.Marker.VectorGraphicElement.GUI;

using GlmSharp;

using System.Linq;
using System.Globalization;
using OBNELIN.Marker.Assets;

namespace OBNELIN.Marker.VectorGraphicElement.MetafileCommand
{
    public class MicroVectorMetafileCommand : BasePolyLineMetafileCommand
    {
        /// <summary>
        /// The default is 10; no code in this class reads it.
        /// </summary>
        public double StepPeriod { get; set; } = 10.0;
        public MicroVectorType VectorType { get; set; } = MicroVectorType.Mark;

        /// <summary>
        /// Returns DoAddPoints' result cast to this type; the cast throws if that result is not a
        /// MicroVectorMetafileCommand.
        /// </summary>
        public MicroVectorMetafileCommand AddPoints(IEnumerable<dvec3> points) =>
            (MicroVectorMetafileCommand)DoAddPoints(points);

        public MicroVectorMetafileCommand AddPoint(dvec3 point) =>
            (MicroVectorMetafileCommand)DoAddPoint(point);

        /// <summary>
        /// With exactly one point, its coordinates appear in invariant culture; otherwise the count
        /// appears, as in "MicroVector[ Mark, 5 ]". An empty polyline shows 0.
        /// </summary>
        public override string ToString() =>
            $"MicroVector[ {VectorType}, {(Points.Count == 1 ? Points.LastOrDefault().ToString(" ", CultureInfo.InvariantCulture) : Points.Count.ToString())} ]";

        protected override (BaseMetafileCommand, BaseMetafileCommand)
            DoSplitByLength(double length, dmat4 transformation)
        {
            throw new NotImplementedException($"Split by length for {Label} is not yet implemented");
        }
    }

}

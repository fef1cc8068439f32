/*
 * Carries the options a render is drawn with: transforms, projection axis, opacity, pen set,
 * marking mode, layer filter, offsets and a bounding-box callback. It holds no logic. Unset values
 * keep the defaults given here, such as 1 for pixel scale, opacity and stroke thickness, and Z for
 * the projection.
 */
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Profile.Model;
using System.Collections.Generic;

namespace OBNELIN.Marker.VectorGraphicElement
{
    public class RenderSettings
    {
        public double PixelScale { get; set; } = 1;

        public dmat4 ModelMatrix
        {
            get;
            set;
        }

        /// <summary>
        /// Null until set, as is Rotation.
        /// </summary>
        public dvec3? Scale
        {
            get;
            set;
        }

        public dvec3? Rotation
        {
            get;
            set;
        }

        public bvec3 FlippedAxes
        {
            get;
            set;
        }

        public CartesianAxis Projection { get; set; } = CartesianAxis.Z;

        public double Opacity { get; set; } = 1;

        public bool DisplayJumps
        {
            get;
            set;
        }

        public IterationLevel IterationLevel { get; set; } = IterationLevel.Standard;

        public bool IsExecuted { get; set; } = true;

        public bool IsEditMode
        {
            get;
            set;
        }

        public PenSet PenSet
        {
            get;
            set;
        }

        public MarkingMode MarkingMode
        {
            get;
            set;
        }

        public bool IsAlternate
        {
            get;
            set;
        }

        public double StrokeThickness { get; set; } = 1;

        public double SharpCornerThreshold { get; set; }
        public IList<VectorGraphicLayer> LayerFilter { get; set; }
        /// <summary>
        /// Starts as an empty dictionary rather than null. Each key is any object, mapping ints to
        /// 3D offsets.
        /// </summary>
        public IDictionary<object, IDictionary<int, dvec3>> OffsetMap { get; set; } = new Dictionary<object, IDictionary<int, dvec3>>();
        /// <summary>
        /// Null unless a caller assigns it, as is LayerFilter.
        /// </summary>
        public System.Func<dmat4, Cuboid> GetBoundingBox { get; set; }
        public bool IgnoreNonMarked { get; set; }
        public double TrackingError { get; set; }

    }
}

/*
 * Holds the settings that every filling profile shares: the filler type that handles it, scaling,
 * padding, Clipper offset options, and whether it runs in iterations. The constructor records the
 * concrete type's full name, so the profile can be identified by its runtime type.
 */
using System;
using Clipper2Lib;

namespace OBNELIN.Marker.VectorGraphicElement.Filling
{
    public abstract class BaseFillingProfile
    {
        /// <summary>
        /// Tolerance that subclasses use to decide whether a value counts as zero.
        /// </summary>
        protected double ErrorDelta => 5e-7;

        internal string FillingProfileType { get; }

        public string Tag { get; set; }

        public abstract Type FillerType { get; }

        public double ScaleFactor { get; set; } = 100.0;

        public double Padding { get; set; } = 0.0;

        public double MiterLimit { get; set; } = 2.0;

        public double ArcTolerance { get; set; } = 100.0;

        public double NonShiftingPadding { get; set; }

        public bool IsEnabled { get; set; } = true;

        public virtual bool IsIterationBased { get; }

        public bool DoSort { get; set; } = false;

        public JoinType JoinType { get; set; } = JoinType.Miter;

        public EndType EndType { get; set; } = EndType.Polygon;

        protected BaseFillingProfile()
        {
            FillingProfileType = GetType().FullName;
            IsIterationBased = false;
        }
    }
}

/*
 * Lets line directions be compared against an angle threshold without square roots or arccosines.
 * Heading stores a direction scaled component by component, together with the squared length of
 * the unscaled vector. AngleThreshold stores the signed squared cosine of its angle and tests two
 * headings' scaled directions against it. The parameterless constructors fill both types with NaN.
 */
namespace OBNELIN.SPICE3.RTB
{
    using System;
    using System.Collections.Generic;
    using System.Numerics;
    using System.Runtime;
    using System.Runtime.CompilerServices;
    using System.Text;
    using OBNELIN.SPICE3.Utils;

    /// <summary>
    /// The heading of a line, meaning a normalized directed cosine, or a direction vector.
    /// </summary>
    internal readonly struct Heading : IEquatable<Heading>
    {
        /// <summary>
        /// The heading, scaled component-wise by the heading scale.
        /// </summary>
        public readonly Point3D Transformed;

        /// <summary>
        /// The squared length of the source heading vector before scaling.
        /// </summary>
        public readonly double UntransformedLengthSquared;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Heading()
        {
            this.Transformed = new Point3D(double.NaN, double.NaN, double.NaN);
            this.UntransformedLengthSquared = double.NaN;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Heading(Point3D heading, Point3D headingScale)
        {
            this.Transformed = headingScale * heading;
            this.UntransformedLengthSquared = heading.MagnitudeSquared;
        }

        public override string ToString() => $"Untransformed-Length: {Math.Sqrt(this.UntransformedLengthSquared)}, Transformed heading direction: {this.Transformed}.";

        #region Equatable
        public static bool operator !=(Heading left, Heading right) => !(left == right);
        public static bool operator ==(Heading left, Heading right) => left.Equals(right);
        public override int GetHashCode() => EqualityComparer<Point3D>.Default.GetHashCode(this.Transformed) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(this.UntransformedLengthSquared);
        public override bool Equals(object obj) => obj is Heading heading && this.Equals(heading);
        public bool Equals(Heading other) => EqualityComparer<Point3D>.Default.Equals(this.Transformed, other.Transformed) && EqualityComparer<double>.Default.Equals(this.UntransformedLengthSquared, other.UntransformedLengthSquared);
        #endregion
    }

    internal readonly struct AngleThreshold : IEquatable<AngleThreshold>
    {
        /// <summary>
        /// The cosine of the threshold angle multiplied by its absolute value (the signed square of the cosine).
        /// </summary>
        private readonly double Parameter;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public AngleThreshold()
        {
            this.Parameter = double.NaN;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public AngleThreshold(double angle) // NOTE Radians, not degrees, please
        {
            // NaN and negative angles give +infinity, which no heading pair reaches. Angles above
            // pi give -infinity, which any pair with non-zero scaled directions meets.
            if (!(angle >= 0)) { this.Parameter = double.PositiveInfinity; return; }
            if (!(angle <= Math.PI)) { this.Parameter = double.NegativeInfinity; return; }

            var cos = Math.Cos(angle);
            // Keeping the cosine's sign lets obtuse thresholds work. The map x to x*|x| is
            // increasing, so these values order the cosines the same way the cosines themselves
            // do.
            this.Parameter = cos * Math.Abs(cos);
        }

        /// <summary>
        /// True when the angle between the two scaled directions is at most the threshold. Dividing
        /// both sides by the squared magnitudes leaves cos*|cos| of that angle on the left, so no
        /// square root is needed. Example: a threshold of pi/3 gives 0.25. For (1,0,0) and (1,1,0)
        /// the product is 1, and 1 &gt;= 0.25 * 1 * 2, so this 45-degree pair passes.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Dominates(in Heading heading1, in Heading heading2)
        {
            var scalarProduct = heading1.Transformed.DotProduct(heading2.Transformed);
            return scalarProduct * Math.Abs(scalarProduct) >= this.Parameter * heading1.Transformed.MagnitudeSquared *  heading2.Transformed.MagnitudeSquared;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double ToRadians() => Math.Acos(this.Parameter < 0 ? -Math.Sqrt(-this.Parameter) : Math.Sqrt(this.Parameter));

        public override string ToString() => "Radians: " + this.ToRadians();

        #region Equatable
        private bool PrintMembers(StringBuilder builder) => false;

        public static bool operator !=(AngleThreshold left, AngleThreshold right) => !(left == right);

        public static bool operator ==(AngleThreshold left, AngleThreshold right) => left.Equals(right);

        public override int GetHashCode() => EqualityComparer<double>.Default.GetHashCode(this.Parameter);

        public override bool Equals(object obj) => obj is AngleThreshold threshold && this.Equals(threshold);

        public bool Equals(AngleThreshold other) => EqualityComparer<double>.Default.Equals(this.Parameter, other.Parameter);
        #endregion
    }
}

using System;

namespace OBNELIN.SPICE3.Utils
{
    /// <summary>
    /// Radian helpers.
    /// </summary>
    public static class Radian
    {
        /// <summary>
        /// Wraps an angle into [-π, π).
        /// </summary>
        public static double NormalizePlusMinusPi(double radians)
        {
            return NormalizeZeroToTwoPi(radians + Math.PI) - Math.PI;
        }

        /// <summary>
        /// Wraps an angle into [0, 2π).
        /// </summary>
        public static double NormalizeZeroToTwoPi(double radians)
        {
            double r = radians % (2 * Math.PI);
            if (r < 0)
                r += 2 * Math.PI;
            return r < 2 * Math.PI ? r : 0.0;
        }
    }

    /// <summary>
    /// An angle on the circle, kept in radians in [0, 2π); it converts to its radians.
    /// </summary>
    [Serializable]
    public struct Angle
    {
        public enum Direction
        {
            Ascending,
            Descending,
        }

        public double Radians { get; }

        Angle(double radians)
        {
            Radians = Radian.NormalizeZeroToTwoPi(radians);
        }

        public static readonly Angle PiOverTwo = new Angle(Math.PI / 2);

        public static Angle FromRadians(double radians) => new Angle(radians);

        public static implicit operator double(Angle angle) => angle.Radians;

        public static Angle operator +(Angle lhs, Angle rhs) => new Angle(lhs.Radians + rhs.Radians);

        public static Angle operator -(Angle lhs, Angle rhs) => new Angle(lhs.Radians - rhs.Radians);

        public static bool operator ==(Angle lhs, Angle rhs) => lhs.Radians == rhs.Radians;

        public static bool operator !=(Angle lhs, Angle rhs) => !(lhs == rhs);

        public override bool Equals(object obj) => obj is Angle && this == (Angle)obj;

        public override int GetHashCode() => Radians.GetHashCode();

        /// <summary>
        /// The angle halfway along the arc from this angle to other, walking in the given
        /// direction.
        /// </summary>
        public Angle MidPoint(Angle other, Direction direction)
        {
            double arc = direction == Direction.Ascending
                ? Radian.NormalizeZeroToTwoPi(other.Radians - Radians)
                : -Radian.NormalizeZeroToTwoPi(Radians - other.Radians);
            return new Angle(Radians + arc / 2);
        }

        public override string ToString() => Radians.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}

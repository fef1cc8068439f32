/*
 * Stores three double components and supplies the vector arithmetic, index access, text form and
 * parsing for them; ScheduledDelay takes a jump length from Magnitude, and ScannerConfigManager
 * writes per-axis values through the indexer. Operators work componentwise and return new points,
 * and the scalar overloads apply one number to every component. Equality comes in two strengths:
 * == and != compare exactly, while Equals allows 1e-12 per component, which is why GetHashCode
 * returns one value for all points. FromString picks out only the numbers, so it reads back the
 * ToString text of finite points.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace OBNELIN.SPICE3.Utils
{
    /// <summary>
    /// Three double components X, Y and Z, the 3D counterpart of Point4D. Only the three
    /// components are data members.
    /// </summary>
    [Serializable]
    [DataContract]
    public struct Point3D : IPointDouble
    {
        #region public members
        #region properties
        public int Dimensions { get { return 3; } }

        [DataMember]
        public double X { get; set; }

        [DataMember]
        public double Y { get; set; }

        [DataMember]
        public double Z { get; set; }

        /// <summary>
        /// Setting XY writes only X and Y, leaving Z as it was.
        /// </summary>
        public Point2D XY
        {
            // Returns a freshly built Point2D, so changing the result does not change this point;
            // write back through the setter.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return new Point2D(X, Y); }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                X = value.X;
                Y = value.Y;
            }
        }

        /// <summary>
        /// Equals(Point3D, double) and FromString walk the components through this indexer with
        /// indices 0 to 2.
        /// </summary>
        public double this[int index]
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                if (index == 0)
                    return X;
                if (index == 1)
                    return Y;
                if (index == 2)
                    return Z;
                throw new ArgumentException(string.Format("Illegal index {0}. Must be between 0 and 2", index));
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                if (index == 0)
                    X = value;
                else if (index == 1)
                    Y = value;
                else if (index == 2)
                    Z = value;
                else
                    throw new ArgumentException(string.Format("Illegal index {0}. Must be between 0 and 2", index));
            }
        }

        public double Magnitude
        {
            // Square root of MagnitudeSquared: (3, 4, 0) gives √25 = 5.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return Math.Sqrt(MagnitudeSquared); }
        }

        public double MagnitudeSquared
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return X * X + Y * Y + Z * Z; }
        }

        /// <summary>
        /// False when any component is NaN or infinite.
        /// </summary>
        public bool IsFinite
        {
            // x - x is 0 for any finite x but NaN for NaN and for either infinity, so one NaN test
            // per component covers both cases.
            get { return !double.IsNaN(X - X) && !double.IsNaN(Y - Y) && !double.IsNaN(Z - Z); }
        }

        /// <summary>
        /// These are readonly static fields, so an assignment like Zero.X = 1 does not compile, and
        /// members such as SetZero called on them act on a copy.
        /// </summary>
        public static readonly Point3D Zero = new Point3D(0, 0, 0);
        public static readonly Point3D XAxis = new Point3D(1, 0, 0);
        public static readonly Point3D YAxis = new Point3D(0, 1, 0);
        public static readonly Point3D ZAxis = new Point3D(0, 0, 1);
        #endregion properties

        #region constructors
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Point3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Point3D(Point3D other)
        {
            X = other.X;
            Y = other.Y;
            Z = other.Z;
        }

        /// <summary>
        /// Z is 0 unless given.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Point3D(Point2D point, double z = 0.0)
        {
            X = point.X;
            Y = point.Y;
            Z = z;
        }
        #endregion constructors

        #region vector operations
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double DotProduct(Point3D other)
        {
            return X * other.X + Y * other.Y + Z * other.Z;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Point3D CrossProduct(Point3D other)
        {
            // Right-handed: XAxis × YAxis is ZAxis, and swapping the operands negates the result.
            return new Point3D(Y * other.Z - Z * other.Y, Z * other.X - X * other.Z, X * other.Y - Y * other.X);
        }

        /// <summary>
        /// Returns the vector scaled to length 1. A zero vector gives NaN components.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Point3D Normalize()
        {
            // (0, 3, 4) has magnitude 5 and becomes (0, 0.6, 0.8).
            return this / Magnitude;
        }

        /// <summary>
        /// Unsigned angle between the two vectors in radians, in [0, π].
        /// </summary>
        public double AngleTo(Point3D other)
        {
            // Atan2 of |a × b| and a · b needs no unit vectors, since both terms scale by the two
            // lengths, and it stays accurate near 0 and π. (1, 0, 0) to (0, 1, 0) gives Atan2(1,
            // 0) = π/2; with a zero vector it is Atan2(0, 0) = 0.
            return Math.Atan2(CrossProduct(other).Magnitude, DotProduct(other));
        }
        #endregion vector operations

        #region operators
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point3D operator +(Point3D lhs, Point3D rhs)
        {
            return new Point3D(lhs.X + rhs.X, lhs.Y + rhs.Y, lhs.Z + rhs.Z);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point3D operator +(Point3D lhs, double rhs)
        {
            // (1, 2, 3) + 1 is (2, 3, 4).
            return new Point3D(lhs.X + rhs, lhs.Y + rhs, lhs.Z + rhs);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point3D operator +(double lhs, Point3D rhs)
        {
            return rhs + lhs;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point3D operator -(Point3D lhs, Point3D rhs)
        {
            return new Point3D(lhs.X - rhs.X, lhs.Y - rhs.Y, lhs.Z - rhs.Z);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point3D operator -(Point3D lhs, double rhs)
        {
            return new Point3D(lhs.X - rhs, lhs.Y - rhs, lhs.Z - rhs);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point3D operator -(double lhs, Point3D rhs)
        {
            // Subtracts each component from the scalar: 1 - (1, 2, 3) is (0, -1, -2).
            return new Point3D(lhs - rhs.X, lhs - rhs.Y, lhs - rhs.Z);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point3D operator -(Point3D value)
        {
            return new Point3D(-value.X, -value.Y, -value.Z);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point3D operator *(Point3D lhs, double rhs)
        {
            return new Point3D(lhs.X * rhs, lhs.Y * rhs, lhs.Z * rhs);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point3D operator *(double lhs, Point3D rhs)
        {
            return rhs * lhs;
        }

        /// <summary>
        /// Componentwise product, not a dot product.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point3D operator *(Point3D lhs, Point3D rhs)
        {
            return new Point3D(lhs.X * rhs.X, lhs.Y * rhs.Y, lhs.Z * rhs.Z);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point3D operator /(Point3D lhs, double rhs)
        {
            // Dividing by 0 gives infinite or NaN components rather than an exception, as double
            // division does.
            return new Point3D(lhs.X / rhs, lhs.Y / rhs, lhs.Z / rhs);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point3D operator /(double lhs, Point3D rhs)
        {
            // Divides the scalar by each component: 1 / (2, 4, 0.5) is (0.5, 0.25, 2).
            return new Point3D(lhs / rhs.X, lhs / rhs.Y, lhs / rhs.Z);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point3D operator /(Point3D lhs, Point3D rhs)
        {
            // Componentwise quotient, the inverse of the componentwise product above.
            return new Point3D(lhs.X / rhs.X, lhs.Y / rhs.Y, lhs.Z / rhs.Z);
        }

        /// <summary>
        /// Exact comparison, unlike Equals, which allows 1e-12 per component.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator ==(Point3D lhs, Point3D rhs)
        {
            // Follows double comparison, so 0.0 equals -0.0, and a point with a NaN component is
            // not == to itself.
            return lhs.X == rhs.X && lhs.Y == rhs.Y && lhs.Z == rhs.Z;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator !=(Point3D lhs, Point3D rhs)
        {
            return !(lhs == rhs);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override bool Equals(object other)
        {
            // A boxed Point3D goes to the tolerant Equals, so object-based comparisons such as
            // those of collections see the 1e-12 tolerance, not ==.
            if (other is Point3D)
                return this.Equals((Point3D)other);
            return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Equals(Point3D other)
        {
            // The tolerance is absolute, not relative: (1e15, 0, 0) and (1e15 + 0.125, 0, 0)
            // differ by 0.125 and are not equal.
            return Equals(other, 1e-12);
        }

        /// <summary>
        /// Two points are equal when every component differs by at most epsilon.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Equals(Point3D other, double epsilon)
        {
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(this[i] - other[i]) > epsilon)
                    return false;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override int GetHashCode()
        {
            // Equals accepts points within tolerance, so one value serves every point.
            return 0;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "X={0} Y={1} Z={2}", X, Y, Z);
        }

        public string ToString(int decimalDigits)
        {
            // Doubled braces survive this first Format, so 2 gives the pattern "X={0:F2} Y={1:F2}
            // Z={2:F2}".
            string frm = string.Format("X={{0:F{0}}} Y={{1:F{0}}} Z={{2:F{0}}}", decimalDigits);
            // With that pattern, (1, 2.5, -3) prints as "X=1.00 Y=2.50 Z=-3.00".
            return string.Format(CultureInfo.InvariantCulture, frm, X, Y, Z);
        }

        public static string ToAxisString(int index)
        {
            // Letters follow the indexer's order; any other index throws ArgumentException.
            switch (index)
            {
                case 0:
                    return "X";
                case 1:
                    return "Y";
                case 2:
                    return "Z";
                default:
                    throw new ArgumentException(string.Format("Illegal axis: {0}", index));
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SetZero()
        {
            // Mutates in place, so on a copy, such as a value read from a property, the original
            // stays unchanged.
            X = Y = Z = 0.0;
        }

        /// <summary>
        /// Optional sign, digits with an optional point, then an optional exponent: "3E-05" is one
        /// match, while "NaN" and "Infinity" have no digits and do not match.
        /// </summary>
        static Regex doubleRgx = new Regex(@"[-+]?[\d]*\.?[\d]+([Ee][-+]?[\d]+)?");
        /// <summary>
        /// Reads the three numbers in s, in order X, Y, Z.
        /// </summary>
        public static Point3D FromString(string s)
        {
            try
            {
                var matches = doubleRgx.Matches(s);
                // Any other count, such as "1,2" with two matches or "1 2 3 4" with four, falls
                // through to FormatException.
                if (matches.Count == 3)
                {
                    Point3D p = new Point3D();
                    for (int i = 0; i < matches.Count; i++)
                    {
                        // Invariant culture makes '.' the decimal separator, as the regex expects,
                        // whatever the current culture.
                        p[i] = Convert.ToDouble(matches[i].Value, CultureInfo.InvariantCulture);
                    }
                    return p;
                }
            }
            catch (Exception)
            {

            }
            // Also reached for a null s, since Matches throws inside the try and the catch
            // swallows it.
            throw new FormatException("Could not create Point3D from string \"" + s + "\".");
        }
        #endregion operators
        #endregion public members
    }
}

/*
 * Represents a four-component double vector with X, Y, Z and M that can be serialized through data
 * contracts and used as an IPointDouble. Components can be reached by name, by index 0 to 3, or as
 * 2D and 3D sub-points. The arithmetic operators work componentwise and return new values.
 * Equality comes in two strengths: == compares exactly, while Equals allows an absolute difference
 * of 1e-12 per component, which is why the hash is constant. ToString and FromString round-trip
 * through text using the invariant culture.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace OBNELIN.SPICE3.Utils
{
    [Serializable]
    [DataContract]
    public struct Point4D : IPointDouble
    {
        #region public members
        #region properties
        /// <summary>
        /// Fixed at 4, the same count the indexer accepts and the Equals loop walks.
        /// </summary>
        public int Dimensions { get { return 4; } }

        [DataMember]
        public double X { get; set; }

        [DataMember]
        public double Y { get; set; }

        [DataMember]
        public double Z { get; set; }

        [DataMember]
        public double M { get; set; }

        /// <summary>
        /// The getter builds a new Point2D, so changing that result does not change this point; the
        /// setter writes X and Y only and leaves Z and M as they were.
        /// </summary>
        public Point2D XY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return new Point2D(X, Y); }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                X = value.X;
                Y = value.Y;
            }
        }

        public Point3D XYZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return new Point3D(X, Y, Z); }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                X = value.X;
                Y = value.Y;
                Z = value.Z;
            }
        }

        /// <summary>
        /// Maps 0 to X, 1 to Y, 2 to Z and 3 to M. Any other index, including a negative one,
        /// throws ArgumentException rather than IndexOutOfRangeException. Equals and FromString
        /// both go through this indexer.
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
                if (index == 3)
                    return M;
                throw new ArgumentException(string.Format("Illegal index {0}. Must be between 0 and 3", index));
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
                else if (index == 3)
                    M = value;
                else
                    throw new ArgumentException(string.Format("Illegal index {0}. Must be between 0 and 3", index));
            }
        }
        /// <summary>
        /// Euclidean length over all four components, M included: for (1, 2, 2, 4) it is sqrt(1 + 4
        /// + 4 + 16) = 5.
        /// </summary>
        public double Magnitude
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return Math.Sqrt(X * X + Y * Y + Z * Z + M * M); }
        }

        /// <summary>
        /// Holds the same value as default(Point4D), since every component is 0.
        /// </summary>
        public static readonly Point4D Zero = new Point4D(0, 0, 0, 0);
        #endregion properties

        #region constructors
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Point4D(double x, double y, double z, double m)
        {
            X = x;
            Y = y;
            Z = z;
            M = m;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Point4D(Point4D other)
        {
            X = other.X;
            Y = other.Y;
            Z = other.Z;
            M = other.M;
        }

        /// <summary>
        /// M defaults to 1.0 when only a 3D point is given, so new Point4D(p3) and new Point4D(p3,
        /// 0) differ in M.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Point4D(Point3D point, double m = 1.0)
        {
            X = point.X;
            Y = point.Y;
            Z = point.Z;
            M = m;
        }

        /// <summary>
        /// A 2D point becomes (x, y, 0, 1): Z is zeroed and M is set to 1, which matches the
        /// Point3D constructor's default M.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Point4D(Point2D point)
        {
            X = point.X;
            Y = point.Y;
            Z = 0.0;
            M = 1.0;
        }
        #endregion constructors

        #region operators
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point4D operator +(Point4D lhs, Point4D rhs)
        {
            return new Point4D(lhs.X + rhs.X, lhs.Y + rhs.Y, lhs.Z + rhs.Z, lhs.M + rhs.M);
        }

        /// <summary>
        /// Adds the scalar to all four components, M included: (1, 2, 3, 1) + 2 gives (3, 4, 5, 3).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point4D operator +(Point4D lhs, double rhs)
        {
            return new Point4D(lhs.X + rhs, lhs.Y + rhs, lhs.Z + rhs, lhs.M + rhs);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point4D operator +(double lhs, Point4D rhs)
        {
            return rhs + lhs;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point4D operator -(Point4D lhs, Point4D rhs)
        {
            return new Point4D(lhs.X - rhs.X, lhs.Y - rhs.Y, lhs.Z - rhs.Z, lhs.M - rhs.M);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point4D operator -(Point4D lhs, double rhs)
        {
            return new Point4D(lhs.X - rhs, lhs.Y - rhs, lhs.Z - rhs, lhs.M - rhs);
        }

        /// <summary>
        /// Operand order matters here: 10 - (1, 2, 3, 4) gives (9, 8, 7, 6).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point4D operator -(double lhs, Point4D rhs)
        {
            return new Point4D(lhs - rhs.X, lhs - rhs.Y, lhs - rhs.Z, lhs - rhs.M);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point4D operator *(Point4D lhs, double rhs)
        {
            return new Point4D(lhs.X * rhs, lhs.Y * rhs, lhs.Z * rhs, lhs.M * rhs);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point4D operator *(double lhs, Point4D rhs)
        {
            return rhs * lhs;
        }

        /// <summary>
        /// Componentwise product, not a dot product: (1, 2, 3, 4) * (2, 2, 2, 2) gives (2, 4, 6,
        /// 8).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point4D operator *(Point4D lhs, Point4D rhs)
        {
            return new Point4D(lhs.X * rhs.X, lhs.Y * rhs.Y, lhs.Z * rhs.Z, lhs.M * rhs.M);
        }

        /// <summary>
        /// Dividing by zero does not throw; double division yields infinity or NaN in the affected
        /// components.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point4D operator /(Point4D lhs, double rhs)
        {
            return new Point4D(lhs.X / rhs, lhs.Y / rhs, lhs.Z / rhs, lhs.M / rhs);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point4D operator /(double lhs, Point4D rhs)
        {
            return new Point4D(lhs / rhs.X, lhs / rhs.Y, lhs / rhs.Z, lhs / rhs.M);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point4D operator /(Point4D lhs, Point4D rhs)
        {
            return new Point4D(lhs.X / rhs.X, lhs.Y / rhs.Y, lhs.Z / rhs.Z, lhs.M / rhs.M);
        }

        /// <summary>
        /// Exact comparison of every component, which is stricter than Equals: two points that
        /// differ by 1e-13 in X are not ==, yet Equals returns true for them.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator ==(Point4D lhs, Point4D rhs)
        {
            return lhs.X == rhs.X && lhs.Y == rhs.Y && lhs.Z == rhs.Z && lhs.M == rhs.M;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator !=(Point4D lhs, Point4D rhs)
        {
            return !(lhs == rhs);
        }

        /// <summary>
        /// Only a boxed Point4D can match. Null or any other type, Point4DInt included, returns
        /// false before the tolerance check runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override bool Equals(object other)
        {
            if (other == null) return false;
            Point4D otherPoint;
            if (other is Point4D)
                otherPoint = (Point4D)other;
            else
                return false;

            return this.Equals(otherPoint);
        }

        /// <summary>
        /// Uses an absolute tolerance of 1e-12 per component, whatever the magnitude. Large values
        /// must therefore be nearly identical, while tiny ones such as 1e-13 and 0 count as equal.
        /// A NaN difference is never greater than the tolerance, so it does not by itself produce
        /// false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Equals(Point4D other)
        {
            for (int i = 0; i < 4; i++)
            {
                if (Math.Abs(this[i] - other[i]) > 1e-12)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns one value for every point, because Equals accepts points within tolerance and
        /// no hash of the component values can keep all such points together.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override int GetHashCode()
        {
            return 0;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "X={0} Y={1} Z={2} M={3}", X, Y, Z, M);
        }

        /// <summary>
        /// The doubled braces survive the first Format as literal braces. For decimalDigits 2 this
        /// gives the pattern "X={0:F2} Y={1:F2} Z={2:F2} M={3:F2}", which the second Format fills
        /// using the invariant culture, so (1, 2.5, 0, 1) prints "X=1.00 Y=2.50 Z=0.00 M=1.00".
        /// </summary>
        public string ToString(int decimalDigits)
        {
            string frm = string.Format("X={{0:F{0}}} Y={{1:F{0}}} Z={{2:F{0}}} M={{3:F{0}}}", decimalDigits);
            return string.Format(CultureInfo.InvariantCulture, frm, X, Y, Z, M);
        }

        /// <summary>
        /// Static name lookup in the same order as the indexer; any other index throws
        /// ArgumentException.
        /// </summary>
        public static string ToAxisString(int index)
        {
            switch (index)
            {
                case 0:
                    return "X";
                case 1:
                    return "Y";
                case 2:
                    return "Z";
                case 3:
                    return "M";
                default:
                    throw new ArgumentException(string.Format("Illegal axis: {0}", index));
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SetZero()
        {
            X = Y = Z = M = 0.0;
        }

        /// <summary>
        /// Matches an optionally signed decimal number with an optional fraction and exponent, such
        /// as -2, .5 or 3e2. The instance is shared by all calls.
        /// </summary>
        static Regex doubleRgx = new Regex(@"[-+]?[\d]*\.?[\d]+([Ee][-+]?[\d]+)?");
        /// <summary>
        /// Takes the numbers found anywhere in the text and ignores labels like "X=", so ToString
        /// output parses back: "X=1.5 Y=-2 Z=3e2 M=0" gives (1.5, -2, 300, 0). Any count of matches
        /// other than four, or any exception on the way (a null string included), ends in the
        /// FormatException below.
        /// </summary>
        public static Point4D FromString(string s)
        {
            try
            {
                var matches = doubleRgx.Matches(s);
                if (matches.Count == 4)
                {
                    Point4D p = new Point4D();
                    for (int i = 0; i < matches.Count; i++)
                    {
                        p[i] = Convert.ToDouble(matches[i].Value, CultureInfo.InvariantCulture);
                    }
                    return p;
                }
            }
            catch (Exception)
            {

            }
            throw new FormatException("Could not create Point4D from string \"" + s + "\".");
        }
        #endregion operators
        #endregion public members
    }
}

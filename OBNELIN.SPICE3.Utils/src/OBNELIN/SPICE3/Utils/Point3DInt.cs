/*
 * Integer 3D point value type. Its components can be read and written by name, by index 0 to 2, or
 * as an XY pair. Points add and subtract component by component and compare by value. Scaling by a
 * double leaves the integer type and yields a Point3D. FromString accepts text with exactly three
 * integer runs, such as ToString's output, and fills a fresh point through the indexer.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace OBNELIN.SPICE3.Utils
{
    /// <summary>
    /// Integer counterpart of Point3D, with the same X, Y, Z order (template: Point4DInt).
    /// </summary>
    [Serializable]
    [DataContract]
    public struct Point3DInt : IPointInt
    {
        #region public members
        #region properties

        /// <summary>
        /// Always 3, matching the three components reachable through the indexer and ToAxisString.
        /// </summary>
        public int Dimensions { get { return 3; } }

        [DataMember]
        public int X { get; set; }
        [DataMember]
        public int Y { get; set; }
        [DataMember]
        public int Z { get; set; }

        /// <summary>
        /// Setting XY writes only X and Y, leaving Z as it was.
        /// </summary>
        public Point2DInt XY
        {
            // Builds a new Point2DInt on each read, so changing the returned value leaves this
            // point unchanged.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return new Point2DInt(X, Y); }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                X = value.X;
                Y = value.Y;
            }
        }

        public int this[int index]
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // Index 0 is X, 1 is Y and 2 is Z; any other value, negative ones included, throws
                // ArgumentException rather than IndexOutOfRangeException.
                switch (index)
                {
                    case 0: return X;
                    case 1: return Y;
                    case 2: return Z;
                    default:
                        throw new ArgumentException(string.Format("Illegal index {0}. Must be between 0 and 2", index));
                }
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                // Same mapping as the getter; FromString relies on this setter to fill the point
                // in match order.
                switch (index)
                {
                    case 0:
                        X = value;
                        break;
                    case 1:
                        Y = value;
                        break;
                    case 2:
                        Z = value;
                        break;
                    default:
                        throw new ArgumentException(string.Format("Illegal index {0}. Must be between 0 and 2", index));
                }
            }
        }

        /// <summary>
        /// Euclidean distance from the origin, for example (1, 2, 2) gives sqrt(1 + 4 + 4) = 3. The
        /// squares are summed as int and only the sum is converted for Math.Sqrt.
        /// </summary>
        public double Magnitude
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return Math.Sqrt(this.X * this.X + this.Y * this.Y + this.Z * this.Z); }
        }

        /// <summary>
        /// Equal to default(Point3DInt), since all components are 0.
        /// </summary>
        public static readonly Point3DInt Zero = new Point3DInt(0, 0, 0);
        #endregion properties

        #region constructors
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Point3DInt(int x, int y, int z)
        {
            this.X = x;
            this.Y = y;
            this.Z = z;
        }
        #endregion constructors

        #region operators
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point3DInt operator +(Point3DInt lhs, Point3DInt rhs)
        {
            return new Point3DInt(lhs.X + rhs.X, lhs.Y + rhs.Y, lhs.Z + rhs.Z);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point3DInt operator -(Point3DInt lhs, Point3DInt rhs)
        {
            return new Point3DInt(lhs.X - rhs.X, lhs.Y - rhs.Y, lhs.Z - rhs.Z);
        }

        /// <summary>
        /// Scaling by a double promotes the result to Point3D, so fractions are kept.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point3D operator *(Point3DInt lhs, double rhs)
        {
            // Each component is widened to double before multiplying, so (1, 2, 3) * 0.5 builds a
            // Point3D from 0.5, 1 and 1.5.
            return new Point3D(lhs.X * rhs, lhs.Y * rhs, lhs.Z * rhs);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point3D operator *(double lhs, Point3DInt rhs)
        {
            // Forwards to the other overload so both operand orders give the same result.
            return rhs * lhs;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator ==(Point3DInt lhs, Point3DInt rhs)
        {
            // Points are equal exactly when all three components match.
            return lhs.X == rhs.X && lhs.Y == rhs.Y && lhs.Z == rhs.Z;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator !=(Point3DInt lhs, Point3DInt rhs)
        {
            return !(lhs == rhs);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override bool Equals(object other)
        {
            // Null or a boxed value of any other type, Point3D included, is never equal to a
            // Point3DInt.
            return other is Point3DInt && this == (Point3DInt)other;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override int GetHashCode()
        {
            // Equal points always get equal hashes, as dictionaries need; an int hashes to itself,
            // so (1, 2, 3) gives 1 ^ 2 ^ 3 = 0.
            return X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("X={0} Y={1} Z={2}", X, Y, Z);
        }

        #endregion operators

        /// <summary>
        /// Uses the same 0 to 2 mapping as the indexer; any other index throws ArgumentException.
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
                default:
                    throw new ArgumentException(string.Format("Illegal axis: {0}", index));
            }
        }

        public static Point3DInt FromString(string s)
        {
            try
            {
                // Takes runs of digits and '-' characters, as Point4DInt.FromString does.
                var rgx = new System.Text.RegularExpressions.Regex(@"[\d-]+");
                // For "X=1 Y=-2 Z=3" the matches are "1", "-2" and "3", because letters, '=' and
                // spaces split the runs.
                var matches = rgx.Matches(s);
                // Any other count falls through to the FormatException below.
                if (matches.Count == 3)
                {
                    Point3DInt p = new Point3DInt();
                    for (int i = 0; i < matches.Count; i++)
                    {
                        // Convert.ToInt32 throws on runs such as "--" or "1-2" and on values
                        // outside the int range; the catch turns that into the FormatException.
                        p[i] = Convert.ToInt32(matches[i].Value);
                    }
                    return p;
                }
            }
            catch (Exception)
            {

            }
            // Reached both when the count is not three and after a swallowed exception, null input
            // included, so callers see a FormatException carrying the input text.
            throw new FormatException("Could not create Point3DInt from string \"" + s + "\".");
        }
        #endregion public members
    }
}

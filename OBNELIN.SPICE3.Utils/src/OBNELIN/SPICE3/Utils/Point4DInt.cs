/*
 * Represents a four-component integer vector with X, Y, Z and M that can be serialized through
 * data contracts and used as an IPointInt. Components can be reached by name, by index 0 to 3, or
 * as a Point3DInt of the first three. Integer operators return new Point4DInt values, while mixing
 * in a double scalar returns a Point4D. Unlike the double version, Equals and == both compare
 * exactly, so the hash is built from the components.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace OBNELIN.SPICE3.Utils
{
    [Serializable]
    [DataContract]
    public struct Point4DInt : IPointInt
    {
        #region public members
        #region properties

        public int Dimensions { get { return 4; } }

        [DataMember]
        public int X { get; set; }
        [DataMember]
        public int Y { get; set; }
        [DataMember]
        public int Z { get; set; }
        [DataMember]
        public int M { get; set; }

        /// <summary>
        /// The getter builds a new Point3DInt; the setter copies X, Y and Z and leaves M unchanged.
        /// </summary>
        public Point3DInt XYZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return new Point3DInt(X, Y, Z); }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                X = value.X;
                Y = value.Y;
                Z = value.Z;
            }
        }

        /// <summary>
        /// Maps 0 to X, 1 to Y, 2 to Z and 3 to M; any other index throws ArgumentException. Equals
        /// and FromString both read and write through it.
        /// </summary>
        public int this[int index]
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                switch (index)
                {
                    case 0: return X;
                    case 1: return Y;
                    case 2: return Z;
                    case 3: return M;
                    default:
                        throw new ArgumentException(string.Format("Illegal index {0}. Must be between 0 and 3", index));
                }
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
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
                    case 3:
                        M = value;
                        break;
                    default:
                        throw new ArgumentException(string.Format("Illegal index {0}. Must be between 0 and 3", index));
                }
            }
        }
        /// <summary>
        /// Returns a double, but the squares and their sum are computed in int before Math.Sqrt:
        /// (1, 2, 2, 4) gives 5.
        /// </summary>
        public double Magnitude
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return Math.Sqrt(this.X * this.X + this.Y * this.Y + this.Z * this.Z + this.M * this.M); }
        }
        /// <summary>
        /// Holds the same value as default(Point4DInt).
        /// </summary>
        public static readonly Point4DInt Zero = new Point4DInt(0, 0, 0, 0);
        #endregion properties

        #region constructors
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Point4DInt(int x, int y, int z, int m)
        {
            this.X = x;
            this.Y = y;
            this.Z = z;
            this.M = m;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Point4DInt(Point4DInt other)
        {
            this.X = other.X;
            this.Y = other.Y;
            this.Z = other.Z;
            this.M = other.M;
        }
        #endregion constructors

        #region operators

        /// <summary>
        /// The operand is a copy, so incrementing its fields does not touch the caller's variable
        /// until the result is assigned back. Both p++ and ++p store (x+1, y+1, z+1, m+1) into p.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point4DInt operator ++(Point4DInt lhs)
        {
            lhs.X++;
            lhs.Y++;
            lhs.Z++;
            lhs.M++;
            return lhs;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point4DInt operator --(Point4DInt lhs)
        {
            lhs.X--;
            lhs.Y--;
            lhs.Z--;
            lhs.M--;
            return lhs;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point4DInt operator +(Point4DInt lhs, Point4DInt rhs)
        {
            return new Point4DInt(lhs.X + rhs.X, lhs.Y + rhs.Y, lhs.Z + rhs.Z, lhs.M + rhs.M);
        }

        /// <summary>
        /// Adds the scalar to every component: (1, 2, 3, 4) + 1 gives (2, 3, 4, 5).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point4DInt operator +(Point4DInt lhs, int rhs)
        {
            return new Point4DInt(lhs.X + rhs, lhs.Y + rhs, lhs.Z + rhs, lhs.M + rhs);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point4DInt operator +(int lhs, Point4DInt rhs)
        {
            return rhs + lhs;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point4DInt operator -(Point4DInt lhs, Point4DInt rhs)
        {
            return new Point4DInt(lhs.X - rhs.X, lhs.Y - rhs.Y, lhs.Z - rhs.Z, lhs.M - rhs.M);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point4DInt operator -(Point4DInt lhs, int rhs)
        {
            return new Point4DInt(lhs.X - rhs, lhs.Y - rhs, lhs.Z - rhs, lhs.M - rhs);
        }

        /// <summary>
        /// Operand order matters: 10 - (1, 2, 3, 4) gives (9, 8, 7, 6).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point4DInt operator -(int lhs, Point4DInt rhs)
        {
            return new Point4DInt(lhs - rhs.X, lhs - rhs.Y, lhs - rhs.Z, lhs - rhs.M);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point4DInt operator *(Point4DInt lhs, int rhs)
        {
            return new Point4DInt(lhs.X * rhs, lhs.Y * rhs, lhs.Z * rhs, lhs.M * rhs);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point4DInt operator *(int lhs, Point4DInt rhs)
        {
            return rhs * lhs;
        }

        /// <summary>
        /// Switches to double and returns a Point4D, so (1, 2, 3, 4) * 0.5 gives (0.5, 1, 1.5, 2)
        /// with no rounding back to int.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point4D operator *(Point4DInt lhs, double rhs)
        {
            return new Point4D(lhs.X * rhs, lhs.Y * rhs, lhs.Z * rhs, lhs.M * rhs);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point4D operator *(double lhs, Point4DInt rhs)
        {
            return rhs * lhs;
        }

        /// <summary>
        /// Each int component is converted to double before dividing. A zero component therefore
        /// yields infinity or NaN instead of a DivideByZeroException: 1 / (2, 0, 4, 1) gives (0.5,
        /// +infinity, 0.25, 1).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point4D operator /(double lhs, Point4DInt rhs)
        {
            return new Point4D(lhs / rhs.X, lhs / rhs.Y, lhs / rhs.Z, lhs / rhs.M);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator ==(Point4DInt lhs, Point4DInt rhs)
        {
            return lhs.X == rhs.X && lhs.Y == rhs.Y && lhs.Z == rhs.Z && lhs.M == rhs.M;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator !=(Point4DInt lhs, Point4DInt rhs)
        {
            return !(lhs == rhs);
        }

        /// <summary>
        /// Returns false for null and for any boxed type other than Point4DInt, including a Point4D
        /// with equal values.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override bool Equals(object other)
        {
            if (other == null) return false;
            Point4DInt otherPoint;
            if (other is Point4DInt)
                otherPoint = (Point4DInt)other;
            else
                return false;

            return this.Equals(otherPoint);
        }

        /// <summary>
        /// Performs the same exact test as ==, walked through the indexer, so the two always agree.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Equals(Point4DInt other)
        {
            for (int i = 0; i < 4; i++)
            {
                if (this[i] != other[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Each int hashes to its own value, so the result is the XOR of the components: (1, 2, 3,
        /// 4) gives 1^2^3^4 = 4. Points whose components are a permutation of each other share a
        /// hash, and Equals then tells them apart.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override int GetHashCode()
        {
            return X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode() ^ M.GetHashCode();
        }

        /// <summary>
        /// Formats with the current culture, unlike Point4D's invariant ToString; FromString can
        /// read this X=.. Y=.. layout back.
        /// </summary>
        public override string ToString()
        {
            return string.Format("X={0} Y={1} Z={2} M={3}", X, Y, Z, M);
        }

        #endregion operators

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

        /// <summary>
        /// Treats each run of digits and minus signs as one number and skips the labels, so "X=1
        /// Y=-2 Z=3 M=4" gives (1, -2, 3, 4). Any of the following ends in the FormatException
        /// below: a count of runs other than four, a run such as "1-2" that Convert.ToInt32
        /// rejects, a value outside int range, or null input.
        /// </summary>
        public static Point4DInt FromString(string s)
        {
            try
            {
                var rgx = new System.Text.RegularExpressions.Regex(@"[\d-]+");
                var matches = rgx.Matches(s);
                if (matches.Count == 4)
                {
                    Point4DInt p = new Point4DInt();
                    for (int i = 0; i < matches.Count; i++)
                    {
                        p[i] = Convert.ToInt32(matches[i].Value);
                    }
                    return p;
                }
            }
            catch (Exception)
            {

            }
            throw new FormatException("Could not create Point4DInt from string \"" + s + "\".");
        }
        #endregion public members
    }
}

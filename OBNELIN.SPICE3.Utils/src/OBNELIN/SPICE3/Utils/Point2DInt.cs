/*
 * Holds an integer X, Y pair for data contract serialization, with index access, exact equality, a
 * text form and a parser. FromString accepts a string only when the regex finds exactly two
 * matches, so "X=1 Y=-2" from ToString reads back as (1, -2). Any other outcome, including a
 * failed conversion, ends in FormatException.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace OBNELIN.SPICE3.Utils
{
    /// <summary>
    /// Integer counterpart of Point2D, with the same X, Y order (template: Point4DInt).
    /// </summary>
    [Serializable]
    [DataContract]
    public struct Point2DInt : IPointInt
    {
        public int Dimensions { get { return 2; } }

        [DataMember]
        public int X { get; set; }
        [DataMember]
        public int Y { get; set; }

        /// <summary>
        /// Index 0 is X and 1 is Y; any other index throws ArgumentException on get and set alike.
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
                    default:
                        throw new ArgumentException(string.Format("Illegal index {0}. Must be between 0 and 1", index));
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
                    default:
                        throw new ArgumentException(string.Format("Illegal index {0}. Must be between 0 and 1", index));
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Point2DInt(int x, int y)
        {
            this.X = x;
            this.Y = y;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator ==(Point2DInt lhs, Point2DInt rhs)
        {
            return lhs.X == rhs.X && lhs.Y == rhs.Y;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator !=(Point2DInt lhs, Point2DInt rhs)
        {
            return !(lhs == rhs);
        }

        public override bool Equals(object other)
        {
            return other is Point2DInt && this == (Point2DInt)other;
        }

        public override int GetHashCode()
        {
            // Int32.GetHashCode is the value itself, so (1, 2) and (2, 1) both hash to 3, and
            // every point with X equal to Y hashes to 0.
            return X.GetHashCode() ^ Y.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("X={0} Y={1}", X, Y);
        }

        public static Point2DInt FromString(string s)
        {
            try
            {
                // Takes runs of digits and '-' characters, as Point4DInt.FromString does.
                var rgx = new System.Text.RegularExpressions.Regex(@"[\d-]+");
                var matches = rgx.Matches(s);
                // One or three matches, as in "5" or "1 2 3", skip to the FormatException below.
                if (matches.Count == 2)
                {
                    Point2DInt p = new Point2DInt();
                    for (int i = 0; i < matches.Count; i++)
                    {
                        // A match such as "1-2", or a run of digits beyond the Int32 range, makes
                        // Convert.ToInt32 throw; the catch turns that into the FormatException
                        // too.
                        p[i] = Convert.ToInt32(matches[i].Value);
                    }
                    return p;
                }
            }
            catch (Exception)
            {

            }
            // A null s also ends here, since Matches throws on null inside the try.
            throw new FormatException("Could not create Point2DInt from string \"" + s + "\".");
        }
    }
}

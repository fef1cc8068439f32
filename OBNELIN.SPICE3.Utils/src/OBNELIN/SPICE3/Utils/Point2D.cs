using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace OBNELIN.SPICE3.Utils {
	/// <summary>
	/// A struct representing a point in a 2D cartesian coordinate system.
	/// </summary>
	[Serializable]
	[DataContract]
	public struct Point2D : IPointDouble, IPoint {
		#region Members
		/// <summary>
		/// X at index 0.
		/// </summary>
		[DataMember]
		public double X		{ get; set; }
		/// <summary>
		/// Y at index 1
		/// </summary>
		[DataMember]
		public double Y		{ get; set; }
		#endregion // Members

		#region Accessors
		/// <summary>
		/// Index (0..1) into the point for easy iteration over coordinates.
		/// </summary>
		/// <param name="index"></param>
		/// <returns></returns>
		public double this[int index] {
			[MethodImpl( MethodImplOptions.AggressiveInlining )]
			get {
				if (index == 0) {
					return X;
				} else if (index == 1) {
					return Y;
				}
				// Any index other than 0 or 1 throws, so callers should loop only up to
				// Dimensions.
				throw new ArgumentException(string.Format("Illegal index {0}. Must be between 0 and 1", index));
			}
			[MethodImpl( MethodImplOptions.AggressiveInlining )]
			set {
				if (index == 0) {
					X = value;
				} else if (index == 1) {
					Y = value;
				} else {
					throw new ArgumentException(string.Format("Illegal index {0}. Must be between 0 and 1", index));
				}
			} // set
		} // indexer()

		/// <summary>
		/// Returns the dimensionality of the point
		/// </summary>
		public int Dimensions {
			get {
				return 2;
			}
		} // Dimensions

		/// <summary>
		/// Returns the magnitude as standard euclidian distance from (0,0).
		/// </summary>
		public double Magnitude {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				return Math.Sqrt(X*X+Y*Y);
			}
		}
		#endregion // Accessors

		#region Constructors
		/// <summary>
		/// Constructor using X,Y (in this order).
		/// </summary>
		/// <param name="x"></param>
		/// <param name="y"></param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Point2D(double x, double y) {
			X = x;
			Y = y;
		}

		/// <summary>
		/// Copy CTOR.
		/// </summary>
		/// <param name="other"></param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Point2D(Point2D other) {
			X = other.X;
			Y = other.Y;
		}
		#endregion // Constructors

		#region Operators
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Point2D operator +(Point2D lhs, Point2D rhs) {
			return new Point2D(lhs.X + rhs.X, lhs.Y + rhs.Y);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Point2D operator +(Point2D lhs, double rhs) {
			// The scalar is added to both axes: (1,2) + 3 = (4,5).
			return new Point2D(lhs.X+rhs, lhs.Y+rhs);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Point2D operator +(double lhs, Point2D rhs) {
			return rhs + lhs;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Point2D operator -(Point2D lhs, Point2D rhs) {
			return new Point2D(lhs.X - rhs.X, lhs.Y - rhs.Y);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Point2D operator -(Point2D lhs, double rhs) {
			return new Point2D(lhs.X - rhs, lhs.Y - rhs);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Point2D operator -(double lhs, Point2D rhs) {
			// The point is subtracted from the scalar on each axis: 5 - (1,2) = (4,3).
			return new Point2D(lhs - rhs.X, lhs - rhs.Y);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Point2D operator *(Point2D lhs, double rhs) {
			return new Point2D(lhs.X * rhs, lhs.Y * rhs);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Point2D operator *(double lhs, Point2D rhs) {
			return rhs * lhs;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Point2D operator /(Point2D lhs, double rhs) {
			// Dividing by zero follows double rules and gives infinity or NaN rather than
			// throwing.
			return new Point2D(lhs.X / rhs, lhs.Y / rhs);
		}

		public static readonly Point2D Zero = new Point2D(0, 0);

		/// <summary>
		/// Exact equality comparison of points.
		/// </summary>
		/// <param name="lhs"></param>
		/// <param name="rhs"></param>
		/// <returns></returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool operator ==(Point2D lhs, Point2D rhs) {
			return lhs.X == rhs.X && lhs.Y == rhs.Y;
		} // operator==()

		/// <summary>
		/// Exact inequality comparison of points.
		/// </summary>
		/// <param name="lhs"></param>
		/// <param name="rhs"></param>
		/// <returns></returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool operator !=(Point2D lhs, Point2D rhs) {
			return !(lhs == rhs);
		} // operator!=()

		/// <summary>
		/// Compares with another object for tolerant equality.
		/// </summary>
		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		public override bool Equals(object other) {
			// A null, or a boxed value of any other type, is never equal.
			if (other == null) {
				return false;
			}
			Point2D rhs;
			if (other is Point2D) {
				rhs = (Point2D)other;
			} else {
				return false;
			}
			return Equals(rhs);
		} // Equals()
		
		/// <summary>
		/// Compares two points for equality. This is a tolerant comparison using epsilon.
		/// </summary>
		/// <param name="other"></param>
		/// <returns></returns>
		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		public bool Equals(Point2D other) {
			for (int i = 0; i < 2; i++) {
				// The tolerance is an absolute 1e-12 per axis, not scaled to the size of the
				// values. The == operator, by contrast, compares exactly.
				if (Math.Abs(this[i] - other[i]) > 1e-12) {
					return false;
				}
			}
			return true;
		} // Equals()

		/// <summary>
		/// Returns a hash code that is the same for all points.
		/// </summary>
		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		public override int GetHashCode() {
			// Equals is tolerant and not transitive, so no hash derived from the coordinates can
			// agree with it; every point shares one hash.
			return 0;
		} // GetHashCode()
		#endregion // Operators

		#region Formatting method
		/// <summary>
		/// Returns a string in the form of "X=<x> Y=<y>".
		/// </summary>
		/// <returns></returns>
		public override string ToString() {
			// The invariant culture always writes '.' as the decimal separator, which matches the
			// invariant parse in FromString.
			return string.Format(CultureInfo.InvariantCulture, "X={0} Y={1}", X, Y);
		} // ToString()

		public string ToString( int decimalDigits ) {
			// Builds a format such as "X={0:F2} Y={1:F2}" for 2 digits, so (1.5, -3) becomes
			// "X=1.50 Y=-3.00". A negative count makes the inner format invalid and the outer call
			// throws.
			return string.Format( string.Format(CultureInfo.InvariantCulture, "X={{0:F{0}}} Y={{1:F{0}}}", decimalDigits), X, Y );
		}

		public static string ToAxisString( int index ) {
			switch (index) {
				case 0: return "X";
				case 1: return "Y";
				// Uses the same axis order as the indexer: 0 is X and 1 is Y.
				default: throw new ArgumentException(string.Format("Illegal axis: {0}", index));
			}
		}

		public static Point2D FromString(string s) {
			try {
				// Takes the first two numbers anywhere in the text, in order, so labels and
				// separators are ignored. "X=1.5 Y=-2e3" gives (1.5, -2000), which means ToString
				// output can be read back.
				var matches = doubleRgx.Matches(s);
				// Text with fewer or more than two numbers, such as "1 2 3", falls through to the
				// FormatException below.
				if (matches.Count == 2) {
					Point2D retval = new Point2D();
					for (int i = 0; i < matches.Count; ++i) {
						// Index 0 is X and index 1 is Y, so the first number found becomes X.
						retval[i] = Convert.ToDouble(matches[i].Value, CultureInfo.InvariantCulture);
					}
					return retval;
				}
			} catch (Exception) {}
			throw new FormatException("Could not create Point2D from string \"" + s + "\".");
		}
		#endregion // Formatting method

		#region Utility Members
		private static Regex doubleRgx = new Regex(@"[-+]?[\d]*\.?[\d]+([Ee][-+]?[\d]+)?");
		#endregion // Utility Members
	} // struct Point2D
} // ns OBNELIN.SPICE3.Utils

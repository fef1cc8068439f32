using System.Runtime.CompilerServices;
using OBNELIN.SPICE3.Utils;
namespace OBNELIN.SPICE3.Driver
{

	/// <summary>
	/// A vertically-aligned Column Major Matrix with 3 rows and 4 columns and associated utility methods
	/// 
	/// ⎡ xx xy xz xc ⎤ ⎡ x ⎤   ⎡ xx * x + xy * y + xz * z + xc ⎤ ⎡ x ⎤
	/// ⎢ yx yy yz yc ⎥ ⎢ y ⎥ = ⎢ yx * x + yy * y + yz * z + yc ⎥ = ⎢ y ⎥ = X * x + Y * y + Z * z + C
	/// ⎢ zx zy zz zc ⎥ ⎢ z ⎥   ⎢ zx * x + zy * y + zz * z + zc ⎥ ⎢ z ⎥
	/// ⎣  0  0  0  1 ⎦ ⎣ 1 ⎦   ⎣                             1 ⎦ ⎣ 1 ⎦
	/// </summary>
	public struct Matrix4x3
	{
		/// <summary>
		/// The identity matrix
		/// </summary>
		public static readonly Matrix4x3 Identity = new Matrix4x3(new Point3D(1.0, 0.0, 0.0), new Point3D(0.0, 1.0, 0.0), new Point3D(0.0, 0.0, 1.0), Point3D.Zero);

		/// <summary>
		/// The zero matrix (standard struct constructor)
		/// </summary>
		public static readonly Matrix4x3 Zero = new Matrix4x3();

		/// <summary>
		/// The first column entry
		/// </summary>
		public Point3D X;


		/// <summary>
		/// The second column entry
		/// </summary>
		public Point3D Y;

		/// <summary>
		/// The third column entry
		/// </summary>
		public Point3D Z;

		/// <summary>
		/// The fourth column entry
		/// </summary>
		public Point3D C;

		/// <summary>
		/// Constructor for the Matrix4x3 transformation 3D class
		/// </summary>
		/// <param name="transform">The transform to load</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Matrix4x3(OBNELIN.SPICE3.Utils.Transform3D transform)
		{
			// Transform3D stores _A row by row (row-major), so each column here takes the elements
			// at stride 3.
			X = new Point3D(transform._A[0], transform._A[3], transform._A[6]);
			Y = new Point3D(transform._A[1], transform._A[4], transform._A[7]);
			Z = new Point3D(transform._A[2], transform._A[5], transform._A[8]);
			C = new Point3D(transform._b[0], transform._b[1], transform._b[2]);
		}

		/// <summary>
		/// Constructor for the Matrix4x3 transformation 3D class
		/// </summary>
		/// <param name="x">The initial value of X</param>
		/// <param name="y">The initial value of Y</param>
		/// <param name="z">The initial value of Z</param>
		/// <param name="c">The initial value of C</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Matrix4x3(in Point3D x, in Point3D y, in Point3D z, in Point3D c)
		{
			X = x;
			Y = y;
			Z = z;
			C = c;
		}

		/// <summary>
		/// Implicit conversion from the transformation object to the matrix
		/// </summary>
		/// <param name="transform">The source transformation matrix</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static implicit operator Matrix4x3(Transform3D transform) => new Matrix4x3(transform);

		/// <summary>
		/// Explicit conversion to a transformation object (in order to indicate non-negligible runtime cost)
		/// </summary>
		/// <param name="m">The matrix to convert</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static explicit operator Transform3D(in Matrix4x3 m) => new Transform3D()
		{
			_A = new double[9]
					{
						m.X.X, m.Y.X, m.Z.X,
						m.X.Y, m.Y.Y, m.Z.Y,
						m.X.Z, m.Y.Z, m.Z.Z,
					},
			_b = new double[3] { m.C.X, m.C.Y, m.C.Z },
		};

		/// <summary>
		/// Applies the transformation described by this object to the given point in homogenous coordinates.
		/// This treats the input point as a vector and returns the transformed vector.
		/// </summary>
		/// <param name="b">The point whose coordinates to transform by this object</param>
		/// <returns>The transformed coordinates</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Point3D Transform(Point3D b) => X * b.X + Y * b.Y + Z * b.Z + C;

		/// <summary>
		/// Applies the transformation described by this object to the given point in homogenous coordinates.
		/// This treats the input point as a vector with Point3D.Z = 0 and returns the transformed vector.
		/// </summary>
		/// <param name="b">The point whose coordinates to transform by this object</param>
		/// <returns>The transformed coordinates</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Point3D Transform(Point2D b) => X * b.X + Y * b.Y + C;

		/// <summary>
		/// Applies the linear part of the transformation described by this object to the given point.
		/// This treats the input point as a vector and returns the transformed vector.
		/// </summary>
		/// <param name="b">The point whose coordinates to transform by this object</param>
		/// <returns>The transformed coordinates</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Point3D TransformRel(Point3D b) => X * b.X + Y * b.Y + Z * b.Z;

		/// <summary>
		/// Applies the linear part of the transformation describe by this object to the given point.
		/// This treats the input point as a vector with Point3D.Z = 0 and returns the transformed vector.
		/// </summary>
		/// <param name="b">The point whose coordinates to transform by this object</param>
		/// <returns>The transformed coordinates</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Point3D TransformRel(Point2D b) => X * b.X + Y * b.Y;

		/// <summary>
		/// Applies one transformation matrix to another. The first transformation takes precedence while the second
		/// transformation is executed in addition.
		/// </summary>
		/// <param name="b">The second transformation</param>
		/// <returns>The Matrix of the composed transformation</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Matrix4x3 operator *(in Matrix4x3 a, in Matrix4x3 b)
		{
			// Each column of b is mapped through the linear part of a, and b's offset is mapped
			// through all of a. So a * b applies b first and then a: (a * b).Transform(p) ==
			// a.Transform(b.Transform(p)).
			var cX = a.TransformRel(b.X);
			var cY = a.TransformRel(b.Y);
			var cZ = a.TransformRel(b.Z);
			// Example: a = translate(1,0,0), b = translate(0,2,0) gives cC = (1,2,0).
			var cC = a.C + a.TransformRel(b.C);
			return new Matrix4x3(cX, cY, cZ, cC);
		}


		/// <summary>
		/// Scales the affine transformation matrix by a scalar
		/// </summary>
		/// <param name="a">The matrix</param>
		/// <param name="b">The scale factor</param>
		/// <returns>The transformed matrix</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Matrix4x3 operator *(in Matrix4x3 a, double b) => new Matrix4x3(a.X * b, a.Y * b, a.Z * b, a.C * b);

		/// <summary>
		/// Scales the affine transformation matrix by a scalar
		/// </summary>
		/// <param name="a">The scale factor</param>
		/// <param name="b">The matrix</param>
		/// <returns>The transformed matrix</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Matrix4x3 operator *(double a, in Matrix4x3 b) => new Matrix4x3(a * b.X, a * b.Y, a * b.Z, a * b.C);

		/// <summary>
		/// Combines two affine transformation matrices
		/// </summary>
		/// <param name="a">The first matrix</param>
		/// <param name="b">The second matrix</param>
		/// <returns>The combined transformation matrix</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Matrix4x3 operator +(in Matrix4x3 a, in Matrix4x3 b) => new Matrix4x3(a.X + b.X, a.Y + b.Y, a.Z + b.Z, a.C + b.C);

		/// <summary>
		/// Subtracts one affine transformation matrices from another
		/// </summary>
		/// <param name="a">The first matrix</param>
		/// <param name="b">The second matrix</param>
		/// <returns>The difference of the transformations</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Matrix4x3 operator -(in Matrix4x3 a, in Matrix4x3 b) => new Matrix4x3(a.X - b.X, a.Y - b.Y, a.Z - b.Z, a.C - b.C);

		/// <summary>
		/// Computes the transformation matrix of an arbitrary offset
		/// </summary>
		/// <param name="offset">The offset</param>
		/// <returns>The transformation matrix of the given offset</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Matrix4x3 MakeTranslation(in Point3D offset) => new Matrix4x3(
			new Point3D(1.0, 0.0, 0.0),
			new Point3D(0.0, 1.0, 0.0),
			new Point3D(0.0, 0.0, 1.0),
			offset
			);

		/// <summary>
		/// Computes the transformation matrix of an arbitrary offset
		/// </summary>
		/// <param name="x">The x axis offset</param>
		/// <param name="y">The y axis offset</param>
		/// <param name="z">The z axis offset (default 0.0)</param>
		/// <returns>The transformation matrix of the given offset</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Matrix4x3 MakeTranslation(double x, double y, double z = 0.0) => MakeTranslation(new Point3D(x, y, z));

		/// <summary>
		/// Computes the transformation matrix of an arbitrary scaling
		/// </summary>
		/// <param name="scalingX">The scaling in x direction</param>
		/// <param name="scalingY">The scaling in y direction</param>
		/// <param name="scalingZ">The scaling in z direction</param>
		/// <returns>The transformation matrix of the given scaling</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Matrix4x3 MakeScale(double scalingX, double scalingY, double scalingZ = 1.0) => new Matrix4x3(
			new Point3D(scalingX, 0.0, 0.0),
			new Point3D(0.0, scalingY, 0.0),
			new Point3D(0.0, 0.0, scalingZ),
			new Point3D()
			);

		/// <summary>
		/// Computes the transformation matrix of an arbitrary scaling
		/// </summary>
		/// <param name="scaling">The scaling</param>
		/// <returns>The transformation matrix of the given scaling</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Matrix4x3 MakeScale(in Point3D scaling) => MakeScale(scaling.X, scaling.Y, scaling.Z);

		/// <summary>
		/// Computes the transformation matrix of a rotation around the x axis
		/// </summary>
		/// <param name="radians">The angle in radians</param>
		/// <returns>The transformation matrix of the given rotation</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Matrix4x3 MakeRotationX(double radians)
		{
			var c = System.Math.Cos(radians);
			var s = System.Math.Sin(radians);
			return new Matrix4x3(
			new Point3D(1.0, 0.0, 0.0),
			new Point3D(0.0, c, -s),
			new Point3D(0.0, s, c),
			new Point3D()
			);
		}

		/// <summary>
		/// Computes the transformation matrix of a rotation around the y axis
		/// </summary>
		/// <param name="radians">The angle in radians</param>
		/// <returns>The transformation matrix of the given rotation</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Matrix4x3 MakeRotationY(double radians)
		{
			var c = System.Math.Cos(radians);
			var s = System.Math.Sin(radians);
			return new Matrix4x3(
			new Point3D(c, 0.0, s),
			new Point3D(0.0, 1.0, 0.0),
			new Point3D(-s, 0.0, c),
			new Point3D()
			);
		}

		/// <summary>
		/// Computes the transformation matrix of a rotation around the z axis
		/// </summary>
		/// <param name="radians">The angle in radians</param>
		/// <returns>The transformation matrix of the given rotation</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Matrix4x3 MakeRotationZ(double radians)
		{
			var c = System.Math.Cos(radians);
			var s = System.Math.Sin(radians);
			return new Matrix4x3(
			new Point3D(c, -s, 0.0),
			new Point3D(s, c, 0.0),
			new Point3D(0.0, 0.0, 1.0),
			new Point3D()
			);
		}

		/// <summary>
		/// The scaling factor of an affine transformation is the scaling factor of its linear part and equals its determinant.
		/// </summary>
		public double Determinant =>
			  X.X * (Y.Y * Z.Z - Z.Y * Y.Z)
			+ Y.X * (Z.Y * X.Z - X.Y * Z.Z)
			+ Z.X * (X.Y * Y.Z - Y.Y * X.Z);


		/// <summary>
		/// Returns the inverse of the affine map, so that m.Invert() * m is about Identity. The
		/// linear part is inverted by cofactors over the determinant, and the offset becomes
		/// -(inverse linear part)·C.
		/// </summary>
		public Matrix4x3 Invert()
		{
			var dXX = Y.Y * Z.Z - Z.Y * Y.Z;
			var dXY = Z.X * Y.Z - Y.X * Z.Z;
			var dXZ = Y.X * Z.Y - Z.X * Y.Y;

			var dYX = Z.Y * X.Z - X.Y * Z.Z;
			var dYY = X.X * Z.Z - Z.X * X.Z;
			var dYZ = Z.X * X.Y - X.X * Z.Y;

			var dZX = X.Y * Y.Z - Y.Y * X.Z;
			var dZY = Y.X * X.Z - X.X * Y.Z;
			var dZZ = X.X * Y.Y - Y.X * X.Y;

			// Same value as Determinant, computed again from the cofactors already at hand.
			var det = X.X * dXX + Y.X * dYX + Z.X * dZX;
			// The threshold is absolute, so a transform that is valid but very small in scale
			// (determinant below 1e-12) is also rejected.
			if (System.Math.Abs(det) < 1e-12) {
				throw new System.ArgumentOutOfRangeException(
					"this",
					"The transformation matrix cannot be inverted because it's determinant is very close to 0.");
			}
			var detInv = 1.0 / det;

			var cX = new Point3D(dXX, dYX, dZX) * detInv;
			var cY = new Point3D(dXY, dYY, dZY) * detInv;
			var cZ = new Point3D(dXZ, dYZ, dZZ) * detInv;
			// Example: for translate(3,4,5) the linear part is the identity, which gives cC =
			// (-3,-4,-5).
			var cC = -(cX * C.X + cY * C.Y + cZ * C.Z);
			return new Matrix4x3(cX, cY, cZ, cC);
		}

		/// <summary>
		/// Computes the transformation of a rotation around a normalized vector with a given [cosine, sine]
		/// </summary>
		/// <param name="u">The normalized rotation vector</param>
		/// <param name="cos">The cosine</param>
		/// <param name="sin">The sine</param>
		/// <returns>The transformation matrix of the given rotation</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static Matrix4x3 MakeRotationAroundNormalized(in Point3D u, double cos, double sin)
		{
			// Rodrigues' rotation formula. u must have unit length, or the result is not a
			// rotation.
			var cx1 = 1.0 - cos;

			var cX = new Point3D(
				cos + u.X * u.X * cx1,
				u.X * u.Y * cx1 - u.Z * sin,
				u.X * u.Z * cx1 + u.Y * sin
				);

			var cY = new Point3D(
				u.Y * u.X * cx1 + u.Z * sin,
				cos + u.Y * u.Y * cx1,
				u.Y * u.Z * cx1 - u.X * sin
				);

			var cZ = new Point3D(
				u.Z * u.X * cx1 - u.Y * sin,
				u.Z * u.Y * cx1 + u.X * sin,
				cos + u.Z * u.Z * cx1
				);
			var c = new Point3D();

			return new Matrix4x3(cX, cY, cZ, c);
		}

		/// <summary>
		/// Computes the transformation of a rotation around an arbitrary rotation axis
		/// </summary>
		/// <param name="axis">The rotation axis.</param>
		/// <param name="radians">The rotation angle.</param>
		/// <returns>The transformation matrix of the given rotation</returns>
		public static Matrix4x3 MakeRotationAroundAxis(in Point3D axis, double radians)
		{
			// A zero axis cannot be normalized; what happens then depends on Point3D.Normalize.
			var u = axis.Normalize();
			return MakeRotationAroundNormalized(u, System.Math.Cos(radians), System.Math.Sin(radians));
		}

		/// <summary>
		/// Computes the transformation of a rotation from one direction to another.
		/// </summary>
		/// <param name="from">The direction the rotation is started from.</param>
		/// <param name="to">The direction the rotation ends in.</param>
		/// <returns>The transformation matrix of the given rotation</returns>
		public static Matrix4x3 MakeRotationFromTo(in Point3D from, in Point3D to)
		{
			var f = from.Normalize();
			var t = to.Normalize();
			// t × f rather than f × t: given how the result is laid out by columns, this order
			// makes the rotation carry f onto t.
			var c = t.CrossProduct(f);
			var cos = t.DotProduct(f);
			var sin = c.Magnitude;
			// t = f or t = -f
			if (sin == 0.0) {
				if (cos < 0.0) {
					throw new System.ArgumentOutOfRangeException(
						"to",
						"to = -from, there is no unique rotation axis.");
				}
				return Identity;
			}
			// Normalizes the cross product using its magnitude, which is sin of the angle between
			// the unit vectors.
			var u = c * (1.0 / sin);

			return MakeRotationAroundNormalized(u, cos, sin);
		}

		public override string ToString() =>
			$"XX = {X.X}, XY = {X.Y}, XZ = {X.Z}, YX = {Y.X}, YY = {Y.Y}, YZ = {Y.Z}, ZX = {Z.X}, ZY = {Z.Y}, ZZ = {Z.Z}, CX = {C.X}, CY = {C.Y}, CZ = {C.Z}";

	}
}

/*
 * Geometry helpers for the vector graphic elements: ellipse angle conversions, building and
 * decomposing 4x4 affine matrices, mapping between 3D points and 2D projection planes, and line,
 * plane, circle and triangle constructions and tests. Matrices are GlmSharp column-major and
 * multiply column vectors, so TransformPoint computes matrix * (x, y, z, w). GetTransformation
 * stores each axis scale along one of the first three columns and the offset in the fourth, and
 * the scale and rotation readers invert that layout. GetProjectionAxis, ToProjection, To3D and
 * GetProjectionMatrix share one mapping from each CartesianAxis to a 2D plane, and
 * GetCommandHeading uses TransformPoint to turn metafile commands into tangent angles.
 */
using System;
using System.Collections.Generic;
using MathNet.Numerics.LinearAlgebra.Factorization;
using OBNELIN.Marker.Common;
using GlmSharp;
namespace OBNELIN.Marker.VectorGraphicElement
{
	/// <summary>
	/// Contains commenly used utility methods
	/// </summary>
	public static class Utils
	{
		/// <summary>
		/// Converts an arbitrary point on an ellipse from polar coordinates to parametric coordinates
		/// </summary>
		/// <param name="a">The ellipse's radius in x direction</param>
		/// <param name="b">The ellipse's radius in y direction</param>
		/// <param name="theta">The ellipse's angle of rotation</param>
		/// <param name="isRad">Indicates whether the angle is in radians (or degrees)</param>
		/// <returns></returns>
		public static double ConvertEllipsePhaseAngleToElevationAngle(double a, double b, double theta, bool isRad)
		{
			const double PI = Math.PI;

			// Degrees are converted to radians first; C# % keeps the sign of the dividend, so the
			// reduced angle lies in (-2π, 2π) and both signs need their own quadrant handling
			// below.
			double tTheta = isRad ? theta : theta * PI / 180;
			tTheta %= 2 * PI;
			// The result is the angle of the point (a·cos θ, b·sin θ), but Math.Atan only returns
			// (-π/2, π/2), so the branches below move it into the quadrant of θ. Example a=2, b=1,
			// θ=135°: atan(-1·0.5) = -26.565°, plus 180° gives 153.435°.
			double res = Math.Atan(Math.Tan(tTheta) * b / a);

			if (tTheta >= 0)
			{
				if (tTheta > PI / 2 && tTheta <= 3 * PI / 2)
					res = PI + res;
				else if (tTheta > 3 * PI / 2)
					res = 2 * PI + res;
			}
			else
			{
				if (tTheta < -PI / 2 && tTheta >= -3 * PI / 2)
					res -= PI;
				else if (tTheta < -3 * PI / 2)
					res = -2 * PI + res;
			}

			res = isRad ? res : res * 180 / PI;
			// The result is negated, so the 135° example above returns -153.435°.
			return -res;
		}

		/// <summary>
		/// Inverse direction of the method above, relative to an ellipse rotated by phi: eta is
		/// measured from the unrotated x axis and the result is the parametric angle along the
		/// rotated ellipse, in the same unit as the input.
		/// </summary>
		public static double ConvertEllipseElevationAngleToPhaseAngle(double a, double b, double phi, double eta, bool isRad)
		{
			const double PI = Math.PI;

			double tEta = isRad ? eta : eta * PI / 180;
			double tTheta = tEta % (2 * PI);
			double tPhi = isRad ? phi : phi * PI / 180;
			double tPi = tPhi % (2 * PI);

			// The fraction equals tan(η − φ), so this is atan((a/b)·tan(η − φ)). The quadrant of η
			// − φ then selects the branch below. Unlike the forward conversion, the result is not
			// negated.
			double res = Math.Atan((a * Math.Tan(tTheta) * Math.Cos(tPi) - a * Math.Sin(tPi)) / (b * (Math.Tan(tTheta) * Math.Sin(tPi) + Math.Cos(tPi))));

			if (tTheta - tPi >= 0)
			{
				if ((tTheta - tPi) > PI / 2 && (tTheta - tPi) <= 3 * PI / 2)
					res = PI + res;
				else if ((tTheta - tPi) > 3 * PI / 2)
					res = 2 * PI + res;
			}
			else
			{
				if ((tTheta - tPi) < -PI / 2 && (tTheta - tPi) >= -3 * PI / 2)
					res -= PI;
				else if ((tTheta - tPi) < -3 * PI / 2)
					res = -2 * PI + res;
			}

			res = isRad ? res : res * 180 / PI;
			return res;
		}

		/// <summary>
		/// Transforms a point by a provided <paramref name="transformation"/>
		/// </summary>
		/// <param name="point">The point to transform</param>
		/// <param name="transformation">Th transformation to apply</param>
		/// <param name="useOffset">When false omits the translation of the <paramref name="transformation"/></param>
		/// <returns>The transformed point in the coordinate space of the <paramref name="transformation"/></returns>
		public static dvec3 TransformPoint(this dvec3 point, dmat4 transformation, bool useOffset = true) => (transformation * new dvec4(point, useOffset ? 1 : 0)).xyz;

		/// <summary>
		/// Applies a scale and offset to any point coordinates contained within the provided
		/// metafile command.
		/// </summary>
		/// <param name="metafileCommand">The command to transform</param>
		/// <param name="offset">The offset to apply</param>
		/// <param name="scale">The scale to apply</param>
		internal static void OffsetAndScaleMetafileCommand(MetafileCommand.BaseMetafileCommand metafileCommand, dvec3 offset, dvec3 scale)
		{
			// As a column-vector product the translation is applied first and the scale second, so
			// a point p becomes scale·(p + offset). Example: offset (1,0,0), scale (2,2,1) maps
			// (3,0,0) to (8,0,0).
			var transformation = dmat4.Scale(scale) * dmat4.Translate(offset);

			metafileCommand.Transform(transformation);
		}

		/// <summary>
		/// Passes the same matrix to each command's Transform, enumerating the sequence once.
		/// </summary>
		internal static void TransformInlineMetafileCommands(dmat4 transformation, IEnumerable<MetafileCommand.BaseMetafileCommand> commands)
		{
			foreach (var command in commands)
				command.Transform(transformation);
		}

		/// <summary>
		/// Each column's xyz length is that axis's scale, because the rotation part of
		/// GetTransformation has unit columns. The sign of a mirrored axis is lost, which is why
		/// the flipped-axes overloads exist.
		/// </summary>
		public static dvec2 GetScaleAbs(dmat4 matrix)
		{
			double scaleX = matrix.Column0.xyz.Length;
			double scaleY = matrix.Column1.xyz.Length;

			return new dvec2(scaleX, scaleY);
		}

		public static dvec3 GetScaleAbs3D(dmat4 matrix)
		{
			double scaleX = matrix.Column0.xyz.Length;
			double scaleY = matrix.Column1.xyz.Length;
			double scaleZ = matrix.Column2.xyz.Length;

			return new dvec3(scaleX, scaleY, scaleZ);
		}

		/// <summary>
		/// Assumes no mirrored axes.
		/// </summary>
		public static double GetRotation(dmat4 matrix)
			=> GetRotation(matrix, bvec3.Zero);

		public static double GetRotation(dmat4 matrix, bvec3 flippedAxes)
		{

			// Mirrored axes are undone first. Otherwise a scale of -1 on x with no rotation gives
			// column0 = (-1,0,0) and atan2(0, -1) = π instead of 0.
			dmat4 unflippedMatrix = GetUnflippedMatrix(matrix, flippedAxes);

			dvec2 scale = GetScaleAbs(unflippedMatrix);

			// The scale and the angle are both read from the unflipped matrix, so known mirrors
			// are removed before the rotation is measured.
			double rotation = Math.Atan2(unflippedMatrix.m01 / scale.x, unflippedMatrix.m00 / scale.x);

			return rotation;
		}

		/// <summary>
		/// Assumes no mirrored axes.
		/// </summary>
		public static void GetScaleAbsRotation(dmat4 matrix, out dvec2 scale, out double rotation)
			=> GetScaleAbsRotation(matrix, bvec3.Zero, out scale, out rotation);

		public static void GetScaleAbsRotation(dmat4 matrix, bvec3 flippedAxes, out dvec2 scale, out double rotation)
		{
			dmat4 unflippedMatrix = GetUnflippedMatrix(matrix, flippedAxes);

			scale = GetScaleAbs(unflippedMatrix);

			rotation = Math.Atan2(unflippedMatrix.m01 / scale.x, unflippedMatrix.m00 / scale.x);
		}

		/// <summary>
		/// Assumes no mirrored axes.
		/// </summary>
		public static void GetScaleAbsRotation3D(dmat4 matrix, out dvec3 scale, out dvec3 rotation)
			=> GetScaleAbsRotation3D(matrix, bvec3.Zero, out scale, out rotation);

		public static void GetScaleAbsRotation3D(dmat4 matrix, bvec3 flippedAxes, out dvec3 scale, out dvec3 rotation)
		{
			dmat4 unflippedMatrix = GetUnflippedMatrix(matrix, flippedAxes);

			scale = GetScaleAbs3D(unflippedMatrix);

			double xRotation, yRotation, zRotation;

			// m02/scale.x is -sin(rotationY) in the GetTransformation layout. At ±1,
			// cos(rotationY) is zero, and X and Z rotate about the same axis and can't be
			// separated. The comparison is exact, which matches matrices from GetTransformation,
			// whose rounded cos(π/2) is exactly 0.
			var isGimbalLock = Math.Abs(unflippedMatrix.m02 / scale.x) == 1;

			if (isGimbalLock)
			{
				// In gimbal lock the X share is set to 0 and the combined turn is folded into Z.
				// With X = 0, column1 is scaleY·(-sin Z, cos Z, …), so the atan2 below recovers Z.
				yRotation = -Math.Asin(unflippedMatrix.m02 / scale.x);
				xRotation = 0;
				zRotation = Math.Atan2(-unflippedMatrix.m10 / scale.y, unflippedMatrix.m11 / scale.y);
			}
			else
			{
				// atan2(sinX·cosY, cosX·cosY) gives X while cos Y is positive. The Y formula
				// divides by |cos Y|, so Y always lands in [-π/2, π/2].
				xRotation = Math.Atan2(unflippedMatrix.m12 / scale.y, unflippedMatrix.m22 / scale.z);
				yRotation = Math.Atan2(-unflippedMatrix.m02 / scale.x, Math.Sqrt(Math.Pow(unflippedMatrix.m12 / scale.y, 2) + Math.Pow(unflippedMatrix.m22 / scale.z, 2)));
				zRotation = Math.Atan2(unflippedMatrix.m01 / scale.x, unflippedMatrix.m00 / scale.x);
			}

			rotation = new dvec3(xRotation, yRotation, zRotation);
		}

		/// <summary>
		/// Right-multiplying by diag(±1, ±1, ±1, 1) negates column 0, 1 or 2 for each flipped axis.
		/// This cancels a negative scale stored in that column, and the offset column stays
		/// untouched.
		/// </summary>
		private static dmat4 GetUnflippedMatrix(dmat4 matrix, bvec3 flippedAxes)
		{
			ivec3 combinedFlippedAxes = new ivec3(
				flippedAxes.x ? -1 : 1,
				flippedAxes.y ? -1 : 1,
				flippedAxes.z ? -1 : 1);

			var unflippedMatrix = new dmat4
			{
				Column0 = dvec4.UnitX * combinedFlippedAxes.x,
				Column1 = dvec4.UnitY * combinedFlippedAxes.y,
				Column2 = dvec4.UnitZ * combinedFlippedAxes.z,
				Column3 = dvec4.UnitW
			};

			var res = matrix * unflippedMatrix;

			return res;
		}
		public static dmat4 GetTransformation(dvec3 scale, dvec3 rotation, dvec3 offset)
			=> GetTransformation(scale.x, scale.y, scale.z, rotation.x, rotation.y, rotation.z, offset.x, offset.y, offset.z);

		public static dmat4 GetTransformation(double scaleX, double scaleY, double scaleZ, double rotationX, double rotationY, double rotationZ, double offsetX, double offsetY, double offsetZ)
		{
			// Rounding to 12 decimals turns values such as cos(π/2) ≈ 6e-17 into exactly 0. This
			// produces exact axis-aligned matrices and lets the exact gimbal-lock test in
			// GetScaleAbsRotation3D match.
			var cosX = Math.Round(Math.Cos(rotationX), 12);
			var sinX = Math.Round(Math.Sin(rotationX), 12);
			var cosY = Math.Round(Math.Cos(rotationY), 12);
			var sinY = Math.Round(Math.Sin(rotationY), 12);
			var cosZ = Math.Round(Math.Cos(rotationZ), 12);
			var sinZ = Math.Round(Math.Sin(rotationZ), 12);

			// Arguments are in column order: columns 0-2 are the rotated axes scaled by scaleX,
			// scaleY and scaleZ, and column 3 holds the offset. Example: rotationZ = π/2 with unit
			// scale gives column0 = (0,1,0) and column1 = (-1,0,0).
			return new dmat4(
				scaleX * cosY * cosZ, scaleX * cosY * sinZ, scaleX * (-sinY), 0d,
				scaleY * (sinX * sinY * cosZ - cosX * sinZ), scaleY * (sinX * sinY * sinZ + cosX * cosZ), scaleY * sinX * cosY, 0d,
				scaleZ * (cosX * sinY * cosZ + sinX * sinZ), scaleZ * (cosX * sinY * sinZ - sinX * cosZ), scaleZ * cosX * cosY, 0d,
				offsetX, offsetY, offsetZ, 1d
			);
		}
		/// <summary>
		/// Returns the dvec3 component index that supplies the given 2D axis, or the depth axis,
		/// when viewing along projection. For projection X, 2D x comes from y (1), 2D y from z (2)
		/// and Z maps to x (0). For projection Y the plane is (x, z), and for Z the axis value
		/// itself is the index.
		/// </summary>
		public static int GetProjectionAxis(CartesianAxis axis, CartesianAxis projection)
		{
			switch (projection)
			{
				case CartesianAxis.X:
					switch (axis)
					{
						case CartesianAxis.X:
							return 1;
						case CartesianAxis.Y:
							return 2;
						case CartesianAxis.Z:
							return 0;
						default:
							throw new ArgumentException("Unknown axis");
					}

				case CartesianAxis.Y:
					switch (axis)
					{
						case CartesianAxis.X:
							return 0;
						case CartesianAxis.Y:
							return 2;
						case CartesianAxis.Z:
							return 1;
						default:
							throw new ArgumentException("Unknown axis");
					}

				case CartesianAxis.Z:
					return (int)axis;

				default:
					throw new ArgumentException("Unknown axis");
			}
		}

		public static dmat4 GetProjectionMatrix(CartesianAxis projection, bool inverse)
		{
			switch (projection)
			{
				case CartesianAxis.X:
					// The non-inverse matrix maps (x, y, z) to (y, z, x), which matches
					// GetProjectionAxis for X. The inverse maps (y, z, x) back to (x, y, z).
					return inverse ?
						// (0, 1, 0),
						// (0, 0, 1),
						// (1, 0, 0)
						new dmat4(0f, 1f, 0f, 0f, 0f, 0f, 1f, 0f, 1f, 0f, 0f, 0f, 0f, 0f, 0f, 1f) :
						// (0, 0, 1),
						// (1, 0, 0),
						// (0, 1, 0)
						new dmat4(0f, 0f, 1f, 0f, 1f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 0f, 1f);

				case CartesianAxis.Y:
					// Swapping y and z is its own inverse, so the inverse flag makes no difference
					// here.
					return
						// (1, 0, 0),
						// (0, 0, 1),
						// (0, 1, 0)
						new dmat4(1f, 0f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 0f, 1f);

				case CartesianAxis.Z:
					return dmat4.Identity;

				default:
					throw new ArgumentException("Unknown axis");
			}
		}


		public static double ToProjection(this dvec3 value, CartesianAxis axis, CartesianAxis projection)
		{
			return value[GetProjectionAxis(axis, projection)];
		}

		public static dvec2 ToProjection(this dvec3 value, CartesianAxis projection)
		{
			return new dvec2(value[GetProjectionAxis(CartesianAxis.X, projection)], value[GetProjectionAxis(CartesianAxis.Y, projection)]);
		}

		/// <summary>
		/// Places a 2D value back into the projection plane, using the same axis mapping as
		/// ToProjection. otherAxis fills the coordinate along the projection axis.
		/// </summary>
		public static dvec3 To3D(this dvec2 value, CartesianAxis projection, double otherAxis = 0)
		{
			switch (projection)
			{
				case CartesianAxis.X:
					return new dvec3(otherAxis, value.x, value.y);

				case CartesianAxis.Y:
					return new dvec3(value.x, otherAxis, value.y);

				case CartesianAxis.Z:
					return new dvec3(value, otherAxis);

				default:
					throw new ArgumentException("Unknown axis");
			}
		}

		/// <summary>
		/// Takes the rotation about the projection axis, using the axis value as the component
		/// index. Around Y the 2D plane is (x, z), and a right-handed turn about Y runs from z to
		/// x, against that plane's sense, so the angle is negated.
		/// </summary>
		public static double ProjectRotation(this dvec3 value, CartesianAxis projection)
		{
			double res = value[(int)projection];
			if (projection == CartesianAxis.Y)
				res *= -1;

			return res;
		}

		public static dvec3 EvaluateEllipse2D(dvec3 center, double a, double b, double phi, double theta)
		{
			// Point at parametric angle theta on an ellipse with semi-axes a and b rotated by phi
			// about center. Example: a=2, b=1, phi=0, theta=π/2 gives center + (0,1). z is copied
			// from center.
			double x = center.x + a * Math.Cos(theta) * Math.Cos(phi) - b * Math.Sin(theta) * Math.Sin(phi);
			double y = center.y + a * Math.Cos(theta) * Math.Sin(phi) + b * Math.Sin(theta) * Math.Cos(phi);
			return new dvec3(x, y, center.z);
		}

		public static bool CheckThreePointsOnLinearityWithCrossproduct(dvec3 s, dvec3 e, dvec3 p, double delta)
		{
			// A p that coincides with either end counts as collinear, and this also avoids
			// normalizing a zero vector for s = p.
			if (s - p == dvec3.Zero || (e - p) == dvec3.Zero)
				return true;

			var dirSE = (e - s).Normalized;
			var dirSP = (p - s).Normalized;

			// With unit directions, the cross product's length is |sin| of the angle at s. delta
			// is therefore an angular tolerance that doesn't depend on distance, and a p behind s
			// also passes.
			var cross = dvec3.Cross(dirSE, dirSP);

			var ret = cross.Length < delta;

			return ret;
		}

		public static bool CheckThreePointsOnLinearityWithDistance(dvec3 s, dvec3 e, dvec3 p, double delta)
		{
			if (s - p == dvec3.Zero || (e - p) == dvec3.Zero)
				return true;

			var SP = p - s;
			var SE = e - s;

			var lenSP = SP.Length;
			var lenSE = SE.Length;

			var dot = dvec3.Dot(SE, SP);

			var cosAngle = dot / (lenSE * lenSP);
			// Rounding can push the cosine just above 1, where Math.Acos would return NaN, so that
			// case is treated as angle 0.
			var angle = cosAngle > 1 ? 0.0 : Math.Acos(cosAngle);
			// |SP|·sin(angle) is the perpendicular distance of p from the line through s and e, so
			// delta is a length. Example: s=(0,0,0), e=(2,0,0), p=(1,1,0) gives √2·sin45° = 1.
			var d = lenSP * Math.Sin(angle);

			var ret = Math.Abs(d) < delta;

			return ret;
		}

		/// <summary>
		/// Signed distance to the plane n·p + w = 0. Dividing by |n| means the normal from GetPlane
		/// need not be unit length; the sign tells the side of the normal.
		/// </summary>
		public static double GetPointPlaneDistance(dvec4 plane, dvec3 point)
			=> (plane.x * point.x + plane.y * point.y + plane.z * point.z + plane.w) / Math.Sqrt(plane.x * plane.x + plane.y * plane.y + plane.z * plane.z);

		public static dvec4 GetPlane(dvec3 p0, dvec3 p1, dvec3 p2, dmat4 transformation)
		{
			// The three points are brought into the transformation's local space, so the plane and
			// any distance measured against it are in local coordinates.
			dmat4 worldToLocal = transformation.Inverse;

			dvec3 localP0 = TransformPoint(p0, worldToLocal, true);
			dvec3 localP1 = TransformPoint(p1, worldToLocal, true);
			dvec3 localP2 = TransformPoint(p2, worldToLocal, true);

			dvec3 d1 = localP1 - localP0;
			dvec3 d2 = localP2 - localP0;

			// The normal is not normalized; its length is twice the triangle's area. Point order
			// sets its direction by the right-hand rule, and collinear points give a zero normal.
			dvec3 normal = dvec3.Cross(d1, d2);
			double w = -dvec3.Dot(normal, localP0);

			return new dvec4(normal, w);
		}

		/// <summary>
		/// Circumcenter by Cramer's rule on the determinants of [x y 1] and [x²+y² … 1] matrices.
		/// det is twice the triangle's signed area and is zero for collinear points. Example:
		/// (0,0), (2,0), (0,2) give det 4, m1 8 and m2 -8, so the center is (1,1).
		/// </summary>
		public static dvec2 GetCircleCenter(dvec2 p1, dvec2 p2, dvec2 p3)
		{
			dvec3 px = new dvec3(p1.x, p2.x, p3.x);
			dvec3 py = new dvec3(p1.y, p2.y, p3.y);
			dvec3 p0 = new dvec3(p1.LengthSqr, p2.LengthSqr, p3.LengthSqr);

			dmat3 m = new dmat3(px, py, dvec3.Ones);
			dmat3 m1 = new dmat3(p0, py, dvec3.Ones);
			dmat3 m2 = new dmat3(p0, px, dvec3.Ones);

			double det = m.Determinant;

			double x = 0.5 * m1.Determinant / det;
			double y = -0.5 * m2.Determinant / det;

			return new dvec2(x, y);
		}

		public static dvec2? GetIntersection(dvec2 line0Start, dvec2 line0End, dvec2 line1Start, dvec2 line1End, bool onlySegment)
		{
			// https://en.wikipedia.org/wiki/Line%E2%80%93line_intersection#Given_two_points_on_each_line

			double x1 = line0Start.x;
			double y1 = line0Start.y;
			double x2 = line0End.x;
			double y2 = line0End.y;

			double x3 = line1Start.x;
			double y3 = line1Start.y;
			double x4 = line1End.x;
			double y4 = line1End.y;

			double d1 = x2 - x1;
			double d2 = y2 - y1;
			double d3 = x4 - x3;
			double d4 = y4 - y3;

			double t = onlySegment ? (-d2 * (x1 - x3) + d1 * (y1 - y3)) / (-d3 * d2 + d1 * d4) : 0;
			double u = (d3 * (y1 - y3) - d4 * (x1 - x3)) / (-d3 * d2 + d1 * d4);

			// A zero denominator with a nonzero numerator, as for parallel lines, divides to
			// infinity, and null is returned.
			if (double.IsInfinity(t) || double.IsInfinity(u))
				return null;

			// For segments both parameters must lie in [0, 1], with endpoints included. Example:
			// (0,0)-(2,2) against (0,2)-(2,0) gives u = t = 0.5 and the point (1,1).
			if (!onlySegment || (t >= 0 && t <= 1 && u >= 0 && u <= 1))
				return new dvec2(x1 + u * d1, y1 + u * d2);
			else
				return null;
		}

		/// <summary>
		/// Returns the tangent direction angles at the command's start and end after
		/// transformation, or nulls for unhandled command types. Differences are direction vectors,
		/// so TransformPoint is called without the offset, and Angle is taken in the transformed xy
		/// plane.
		/// </summary>
		public static (double? start, double? end) GetCommandHeading(MetafileCommand.BaseMetafileCommand command, dmat4 transformation)
		{
			switch (command)
			{
				case MetafileCommand.PolyLineMetafileCommand polyLine:
				{
					if (polyLine.PointCount == 0)
						return (null, null);

					// The start direction runs from the segment start point to the second point,
					// and the end direction runs from the second-to-last to the last point.
					double? startHeading = TransformPoint(polyLine.Points[1] - polyLine.SegmentEndPointPair.Item1, transformation, false).xy.Angle;

					if (polyLine.PointCount == 1)
						return (startHeading, startHeading);

					double? endHeading = TransformPoint(polyLine.Points[polyLine.PointCount - 1] - polyLine.Points[polyLine.PointCount - 2], transformation, false).xy.Angle;

					return (startHeading, endHeading);
				}
				case MetafileCommand.ArcToMetafileCommand arcTo:
				{
					// The tangent of a circular arc is perpendicular to its radius, so a quarter
					// turn is added to the radius angle. The sign of the sweep decides whether
					// that turn is counterclockwise or clockwise.
					double? startHeading = TransformPoint(arcTo.SegmentEndPointPair.Item1 - arcTo.CenterPoint, transformation, false).xy.Angle + Math.Sign(arcTo.Angle) * Math.PI / 2;
					double? endHeading = TransformPoint(arcTo.SegmentEndPointPair.Item2 - arcTo.CenterPoint, transformation, false).xy.Angle + Math.Sign(arcTo.Angle) * Math.PI / 2;

					return (startHeading, endHeading);
				}
				case MetafileCommand.EllipseToMetafileCommand ellipseTo:
				{
					// Uses the same radius plus quarter turn rule as the arc, with the sign taken
					// from SweepAngle.
					double? startHeading = TransformPoint(ellipseTo.SegmentEndPointPair.Item1 - ellipseTo.CenterPoint, transformation, false).xy.Angle + Math.Sign(ellipseTo.SweepAngle) * Math.PI / 2;
					double? endHeading = TransformPoint(ellipseTo.SegmentEndPointPair.Item2 - ellipseTo.CenterPoint, transformation, false).xy.Angle + Math.Sign(ellipseTo.SweepAngle) * Math.PI / 2;

					return (startHeading, endHeading);
				}
				case MetafileCommand.QuadraticCurveToMetafileCommand quadraticCurveTo:
				{
					// A quadratic curve leaves its start towards the control point and arrives at
					// its end from it.
					double? startHeading = TransformPoint(quadraticCurveTo.ControlPoint - quadraticCurveTo.SegmentEndPointPair.Item1, transformation, false).xy.Angle;
					double? endHeading = TransformPoint(quadraticCurveTo.SegmentEndPointPair.Item2 - quadraticCurveTo.ControlPoint, transformation, false).xy.Angle;

					return (startHeading, endHeading);
				}
				case MetafileCommand.CubicCurveToMetafileCommand cubicCurveTo:
				{
					// A cubic curve starts towards its first control point and ends coming from
					// its second.
					double? startHeading = TransformPoint(cubicCurveTo.FirstControlPoint - cubicCurveTo.SegmentEndPointPair.Item1, transformation, false).xy.Angle;
					double? endHeading = TransformPoint(cubicCurveTo.SegmentEndPointPair.Item2 - cubicCurveTo.SecondControlPoint, transformation, false).xy.Angle;

					return (startHeading, endHeading);
				}
				default:
					return (null, null);
			}
		}

		/// <summary>
		/// Barycentric test with s, t and r as the weights of v1, v2 and v3. Bounds are inclusive,
		/// so points on edges count as inside. Example: triangle (0,0), (1,0), (0,1) and point
		/// (0.25,0.25) give s=0.5, t=0.25, r=0.25, which is inside.
		/// </summary>
		public static bool PointInTriangle(dvec2 point, dvec2 v1, dvec2 v2, dvec2 v3)
		{
			double den = (v2.y - v3.y) * (v1.x - v3.x) + (v3.x - v2.x) * (v1.y - v3.y);
			double s = ((v2.y - v3.y) * (point.x - v3.x) + (v3.x - v2.x) * (point.y - v3.y)) / den;
			double t = ((v3.y - v1.y) * (point.x - v3.x) + (v1.x - v3.x) * (point.y - v3.y)) / den;
			double r = 1 - s - t;

			return s >= 0f && s <= 1f && t >= 0f && t <= 1f && r >= 0 && r <= 1;
		}
	}
}

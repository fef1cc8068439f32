namespace OBNELIN.SPICE3.RTB;

using System;
using OBNELIN.SPICE3.Utils;

public class Ellipse3D : Plane
{
	/// <summary>
	/// The location of f0.
	/// </summary>
	public Point3D F0 { get; }

	/// <summary>
	/// The location of f0.
	/// </summary>
	public Point3D Center => this.F0;

	/// <summary>
	/// A vector pointing from f0 to f1.
	/// </summary>
	public Point3D F1 { get; }

	/// <summary>
	/// A vector pointing from f0 to f2.
	/// </summary>
	public Point3D F2 { get; }

	/// <summary>
	/// An offset from the 3rd foci that mirrors the ellipse from [-π, 0) to [0, π).
	/// Since there is an infinite number of ellipses that can be drawn through f0, f1, and f2, 
	/// once the ellipse is fully defined it will have one of two headings.
	/// </summary>
	public double SweepOffset { get; }

	/// <summary>
	/// Returns the first point along the ellipse.
	/// </summary>
	public Point3D Start => this._Start ?? (this._Start = this.Calculate(0)).Value;
	/// <summary>
	/// Derived values are cached on first read. This relies on F0, F1, F2 and SweepOffset never
	/// changing after construction.
	/// </summary>
	private Point3D? _Start;

	/// <summary>
	/// This is infinite or NaN when F1 has zero length.
	/// </summary>
	public double RatioF2ByF1 => this._RatioF2ByF1 ?? (this._RatioF2ByF1 = this.F2.Magnitude / this.F1.Magnitude).Value;
	private double? _RatioF2ByF1;

	/// <summary>
	/// A zero vector results when F1 and F2 are parallel or either one is zero.
	/// </summary>
	public override Point3D Normal => this._Normal ?? (this._Normal = (this.F1.CrossProduct(this.F2)).Normalize()).Value;
	private Point3D? _Normal;

	public override double D => this._D ?? (this._D = Plane.ComputeD(this.Normal, this.F0)).Value;
	private double? _D;

	/// <returns>Is f1 on the semimajor axis, i.e., f1 is farther away from center than f2.</returns>
	public bool IsF1OnSemiMajorAxis => this._IsF1OnSemiMajorAxis ?? (this._IsF1OnSemiMajorAxis = this.F1.Magnitude >= this.F2.Magnitude).Value;
	private bool? _IsF1OnSemiMajorAxis;

	/// <summary>
	/// A vector starting at the ellipse's vertex1 point and pointing to its vertex2 point.
	/// Also known as 2a.
	/// </summary>
	public Point3D SemiMajorAxis => this._SemiMajorAxis ?? (this._SemiMajorAxis = this.IsF1OnSemiMajorAxis ? 2 * this.F1 : 2 * this.F2).Value;
	private Point3D? _SemiMajorAxis;

	/// <summary>
	/// A vector starting at the ellipse's covertex1 point and pointing to its covertex2 point.
	/// Also known as 2b.
	/// </summary>
	public Point3D SemiMinorAxis => this._SemiMinorAxis ?? (this._SemiMinorAxis = this.IsF1OnSemiMajorAxis ? 2 * this.F2 : 2 * this.F1).Value;
	private Point3D? _SemiMinorAxis;

	public double Height => this._Height ?? (this._Height = this.SemiMinorAxis.Magnitude).Value;
	private double? _Height;

	public double Width => this._Width ?? (this._Width = this.SemiMajorAxis.Magnitude).Value;
	private double? _Width;

	/// <returns>an extremum along the semimajor axis</returns>
	public Point3D Vertex1 => this._Vertex1 ?? (this._Vertex1 = this.IsF1OnSemiMajorAxis ? this.F0 + this.F1 : this.F0 + this.F2).Value;
	private Point3D? _Vertex1;

	/// <returns>an extremum along the semimajor axis</returns>
	public Point3D Vertex2 => this._Vertex2 ?? (this._Vertex2 = this.IsF1OnSemiMajorAxis ? this.F0 - this.F1 : this.F0 - this.F2).Value;
	private Point3D? _Vertex2;

	/// <returns>an extremum along the semiminor axis</returns>
	public Point3D CoVertex1 => this._CoVertex1 ?? (this._CoVertex1 = this.IsF1OnSemiMajorAxis ? this.F0 + this.F2 : this.F0 + this.F1).Value;
	private Point3D? _CoVertex1;

	/// <returns>an extremum along the semiminor axis, 180 degrees opposed from Covertex1</returns>
	public Point3D CoVertex2  => this._CoVertex2 ?? (this._CoVertex2 = this.IsF1OnSemiMajorAxis ? this.F0 - this.F2 : this.F0 - this.F1).Value;
	private Point3D? _CoVertex2;

	/// <summary>
	/// Every input must be finite. The checks run in argument order, so the first bad argument is
	/// the one reported.
	/// </summary>
	public Ellipse3D(Point3D f0, Point3D f1, Point3D f2, double sweepOffset)
	{
		if (!f0.IsFinite)
		{
			throw new ArgumentOutOfRangeException(nameof(f0), "f0 must be finite.");
		}
		this.F0 = f0;

		if (!f1.IsFinite)
		{
			throw new ArgumentOutOfRangeException(nameof(f1), "f1 must be finite.");
		}
		this.F1 = f1;

		if (!f2.IsFinite)
		{
			throw new ArgumentOutOfRangeException(nameof(f2), "f2 must be finite.");
		}
		this.F2 = f2;

		if (double.IsNaN(sweepOffset) || double.IsInfinity(sweepOffset))
		{
			throw new ArgumentOutOfRangeException(nameof(sweepOffset), "sweepOffset must be finite.");
		}
		this.SweepOffset = sweepOffset;
	}

	public Ellipse3D(Point3D f0, Point3D f1, Point3D f2) : this(f0, f1, f2, 0)
	{
	}

	/// <summary>
	/// Creates a tilted ellipse provided a starting point and other characteristics of the ellipse.
	/// </summary>
	public static Ellipse3D Create(Point3D start, Point3D center, double ratioYByX, double rotation, Transform3D? transform = null)
	{
		// The start point is made relative to the center, so the tilt inverse below only needs its
		// rotation part, without translation.
		Point3D pointOnEllipse = start - center;							// center the ellipse at the origin
		transform?.Inverse().TransformWithoutTranslation(ref pointOnEllipse);	// detilt pointOnEllipse so it's on the XY plane
		Point3D start2 = XYPlane.Project(pointOnEllipse);
		// Subtracting rotation measures the start point's polar angle from the rotated major axis,
		// and RotationToT turns that polar angle into the parametric sweep t.
		double t = RotationToT(Math.Atan2(start2.Y, start2.X) - rotation, ratioYByX);
		double sinT = Math.Sin(t);
		double cosT = Math.Cos(t);
		// The formula solves |start| = scaleX * sqrt(cos²t + r²sin²t) for scaleX. For example,
		// with t = 0 it gives scaleX = |start|, and with t = π/2 and r = 0.5 it gives scaleX =
		// 2|start|.
		double scaleX = Math.Sqrt(pointOnEllipse.MagnitudeSquared / (cosT * cosT + ratioYByX * ratioYByX * sinT * sinT));
		double scaleY = ratioYByX * scaleX;
		Point3D f1 = new(scaleX, 0, 0);
		Point3D f2 = new(0, scaleY, 0);
		Transform3D rotMatrix = Transform3D.Identity;
		rotMatrix.RotateZ(rotation);
		Point3D rotatedF1 = rotMatrix.Transform(f1);// apply rotation along ellipse then flip it back along its normal
		Point3D rotatedF2 = rotMatrix.Transform(f2);
		if(transform != null)
		{
			rotatedF1 = transform.TransformWithoutTranslation(rotatedF1);
			rotatedF2 = transform.TransformWithoutTranslation(rotatedF2);
		}
		// The sweep of the start point is stored as SweepOffset, so Calculate(0) on the result
		// returns start.
		return new Ellipse3D(center, rotatedF1, rotatedF2, t);
	}

	/// <param name="t">The sweep or the angle of the pointer from f1 around f3.</param>
	public static Point3D Calculate(Point3D f0, Point3D f1, Point3D f2, double t)
	{
		return f0 + (f1 * Math.Cos(t)) + (f2 * Math.Sin(t));
	}

	/// <param name="t">The sweep or the angle of the pointer from f1 around f3.</param>
	public static Point3D CalculateFromCenter(Point3D f1, Point3D f2, double t)
	{
		return (f1 * Math.Cos(t)) + (f2 * Math.Sin(t));
	}

	public Point3D Calculate(double sweep)
	{
		// The sweep is shifted by SweepOffset, so sweep 0 maps to the parametric angle SweepOffset
		// and Start is Calculate(0).
		return Calculate(this.F0, this.F1, this.F2, sweep + this.SweepOffset);
	}

	public Ellipse3D RotateAround(Point3D axisVector, double radians)
	{
		Transform3D transform = Transform3D.Identity;
		_ = transform.RotateAround(axisVector, radians);
		Point3D f1t = transform.Transform(this.F1);
		Point3D f2t = transform.Transform(this.F2);
		// Only the axis vectors are rotated and the center stays in place, so the existing sweep
		// offset still marks the same parametric angle.
		double newSweepOffset = this.SweepOffset;
		return new Ellipse3D(this.F0, f1t, f2t, newSweepOffset);
	}

	public Ellipse3D Scale(double scaleX, double scaleY, double scaleZ = 1)
	{
		Transform3D matrix = Transform3D.Identity;
		matrix.Scale(scaleX, scaleY, scaleZ);

		// Scaling acts on the axis vectors about the center. F0 does not move.
		return new Ellipse3D(this.F0, matrix.Transform(this.F1), matrix.Transform(this.F2), this.SweepOffset);
	}

	public bool TryFindSweep(double x, double y, double z, double distanceTolerance, out Angle sweep)
	{
		return this.TryFindSweep(new Point3D(x, y, z), distanceTolerance, out sweep);
	}

	/// <summary>
	/// This searches for the sweep whose point lies within distanceTolerance of point. It returns
	/// true on success; otherwise it returns false along with the last guess.
	/// </summary>
	public bool TryFindSweep(Point3D point, double distanceTolerance, out Angle sweep)
	{
		Point3D p = (point - this.F0);
		// The angle to F1 is unsigned, so the two mirror candidates below cover either side of F1.
		double rotation = this.F1.AngleTo(p);

		double starterGuess = RotationToT(rotation);
		// Here 2π - rotation is the mirror angle on the other side of F1, and the closer of the
		// two candidates seeds the bisection.
		double elbow = RotationToT(Math.PI * 2 - rotation);

		Point3D pointClosest = Ellipse3D.CalculateFromCenter(this.F1, this.F2, starterGuess);
		Point3D pointFarthest = Ellipse3D.CalculateFromCenter(this.F1, this.F2, elbow);
		bool closeIsStart = (pointClosest - p).Magnitude < (pointFarthest - p).Magnitude;
		Angle guess = Angle.FromRadians(closeIsStart ? starterGuess : elbow);
		double dist = ((closeIsStart ? pointClosest : pointFarthest) - p).Magnitude;
		Angle off = Angle.FromRadians(this.SweepOffset);

		if (dist < distanceTolerance)
		{
			sweep = guess - off;
			return true;
		}

		// Bisection runs over a half-turn window centred on the seed, keeping whichever half has
		// the nearer end.
		Angle start = guess - Angle.PiOverTwo;
		Angle end = guess + Angle.PiOverTwo;
		double ds = (Ellipse3D.CalculateFromCenter(this.F1, this.F2, start) - p).Magnitude;
		double de = (Ellipse3D.CalculateFromCenter(this.F1, this.F2, end) - p).Magnitude;

		int safety = 0;
		// The loop ends when the window closes to a single angle, the midpoint can no longer move,
		// or the tolerance is met. The safety counter does not bound it.
		while (start != end)
		{
			if (ds <= de)
			{
				end = guess;
				de = dist;
			}
			else
			{
				start = guess;
				ds = dist;
			}

			guess = start.MidPoint(end, Angle.Direction.Ascending);

			dist = (Ellipse3D.CalculateFromCenter(this.F1, this.F2, guess) - p).Magnitude;
			if (dist < distanceTolerance)
			{
				// The offset is removed so the result can be passed back to Calculate(sweep).
				sweep = guess - off;
				return true;
			}

			if (guess == start || guess == end)
			{
				break;
			}

			safety++;
		}

		sweep = guess - off;
		return false;
	}

	public static double TToRotation(double t, double ratioYByX)
	{
		double cos = Math.Cos(t);
		double r = Math.Atan2(Math.Sin(t) * ratioYByX, cos);
		// Both conversions wrap their result into [0, 2π).
		return r < 0 ? r + Math.PI * 2 : r;
	}

	/// <summary>
	/// This is the inverse of TToRotation: tan(rotation) = r·tan(t), so tan(t) = tan(rotation)/r.
	/// For example, with r = 0.5 and rotation = π/4, t = atan2(0.707, 0.354) ≈ 1.107.
	/// </summary>
	public static double RotationToT(double rotation, double ratioYByX)
	{
		double cos = Math.Cos(rotation) * ratioYByX;
		double r = Math.Atan2(Math.Sin(rotation), cos);
		return r < 0 ? r + Math.PI * 2 : r;
	}

	public double RotationToT(double rotation)
	{
		return RotationToT(rotation, this.RatioF2ByF1);
	}

	public override string ToString()
	{
		return $"p = [{this.F0}] + [{this.F1}] * cos(t) + [{this.F2}] * sin(t)";
	}

	/// <summary>
	/// SweepOffset is compared directly in radians, so offsets that differ by 2π count as
	/// different.
	/// </summary>
	public bool Equivalent(Ellipse3D other, double pointEpsilon = 1e-12, double radianEpsilon = 1e-10)
	{
		return
			Math.Abs(this.SweepOffset - other.SweepOffset) < radianEpsilon
			&& this.F0.Equals(other.F0, pointEpsilon)
			&& this.F1.Equals(other.F1, pointEpsilon)
			&& this.F2.Equals(other.F2, pointEpsilon);
	}
}

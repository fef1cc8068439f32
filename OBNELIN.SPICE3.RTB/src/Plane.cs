/*
 * Represents a plane as Normal·p + D = 0 and projects points onto it; subclasses may override
 * Normal and D, which Project and RootPoint read.
 */
namespace OBNELIN.SPICE3.RTB;

using OBNELIN.SPICE3.Utils;

public class Plane
{
	public static readonly Plane XYPlane = new(Point3D.ZAxis, 0);
	public static readonly Plane YZPlane = new(Point3D.XAxis, 0);
	public static readonly Plane XZPlane = new(Point3D.YAxis, 0);

	public virtual Point3D Normal { get; }

	public virtual double D { get; }

	public Point3D RootPoint => -this.D * this.Normal;

	protected Plane() { }

	public Plane(Point3D normal, double distanceFromOrigin)
	{
		this.Normal = normal;
		// D is stored negated, so a positive distance puts the plane where Normal·p equals that
		// distance.
		this.D = -distanceFromOrigin;
	}

	protected static double ComputeD(Point3D normal, Point3D pointOnPlane)
	{
		return -normal.DotProduct(pointOnPlane);
	}

	public Point3D Project(Point3D point, Point3D? direction = null)
	{
		double distanceOfPointFromPlane = this.Normal.DotProduct(point);
		Point3D directionVector = direction ?? this.Normal;

		// Signed offset n·p + D: for (1,2,5) on XYPlane it is 5, moving the point to z = 0; this
		// lands exactly only for a unit normal.
		Point3D mopUp = (distanceOfPointFromPlane + this.D) * directionVector;

		return point - mopUp;
	}
}

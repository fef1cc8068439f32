/*
 * Lets a job element be transformed by a matrix, centered, scaled, rotated, translated, flipped or
 * moved, and tested for containing a point.
 */
using GlmSharp;

namespace OBNELIN.Marker.JobElement
{
	public interface ITransformable
	{
		MarkableConfiguration MarkableConfiguration { get; }
		void Transform(dmat4 transformationMatrix);
		void CenterToOrigin();
		void Scale(double uniformScale);
		void Scale(dvec3 scale);
		void Rotate(double angle, dvec3 axis);
		void Rotate(double angle);
		void Translate(dvec3 translation);
		void Flip(bvec3 axesFlag, bool isRelative);
		void MoveTo(dvec3 offset);
		bool HasPoint(dvec3 point);
	}
}

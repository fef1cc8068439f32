/*
 * Describes a curve evaluated at a parameter t, giving points, derivatives, start and end values,
 * and a rough arc length.
 */
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.Driver {

	public interface IParametrizedGeometry
	{
		Point3D StartPos { get; }
		Point3D	Evaluate( double t );
		Point3D EvaluateDerivative( double t );
		void	EvaluateStartAndEnd( out Point3D endPos, out Point3D startDerivative, out Point3D endDerivative );
		double	EstimateArcLengthRoughly();
		/// <summary>
		/// The default maxErrorSquared is the float literal 1e-6f widened to double, so it is close
		/// to 1e-6 but not exactly 1e-6.
		/// </summary>
		double	AdvanceParameter( double t0, in Point3D t0Evaluation, out Point3D tEvaluation_, double distanceSquare, double t1Guess, double maxErrorSquared = 1e-6f );
	}
}

using System;
using System.Runtime.CompilerServices;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.Driver
{
    /// <summary>
    /// Stores the curve in power form a0 + a1*t + a2*t^2 + a3*t^3 rather than as control points, so
    /// evaluation is one Horner chain. EndPos is kept apart so the end point is exact instead of
    /// the rounded sum of the four coefficients.
    /// </summary>
    public struct CubicBezier : IParametrizedGeometry
    {
        public Point3D a0;
        public Point3D a1;
        public Point3D a2;
        public Point3D a3;
        public Point3D EndPos;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static CubicBezier FromControlPoints(in Point3D p0, in Point3D p1, in Point3D p2, in Point3D p3)
        {
            // Converts Bernstein control points to power coefficients. Example for 1D points 0, 1,
            // 2, 3: a1 = 3, a2 = 3*(1-1) = 0, a3 = 3 - 0 - 3*1 = 0, which gives the straight line
            // 3t.
            var AP0P1 = p1 - p0;
            var AP1P2 = p2 - p1;
            return new CubicBezier
            {
                a0 = p0,
                a1 = 3.0 * AP0P1,
                a2 = 3.0 * (AP1P2 - AP0P1),
                a3 = p3 - p0 - 3.0 * AP1P2,
                EndPos = p3
            };
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static CubicBezier FromQuadraticBezierControlPoints(in Point3D p0, in Point3D p1, in Point3D p2)
        {
            // Degree elevation of a quadratic Bezier: a3 stays zero and the result equals p0 +
            // 2(p1-p0)t + (p2-2p1+p0)t^2. Example for 0, 1, 0: a1 = 2, a2 = -2, so the peak is 0.5
            // at t = 0.5.
            var p0AP1 = p1 - p0;
            return new CubicBezier
            {
                a0 = p0,
                a1 = p0AP1 + p0AP1,
                a2 = p2 - p1 - p0AP1,
                a3 = default,
                EndPos = p2
            };
        }

        public Point3D StartPos
        {
            get { return a0; }
        }

        /// <summary>
        /// Get the first control point (is the same as StartPos).
        /// </summary>
        public Point3D ControlPoint0
        {
            get { return a0; }
        }

        /// <summary>
        /// Get the second control point.
        /// </summary>
        public Point3D ControlPoint1
        {
            // Inverse of a1 = 3*(p1-p0).
            get { return a0 + a1 / 3.0; }
        }

        /// <summary>
        /// Get the third control point.
        /// </summary>
        public Point3D ControlPoint2
        {
            // Inverse of a2 = 3*(p2-2p1+p0) combined with a1. Example a0=0, a1=3, a2=0 gives 2,
            // the third control point of the line 0,1,2,3.
            get { return a0 + (a1 + a1 + a2) / 3.0; }
        }

        /// <summary>
        /// Get the fourth control point (is the same as EndPos).
        /// </summary>
        public Point3D ControlPoint3
        {
            // Rebuilds p3 from the coefficients, so rounding can make it differ slightly from
            // EndPos.
            get { return a0 + a1 + a2 + a3; }
        }

        /// <summary>
        /// Evaluates the position on the curve at the interval [0.0 .. 1.0].
        /// [0.0 == start pos, 1.0=end pos].
        /// </summary>
        /// <param name="t">Interval from [0.0 .. 1.0].</param>
        /// <returns>Evaluated position.</returns>
       [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Point3D Evaluate(double t)
        {
            return a0 + t * (a1 + t * (a2 + t * a3));
        }

        /// <summary>
        /// Evaluates the first derivative at the interval [0.0 .. 1.0].
        /// [0.0 == start pos, 1.0=end pos].
        /// See http://www.symbolab.com/solver/step-by-step/%5Cfrac%7Bd%7D%7Bdt%7Da_%7B0%7D%20%2B%20t%20%5Cleft(a_%7B1%7D%20%2B%20t%20%5Cleft(a_%7B2%7D%20%2B%20t%5Ccdot%20a_%7B3%7D%5Cright)%5Cright)
        /// </summary>
        /// <param name="t">Interval from [0.0 .. 1.0].</param>
        /// <returns>Evaluated position.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Point3D EvaluateDerivative(double t)
        {
            // Derivative in Horner form: a1 + 2*a2*t + 3*a3*t^2.
            return a1 + t * (a2 + a2 + 3.0 * t * a3);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Point3D EvaluateSecondDerivative(double t)
        {
            // Second derivative: 2*a2 + 6*a3*t.
            return a2 + a2 + 6.0 * t * a3;
        }

        /// <summary>
        /// Evaluates the start and the end point and their derivative .
        /// </summary>
        /// <param name="endPos">Postion at t=endT.</param>
        /// <param name="startDerivative">Derivative at t=0.</param>
        /// <param name="endDerivative">Derivative at t=endT.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void EvaluateStartAndEnd(out Point3D endPos, out Point3D startDerivative,
            out Point3D endDerivative)
        {
            // The derivative at t=0 equals a1 and at t=1 equals a1 + 2*a2 + 3*a3. The end position
            // comes from EndPos, not from evaluating the polynomial.
            startDerivative = a1;
            endPos = EndPos;
            endDerivative = a1 + a2 + a2 + 3.0 * a3;
        }

        public static CubicBezier operator +(in CubicBezier a)
        {
            return a;
        }

        public static CubicBezier operator -(in CubicBezier a)
        {
            // EndPos is not set here or in the operators below, so it is left at default. Evaluate
            // and the derivatives still work, but EndPos, EstimateArcLengthRoughly and
            // EvaluateStartAndEnd's endPos do not describe the result.
            return new CubicBezier(){a0 = -a.a0, a1 = -a.a1, a2 = -a.a2, a3 = -a.a3};
        }

        public static CubicBezier operator +(in CubicBezier a, in CubicBezier b)
        {
            return new CubicBezier(){a0 = a.a0 +b.a0, a1 = a.a1 + b.a1, a2 = a.a2 + b.a2, a3 = a.a3 + b.a3};
        }

        public static CubicBezier operator -(in CubicBezier a,in  CubicBezier b)
        {
            return new CubicBezier(){a0 = a.a0 - b.a0, a1 = a.a1 - b.a1, a2 = a.a2 - b.a2, a3 = a.a3 - b.a3};
        }

        public static CubicBezier operator *(in CubicBezier a, double b)
        {
            return new CubicBezier(){a0 = a.a0 * b, a1 = a.a1 * b, a2 = a.a2 * b, a3 = a.a3 * b};
        }

        /// <summary>
        /// Evaluates the arc-length (scaled by speed) in the specified curve segment using the 
        /// specified weight function and number of divisions.
        /// Uses integrated Gauss-Legendre quadrature weights for precision.
        /// </summary>
        /// <param name="t0">Start time of evaluation.</param>
        /// <param name="t1">End time of evaluation.</param>
        /// <returns>Arc-length speed scaled.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double EstimateArcLength(double t0, double t1, Point2D[] GaussianWeights)
        {
            double arcLength = 0.0;
            foreach (var item in GaussianWeights)
            {
                // Each weight's X is a node in [0,1] mapped into [t0,t1], and Y is its weight. The
                // sum times (t1-t0) approximates the integral of the speed |f'(t)|.
                arcLength += item.Y * EvaluateDerivative(t0 + item.X * (t1 - t0)).Magnitude;
            }

            // Scales by the interval width. When t1 == t0 the result is 0, and when t1 < t0 it is
            // negative.
            return arcLength * (t1 - t0);
        }

        /// <summary>
        /// Evaluates the arc-length (scaled by speed) in the complete curve using the 
        /// specified weight function and number of divisions.
        /// Uses integrated Gauss-Legendre quadrature weights for precision.
        /// </summary>
        /// <returns>Arc-length speed scaled.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double EstimateArcLength(Point2D[] GaussianWeights)
        {
            double arcLength = 0.0;
            foreach (var item in GaussianWeights)
            {
                // Same quadrature over [0,1], so no interval scaling is needed.
                arcLength += item.Y * EvaluateDerivative(item.X).Magnitude;
            }
            return arcLength;
        }

        /// <summary>
        /// Estimates the arclength of the curve by taking the distance from the start and the end.
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double EstimateArcLengthRoughly()
        {
	        // Chord length from start to end. It is a lower bound of the true arc length and is
	        // exact only for straight segments.
	        return FastMath.Sqrt((EndPos - a0).MagnitudeSquared);
        }

        /// <summary>
        /// Advances the parameter depending on the given distance
        /// </summary>
        /// <param name="t0">Current Parameter t</param>
        /// <param name="t0Evaluation">Evaluation of the function f(t=t0)</param>
        /// <param name="tEvaluation"><returns>Evaluation of the function f(t=t1) where t1 is the returned value</returns></param>
        /// <param name="distanceSquared">Squared distance that the t parameter should "travel".</param>
        /// <param name="t1Guess">Initial guess for t1.</param>
        /// <param name="maxErrorSquared">Allowed error of the squared distance.</param>
        /// <returns>New parameter t1, so that t1 > t0 is true and |f(t1)-f(t0)|^2 = distanceSquared.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double AdvanceParameter(double t0, in Point3D t0Evaluation, 
            out Point3D tEvaluation, double distanceSquared, double t1Guess, double maxErrorSquared = 0.000001f)
        {
			/*
			 * The squared distance between f(t) and f(t0) minus distanceSquared is a polynomial:
			 * D = c0+c1*t+c2*t^2+c3*t^3+c4*t^4+c5*t^5+c6*t^6
			 * 
			 * To find the specified distance we want to find the points where D(t)=0
			 * We can use newtons method to find those points quickly and bisection if it fails.
			 */

            var a0MatrixDistance = a0 - t0Evaluation;
            // c0..c6 are the coefficients of |f(t)-f(t0)|^2 - distanceSquared, expanded from the
            // power form with d = a0 - f(t0). At t = t0 this is -distanceSquared, so a root exists
            // beyond t0 when distanceSquared is positive.
            double c0 = a0MatrixDistance.DotProduct(a0MatrixDistance) - distanceSquared;
            double c1 = 2.0 * a0MatrixDistance.DotProduct(a1);
            double c2 = 2.0 * a0MatrixDistance.DotProduct(a2) + a1.DotProduct(a1);
            double c3 = 2.0 * (a0MatrixDistance.DotProduct(a3) + a1.DotProduct(a2));
            double c4 = 2.0 * a1.DotProduct(a3) + a2.DotProduct(a2);
            double c5 = 2.0 * a2.DotProduct(a3);
            double c6 = a3.DotProduct(a3);

            // Runs at most two Newton stages: the first starts from the caller's guess, the second
            // from a bracketed positive guess. Bisection runs only when both fail.
            for (int stageLabel = 0; ; stageLabel++)
            {
                //Newton iterations
                var t1Newton = t1Guess;
                // Eight Newton steps per stage bound the cost on the motion hot path.
                for (int iteration = 0; iteration < 8; iteration++)
                {
                    var intT = c0 + t1Newton * (c1 + t1Newton * (c2 + t1Newton * (c3 + t1Newton * (c4 + t1Newton * (c5 + t1Newton * c6)))));
                    if (Math.Abs(intT) < maxErrorSquared)
                    {
                        // Rejects a root that lies past a farther point of the curve: if the
                        // midpoint is already further away than the target distance, the curve
                        // looped back, and the closer crossing is wanted.
                        var tHalf = (t1Newton + t0) * 0.5;
                        if (c0 + tHalf * (c1 + tHalf * (c2 + tHalf * (c3 + tHalf * (c4 + tHalf * (c5 + tHalf * c6))))) > distanceSquared + maxErrorSquared)
                            break;
                        tEvaluation = Evaluate(t1Newton);
                        return t1Newton; //Convergence.
                    }
                    double derT = c1 + t1Newton * (c2 + c2 + t1Newton * (3.0 * c3 + t1Newton * (4.0 * c4 + t1Newton * (5.0 * c5 + t1Newton * (6.0 * c6)))));
                    double interationEval = t1Newton - intT / derT;
                    // Written with ! so that NaN also counts as a failure. Stepping below t0 would
                    // find a point behind the current position.
                    if (!(interationEval >= t0))
                        break; //Convergence Failure.
                    t1Newton = interationEval;
                }

                if (stageLabel != 0)
                    break;

                //Find a positive guess
                var t1Positive = Math.Max(t1Guess, t0 != 0.0 || t1Guess > 0.0 ? t0 * 1.0000000000000009 : 1.0);
                int positiveIteration;
                if (c0 + t1Positive * (c1 + t1Positive * (c2 + t1Positive * (c3 + t1Positive * (c4 + t1Positive * (c5 + t1Positive * c6))))) >= 0)
                {
                    // D >= 0 means the guess overshoots, so it is halved toward t0 until it falls
                    // short. 54 halvings roughly exhaust double precision.
                    for (positiveIteration = 0; positiveIteration < 54; positiveIteration++)
                    {
                        t1Positive = (t1Positive + t0) * 0.5;
                        if (c0 + t1Positive * (c1 + t1Positive * (c2 + t1Positive * (c3 + t1Positive * (c4 + t1Positive * (c5 + t1Positive * c6))))) <= 0)
                            break; //Now in range.
                    }
                }
                else
                {
                    // D < 0 means the guess is short, so the step from t0 is doubled until it
                    // overshoots. The 54-step cap stops the loop when the target is never reached.
                    for (positiveIteration = 0; positiveIteration < 54; positiveIteration++)
                    {
                        t1Positive = t1Positive + t1Positive - t0;
                        if (c0 + t1Positive * (c1 + t1Positive * (c2 + t1Positive * (c3 + t1Positive * (c4 + t1Positive * (c5 + t1Positive * c6))))) >= 0)
                            break; //Now in range.
                    }
                }
                t1Guess = t1Positive;
            }
            //Now in stage 2 if there's no convergence.

            var guessEvaluationPosT = t1Guess;
            double lowerBoundT, upperBoundT;

            
            //Find a range guess
            if (c0 + guessEvaluationPosT * (c1 + guessEvaluationPosT * (c2 + guessEvaluationPosT * (c3 + guessEvaluationPosT * (c4 + guessEvaluationPosT * (c5 + guessEvaluationPosT * c6))))) >= 0.0)
            {
                // Brackets the root between the midpoint toward t0 and the guess when the guess
                // overshoots, or between the guess and twice its step when it is short. The
                // bracket is assumed and not checked.
                lowerBoundT = (t1Guess + t0) * 0.5;
                upperBoundT = t1Guess;
            }
            else
            {
                lowerBoundT = t1Guess;
                upperBoundT = t1Guess + t1Guess - t0;
            }


            // NaN bounds come from NaN inputs or coefficients. Bisecting them would never
            // terminate, because every comparison against NaN fails.
            if (double.IsNaN(lowerBoundT + upperBoundT))
            {
                tEvaluation = new Point3D(double.NaN, double.NaN, double.NaN);
                return double.NaN;//NaN Protection.
            }
                

            while (true)
            {
                guessEvaluationPosT = (lowerBoundT + upperBoundT) * 0.5;
                var functionEvaluation = c0 + guessEvaluationPosT * (c1 + guessEvaluationPosT * (c2 + guessEvaluationPosT * (c3 + guessEvaluationPosT * (c4 + guessEvaluationPosT * (c5 + guessEvaluationPosT * c6)))));

                // Ends when within tolerance, or when the midpoint equals a bound, meaning the
                // interval can no longer shrink in double precision. This guarantees termination.
                if (Math.Abs(functionEvaluation) > maxErrorSquared && upperBoundT != guessEvaluationPosT && lowerBoundT != guessEvaluationPosT)
                {
                    if (functionEvaluation >= 0.0)
                        upperBoundT = guessEvaluationPosT;
                    else
                        lowerBoundT = guessEvaluationPosT;
                }
                else
                {
                    tEvaluation = Evaluate(guessEvaluationPosT);

                    return guessEvaluationPosT;
                }
            }
        }


        public override string ToString()
        {
            return $"Cubic Bezier C0=({ControlPoint0}), C1=({ControlPoint1}), C2=({ControlPoint2}) C3=({ControlPoint3})";
        }

        double IParametrizedGeometry.AdvanceParameter(double t0, in Point3D t0Evaluation, out Point3D tEvaluation_, double distanceSquare, double t1Guess, double maxErrorSquared = 0.000001f)
        {
            return AdvanceParameter(t0, t0Evaluation, out tEvaluation_, distanceSquare, t1Guess, maxErrorSquared);
        }

    }
}

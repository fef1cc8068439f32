using System;
using System.Linq;
using static OBNELIN.SPICE3.Utils.FastMath;
using System.Runtime.CompilerServices;
using OBNELIN.SPICE3.Utils;
using static OBNELIN.SPICE3.Driver.Utils;

namespace OBNELIN.SPICE3.Driver
{
    /// <summary>
    /// Defines a three dimensional general ellipse.
    /// 
    /// <para>
    /// The shape has the following parametrization:
    /// u(t) = transformation * ((cos(2*turns*pi*(t)) - 1, sin(2*turns*pi*(t)), t),
    /// for 0 &lt;= t &lt;= 1.
    /// </para>
    /// </summary>
    public struct GeneralEllipse : IParametrizedGeometry
    {
        #region Construction
        /// <summary>
        /// Set a transformation matrix such that transformation * P,
        /// for the unit circle P starting at angle 0, P = (CosSin2Pi(-0.5 + t), 0.0)^T is transformed into a circular helix.
        /// </summary>
        /// <param name="start">Origin of the ellipse / start of the helix.</param>
        /// <param name="centerToStart">Vector from the center to the start of the helix.</param>
        /// <param name="sweep">Sweep angle in radians. Must be positive for circular helices.</param>
        /// <returns>The corresponding transformation.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static GeneralEllipse FromCircularHelixParameters(in Point3D start, in Point3D centerToStart, double sweep)
        {
            // The X column is the center-to-start vector and the Y column is that vector turned 90
            // degrees in the plane; Z carries the negated height so that t moves along the helix
            // axis.
            GeneralEllipse @this = new GeneralEllipse();
            @this.Transformation.X = new Point3D(centerToStart.X, centerToStart.Y, 0.0);
            @this.Transformation.Y = new Point3D(-centerToStart.Y, centerToStart.X, 0.0);
            @this.Transformation.Z = new Point3D(0.0, 0.0, -centerToStart.Z);
            @this.Transformation.C = start;
            // Converts radians to turns by multiplying by 1/(2*pi); a sweep of pi gives 0.5 turns.
            @this.Turns = sweep * 0.15915494309189535;
            return @this;
        }

        /// <summary>
        /// Set the transformation matrix such that transformation * P,
        /// for the unit circle P starting at angle 0, P = (CosSin2Pi(-0.5 + t), 0.0)^T,
        /// is transformed into an elliptic helix.
        /// </summary>
        /// <param name="start">Origin of the ellipse / start of the elliptic helix.</param>
        /// <param name="centerToStart">Vector from the center of the ellipse to the start of the elliptic helix.</param>
        /// <param name="sweep">Sweep angle in radians. Must be positive for circular helices.</param>
        /// <param name="angleRotation">Angle about which the elliptic helix is rotated in radians.</param>
        /// <param name="ratio">Ratio of the axes of the ellipse. Must be non-zero, For ratio &lt; 0 reverse orientation.</param>
        /// <returns>The corresponding transformation.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static GeneralEllipse FromEllipticalHelixParameters(in Point3D start, in Point3D centerToStart, double sweep, double angleRotation, double ratio)
        {
            // ratio divides below, so zero is rejected before any arithmetic.
            if (ratio == 0.0)
            {
                throw new ArgumentOutOfRangeException(nameof(ratio), @"""ratio"" of ellipse may not be 0.");
            }

            // angleRotation is converted to turns because CosSin2Pi takes fractions of a full
            // turn.
            var trigAngleRotation = CosSin2Pi(angleRotation * 0.15915494309189535);
            var xx = trigAngleRotation.X * trigAngleRotation.X; // cos squared
            var xy = trigAngleRotation.X * trigAngleRotation.Y; // sin * cos
            var yy = trigAngleRotation.Y * trigAngleRotation.Y; // sin squared
            var inverseRatio = 1 / ratio;
            // c00..c11 form R*diag(1/ratio, ratio)*R^T for the rotation R, applied to the turned
            // vector; with angle 0 and ratio 1 this reduces to the plain circular Y column.
            var c00 = xy * (inverseRatio - ratio);
            var c01 = -xx * inverseRatio - yy * ratio;
            var c10 = yy * inverseRatio + xx * ratio;
            var c11 = c00;

            var @this = new GeneralEllipse();
            @this.Transformation.X = new Point3D(centerToStart.X, centerToStart.Y, 0.0);
            @this.Transformation.Y = new Point3D(c00 * centerToStart.X + c01 * centerToStart.Y, c10 * centerToStart.X - c11 * centerToStart.Y, 0.0);
            @this.Transformation.Z = new Point3D(0.0, 0.0, -centerToStart.Z);
            @this.Transformation.C = start;
            @this.Turns = sweep * 0.15915494309189535;
            
            return @this;
        }

        /// <summary>
        /// Set the transformation matrix such that transformation * P,
        /// for the circular helix described by (sin(t), 1 - cos(t), t), is transformed into the elliptic helix
        /// described by the input parameters.
        /// </summary>
        /// <param name="transformation">The greater transformation to which the ellipse shall map.</param>
        /// <param name="inverse">The inverse of the greater transformation to which the ellipse shall map.</param>
        /// <param name="start">Origin of the ellipse / start of the elliptic helix.</param>
        /// <param name="centerToStart">Vector from the center of the lower-left level of the helix to its start.</param>
        /// <param name="sweep">Sweep angle in radians. Must be positive for circular helices.</param>
        /// <param name="angleRotation">Angle about which the elliptic helix is rotated in radians.</param>
        /// <param name="ratio">Ratio of the axes of the ellipse. Must be non-zero, For ratio &lt; 0 reverse orientation.</param>
        /// <returns>The corresponding transformation.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static GeneralEllipse FromEllipticCurveParameters(in Matrix4x3 transformation, in Matrix4x3 inverse,
            in Point3D start, in Point3D centerToStart, double sweep, double angleRotation, double ratio)
        {
            // Builds the ellipse in the local frame by mapping centerToStart through the inverse,
            // then maps the three columns back through the linear part only, so start is kept
            // unchanged as the origin.
            var @this = FromEllipticalHelixParameters(start, inverse.TransformRel(centerToStart), sweep, angleRotation,
                ratio);

            var localX = @this.Transformation.X;
            var localY = @this.Transformation.Y;
            var localZ = @this.Transformation.Z;
            @this.Transformation.X =
                localX.X * transformation.X +
                localX.Y * transformation.Y +
                localX.Z * transformation.Z;
            @this.Transformation.Y =
                localY.X * transformation.X +
                localY.Y * transformation.Y +
                localY.Z * transformation.Z;
            @this.Transformation.Z =
                localZ.X * transformation.X +
                localZ.Y * transformation.Y +
                localZ.Z * transformation.Z;

            return @this;
        }
        #endregion

        /// <summary>
        /// Matrix that transforms a turn of the planar ellipse described by the parametrization
        /// </summary>
        public Matrix4x3 Transformation;
        /// <summary>
        /// Defines the number of turns the shape makes during the parameters move from 0.0 to 1.0.
        /// </summary>
        public double Turns;

        /// <summary>
        /// Get the start position.
        /// </summary>
        public Point3D StartPos => Transformation.C;
        /// <summary>
        /// Finds the range along one axis of a*(cos-1)+b*sin+c*s over s in [0,1], relative to the
        /// start; it checks the end points and the stationary points where the derivative
        /// amplitude*sweep*cos(...)+c vanishes.
        /// </summary>
        private static void MinMax1D(double a, double b, double c, double turns, out double min, out double max)
        {
            var sweep = TWO_PI * Math.Abs(turns);
            var phase = Math.Atan2(a, turns < 0.0 ? -b : b); // phase is derivative-root
            var amplitude = Math.Sqrt(a * a + b * b);
            var trigRoot = amplitude * sweep;
            // Zero amplitude or zero turns leave only the constant a plus the linear term, so the
            // range runs from the start to the end of that line.
            if (!(trigRoot > 0.0))
            {
                // no root, no local extremum!
                min = a + Math.Min(0.0, c);
                max = a + Math.Max(0.0, c);
                return;
            }
            // The clamp keeps Acos defined when |c| exceeds amplitude*sweep, where no true
            // stationary point exists.
            var arg = Math.Acos(Math.Max(-1.0, Math.Min(1.0, -c / trigRoot)));
            var argB = TWO_PI - arg;
            arg -= phase;
            argB -= phase;
            if (arg < 0.0) arg += TWO_PI;
            if (argB > TWO_PI) argB -= TWO_PI;
            // Candidates are also shifted into the last full turn, because an extremum of the trig
            // term plus a linear drift sits in the first or last turn.
            var delta = TWO_PI * Math.Floor(sweep * 0.15915494309189535);
            var arg2 = delta + arg - (delta + arg > sweep ? TWO_PI : 0.0);
            delta += argB;
            // ReSharper disable once RedundantAssignment
            delta -= delta > sweep ? TWO_PI : 0.0;
            // Candidates outside [0, sweep] are discarded; 0 and sweep stay in, so the sequence is
            // never empty.
            var derV = new[] { 0.0, arg, argB, arg2, delta, sweep }.Where(arg => arg >= 0.0 && arg <= sweep)
                .Select(arg => amplitude * Math.Sin(arg + phase) + c * (arg / sweep));
            min = derV.Min();
            max = derV.Max();
        }
        /// <summary>
        /// Calculates the optimal axis aligned bounding box for the current goemetry.
        /// </summary>
        /// <param name="min">Lower left frontal corner of the axis aligned bounding box.</param>
        /// <param name="max">Upper right rear corner</param>
        public void MinMax(out Point3D min, out Point3D max)
        {
            MinMax1D(Transformation.X.X, Transformation.Y.X, Transformation.Z.X, Turns, out var minX, out var maxX);
            MinMax1D(Transformation.X.Y, Transformation.Y.Y, Transformation.Z.Y, Turns, out var minY, out var maxY);
            MinMax1D(Transformation.X.Z, Transformation.Y.Z, Transformation.Z.Z, Turns, out var minZ, out var maxZ);
            // The bounds are relative to the point at zero phase, which is C minus the X column.
            var zeroPhasePoint = Transformation.C - Transformation.X;
            min = zeroPhasePoint + new Point3D(minX, minY, minZ);
            max = zeroPhasePoint + new Point3D(maxX, maxY, maxZ);
        }

        /// <summary>
        /// Evaluates the shape at time "t"
        /// </summary>
        /// <param name="t">Time on the shape</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Point3D Evaluate(double t)
        {
            // The X offset of -1 makes the curve start exactly at C when t is 0.
            var shift = CosSin2Pi(t * Turns);
            return Transformation.Transform(new Point3D(shift.X - 1.0, shift.Y, t));
        }

        /// <summary>
        /// Evaluate the derivative of the shape at time "t".
        /// </summary>
        /// <param name="t">Time on the shape.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Point3D EvaluateDerivative(double t)
        {
            // For point = transformation * (cos(2*turns*pi*t) - 1, sin(2*turns*pi*t), t)^T we obtain
            // dP/dt = transformation * (-2*turns*pi*sin(2*turns*pi*t), 2*turns*pi*cos(2*turns*pi*t), 1)^T.
            var shift = CosSin2Pi(t * Turns);
            var factor = Turns * TWO_PI;
            // Uses the two-dimensional derivative of (cos, sin) scaled by 2*pi*Turns plus the Z
            // column for the constant unit rate in t.
            return factor * shift.X * Transformation.Y - factor * shift.Y * Transformation.X + Transformation.Z;
        }

        /// <summary>
        /// Evaluates the start and endposition if the ellipse, which may be required
        /// to determine several derivatives. 
        /// </summary>
        /// <param name="endPos">The resulting end position, i.e. at time 1.0</param>
        /// <param name="startDerivative">The resulting start derivative, i.e. the derivative at time 0.0</param>
        /// <param name="endDerivative">The resulting end derivative, i.e. the derivative at time 1.0</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void EvaluateStartAndEnd(out Point3D endPos, out Point3D startDerivative, out Point3D endDerivative)
        {
            var t360Ang = Turns * TWO_PI;
            // At t = 1 the phase equals Turns, so the end position is the in-plane part plus the
            // full Z column.
            var shift = CosSin2Pi(Turns); // 1.0 * factor = Turns;
            endPos = Transformation.Transform(new Point2D(shift.X - 1.0, shift.Y)) + Transformation.Z;
            // At t = 0 the sine is 0 and the cosine 1, so only the Y and Z columns contribute.
            startDerivative = Transformation.Y * t360Ang + Transformation.Z;
            endDerivative = t360Ang * shift.X * Transformation.Y - t360Ang * shift.Y * Transformation.X + Transformation.Z;
        }

        /// <summary>
        /// Rough estimate of the arc length.
        /// </summary>
        /// <returns>An upper bound on the arc length.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double EstimateArcLengthRoughly()
        {
            // Adds the in-plane and axial squared lengths, with the in-plane factor 2*pi^2*Turns^2
            // from the mean of the squared speed.
            return FastMath.Sqrt(2 * Math.PI * Math.PI * Turns * Turns * (Transformation.X.DotProduct(Transformation.X) + Transformation.Y.DotProduct(Transformation.Y)) + Transformation.Z.DotProduct(Transformation.Z));
        }

        /// <summary>
        /// Calculates cos(2 * pi * t) and sin(2 * pi * t) more efficiently than
        /// the naive methods for noteworthy precision.
        /// </summary>
        /// <param name="t">Input parameter.</param>
        /// <returns>(cos(2 * pi * t), sin(2 * pi * t))</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point2D CosSin2Pi(double t)
        {
            // a = t - k
            t -= FastMath.FastRound(t);
            var a2 = t * t;
            // The cosine is even in t and uses only a2; the sine is odd and is multiplied by t
            // once at the end.
            return new Point2D(
                (((((((0.24377596424452277 * a2 - 1.6968882678849024) * a2 + 7.899165412904493) * a2 - 26.4256176809699) * a2 + 60.244586356972405) * a2 - 85.45681454324085) * a2 + 64.93939395803136) * a2 - 19.739208801574588) * a2 + 0.9999999999990704
            , ((((((((0.09083625813046341 * a2 - 0.7115734790349528) * a2 + 3.818182213317159) * a2 - 15.094356917685149) * a2 + 42.05866602713342) * a2 - 76.7058581484647) * a2 + 81.60524922608577) * a2 - 41.3417022396916) * a2 + 6.283185307176644) * t
            );
        }

        /// <summary>
        /// Finds the first "t" such that (Evaluate(t) - t0Evaluation).Length = sqrt(distanceSquared).
        /// </summary>
        /// <param name="t0">Current value of the parameter.</param>
        /// <param name="t0Evaluation">Current evaluation.</param>
        /// <param name="distanceSquared">The squared distance for which we are looking</param>
        /// <param name="t1Guess">Initiol guess of where we are going to end up</param>
        /// <param name="maxErrorSquared">Maximum error after which we break.</param>
        /// <param name="tEvaluation">The resulting evaluation at "t".</param>
        /// <returns>The smallest "t" such that (Evaluate(t) - t0Evaluation).Length = sqrt(distanceSquared).</returns>
        public double AdvanceParameter(double t0, in Point3D t0Evaluation,
            out Point3D tEvaluation, double distanceSquared, double t1Guess,
            double maxErrorSquared = 1e-6f)
        {
            // We are looking for the first solution for t1 to
            // 		x(t1) = y(t1)
            // where
            // 		x(t) = |p(t) - p(t0)|^2
            // and
            // 		y(t) = distanceSquared
            //
            // We do this using an iterative search scheme, starting with
            // the given initial guess for t1.
            // In contrast to the linear approach, t1 can both be greater and
            // smaller than our initial guess. Even worse, for sufficiently
            // large t0 there might be more than two solutions.
            // If the newton steps fail, the search space is expanded exponentially
            // and the solution is found by bisection.

            // We use simple newton steps to find our solution.
            var iterations = 0;
            double delta;
            while (true)
            {
                delta = t1Guess;
                // Up to seven Newton steps per attempt before falling back to expanding and
                // bisecting the search interval.
                for (int i = 1; i < 8; ++i)
                {
                    var shift = CosSin2Pi(delta * Turns);
                    var guessEvaluation = Transformation.Transform(new Point3D(shift.X - 1.0, shift.Y, delta));
                    var distance = guessEvaluation - t0Evaluation;
                    var t = distance.DotProduct(distance) - distanceSquared;
                    if (Math.Abs(t) < maxErrorSquared)
                    {
                        // After a quarter turn the circle may already have come back within the
                        // distance; these checks compare the distance to the points a quarter turn
                        // back and forward and reject the root when either is farther away, since
                        // that means an earlier crossing was passed.
                        if ((delta - t0) * Turns > 0.25)
                        {
                            var derivPlusHalf = Transformation.Transform(new Point3D(
                                shift.Y - 1.0,
                                shift.X,
                                delta));
                            var offsetPlusHalf = guessEvaluation - derivPlusHalf;
                            if (offsetPlusHalf.DotProduct(offsetPlusHalf) > distanceSquared + maxErrorSquared)
                            {
                                break;
                            }

                            if ((delta - t0) * Turns > 0.5)
                            {
                                var derivMinusHalf = Transformation.Transform(new Point3D(
                                    -1.0 - shift.Y,
                                    -shift.X,
                                    delta));
                                var offsetMinusHalf = guessEvaluation - derivMinusHalf;
                                if (offsetMinusHalf.DotProduct(offsetMinusHalf) > distanceSquared + maxErrorSquared)
                                {
                                    break;
                                }
                            }
                            

                        }
                        // We found our final solution
                        tEvaluation = guessEvaluation;
                        return delta;
                    }

                    // We are doing the newton scheme on "t"!
                    var factor = Turns * TWO_PI;
                    var tEvaluationDerivative = factor * shift.X * Transformation.Y - factor * shift.Y * Transformation.X + Transformation.Z;
                    // The derivative of |p(t)-p0|^2 is 2*distance.p'(t), so the dot product is
                    // doubled.
                    var denominator = distance.DotProduct(tEvaluationDerivative); denominator += denominator;
                    var deltaPrime = delta - t / denominator;
                    // Newton must not step behind t0; a NaN result also fails this test and leads
                    // to the fallback.
                    if (!(deltaPrime >= t0))
                    {
                        // Can't stop here. We currently have no way of dealing with sweeping turns.
                        break;
                    }
                    delta = deltaPrime;
                }



                // Attempts alternate: even rounds bracket by halving towards t0 or doubling away
                // from it, odd rounds bisect around the updated guess.
                switch (iterations++ & 1)
                    {
                        case 0:
                            // t1 is pushed slightly above t0 so the doubling step t1+t1-t0 can
                            // grow; with t0 of 0 and no positive guess the step starts at 1.
                            var t1 = Math.Max(t1Guess, t0 != 0.0 || t1Guess > 0.0 ? t0 * 1.0000000000000009 : 1.0);
                            var distance = Evaluate(t1) - t0Evaluation;
                            if (distance.DotProduct(distance) - distanceSquared >= 0.0)
                            {
                                // 54 halvings or doublings go past double precision, so the loop
                                // ends even when no crossing is found.
                                for (int i = 0; i < 54; ++i)
                                {
                                    t1 = 0.5 * (t1 + t0);
                                    distance = (Evaluate(t1) - t0Evaluation);
                                    if (distance.DotProduct(distance) - distanceSquared <= 0.0)
                                    {
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                for (int i = 0; i < 54; ++i)
                                {
                                    t1 = t1 + t1 - t0;
                                    distance = (Evaluate(t1) - t0Evaluation);
                                    if (distance.DotProduct(distance) - distanceSquared >= 0.0)
                                    {
                                        break;
                                    }
                                }
                            }
                            // Now we know that t1 is either larther or smaller than the intersection with y  = 0,
                            // depending on the direction of the movement.
                            t1Guess = t1;
                            continue;
                        case 1:
                            // Do the bisection step.
                            double bLeft;
                            double bRight;
                            var approx0 = Evaluate(t1Guess) - t0Evaluation;
                            if (approx0.DotProduct(approx0) - distanceSquared >= 0.0)
                            {
                                bLeft = 0.5 * (t1Guess + t0);
                                bRight = t1Guess;
                            }
                            else
                            {
                                bLeft = t1Guess;
                                bRight = t1Guess + t1Guess - t0;
                            }
                            // A NaN bound means the curve or the input has no usable value, so NaN
                            // is returned and the start evaluation is used.
                            if (double.IsNaN(bLeft + bRight))
                            {
                                tEvaluation = t0Evaluation;
                                return double.NaN;
                            }
                            while (true)
                            {
                                t1 = 0.5 * (bLeft + bRight);
                                tEvaluation = Evaluate(t1);
                                var tEvaluationDistance = tEvaluation - t0Evaluation;
                                var tPrimeResult = tEvaluationDistance.DotProduct(tEvaluationDistance) - distanceSquared;
                                // The equality tests stop the loop once the interval can no longer
                                // shrink in floating point.
                                if (Math.Abs(tPrimeResult) <= maxErrorSquared || bRight == t1 || bLeft == t1)
                                {
                                    return t1;
                                }

                                if (tPrimeResult >= 0)
                                    bRight = t1;
                                else
                                    bLeft = t1;
                            }
                    }
            }

        }

        public override string ToString()
        {
            return $"GeneralEllipse Transformation=({Transformation}), Turns=({Turns})";
        }

        double IParametrizedGeometry.AdvanceParameter(double t0, in Point3D t0Evaluation,

            out Point3D tEvaluation_, double distanceSquare, double t1Guess,
            double maxErrorSquared = 1e-6f)
        {
            return AdvanceParameter(t0, t0Evaluation, out tEvaluation_, distanceSquare, t1Guess, maxErrorSquared);
        }
    }
}

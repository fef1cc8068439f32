using System;
using System.Collections.Generic;
using System.Linq;

using GlmSharp;

using OBNELIN.Marker.Common;
using OBNELIN.SPICE3.Utils.SignalProcessing;

namespace OBNELIN.Marker.VectorGraphicElement
{
    /// <summary>
    /// This class generates waypoints for wobble scanning.
    /// </summary>
    public class Wobble
    {
        #region Private Fields

        private double[] _xEst;
        private double[] _yEst;
        private double[] _xNormed;
        /// <summary>
        /// All times are in microseconds, so frequencies are expected in cycles per microsecond.
        /// </summary>
        private const double _stepWidth = 10; // Corresponds to 10 us

        #endregion

        #region Initialization

        /// <summary>
        /// Creates a new instance of type <see cref="Wobble"/>.
        /// </summary>
        /// <param name="speed">The marking speed in um/us</param>
        /// <param name="wobbleMode">The wobble mode: 1 = X only, 2 = Y only, 3 = XY circle, 4 = In-Line (z), 5 = XY 8 figure, 6 = YX 8 figure</param>
        /// <param name="amplitude">The wobble amplitude in x und y in um</param>
        /// <param name="frequency">The wobble circle frequency in Hz</param>
        /// <param name="phase">The wobble phase</param>
        /// <param name="trackingError">The tracking error in us</param>
        public Wobble(double speed, WobbleMode wobbleMode, dvec2 amplitude, dvec2 frequency, dvec2 phase, double trackingError)
        {
            switch (wobbleMode)
            {
                case WobbleMode.None:
                    break;
                case WobbleMode.X: // 4-Figure X to X
                    GenerateTrajectory(new dvec2(frequency.x, frequency.x), new dvec2(0, Math.PI / 2), new dvec2(amplitude.x, Math.Abs(amplitude.x)), trackingError, speed);
                    break;
                case WobbleMode.Y: // 4-Figure Y to Y
                    GenerateTrajectory(new dvec2(frequency.x, 2 * frequency.x), new dvec2(Math.PI / 2, 0), amplitude, trackingError, speed);
                    break;
                case WobbleMode.YX: // 4-Figure X to X
                    GenerateTrajectory(new dvec2(2 * frequency.x, frequency.x), new dvec2(Math.PI, 0), amplitude, trackingError, speed);
                    break;
                case WobbleMode.XY: // 8-Figure
                    GenerateTrajectory(frequency, phase, amplitude, trackingError, speed);
                    break;
                case WobbleMode.InLine: // In-Line (z)
                    GenerateTrajectory(new dvec2(0, frequency.x), new dvec2(0, phase.x), new dvec2(0, amplitude.x), trackingError, speed);
                    break;
                case WobbleMode.Major: // Circle
                    GenerateTrajectory(new dvec2(frequency.x, frequency.x), new dvec2(0, Math.PI / 2), amplitude, trackingError, speed);
                    break;
                default:
                    throw new ArgumentException("Unknown wobble type.");
            }
        }
        #endregion
        #region Internals

        /// <summary>
        /// Generates the trajectory
        /// </summary>
        /// <param name="frequency">The frequency</param>
        /// <param name="phase">The phase</param>
        /// <param name="amplitude">The amplitude</param>
        /// <param name="trackingError">The tracking error</param>
        /// <param name="speed">The speed</param>
        private void GenerateTrajectory(dvec2 frequency, dvec2 phase, dvec2 amplitude, double trackingError, double speed)
        {
            // This is the number of steps needed to cover one period of the slower axis; an axis
            // with zero frequency does not oscillate and is not counted.
            double minFrequency = frequency.x == 0 ? frequency.y : frequency.y == 0 ? frequency.x : Math.Min(frequency.x, frequency.y);
            int cyclesMax = (int)Math.Ceiling(1 / (_stepWidth * minFrequency));
            // Five tracking-error lengths of extra samples are generated first so the filter
            // settles before the kept samples start.
            int trackingSteps = (int)Math.Ceiling(5 * trackingError / _stepWidth);

            List<dvec2> xyList = new List<dvec2>();
            for (int i = 0; i < trackingSteps + cyclesMax; i++)
            {
                var curT = i * _stepWidth;

                // The forward motion along x is added to the oscillation, as the beam moves while
                // it wobbles.
                var wobbleX = curT * speed + amplitude.x * Math.Sin((2.0 * Math.PI) * frequency.x * curT + phase.x);
                var wobbleY = amplitude.y * Math.Sin((2.0 * Math.PI) * frequency.y * curT + phase.y);
                dvec2 curPoint = new dvec2(wobbleX, wobbleY);
                xyList.Add(curPoint);
            }

            var dt = 0.1; // sample rate 10 MHz
            var t1 = new PT6() { SampleFrequency = dt, Tau = trackingError };
            var t2 = new PT6() { SampleFrequency = dt, Tau = trackingError };
            t1.Reset(xyList[0].x);
            t2.Reset(xyList[0].y);

            // The first sample seeds the filter, so filtering starts from the second; the settling
            // samples are then dropped.
            _xEst = t1.Filter(xyList.Select(item => item.x).Skip(1)).Skip(trackingSteps).ToArray();
            _yEst = t2.Filter(xyList.Select(item => item.y).Skip(1)).Skip(trackingSteps).ToArray();


            // subtract wobble offset
            var stepsize = trackingSteps;
            // The linear travel is removed again, so only the filtered oscillation remains in x.
            // The count starts at the number of dropped samples so that times line up.
            _xNormed = _xEst.Select(x => x - speed * _stepWidth * stepsize++).ToArray();
        }

        #endregion


        #region Public Methods
        /// <summary>
        /// Gets the maximum amplitude
        /// </summary>
        /// <returns></returns>
        public dvec2 GetAmplitude()
            => new dvec2((_xNormed.Max() - _xNormed.Min()) / 2, (_yEst.Max() - _yEst.Min()) / 2);

        /// <summary>
        /// Gets the RMS current
        /// </summary>
        /// <param name="theta1">Current regulation parameter [mA / deg]</param>
        /// <param name="fieldSize">Field size [deg]</param>
        public dvec2 GetMaxCurrent(double theta1, dvec2 fieldSize)
        {
            // Differencing twice turns the position into acceleration per step squared, in um per
            // us squared.
            var xv = ForwardDifference(_xEst);
            var yv = ForwardDifference(_yEst);
            var xa = ForwardDifference(xv);
            var ya = ForwardDifference(yv);

            var maxXa = xa.Max(Math.Abs);
            var maxYa = ya.Max(Math.Abs);

            var igainRad = 141.3716694115407 / (180 * fieldSize); // mech. field size: 180 deg = +20...-20 V = 40 V = +10...-10 theta = 20 theta
            // Multiplying by 1e12 converts per us squared to per s squared; dividing by the square
            // root of 2 turns the peak value into an RMS value.
            return new dvec2(maxXa, maxYa) * 1e12 * igainRad / theta1 / Math.Sqrt(2);
        }

        /// <summary>
        /// This gets the attenuation of the wobble scanner.
        /// </summary>
        /// <param name="frequency">The frequency.</param>
        /// <param name="lag">The lag.</param>
        /// <returns>
        /// Returns the attenuation based on 1st order low pass.
        /// </returns>
        public static double GetRollOff(double frequency, double lag) => Math.Pow(1.0 / Math.Sqrt(1 + Math.Pow(2 * Math.PI * frequency * lag / 6, 2)), 6);

        /// <summary>
        /// Gets the wobble geometry.
        /// </summary>
        /// <param name="markSpeed">The mark speed.</param>
        /// <param name="amplitude">The amplitude.</param>
        /// <param name="frequency">The frequency.</param>
        /// <param name="phase">The phase.</param>
        /// <param name="amplitudeSmall">The small amplitude.</param>
        /// <param name="amplitudeLarge">The large amplitude.</param>
        /// <param name="overlap">The overlap.</param>
        public static void GetWobbleGeometry(double markSpeed, double amplitude, double frequency, double phase, out double amplitudeSmall, out double amplitudeLarge, out double overlap)
        {
            (double markSpeed, double amplitude, double frequency, double phase) parameters;

            parameters.markSpeed = markSpeed;
            parameters.amplitude = amplitude;
            parameters.frequency = frequency;
            parameters.phase = phase;

            double fueval(double t)
            {
                return t * parameters.markSpeed + Math.Abs(parameters.amplitude) * Math.Sin(2.0 * Math.PI * parameters.frequency * t + parameters.phase);
            }

            // This is the time when the velocity, speed plus 2 pi f A cos(...), reaches zero. The
            // acos is only defined when the wobble velocity is at least the mark speed; otherwise
            // the result is NaN.
            var t1 = (Math.Acos(-parameters.markSpeed / (Math.Abs(parameters.amplitude) * 2.0 * Math.PI * parameters.frequency)) - parameters.phase) / (2.0 * Math.PI * parameters.frequency);
            // The second turning point is placed symmetric to the first within one period.
            var t2 = 1 / parameters.frequency - t1 - parameters.phase / (Math.PI * parameters.frequency);

            var d1 = fueval(t1);
            var d2 = fueval(t2);

            var dpp = d1 - d2;

            amplitudeSmall = dpp / 2;

            // This is the distance travelled forward during one wobble period.
            var distancePerPeriod = parameters.markSpeed / parameters.frequency;

            amplitudeLarge = (dpp + distancePerPeriod) / 2;
            // Overlap is the ratio of the backward to the forward excursion.
            overlap = amplitudeSmall / amplitudeLarge;
        }

        /// <summary>
        /// Computes the first order finite difference of the passed data using a
        /// forward difference method.
        /// </summary>
        /// <param name="values">The values to compute the first order finite difference from.</param>
        /// <returns>
        /// Returns the first order finite difference.
        /// </returns>
        internal static double[] ForwardDifference(double[] values)
        {
            // The result is one element shorter than the input, and an empty input throws.
            double[] res = new double[values.Length - 1];
            for (int i = 0; i < res.Length; i++)
            {
                res[i] = (values[i + 1] - values[i]) / _stepWidth;
            }

            return res;
        }
        #endregion
    }
}

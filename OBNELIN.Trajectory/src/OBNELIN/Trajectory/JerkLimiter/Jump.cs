/*
 * Builds jump sections of a 2D scan trajectory by adding time stamps to t and matching positions
 * to cmdPos. AppendJmpRel adds a single end point, reached at a velocity fitted to the dt grid.
 * AppendJerkLimitedJmpRel scales the jump into rad_mech and plans a one-dimensional jerk-limited
 * move along the dominant axis. It then maps that move back onto the jump direction and lets Utils
 * append it, converted back to mm. Both methods read the last entries of t and cmdPos, so the
 * lists must already hold at least one matching point.
 */
using GlmSharp;
using Strings;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBNELIN.Trajectory.JerkLimiter
{
    public static class Jump
    {


        /// <summary>
        /// Appends only the end time and the end point, with no samples in between, and returns the
        /// velocity actually needed to cover the jump length in the rounded time.
        /// </summary>
        internal static double AppendJmpRel(double dt, List<double> t, List<dvec2> cmdPos, dvec2 jmpEndPointRel, double cmdVel)
        {
            double ph = jmpEndPointRel.Length;
            cmdVel = Math.Abs(cmdVel);
            // Rounds the duration up to whole dt steps. For example, length 10, cmdVel 3 and dt 1
            // give 3.33, which rounds up to 4 steps, so jmpT is 4 and the returned velocity is
            // 2.5.
            double jmpT = Math.Ceiling(ph / cmdVel / dt) * dt;



            double velocityCommand = ph / jmpT;

            // update scan trajectory with Jump section
            dvec2 lastCmdPos = cmdPos.Last();
            //      -  timing
            double t_l = t.Last();
            t.Add(t_l + jmpT);


            cmdPos.Add(lastCmdPos + jmpEndPointRel);

            return velocityCommand;
        }


        /// <summary>
        /// Appends jump to the list of trajectory points. Jump is jerk limited.
        /// </summary>
        public static void AppendJerkLimitedJmpRel(List<double> t, List<dvec2> cmdPos, dvec2 jmpEndPointRel, double cmdVel,
            AccelerationPartParameter accelPartParams, double scaleFactor2radmech)
        {
            // Planning runs in rad_mech so that the limits in accelPartParams apply; Utils divides
            // by the same factor when appending, which brings the points back to mm.
            dvec2 jmpEndPointRel_radmech = jmpEndPointRel * scaleFactor2radmech;
            double cmdVel_radmech = cmdVel * scaleFactor2radmech;

            dvec2[] jmp_radmech = TrajectoryCalculate(jmpEndPointRel_radmech, cmdVel_radmech, accelPartParams);

            // finally convert to mm-space
            Utils.AppendNewSectionAndConvertUnits(t, cmdPos, jmp_radmech, accelPartParams.Dt, scaleFactor2radmech);
        }

        /// <summary>
        /// Plans along the axis with the larger absolute component and scales the result to 2D. The
        /// speed is projected onto that axis, so after mapping back the speed along the jump is
        /// speed itself. For example, v0 (3,4) gives direction (0.6,0.8), axis 1, Smax 4 and a
        /// projected speed of 0.8*speed.
        /// </summary>
        private static dvec2[] TrajectoryCalculate(dvec2 v0, double speed, AccelerationPartParameter p)
        {
            // normalized direction
            dvec2 direction_normalized = v0 / v0.Norm2;
            int maxVelocityInd = Utils.FindMaxVelocityInd(v0);
            // distance along the dominant axis
            double Smax = v0[maxVelocityInd];
            // reference velocity profile in max direction
            double maxSpeed = speed * direction_normalized[maxVelocityInd];
            var (tmp, _, _) = Compute_s_acc_v_a_1d(Smax, maxSpeed, p);

            return Utils.Transform1DTrajectoryTo2D(tmp, direction_normalized, maxVelocityInd);
        }


        /// <summary>
        /// Returns signed samples on a Dt grid that start at 0 and end at distance, at rest. The
        /// sign enters only through dir in the jerks; every limit check uses absolute values.
        /// </summary>
        private static (double[] s, double[] v, double[] a) Compute_s_acc_v_a_1d(double distance, double velocity, AccelerationPartParameter p)
        {
            JumpState state = default;
            state.Parameters = p;

            // normalized direction
            int dir;
            if (distance > 0)
            {
                dir = 1;
            }
            else
            {
                dir = -1;
            }
            // position setpoint
            double s_setpoint = Math.Abs(distance);
            // velocity
            velocity = Math.Abs(velocity);

            // Compute acceleration limit
            double a0 = p.Theta1 * p.IMax;
            double Jm = p.Jm;
            // T1 is the time the jerk Jm needs to raise acceleration from 0 to the limit a0.
            double T1 = a0 / Jm;
            // jerkPhaseDuration is in seconds; each case overwrites it
            // with the jerk-phase length.
            double jerkPhaseDuration = T1;

            // Define critical checkpoint values
            double s_acc_check1 = T1 * velocity + velocity * velocity / (Jm * T1);
            // s_acc_check1 is the distance needed to accelerate to velocity and stop again with
            // the acceleration held at a0. v_check1 is the velocity gained by ramping acceleration
            // up to a0 and straight back down.
            double v_check1 = Jm * Math.Pow(T1, 2);
            // This is the shortest distance on which acceleration reaches a0: four jerk phases of
            // T1.
            double s_acc_check2 = 2 * Jm * Math.Pow(T1, 3);
            // This is the peak velocity, Jm*T², of the pure-jerk profile with T = cbrt(s/(2*Jm))
            // that exactly covers s_setpoint.
            double v_check2 = Jm * Math.Pow(Math.Pow(s_setpoint / (2 * Jm), 1.0 / 3), 2);

            // Separate cases where velocity is below or above the waypoint
            TrajectoryVariant variant;
            // The order of these tests matters, because the first match wins. For example, Jm 1,
            // T1 1, s 1 and velocity 1 give s_acc_check2 2 and v_check2 0.63, so this first
            // variant is chosen.
            if (s_setpoint < s_acc_check2 && v_check2 < velocity)
            {
                variant = TrajectoryVariant.NoMaxAcc_MaxVelNotReached;
            }
            else if (v_check1 > velocity)
            {
                // The commanded velocity is below Jm*T1², so it is reached before the acceleration
                // gets to a0.
                variant = TrajectoryVariant.NoMaxAcc_MaxVelReached;
            }
            else if (s_setpoint >= s_acc_check2 && s_setpoint <= s_acc_check1)
            {
                variant = TrajectoryVariant.MaxAccReached_NoMaxVelocity;
            }
            else if (s_setpoint > s_acc_check1)
            {
                variant = TrajectoryVariant.MaxAccReached_MaxVelocityReached;
            }
            else
            {
                // This is reached only when every comparison above is false, as happens with NaN
                // inputs.
                throw new ArgumentException(StringTable.GetErrorMessage());
            }


            //Define jerk and duration of each phase
            double[] jerks;
            double[] durations;
            double time_const_a;
            double dvtr;
            switch (variant)
            {
                case TrajectoryVariant.NoMaxAcc_MaxVelNotReached:
                    // T = cbrt(s/(2*Jm)) makes 2*Jm*T³ equal to the distance. For example, s 16
                    // and Jm 1 give T 2 and an 8 s profile; the middle 2T phase swings
                    // acceleration from +Jm*T to −Jm*T.
                    jerkPhaseDuration = Math.Pow(s_setpoint / (2 * Jm), 1.0 / 3);
                    state.Duration = 4 * jerkPhaseDuration;
                    MakeVector(ref state);

                    jerks = new[] { dir * Jm, -dir * Jm, dir * Jm };
                    durations = new[] { jerkPhaseDuration, 2 * jerkPhaseDuration, jerkPhaseDuration };
                    break;

                case TrajectoryVariant.NoMaxAcc_MaxVelReached:
                    // T = sqrt(v/Jm) makes the peak velocity Jm*T² equal to the command, and the
                    // rest of the distance is cruised. For example, v 4 and Jm 1 give T 2; the
                    // ramps cover 16, so s 20 leaves a 1 s cruise and a 9 s duration.
                    jerkPhaseDuration = Math.Pow(velocity / Jm, 0.5);
                    time_const_a = (s_setpoint - 2 * Jm * Math.Pow(jerkPhaseDuration, 3)) / velocity;

                    state.Duration = 4 * jerkPhaseDuration + time_const_a;
                    MakeVector(ref state);
                    jerks = new[] { dir * Jm, -dir * Jm, 0, -dir * Jm, dir * Jm };
                    durations = new[] { jerkPhaseDuration, jerkPhaseDuration, time_const_a, jerkPhaseDuration, jerkPhaseDuration };
                    ComputeTrajectory(jerks, durations, state.Times, state.Positions, state.Velocities, state.Accelerations);
                    break;

                case TrajectoryVariant.MaxAccReached_NoMaxVelocity:
                    var s_acc_set_point = s_setpoint / 2;
                    jerkPhaseDuration = T1;
                    // dvtr is the length of each acceleration plateau at ±a0. It is the positive
                    // root of Jm*T*(d² + 3*T*d + 2*T²) = s, which makes the accelerating half
                    // cover s_setpoint/2.
                    dvtr = (-3 * Jm * Math.Pow(jerkPhaseDuration, 2) +
                        Math.Sqrt(Jm * jerkPhaseDuration * (8 * s_acc_set_point + Jm * Math.Pow(jerkPhaseDuration, 3)))) / (2 * Jm * jerkPhaseDuration);

                    state.Duration = 2 * (2 * jerkPhaseDuration + dvtr);
                    MakeVector(ref state);
                    jerks = new[] { dir * Jm, 0, -dir * Jm, 0, dir * Jm };
                    durations = new[] { jerkPhaseDuration, dvtr, 2 * jerkPhaseDuration, dvtr, jerkPhaseDuration };
                    break;

                case TrajectoryVariant.MaxAccReached_MaxVelocityReached:
                    // dvtr = v/a0 − T1 is the plateau that brings velocity to v. The cruise covers
                    // what the two ramps leave, since together they take v*T1 + v²/a0. For
                    // example, a0 1, T1 1, v 3 and s 20 give dvtr 2 and a cruise of 8/3 s.
                    dvtr = -jerkPhaseDuration + velocity / (Jm * jerkPhaseDuration);
                    time_const_a = (s_setpoint / velocity) - jerkPhaseDuration - velocity / (Jm * jerkPhaseDuration);

                    state.Duration = 4 * jerkPhaseDuration + 2 * dvtr + time_const_a;
                    MakeVector(ref state);
                    jerks = new[] { dir * Jm, 0, -dir * Jm, 0, -dir * Jm, 0, dir * Jm };
                    durations = new[] { jerkPhaseDuration, dvtr, jerkPhaseDuration, time_const_a, jerkPhaseDuration, dvtr, jerkPhaseDuration };
                    break;
                default:
                    throw new ArgumentException(StringTable.GetErrorMessage());
            }


            // Fills the sampled arrays phase by phase, starting from rest at position 0.
            ComputeTrajectory(jerks, durations, state.Times, state.Positions, state.Velocities, state.Accelerations);

            // end exactly on the target, at rest
            state.Positions[state.Times.Length - 1] = distance;
            // Because the grid rounds up, its last time can lie beyond the end of the final phase,
            // and ComputeTrajectoryPhase then leaves that sample at zero; these assignments also
            // set it.
            state.Velocities[state.Times.Length - 1] = 0;
            state.Accelerations[state.Times.Length - 1] = 0;

            return (state.Positions, state.Velocities, state.Accelerations);
        }

        /// <summary>
        /// Each phase starts from the exact state at the previous phase's end time rather than from
        /// the nearest sample, so grid rounding does not build up. A sample lying exactly on a
        /// boundary is written by both phases, and the later phase wins.
        /// </summary>
        private static void ComputeTrajectory(double[] j_profile, double[] t_duration, double[] tt, double[] _s, double[] _v, double[] _a)
        {
            double t = 0;
            double s0 = 0;
            double v0 = 0;
            double a0 = 0;
            for (int i = 0; i < j_profile.Length; i++)
            {
                double tOld = t;
                t = tOld + t_duration[i];
                (s0, v0, a0) = Utils.ComputeTrajectoryPhase(tt, _s, _v, _a, tOld, t, s0, v0, a0, j_profile[i]);
            }
        }

        private static void MakeVector(ref JumpState state)
        {
            // The grid has ceil(Duration/Dt)+1 samples, and its last time is at or just past
            // Duration. For example, Duration 9 with Dt 2 gives 0 to 10.
            state.Times = Utils.EquallySpacedVector(0, state.Parameters.Dt, state.Duration, null);
            state.Positions = new double[state.Times.Length];
            state.Velocities = new double[state.Times.Length];
            state.Accelerations = new double[state.Times.Length];
        }

        /// <summary>
        /// Passed by ref to MakeVector so that the arrays it allocates stay in the caller's copy.
        /// </summary>
        private struct JumpState
        {
            public double[] Times;
            public AccelerationPartParameter Parameters;
            public double Duration;
            public double[] Positions;
            public double[] Velocities;
            public double[] Accelerations;
        }
    }
}

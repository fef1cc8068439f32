/*
 * Builds velocity ramps for a 2D trajectory: a jerk-limited acceleration from rest to a commanded
 * speed, or a deceleration from the current speed to rest, each combined with a constant-velocity
 * section of given length. Each ramp is planned as a 1D velocity transition in rad_mech along the
 * axis with the larger change. The result is mapped onto the direction and appended through Utils,
 * which converts back to mm and continues from the last point in t and cmdPos. Transition times
 * are rounded up to the dt grid, and the jerk is lowered so that the velocity change still comes
 * out exact.
 */
using GlmSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBNELIN.Trajectory.JerkLimiter
{
    public static class TrajectoryVelocityTransition
    {
        /// <summary>
        /// Displacement covered by the acceleration of <see cref="AppendAccelerationExt(List{double}, List{dvec2}, dvec2, double, AccelerationPartParameter, double, double)"/>
        /// </summary>
        /// <param name="direction">dimensionless, treated as unit vector</param>
        /// <param name="cmdVel">[mm/s]</param>
        /// <param name="scaleFactor2radmech">mm -> rad_mech</param>
        /// <returns>[mm]</returns>
        public static dvec2 GetAccelerationVector(dvec2 direction, double cmdVel, AccelerationPartParameter accelPartParams, double scaleFactor2radmech)
        {
            // The vector is normalized here, so only its direction matters, not its length.
            direction = direction / direction.Norm2;

            // internal calculations: dimension[rad_mech], for post calc conversion [mm]
            double maxSpeed_radmech = cmdVel * scaleFactor2radmech;

            // The ramp starts at its own origin, so its last sample is the displacement of the
            // whole ramp; dividing by the scale factor gives it in mm.
            dvec2[] s_acc2D_radmech = TrajectoryCalculate(startSpeed: 0, maxSpeed_radmech, direction,
                                                            accelPartParams);

            // convert to mm
            return s_acc2D_radmech.Last() / scaleFactor2radmech;
        }

        /// <summary>
        /// Appends a jerk limited acceleration from rest to <paramref name="cmdVel"/>, followed by a section of constant velocity.
        /// Implicit constraint: dt=const for whole trajectory
        /// </summary>
        /// <param name="followingStepRel2D">gives the direction of the acceleration</param>
        /// <param name="constVelExtension_s">[s]</param>
        public static void AppendAccelerationExt(List<double> t, List<dvec2> cmdPos, dvec2 followingStepRel2D, double cmdVel,
                    AccelerationPartParameter accelPartParams, double scaleFactor2radmech, double constVelExtension_s)
        {
            // Only the direction of followingStepRel2D is used.
            dvec2 direction = followingStepRel2D / followingStepRel2D.Norm2;

            // internal calculations: dimension[rad_mech], for post calc conversion [mm]
            double maxSpeed_radmech = cmdVel * scaleFactor2radmech;
            dvec2[] s_acc2D_radmech = TrajectoryCalculate(startSpeed: 0, maxSpeed_radmech, direction,
                                                            accelPartParams);
            Utils.AppendNewSectionAndConvertUnits(t, cmdPos, s_acc2D_radmech, accelPartParams.Dt, scaleFactor2radmech);

            // constant velocity extension
            dvec2[] s_const2D_radmech = TrajectoryCalculateConstVelocity(constVelExtension_s: constVelExtension_s, maxSpeed_radmech, dt: accelPartParams.Dt,
                                                directionNormed: direction);
            // The constant-velocity section starts at displacement 0, and its first sample is
            // dropped on append, so it continues from the ramp's last point without repeating a
            // sample.
            Utils.AppendNewSectionAndConvertUnits(t, cmdPos, s_const2D_radmech, accelPartParams.Dt, scaleFactor2radmech);
        }


        /// <summary>
        /// The constant-velocity section is appended before the ramp, so the trajectory first holds
        /// the velocity for constVelExtension_s and then comes to rest.
        /// </summary>
        public static void AppendDecelerationExt(List<double> t, List<dvec2> cmdPos,
            AccelerationPartParameter accelPartParams, double scaleFactor2radmech, double constVelExtension_s, dvec2? cmdVel = null)
        {
            // Without cmdVel, the velocity is the finite difference of the last two points. For
            // example, (0,0) and (0.1,0) 0.01 s apart give (10,0). In this case the lists need at
            // least two entries.
            if (cmdVel == null) // or not specified as parameter
            {
                double dt1 = t.Last() - t[t.Count - 2];
                cmdVel = (cmdPos.Last() - cmdPos[cmdPos.Count - 2]) / dt1;
            }

            // normaliced direction
            dvec2 direction = cmdVel!.Value / cmdVel.Value.Norm2;

            // internal calculations: dimension[rad_mech], for post calc conversion [mm]
            double maxSpeed_radmech = cmdVel.Value.Length * scaleFactor2radmech;
            // The start speed is the full speed and the end speed is 0, so the ramp slows down
            // while still moving along direction.
            dvec2[] s_acc2D_radmech = TrajectoryCalculate(startSpeed: maxSpeed_radmech, 0, direction,
                                                            accelPartParams);
            // constant velocity extension
            dvec2[] s_const2D_radmech = TrajectoryCalculateConstVelocity(constVelExtension_s: constVelExtension_s, maxSpeed_radmech,
                                                                    dt: accelPartParams.Dt, directionNormed: direction);

            Utils.AppendNewSectionAndConvertUnits(t, cmdPos, s_const2D_radmech, accelPartParams.Dt, scaleFactor2radmech);
            Utils.AppendNewSectionAndConvertUnits(t, cmdPos, s_acc2D_radmech, accelPartParams.Dt, scaleFactor2radmech);
        }



        /// <summary>
        /// Samples time*maxSpeed along the unit direction on a grid that runs from 0 to
        /// constVelExtension_s, rounded up to whole dt steps. For example, 1.25 s at dt 0.5 gives
        /// 0, 0.5, 1.0 and 1.5; a zero extension gives only the origin sample, so nothing is
        /// appended.
        /// </summary>
        private static dvec2[] TrajectoryCalculateConstVelocity(double constVelExtension_s, double maxSpeed,
                                                                double dt, dvec2 directionNormed)
        {
            double[] tt = Utils.EquallySpacedVector(0, dt, constVelExtension_s, null);

            dvec2[] s_const2D = new dvec2[tt.Length];
            for (int i = 0; i < tt.Length; i++)
            {
                s_const2D[i] = new dvec2(tt[i] * maxSpeed * directionNormed.x, tt[i] * maxSpeed * directionNormed.y);
            }

            return s_const2D;
        }


        /// <summary>
        /// The speeds become velocity vectors along the direction. The 1D transition runs on the
        /// dominant axis of their difference with the projected speeds, and its positions are
        /// scaled back onto the direction.
        /// </summary>
        private static dvec2[] TrajectoryCalculate(double startSpeed, double endSpeed, dvec2 direction_normalized,
                                                        AccelerationPartParameter p)
        {
            // velocities at start and end of the transition
            dvec2 s0 = new dvec2(startSpeed) * direction_normalized;
            dvec2 constVelocityEnd2d = new dvec2(endSpeed) * direction_normalized;

            int maxVelocityInd = Utils.FindMaxVelocityInd(constVelocityEnd2d - s0);

            var (s_profile_1D, _, _, _, _, _) = Compute_s_acc_v_a_1d(s0[maxVelocityInd],
                                                                        constVelocityEnd2d[maxVelocityInd],
                                                                        p);

            return Utils.Transform1DTrajectoryTo2D(s_profile_1D, direction_normalized, maxVelocityInd);
        }

        /// <summary>
        /// Plans the change from startSpeed to endSpeed with zero acceleration at both ends. It
        /// returns samples starting at position 0 together with the duration and exact end state;
        /// the callers in this class use only the positions.
        /// </summary>
        private static (double[] positions, double[] velocities, double[] accelerations, double duration, double endPosition, double endVelocity)
            Compute_s_acc_v_a_1d(double startSpeed, double endSpeed, AccelerationPartParameter p)
        {
            TransitionState state = default;

            // Compute acceleration limit
            double a0 = p.Theta1 * p.IMax;
            double Jm = p.Jm;
            double T1 = a0 / Jm;

            double deltaV = endSpeed - startSpeed;
            // direction of the velocity change
            int dir = endSpeed - startSpeed >= 0 ? 1 : -1;
            double dv = Math.Abs(deltaV);

            double duration, endPosition, endVelocity;
            // Jm*T1² is the largest velocity change possible without an acceleration plateau,
            // where acceleration rises toward a0 and falls straight back.
            if (Jm * Math.Pow(T1, 2) >= dv)
            {
                // acceleration limit not reached: jerk up, jerk down
                double Ts = Math.Sqrt(4 * dv / Jm);
                // Ts = sqrt(4*dv/Jm) is the triangular-acceleration time. It is replaced by the
                // grid end, and the jerk becomes 4*dv/Ts² so the change stays dv. For example, dv
                // 1, Jm 1 and dt 0.3 give Ts 2, a grid ending near 2.1 and Jm of about 0.907.
                state.Times = Utils.EquallySpacedVector(0, p.Dt, Ts, null);
                // Taking the grid end makes the last sample lie exactly on the final phase end, so
                // the last phase writes it.
                Ts = state.Times.Last();
                // adapt jerk to the time grid
                Jm = 4 * dv / Math.Pow(Ts, 2);
                // Acceleration peaks at the midpoint and falls back to zero at Ts.
                double tHalf = Ts / 2;
                MakeVector(ref state);

                (double s_A, double v_A, double a_A) = Utils.ComputeTrajectoryPhase(state.Times, state.Positions, state.Velocities, state.Accelerations,
                                                                                    0, tHalf, 0, startSpeed, 0, dir * Jm);
                (double s_B, double v_B, _) = Utils.ComputeTrajectoryPhase(state.Times, state.Positions, state.Velocities, state.Accelerations,
                                                                           tHalf, Ts, s_A, v_A, a_A, -dir * Jm);
                duration = Ts;
                endPosition = s_B;
                endVelocity = v_B;
            }
            else
            {
                // acceleration limit reached: jerk up, constant acceleration, jerk down
                double Ts = dv / a0 + T1;
                // Ts = dv/a0 + T1 is the trapezoid time. After Ts is rounded up, the ramps stretch
                // to tJerk = Ts − dv/a0 with jerk a0/tJerk, which keeps the peak at a0 and the
                // area at a0*(Ts − tJerk) = dv. For example, a0 2, Jm 4 and dv 3 give Ts 2; at dt
                // 0.3 this becomes tJerk 0.6 and a 0.9 plateau.
                state.Times = Utils.EquallySpacedVector(0, p.Dt, Ts, null);
                Ts = state.Times.Last();
                double tJerk = Ts - dv / a0;
                // adapt jerk to the time grid
                Jm = a0 / tJerk;
                double tConstAcc = Ts - 2 * tJerk;
                double tConstAccEnd = tJerk + tConstAcc;
                // The three phases are chained, each starting from the exact end state of the one
                // before.
                MakeVector(ref state);

                (double s_A, double v_A, double a_A) = Utils.ComputeTrajectoryPhase(state.Times, state.Positions, state.Velocities, state.Accelerations,
                                                                                    0, tJerk, 0, startSpeed, 0, dir * Jm);
                (double s_B, double v_B, double a_B) = Utils.ComputeTrajectoryPhase(state.Times, state.Positions, state.Velocities, state.Accelerations,
                                                                                    tJerk, tConstAccEnd, s_A, v_A, a_A, 0);
                (double s_C, double v_C, _) = Utils.ComputeTrajectoryPhase(state.Times, state.Positions, state.Velocities, state.Accelerations,
                                                                           tConstAccEnd, Ts, s_B, v_B, a_B, -dir * Jm);
                duration = Ts;
                endPosition = s_C;
                endVelocity = v_C;
            }

            return (state.Positions, state.Velocities, state.Accelerations, duration, endPosition, endVelocity);
        }

        /// <summary>
        /// state.Times must already be set, because it fixes the length of the other arrays.
        /// </summary>
        private static void MakeVector(ref TransitionState state)
        {
            state.Positions = new double[state.Times.Length];
            state.Velocities = new double[state.Times.Length];
            state.Accelerations = new double[state.Times.Length];
        }

        /// <summary>
        /// Passed by ref to MakeVector so that the arrays it allocates stay in the caller's copy.
        /// </summary>
        private struct TransitionState
        {
            public double[] Positions;
            public double[] Times;
            public double[] Velocities;
            public double[] Accelerations;
        }
    }
}

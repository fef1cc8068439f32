/*
 * Four jerk-limited jump shapes, sorted by whether the acceleration limit and the commanded
 * velocity are reached.
 */
namespace OBNELIN.Trajectory.JerkLimiter
{
    internal enum TrajectoryVariant
    {
        NoMaxAcc_MaxVelNotReached = 0,
        NoMaxAcc_MaxVelReached = 1,
        MaxAccReached_NoMaxVelocity = 2,
        MaxAccReached_MaxVelocityReached = 3,
    }
}

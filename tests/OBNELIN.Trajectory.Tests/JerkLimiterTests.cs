/*
 * Checks jerk-limited trajectory builders that append samples to parallel time and position lists.
 * A relative jump must end on its target along a straight line, with one sample per Dt and no step
 * above the speed. An acceleration and then a deceleration must reach the cruise speed and come
 * back nearly to rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GlmSharp;
using OBNELIN.Trajectory.JerkLimiter;
using Xunit;

public class JerkLimiterTests
{
    // a0 = Theta1 * IMax = 2000, Jm = 1e6, sampled every 10 µs, units in mm (factor 1).
    private static readonly AccelerationPartParameter P = new AccelerationPartParameter { Dt = 1e-5, Theta1 = 2, IMax = 1000, Jm = 1e6 };

    /// <summary>
    /// Largest distance per time between consecutive samples; needs at least two samples.
    /// </summary>
    private static double MaxStepSpeed(List<double> t, List<dvec2> pos) =>
        Enumerable.Range(1, t.Count - 1).Max(i => (pos[i] - pos[i - 1]).Length / (t[i] - t[i - 1]));

    [Theory]
    [InlineData(10, 5, 50)]      // long jump: acceleration and speed limits both reached
    [InlineData(0.001, 0, 500)]  // short jump: neither limit reached
    public void JerkLimitedJumpEndsOnTargetOnAStraightLineWithinTheSpeed(double x, double y, double speed)
    {
        var t = new List<double> { 0 };
        var pos = new List<dvec2> { new dvec2(1, 1) };

        Jump.AppendJerkLimitedJmpRel(t, pos, new dvec2(x, y), speed, P, 1);

        Assert.True(pos.Count > 3);
        Assert.Equal(1 + x, pos.Last().x, 9);
        Assert.Equal(1 + y, pos.Last().y, 9);
        // The cross product of each offset from (1, 1) with the jump vector is zero, so every
        // sample lies on the line.
        Assert.All(pos, p => Assert.Equal(0, (p.x - 1) * y - (p.y - 1) * x, 9));
        Assert.All(Enumerable.Range(1, t.Count - 1), i => Assert.Equal(P.Dt, t[i] - t[i - 1], 9));
        // A 0.1% margin over the requested speed.
        Assert.True(MaxStepSpeed(t, pos) <= speed * 1.001);
    }

    [Fact]
    public void AccelerationReachesTheSpeedAndDecelerationComesToRest()
    {
        var t = new List<double> { 0 };
        var pos = new List<dvec2> { dvec2.Zero };
        dvec2 ramp = TrajectoryVelocityTransition.GetAccelerationVector(new dvec2(3, 4), 100, P, 1);

        TrajectoryVelocityTransition.AppendAccelerationExt(t, pos, new dvec2(3, 4), 100, P, 1, 0.001);
        int rampEnd = t.Count;
        // Speed of the last step, taken before deceleration is appended.
        double cruise = (pos.Last() - pos[pos.Count - 2]).Length / P.Dt;
        TrajectoryVelocityTransition.AppendDecelerationExt(t, pos, P, 1, 0);

        Assert.Equal(100, cruise, 3);
        // The direction (3, 4) has a unit x-component of 3 / 5 = 0.6.
        Assert.Equal(0.6, ramp.x / ramp.Length, 9);
        // The final step moves at under 1 mm/s.
        Assert.True((pos.Last() - pos[pos.Count - 2]).Length / P.Dt < 1);
        Assert.True(MaxStepSpeed(t, pos) <= 100 * 1.001);
        // Deceleration must have appended samples after the ramp.
        Assert.True(rampEnd < t.Count);
    }
}

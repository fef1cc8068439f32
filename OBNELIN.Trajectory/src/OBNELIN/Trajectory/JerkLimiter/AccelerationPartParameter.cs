namespace OBNELIN.Trajectory.JerkLimiter
{
    /// <summary>
    /// Parameters of the acceleration part of a jerk-limited trajectory: the sample time Dt, the
    /// factor Theta1 and the maximum current IMax (their product is the maximum acceleration) and
    /// the maximum jerk Jm.
    /// </summary>
    public class AccelerationPartParameter
    {
        public double Dt { get; set; }
        public double Theta1 { get; set; }
        public double IMax { get; set; }
        public double Jm { get; set; }
    }
}

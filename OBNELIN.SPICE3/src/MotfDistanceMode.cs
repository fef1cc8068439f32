namespace OBNELIN.SPICE3
{
    /// <summary>
    /// What a MOTF wait distance is counted from: the current stage position, or the previous
    /// wait point.
    /// </summary>
    public enum MotfDistanceMode
    {
        Current = 0, StagePosition = Current,
        Previous = 1, Distance = Previous, TRIGGER_ONLY_DISTANCE = Previous,
    }
}

namespace OBNELIN.Marker.Profile.Model
{
    /// <summary>
    /// Settings of a laser source: where its power goes, the polarities of its signals and the
    /// limits of its modulation.
    /// </summary>
    public class LaserProfile
    {
        public PowerTarget HotPowerTarget { get; set; }
        public PowerTarget SecondaryPowerTarget { get; set; }
        public PowerTarget SimmerPowerTarget { get; set; }
        public LaserOutputMode OutputMode { get; set; }
        public LmWidthDefinition LmWidthMode { get; set; }
        public Polarity LMPolarity { get; set; }
        public Polarity GatePolarity { get; set; }
        public Polarity FpsPolarity { get; set; }
    }
}

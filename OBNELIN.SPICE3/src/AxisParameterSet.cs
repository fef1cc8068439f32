namespace OBNELIN.SPICE3
{
    /// <summary>
    /// Per-axis tuning values; every field starts at zero.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class AxisParameterSet
    {
        /// <summary>
        /// Get or set time for axis acceleration.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public double AccelerationTime { get; set; }

        /// <summary>
        /// Get or set tracking error for last axis.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public double TrackingError { get; set; }

        /// <summary>
        /// Get or set head position bias.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public double HeadBias { get; set; }

        public AxisParameterSet()
        {
            AccelerationTime = 0;
            TrackingError = 0;
            HeadBias = 0;
        }

        public override string ToString()
        {
            // Invariant culture keeps the decimal separator the same on every machine.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "AccelerationTime={0}, TrackingError={1}, HeadBias={2}", AccelerationTime, TrackingError, HeadBias);
        }
    }
}

namespace OBNELIN.ProcessingLib.Importer.Materialise
{
    /// <summary>
    /// One laser setting set, found by ID and tied to a field through FieldID.
    /// </summary>
    public class LaserParameterSet
    {
        public int ID { get; set; }
        public string? Name { get; set; }
        public ParameterType ParameterType { get; set; }
        public int FieldID { get; set; }
        /// <summary>
        /// The marking speed in mm/s
        /// </summary>
        public double MarkSpeed { get; set; }
        public double SpotDiameter { get; set; }
        /// <summary>
        /// The F-Theta lens magnification factor or NULL if not available
        /// </summary>
        public double? Magnification { get; set; }
        /// <summary>
        /// The laser power in Watts (W)
        /// </summary>
        public double Power { get; set; }
        /// <summary>
        /// Nullable so that absent is distinct from zero. As a ushort it is limited to 0 through
        /// 65535.
        /// </summary>
        public ushort? NormalizedPower { get; set; }

        public override string ToString()
        {
            return string.Format("ID: {0}, Name: {1}, ParameterType: {2}, FieldID: {3}, MarkSpeed: {4}, SpotDiameter: {5}, Magnification: {6}, Power: {7}, NormalizedPower: {8}", this.ID, this.Name, this.ParameterType, this.FieldID, this.MarkSpeed, this.SpotDiameter, this.Magnification, this.Power, this.NormalizedPower);
        }
    }
}

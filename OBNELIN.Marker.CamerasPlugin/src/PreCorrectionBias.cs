namespace OBNELIN.Marker.CamerasPlugin
{
    /// <summary>
    /// Index into a scan head calibration's Bias array.
    /// </summary>
    public enum PreCorrectionBias
    {
        /// <summary>The focus (Z) bias.</summary>
        Focus = 4,
    }
}

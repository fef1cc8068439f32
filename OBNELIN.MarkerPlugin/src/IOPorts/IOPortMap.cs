using OBNELIN.SPICE3;

namespace OBNELIN.MarkerPlugin.IOPorts
{
    /// <summary>
    /// The card port that laser data words (waveform index, IPG parallel interface frames) are written to.
    /// </summary>
    public enum IOPortMap
    {
        Output = IOPort.LaserPort
    }
}

namespace OBNELIN.MarkerPlugin.IPG_Parallel_Port_Interface
{
    /// <summary>
    /// SPI module the laser's output mode word is written to: High is the 32-bit module.
    /// </summary>
    public enum L2SpiBitDepth
    {
        High = 2
    }
}

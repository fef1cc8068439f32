namespace OBNELIN.SPICE3
{
    /// <summary>
    /// Where an SPI module's output data comes from.
    /// </summary>
    public enum DataSource
    {
        Spi = 0, SPI = Spi,
        Ram = 1,
        SpiListCommand = 2, List = SpiListCommand, Sequencer = SpiListCommand,
        FrameSync = 3,
        Peripheral = 4,
        ScannerCommunication = 5, Headcom = ScannerCommunication,
    }
}

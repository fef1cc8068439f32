/*
 * Defines one-byte codes that name kinds of trace events, placed in separate numeric blocks with
 * unused codes between them: 0 to 26, 32 to 60, 64 to 73 and 96 to 127.
 */
namespace OBNELIN.SPICE3.TraceBuffer
{
    /// <summary>
    /// Every listed value is below 128, so no member sets the top bit of its byte.
    /// </summary>
    public enum TraceEventType : byte
    {
        PortA = 0,
        PortB = 1,
        PortC = 2,
        PortDLow = 3,
        PortDHigh = 4,
        PortELow = 5,
        PortEHigh = 6,
        PortLaserIn = 7,
        PortLaserIn0 = 8,
        PortLaserIn1 = 9,
        PortLaserOut = 10,
        PortLaserOut0 = 11,
        PortLaserOut1 = 12,
        PortLaserOut2 = 13,
        Dac0 = 14,
        Dac1 = 15,
        LaserPower16 = 16,
        LaserPower8 = 17,
        LaserPower4 = 18,
        LaserPower2 = 19,
        LaserPower1 = 20,
        Fps = 21,
        Gate = 22,
        Lm = 23,
        LaserTriggered = 24,
        StartMark = 25,
        AbortMark = 26,

        /// <summary>
        /// Codes in this block step by two, so a value such as 33 casts to this enum without error
        /// but matches no named member.
        /// </summary>
        Head0TxX = 32,
        Head0TxY = 34,
        Head0TxZ = 36,
        Head0RxX = 40,
        Head0RxY = 42,
        Head0RxZ = 44,
        Head1TxX = 48,
        Head1TxY = 50,
        Head1TxZ = 52,
        Head1RxX = 56,
        Head1RxY = 58,
        Head1RxZ = 60,

        /// <summary>
        /// This block repeats the five power names of 16 to 20 for each index: 64 to 68 for index 0
        /// and 69 to 73 for index 1.
        /// </summary>
        LaserPower0_16 = 64,
        LaserPower0_8 = 65,
        LaserPower0_4 = 66,
        LaserPower0_2 = 67,
        LaserPower0_1 = 68,
        LaserPower1_16 = 69,
        LaserPower1_8 = 70,
        LaserPower1_4 = 71,
        LaserPower1_2 = 72,
        LaserPower1_1 = 73,

        Spi0Rx = 96,
        Spi1Rx = 97,
        Spi2Rx = 98,
        Spi3Rx = 99,
        Quadrature0I = 100,
        Quadrature0A = 101,
        Quadrature0B = 102,
        Quadrature1I = 103,
        Quadrature1A = 104,
        Quadrature1B = 105,
        IOEvents = 120,
        PositionEvents = 121,
        ControlEvents = 123,
        Label = 126,
        /// <summary>
        /// 127 is the highest code any member uses.
        /// </summary>
        TimerOverflow = 127,
    }
}

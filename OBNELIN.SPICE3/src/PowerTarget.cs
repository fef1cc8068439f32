using System;

namespace OBNELIN.SPICE3
{
    /// <summary>
    /// Where the laser power goes; SyncLMWidthToFrequency is a flag added to a target. The
    /// PowerTarget_* and product names are the driver's names of the digital targets, by resolution.
    /// </summary>
    [Flags]
    public enum PowerTarget
    {
        None = 0,
        Dac0 = 1, DAC0 = Dac0, Dac_A0 = Dac0,
        Dac1 = 2, DAC1 = Dac1, Dac_A1 = Dac1,
        LmFrequency = 3,
        LmWidth = 4,
        Digital1Bit = 5, PowerTarget_1Bit = Digital1Bit, PowerMultiplexerPulse = Digital1Bit,
        Digital2Bit = 6, PowerTarget_2Bits = Digital2Bit, PowerMultiplexerPwm = Digital2Bit,
        Digital8Bit = 7, PowerTarget_8Bits = Digital8Bit, LaserIIplus = Digital8Bit,
        Digital16Bit = 8, PowerTarget_16Bits = Digital16Bit, I3C_16Bit = Digital16Bit,
        PowerTarget_8Bits_Simple = 9, SPICE3_O3_FlashMlo_1MHz = PowerTarget_8Bits_Simple,
        PowerTarget_10Bits = 10, ISM = PowerTarget_10Bits,
        PowerTarget_12Bits = 11, SPICE3_O3_Pulse_1MHz = PowerTarget_12Bits,
        PowerTarget_14Bits = 12, SPICE3_O3_Flash_1MHz = PowerTarget_14Bits,
        PowerTarget_16Bits_Simple = 13, SPICE3_O3_PulseMlo_1MHz = PowerTarget_16Bits_Simple,
        PowerControlSecondary = Dac1,
        SyncLMWidthToFrequency = 0x100,
        // Targets the host plug-in (067) maps laser profiles to; the card's power formats know none
        // of them, so it refuses a laser configuration that names one.
        WaitForData = 0x200, Dot = 0x201, Line = 0x202, Spiral = 0x203, Jump = 0x204, Polyline = 0x205,
        StreamOut = 0x206, Off_Prepotting = 0x207, On_Prepotting = 0x208,
    }
}

using System.Runtime.CompilerServices;
using OBNELIN.SPICE3.Driver;

namespace OBNELIN.SPICE3.Driver
{
    public unsafe partial struct PowerFormatInfo
    {
        private const int _powerEngineCount = 2;
        /// <summary>
        /// One entry per power engine: index 0 is Power0 and index 1 is Power1.
        /// </summary>
        private fixed int _powerTargets[_powerEngineCount];
        private fixed int _powerFormats[_powerEngineCount];

        internal static PowerFormat GetPowerFormat(PowerTarget powerTarget)
        {
            switch (powerTarget)
            {
                case PowerTarget.PowerMultiplexerPulse:
                    // Each target fixes the number of bits per power value. This method and the
                    // per-engine helpers below must agree on the supported formats.
                    return PowerFormat.Resolution1Bit;
                case PowerTarget.PowerMultiplexerPwm:
                    return PowerFormat.Resolution2Bits;
                case PowerTarget.LaserIIplus:
                    return PowerFormat.Resolution8Bits;
                case PowerTarget.I3C_16Bit:
                case PowerTarget.SPICE3_O3_Flash_1MHz:
                case PowerTarget.SPICE3_O3_Pulse_1MHz:
                case PowerTarget.ISM:
                case PowerTarget.SPICE3_O3_FlashMlo_1MHz:
                case PowerTarget.SPICE3_O3_PulseMlo_1MHz:
                    return PowerFormat.Resolution16Bits;
                default:
                    throw new System.InvalidOperationException("Unknown PowerTarget: " + powerTarget.ToString());
            }
        }

        #region Helper-Functions
        /// <summary>
        /// This function returns the accurate ammount of Resolution [Bits/Pulse] times the Engine has left to give out in one Power-Frame.
        /// Resolution [Bits/Pulse] times pulses per frame has to be 32 bits.
        /// </summary>
        /// <param name="engine">The right power engine to read. The engine has to be either Power0 or Power1.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal int getPowerPulsesPerFrame(Engine engine) => getPowerPulsesPerFrame(engine == Engine.Power0 ? 0 : 1);

        /// <summary>
        /// Pulses per 32-bit frame, which is 32 divided by the bits per value. Example: 8-bit
        /// values give 4 pulses.
        /// </summary>
        private int getPowerPulsesPerFrame(int powerEngineIndex)
        {
            switch (GetPowerFormat(powerEngineIndex))
            {
                case PowerFormat.Resolution1Bit:
                    return 32;
                case PowerFormat.Resolution2Bits:
                    return 16;
                case PowerFormat.Resolution8Bits:
                    return 4;
                case PowerFormat.Resolution16Bits:
                    return 2;
                default:
                    throw new System.InvalidOperationException("Unknown PowerFormat value: " + GetPowerFormat(powerEngineIndex).ToString());
            }
        }

        /// <summary>
        /// This function returns the right power mask to mask out the Power Data for the right power engine.
        /// At the moment it is only possible with 1, 2, 8 and 16 bit masks.
        /// </summary>
        /// <param name="engine">The right power engine to read. The engine has to be either Power0 or Power1.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal ushort getPowerMask(Engine engine) => getPowerMask(engine == Engine.Power0 ? 0 : 1);

        /// <summary>
        /// The mask keeps the top bits of a 16-bit word. Example: 2-bit values use 0xc000.
        /// </summary>
        private ushort getPowerMask(int powerEngineIndex)
        {
            switch (GetPowerFormat(powerEngineIndex))
            {
                case PowerFormat.Resolution1Bit:
                    return 0x8000;
                case PowerFormat.Resolution2Bits:
                    return 0xc000;
                case PowerFormat.Resolution8Bits:
                    return 0xff00;
                case PowerFormat.Resolution16Bits:
                    return 0xffff;
                default:
                    throw new System.InvalidOperationException("Unknown PowerFormat value: " + GetPowerFormat(powerEngineIndex).ToString());
            }
        }

        /// <summary>
        /// This function returns the Resolution [Bits/Pulse] times the power engine left to give out in one Power-Frame.
        /// </summary>
        /// <param name="engine">The right power engine to read. The engine has to be either Power0 or Power1.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal int getBitsPerPowerValue(Engine engine) => getBitsPerPowerValue(engine == Engine.Power0 ? 0 : 1);
        #endregion
    }
}

/*
 * Keeps a power target for each of two power engines together with the resolution format derived
 * from it. Per-engine questions are answered from that format: pulses per frame, bit mask and bits
 * per value. Setting a target through the indexer updates the matching format, and both formats
 * start at 16 bits. Engine.Power0 reads slot 0 and every other engine reads slot 1.
 */
using System;

namespace OBNELIN.SPICE3.Driver
{
    public class PowerFormatSelector
    {
        private PowerTarget[] _PowerTarget = new PowerTarget[2];

        public PowerTarget this[int i]
        {
            get
            {
                return _PowerTarget[i];
            }
            set
            {
                // The format is derived before the target is stored, so an unknown target throws
                // and leaves both arrays unchanged.
                PowerFormat[i] = GetPowerFormat(value);
                _PowerTarget[i] = value;
            }
        }
        public PowerFormat[] PowerFormat { get; private set; } = new PowerFormat[2] { Driver.PowerFormat.Resolution16Bits, Driver.PowerFormat.Resolution16Bits };

        internal static PowerFormat GetPowerFormat(PowerTarget powerTarget)
        {
            switch (powerTarget)
            {
                case Driver.PowerTarget.PowerTarget_1Bit: return Driver.PowerFormat.Resolution1Bit;
                case Driver.PowerTarget.PowerTarget_2Bits: return Driver.PowerFormat.Resolution2Bits;
                case Driver.PowerTarget.PowerTarget_8Bits: return Driver.PowerFormat.Resolution8Bits;
                // All of these targets, 8Bits_Simple included, use the 16-bit format.
                case Driver.PowerTarget.PowerTarget_8Bits_Simple:
                case Driver.PowerTarget.PowerTarget_16Bits:
                case Driver.PowerTarget.PowerTarget_14Bits:
                case Driver.PowerTarget.PowerTarget_12Bits:
                case Driver.PowerTarget.PowerTarget_10Bits:
                case Driver.PowerTarget.PowerTarget_16Bits_Simple:
                    return Driver.PowerFormat.Resolution16Bits;
                default: throw new InvalidOperationException("Unknown PowerTarget: " + powerTarget.ToString());
            }
        }

        private const int _powerEngineCount = 2;

        internal int getPowerPulsesPerFrame(Engine engine)
        {
            // Any engine other than Power0 reads slot 1.
            return getPowerPulsesPerFrame(engine == Engine.Power0 ? 0 : 1);
        }

        private int getPowerPulsesPerFrame(int powerEngineIndex)
        {
            switch (PowerFormat[powerEngineIndex])
            {
                // For each format, pulses times bits per value is 32: for example, 4 pulses of 8
                // bits.
                case Driver.PowerFormat.Resolution1Bit: return 32;
                case Driver.PowerFormat.Resolution2Bits: return 16;
                case Driver.PowerFormat.Resolution8Bits: return 4;
                case Driver.PowerFormat.Resolution16Bits: return 2;
                default: throw new InvalidOperationException("Unknown PowerFormat value: " + PowerFormat);
            }
        }

        internal ushort getPowerMask(Engine engine)
        {
            return getPowerMask(engine == Engine.Power0 ? 0 : 1);
        }

        private ushort getPowerMask(int powerEngineIndex)
        {
            switch (PowerFormat[powerEngineIndex])
            {
                // The mask keeps the top bits of a 16-bit word, as many as the format's
                // resolution: 8 bits give 0xFF00.
                case Driver.PowerFormat.Resolution1Bit: return 0x8000;   // 1000 0000 0000 0000
                case Driver.PowerFormat.Resolution2Bits: return 0xC000;  // 1100 0000 0000 0000
                case Driver.PowerFormat.Resolution8Bits: return 0xFF00;  // 1111 1111 0000 0000
                case Driver.PowerFormat.Resolution16Bits: return 0xFFFF; // 1111 1111 1111 1111
                default: throw new InvalidOperationException("Unknown PowerFormat value: " + PowerFormat);
            }
        }

        internal int getBitsPerPowerValue(Engine engine)
        {
            return getBitsPerPowerValue(engine == Engine.Power0 ? 0 : 1);
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private int getBitsPerPowerValue(int powerEngineIndex)
        {
            // Returns the PowerFormat value's number, cast to byte, as the bit count.
            return (byte)PowerFormat[powerEngineIndex];
        }
    }
}

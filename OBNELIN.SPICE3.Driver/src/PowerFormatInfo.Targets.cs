using System.Runtime.CompilerServices;

namespace OBNELIN.SPICE3.Driver
{
    public unsafe partial struct PowerFormatInfo
    {
        /// <summary>
        /// Both power engines start at 16-bit resolution until a target is assigned.
        /// </summary>
        public PowerFormatInfo()
        {
            _powerFormats[0] = (int)PowerFormat.Resolution16Bits;
            _powerFormats[1] = (int)PowerFormat.Resolution16Bits;
        }

        /// <summary>
        /// The power target of a power engine (0 or 1). Setting it also sets the engine's format:
        /// the digital targets pack their own width, the DAC and LM targets take 16-bit values.
        /// </summary>
        public PowerTarget this[int powerEngineIndex]
        {
            get => (PowerTarget)_powerTargets[powerEngineIndex];
            set
            {
                var target = value & ~PowerTarget.SyncLMWidthToFrequency;   // a flag beside the target
                _powerFormats[powerEngineIndex] = (int)(target is PowerTarget.None or PowerTarget.Dac0 or PowerTarget.Dac1
                    or PowerTarget.LmFrequency or PowerTarget.LmWidth ? PowerFormat.Resolution16Bits : GetPowerFormat(target));
                _powerTargets[powerEngineIndex] = (int)value;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public PowerFormat GetPowerFormat(int powerEngineIndex) => (PowerFormat)_powerFormats[powerEngineIndex];

        /// <summary>
        /// Each PowerFormat value equals its bit width.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private int getBitsPerPowerValue(int powerEngineIndex) => (int)GetPowerFormat(powerEngineIndex);
    }
}

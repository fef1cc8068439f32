namespace OBNELIN.SPICE3.Driver
{
    using System;
    using System.IO;

    using NLog;

    /// <summary>
    /// Singleton wrapper for the per-module SPI sysfs files; every write is "module value" with the
    /// module index first.
    /// </summary>
    public sealed class SpiSysOperations : SysOperations, IDisposable
    {
        /// <summary>
        /// Bit 0 to 4 of "spi_timing". Number of bits to transfer per frame - 1.
        /// </summary>
        private const uint SPI_TIMING_BITS_PER_FRAME_MASK = 0b11111 << 0;
        private const uint SPI_TIMING_BITS_PER_FRAME_SHIFT = 0;

        /// <summary>
        /// Bit 8 to 15 of "spi_timing". Frame delay in system clock ticks - 1.
        /// </summary>
        private const uint SPI_TIMING_FRAME_DELAY_MASK = 0b1111_1111 << 8;
        private const uint SPI_TIMING_FRAME_DELAY_SHIFT = 8;

        /// <summary>
        /// Bit 16 to 23 of "spi_timing". Delay in system clock ticks - 1.
        /// </summary>
        private const uint SPI_TIMING_PRE_SHOULDER_MASK = 0b1111_1111 << 16;
        private const uint SPI_TIMING_PRE_SHOULDER_SHIFT = 16;

        /// <summary>
        /// Bit 24 to 31 of "spi_timing". Delay in system clock ticks - 1.
        /// </summary>
        private const uint SPI_TIMING_POST_SHOULDER_MASK = 0b1111_1111u << 24;
        private const uint SPI_TIMING_POST_SHOULDER_SHIFT = 24;

        /// <summary>
        /// Bit 0 of "spi_config". If set, Devices are in a shift register like setup.
        /// </summary>
        private const uint SPI_CONFIG_CHAIN_MODE = (uint)1 << 0;

        /// <summary>
        /// Bit 1 of "spi_config". If set, sync to other modules.
        /// </summary>
        private const uint SPI_CONFIG_SYNC_MODE = (uint)1 << 1;

        /// <summary>
        /// Bit 2 of "spi_config". Only when the chain options are enabled.
        /// </summary>
        private const uint SPI_CONFIG_MARK_LAST_BIT_IN_CHAIN = (uint)1 << 2;

        /// <summary>
        /// Bit 3 of "spi_config". Only when the chain options are enabled.
        /// </summary>
        private const uint SPI_CONFIG_MARK_LAST_BIT_IN_WORD = (uint)1 << 3;

        /// <summary>
        /// Bit 4 of "spi_config". If set, permits a pre-SYN shoulder on each word. 
        /// </summary>
        private const uint SPI_CONFIG_USE_PRE_SHOULDER = (uint)1 << 4;

        /// <summary>
        /// Bit 5 of "spi_config". If set, permits a post-SYN shoulder on each word. 
        /// </summary>
        private const uint SPI_CONFIG_USE_POST_SHOULDER = (uint)1 << 5;

        /// <summary>
        /// Bit 6 of "spi_config". If set, permits a frame delay between words.
        /// </summary>
        private const uint SPI_CONFIG_USE_FRAME_DELAY = (uint)1 << 6;

        /// <summary>
        /// Bit 7 of "spi_config". If set, transmit via Syn.
        /// </summary>
        private const uint SPI_CONFIG_USE_SYNC = (uint)1 << 7;

        /// <summary>
        /// Bit 8 of "spi_config". If set, sample data early. Read data BEHIND clock: the clock is thus a strobe for the previous data.
        /// </summary>
        private const uint SPI_CONFIG_SAMPLE_EARLY = (uint)1 << 8;

        /// <summary>
        /// Bit 9 of "spi_config". When in LSB mode, send LSB first.
        /// </summary>
        private const uint SPI_CONFIG_TX_LSB_FIRST = (uint)1 << 9;

        /// <summary>
        /// Bit 10 of "spi_config". When in LSB mode, receive LSB first.
        /// </summary>
        private const uint SPI_CONFIG_RX_LSB_FIRST = (uint)1 << 10;

        /// <summary>
        /// Bit 12 of "spi_config". When SPIExtIOConfig includes SPI_CLKSRC_PERIPH or SPI_CLKSRC_REG, clock must be phase-inverted.
        /// </summary>
        private const uint SPI_CONFIG_INVERT_CLOCK = (uint)1 << 12;

        /// <summary>
        /// Bit 13 of "spi_config". When SPIExtdutCfg includes SPI_SYNSRC_REG, sync must be phase-inverted.
        /// </summary>
        private const uint SPI_CONFIG_INVERT_SYN = (uint)1 << 13;

        /// <summary>
        /// Bit 14 of "spi_config". When set RXD from the Dut is inverted.
        /// </summary>
        private const uint SPI_CONFIG_INVERT_RXD = (uint)1 << 14;

        /// <summary>
        /// Bit 15 of "spi_config". When set Output from the PPMU is inverted.
        /// </summary>
        private const uint SPI_CONFIG_INVERT_TXD = (uint)1 << 15;

        /// <summary>
        /// Bit 16 of "spi_config". When set Output from the headcom is enabled.
        /// </summary>
        private const uint SPI_CONFIG_HEADCOM_ENABLE = (uint)1 << 16;

        /// <summary>
        /// Bit 17 of "spi_config". When set Output from the peripheal is enabled.
        /// </summary>
        private const uint SPI_CONFIG_PERIPHERAL_ENABLE = (uint)1 << 17;

        /// <summary>
        /// Bit 18 of "spi_config". When set Data signal is active low. Otherwise it's active high.
        /// </summary>
        private const uint SPI_CONFIG_DATA_ACTIVE_LOW = (uint)1 << 18;

        /// <summary>
        /// Bit 19 of "spi_config". When set Interrupts are enabled.
        /// </summary>
        private const uint SPI_CONFIG_INTERRUPT_ENABLE = (uint)1 << 19;

        /// <summary>
        /// Bit 20 of "spi_config". When set Output is using frame sync mode.
        /// </summary>
        private const uint SPI_CONFIG_FRAME_SYNC_MODE_ENABLE = (uint)1 << 20;

        /// <summary>
        /// Also sizes SpiDevice.Instances; module indices must be below this.
        /// </summary>
        public static readonly int ModuleCount = 4;

        private SysFile _spiEnable;
        private SysFile _spiReset;
        private SysFile _spiStart;
        private SysFile _spiConfig;
        private SysFile _spiTiming;
        private SysFile _spiBitTiming;

        public static SpiSysOperations Instance
        {
            get;
        } = new SpiSysOperations();

        public override void Init(string sysFilePath)
        {
            _spiEnable = new SysFile(sysFilePath, "spi_enable", System.IO.FileAccess.Write);
            _spiReset = new SysFile(sysFilePath, "spi_reset", System.IO.FileAccess.Write);
            _spiStart = new SysFile(sysFilePath, "spi_start", System.IO.FileAccess.Write);
            _spiConfig = new SysFile(sysFilePath, "spi_config", System.IO.FileAccess.ReadWrite);
            _spiTiming = new SysFile(sysFilePath, "spi_timing", System.IO.FileAccess.ReadWrite);
            _spiBitTiming = new SysFile(sysFilePath, "spi_bittiming", System.IO.FileAccess.ReadWrite);
        }

        public override void ResetToDefaults()
        {
            for (int i = 0; i < ModuleCount; i++)
            {
                // Writes each module index in turn to the reset file, resetting all modules.
                _spiReset.Write(i);
            }
        }

        public void Enable(int module, bool enable)
        {
            _spiEnable.Write(module, enable ? 1 : 0);
        }

        public void Reset(int module)
        {
            _spiReset.Write(module);
        }

        public void StartTransfer(int module)
        {
            // Only the upper bound is checked; a negative module number goes to sysfs as it is.
            if (module >= ModuleCount)
            {
                throw new ArgumentException($"Unable to access SPI module {module}. There are only {ModuleCount} modules!");
            }

            _spiStart.Write(module);
        }

        public void SetConfig(SpiModule config, int moduleId)
        {
            uint value = 0;
            if (moduleId >= ModuleCount)
            {
                throw new ArgumentException($"Unable to access SPI module {moduleId}. There are only {ModuleCount} modules!");
            }

            // Each sync mode adds its own bits, then jumps to the FreeRunning case, which adds the
            // common bits and writes the value.
            switch (config.SpiSyncMode)
            {
                case SyncMode.AutomaticSync:
                    value |= SPI_CONFIG_CHAIN_MODE;
                    goto case SyncMode.FreeRunning;

                case SyncMode.BendingFetchTriggered:
                    value |= SPI_CONFIG_SYNC_MODE | SPI_CONFIG_MARK_LAST_BIT_IN_WORD | SPI_CONFIG_MARK_LAST_BIT_IN_CHAIN;
                    goto case SyncMode.FreeRunning;

                case SyncMode.ArbitrarySync:
                    value |= SPI_CONFIG_SYNC_MODE | SPI_CONFIG_MARK_LAST_BIT_IN_CHAIN;
                    goto case SyncMode.FreeRunning;

                case SyncMode.FrameSync:
                    value |= SPI_CONFIG_SYNC_MODE | SPI_CONFIG_USE_SYNC;
                    goto case SyncMode.FreeRunning;

                default:
                    throw new NotSupportedException("Unknown SyncMode!");

                case SyncMode.FreeRunning:

                    // 0.0001 is the threshold for treating a delay as off; SetTiming uses the same
                    // test, so config enable bits and timing fields match.
                    if (config.PreDelay > 0.0001)
                    {
                        value |= SPI_CONFIG_USE_PRE_SHOULDER;
                    }

                    if (config.PostDelay > 0.0001)
                    {
                        value |= SPI_CONFIG_USE_POST_SHOULDER;
                    }

                    if (config.FrameDelay > 0.0001)
                    {
                        value |= SPI_CONFIG_USE_FRAME_DELAY;
                    }

                    // LSB-first is set for both directions together.
                    if (config.BitOrder == Order.LSBFirst)
                    {
                        value |= SPI_CONFIG_RX_LSB_FIRST;
                        value |= SPI_CONFIG_TX_LSB_FIRST;
                    }

                    // At most one output source bit is set; other sources set none.
                    if (config.OutputSource == DataSource.Peripheral)
                    {
                        value |= SPI_CONFIG_PERIPHERAL_ENABLE;
                    }
                    else if (config.OutputSource == DataSource.Headcom)
                    {
                        value |= SPI_CONFIG_HEADCOM_ENABLE;
                    }
                    else if (config.OutputSource == DataSource.FrameSync)
                    {
                        value |= SPI_CONFIG_FRAME_SYNC_MODE_ENABLE;
                    }

                    this._spiConfig.Write(moduleId, value);

                    break;
            }
        }

        public void SetTiming(SpiModule config, int moduleId)
        {
            uint value = 0;
            if (moduleId >= ModuleCount)
            {
                throw new ArgumentException($"Unable to access SPI module {moduleId}. There are only {ModuleCount} modules!");
            }

            // Set Pre-shoulder bits, if used
            if (config.PreDelay > 0.0001)
            {
                //// Note that 2 system clocks are equal to 1 spi clock
                value |= (((uint)((config.PreDelay * 2 / config.ClockPeriod) + 0.5) - 1) << 16) & SPI_TIMING_PRE_SHOULDER_MASK;
            }

            // Set Post-shoulder bits, if used
            if (config.PostDelay > 0.0001)
            {
                //// Note that 2 system clocks are equal to 1 spi clock
                value |= ((uint)((config.PostDelay * 2 / config.ClockPeriod) + 0.5) - 1) << 24;
            }

            // Set frame-delay bits, if used
            if (config.FrameDelay > 0.0001)
            {
                //// Note that 2 system clocks are equal to 1 spi clock
                value |= (((uint)((config.FrameDelay * 2 / config.ClockPeriod) + 0.5) - 1) << 8) & SPI_TIMING_FRAME_DELAY_MASK;
            }

            // Set the last group of bits: Bits per frame
            if (config.BitsPerWord > 32 || config.BitsPerWord < 2)
            {
                throw new ArgumentException($"Number of bits must be between 2 and 32 but was {config.BitsPerWord}");
            }

            // Register stores bits - 1, so 32 bits fits the 5-bit field as 31.
            value |= (uint)(config.BitsPerWord - 1) & 0b11111;

            this._spiTiming.Write(moduleId, value);
        }

        public void SetBitTiming(SpiModule config, int moduleId)
        {
            uint value = 0;
            if (moduleId >= ModuleCount)
            {
                throw new ArgumentException($"Unable to access SPI module {moduleId}. There are only {ModuleCount} modules!");
            }

            // Period times 64, rounded, minus 1, then halved; e.g. ClockPeriod 1 gives (64 - 1) >>
            // 1 = 31. Any period below 4.5/64 gives less than 2 and is rejected.
            uint halfClockPeriod = (uint)(((config.ClockPeriod * 64) + 0.5) - 1) >> 1;
            if (halfClockPeriod < 2)
            {
                throw new ArgumentException($"ClockPeriod of {config.ClockPeriod} is too short: it must be at least {4.5 / 64}");
            }

            value |= halfClockPeriod;

            this._spiBitTiming.Write(moduleId, value);
        }

        public void Dispose()
        {
        }
    }
}

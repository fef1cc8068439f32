/*
 * Wraps the scan engine's driver attribute files in one process-wide object whose methods
 * translate between application values and the text, hex and fixed-point forms those files hold.
 * Init must run first: it creates every file handle under one directory and resets the engine, and
 * every instance method goes through those handles. Setters on shared registers, chiefly the mode
 * register and the head communication config, read the register, change only their own bits and
 * write it back. Many scalars use fixed point with 22 fractional bits, several timings use counts
 * of 1/64, and position and transform offsets pass through the Controller singleton for unit
 * conversion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.Driver
{
    /// <summary>
    /// Sealed and with a private constructor, so Instance is the only object and all callers share
    /// the same file handles.
    /// </summary>
    public sealed class EngineSysOperations : SysOperations
    {
        /// <summary>
        /// Hardware sizes that bound the per-head and per-engine arrays and the index checks;
        /// CheckHeadIndex accepts 0 to NumberOfHeads - 1.
        /// </summary>
        public const int NumberOfHeads = 2;
        public const int NumberOfAxes = 3;
        /// <summary>
        /// Upper bound on field corrections per head; MaxCorrectionsPerHead halves it for formats
        /// with two heads or more than three axes.
        /// </summary>
        public const int MaxCorrections = 4;
        public const int NumberOfPowerEngines = 2;

        /// <summary>
        /// Limit used by checkLayerLimit: the product of all layer sizes times 8 must not exceed
        /// 134217728, so the product itself may be at most 16777216.
        /// </summary>
        private const int _CorrectionMaxSize = 0x8000000;

        /// <summary>
        /// Single-bit flags of the mode register; each setter clears its bit and sets it again only
        /// when enabling, leaving every other bit as read.
        /// </summary>
        private const uint MODE_FPS_POLARITY = 0x01U;
        private const uint MODE_GATE_POLARITY = 0x02U;
        private const uint MODE_LM_POLARITY = 0x04U;
        private const uint MODE_WR_PWR_POLARITY = 0x08U;
        private const uint MODE_ENABLE_LSYNC = 0x0010U;
        private const uint MODE_ENABLE_LSYNC_LOOPBACK = 0x0020U;
        private const uint MODE_ENABLE_GATE_MODULATES_LM = 0x0040U;
        private const uint MODE_ENABLE_EQUALLY_SPACED_PULSES = 0x0080U;
        private const uint MODE_ENABLE_HEAD = 0x0100U;
        private const uint MODE_ENABLE_TICKLE = 0x0200U;
        /// <summary>
        /// The multi-bit fields pack the upper part of the 32-bit register without overlap: bits
        /// 10-12 and 13-14 for the two field correction fields, 15-19 head format, 20-23 power
        /// target, 24-25 power format, 26-28 and 29-31 the disabled axes of heads 0 and 1.
        /// </summary>
        private const uint MODE_FIELD_CORR0_MASK = 0x0000_1C00U;
        private const uint MODE_FIELD_CORR0_SHIFT = 0x0AU;
        private const uint MODE_FIELD_CORR1_MASK = 0x0000_6000U;
        private const uint MODE_FIELD_CORR1_SHIFT = 0x0DU;
        private const uint MODE_HEAD_FORMAT_MASK = 0x0000_F8000U;
        private const uint MODE_HEAD_FORMAT_SHIFT = 0x0FU;
        private const uint MODE_POWER_TARGET_MASK = 0xF_00000U;
        private const uint MODE_POWER_TARGET_SHIFT = 0x14U;
        private const uint MODE_POWER_FORMAT_MASK = 0x03_000000U;
        private const uint MODE_POWER_FORMAT_SHIFT = 0x18U;
        private const uint MODE_DISABLE_HEAD0_AXES_MASK = 0x1C_000000U;
        private const uint MODE_DISABLE_HEAD0_AXES_SHIFT = 0x1AU;
        private const uint MODE_DISABLE_HEAD1_AXES_MASK = 0xE0_000000U;
        private const uint MODE_DISABLE_HEAD1_AXES_SHIFT = 0x1DU;

        /// <summary>
        /// Bits of the PCU status register as decoded by GetPcuStatus; the pending field spans bits
        /// 8 to 15, and only whether it is nonzero is reported.
        /// </summary>
        private const uint PCU_STATUS_ENABLED = 0x0000_0001U;
        private const uint PCU_STATUS_RUNNING = 0x0000_0002U;
        private const uint PCU_STATUS_START_MARK = 0x0000_0010U;
        private const uint PCU_STATUS_ABORT_MARK = 0x0000_0020U;
        private const uint PCU_STATUS_PENDING_MASK = 0x0000_FF00U;
        private const uint PCU_STATUS_PENDING_SHIFT = 0x08U;
        private const uint PCU_STATUS_WAIT_MARK = 0x1_0000;
        private const uint PCU_STATUS_WAIT_PART = 0x2_0000;
        private const uint PCU_STATUS_WAIT_MOTF = 0x4_0000;
        private const uint PCU_STATUS_WAIT_FACET = 0x8_0000;
        private const uint PCU_STATUS_TIMEOUT = 0x200_0000;
        private const uint PCU_STATUS_SCANNERMONITORING_ERROR = 0x400_0000;
        private const uint PCU_STATUS_SCANNERMONITORING_TIMEOUT = 0x800_0000;

        /// <summary>
        /// Laser status bits; ReadLaserStatus translates only the pilot, armed and alarm bits into
        /// LaserStatus flags, so the others are ignored by that method.
        /// </summary>
        private const uint LASER_STATUS_PILOT = 0x01U;
        private const uint LASER_STATUS_ARMED = 0x02U;
        private const uint LASER_STATUS_ALLOWED = 0x0020U;
        private const uint LASER_STATUS_DEFEATED = 0x0040U;
        private const uint LASER_STATUS_ALARM = 0x0001_0000U;
        private const uint LASER_STATUS_TRIGGER = 0x0002_0000U;

        // Layout of the head communication control register
        // values ending with X are relative to the axis index
#pragma warning disable S1144 // Unused private types or members should be removed
        private const uint HC_CONFIG_RX_IE_X = 0x1;
        private const uint HC_CONFIG_TX_IE_X = 0x2;
        /// <summary>
        /// toReceiveMode places each axis in its own 8-bit slot, so for axis n the receive mode
        /// bits sit at positions 8n + 2 and 8n + 3.
        /// </summary>
        private const uint HC_CONFIG_RX_MODE_X_MASK = 0xC;
        private const uint HC_CONFIG_RX_MODE_X_SHIFT = 0x2;
        private const uint HC_CONFIG_POSITION18_X = 0x10;
        private const uint HC_CONFIG_AXIS_SHIFT = 0x8;
#pragma warning restore S1144 // Unused private types or members should be removed

        /// <summary>
        /// One handle per driver attribute file, all created in Init; until Init runs every handle
        /// is null and any instance call that uses one throws NullReferenceException.
        /// </summary>
        private SysFile      _sysFpgaVersion;
        private SysFile      _sysDbgGpio;
        private SysFile      _sysEnableFieldCorrection;
        /// <summary>
        /// Arrays sized by power engine count are indexed directly by powerEngine or pId without a
        /// range check, so indexes other than 0 or 1 raise IndexOutOfRangeException.
        /// </summary>
        private readonly SysFile[] _sysEnablePowerCorrection = new SysFile[NumberOfPowerEngines];
        private readonly SysFile[] _sysEnableVelocityCorrection = new SysFile[NumberOfPowerEngines];
        private readonly SysFile[] _sysEnablePowerCalibration = new SysFile[NumberOfPowerEngines];
        private SysFile      _sysCorrectionConfig;
        private SysFile      _sysMode;
        private SysFile      _sysTickle;
        private readonly SysFile[] _sysPowerConfig = new SysFile[NumberOfPowerEngines];
        private SysFile      _sysPowerWriteDelay;
        private SysFile      _sysPowerWriteWidth;
        private SysFile      _sysDisableAxes;
        private SysFile      _sysLastOverflow;
        /// <summary>
        /// Per-head arrays; the methods that use them validate the head with CheckHeadIndex before
        /// indexing.
        /// </summary>
        private readonly SysFile[] _sysFieldTransform = new SysFile[NumberOfHeads];
        /// <summary>
        /// Only heads below this array's length get an inverse field transform, both in Init and in
        /// SetFieldTransform, so with a length of 1 only head 0 does.
        /// </summary>
        private readonly SysFile[] _sysInvFieldTransform = new SysFile[1];   // XL-540: column (y, z, combined) rotated wrong /w variable head-count
        private readonly SysFile[] _sysTrackingErrorCompensation = new SysFile[NumberOfHeads];
        private readonly SysFile[] _sysHeadBias = new SysFile[NumberOfHeads];
        private SysFile      _sysPositions;
        private SysFile      _sysLastPositions;
        private SysFile      _sysEnablePilot;
        private SysFile      _sysArmLaser;
        private SysFile      _sysLaserStatus;
        private SysFile      _sysModelConfig;
        private SysFile      _sysMaxLag;
        private SysFile      _sysCombinedMaxLag;
        private SysFile      _sysResetEngine;
        private SysFile      _sysKickEngine;
        private SysFile      _sysStartMark;
        private SysFile      _sysAbortMark;
        private SysFile      _sysTriggerScannerError;
        private SysFile      _sysWakeupID;
        private SysFile      _sysFrameID;
        private SysFile      _sysProgressID;
        private SysFile      _sysListID;
        private SysFile      _sysPcuStatus;
        private readonly SysFile[] _sysPowerScale = new SysFile[NumberOfPowerEngines];
        private SysFile      _sysDac;
        private SysFile      _sysHeadCommunicationConfig;
        private SysFile      _sysHeadCommunication;
        private SysFile      _sysHeadCommunicationExecute;
        private SysFile      _sysHeadCommunicationReset;
        private SysFile      _sysScannerMonitoringControl;
        private SysFile      _sysScannerMonitoringCommand0;
        private SysFile      _sysScannerMonitoringMask0;
        private SysFile      _sysScannerMonitoringGoodValue0;
        private SysFile      _sysScannerMonitoringCommand1;
        private SysFile      _sysScannerMonitoringMask1;
        private SysFile      _sysScannerMonitoringGoodValue1;
        private SysFile      _sysScannerMonitoringPeriod;
        private SysFile      _sysScannerMonitoringTimeout;
        private SysFile      _sysScannerMonitoringError;
        private SysFile      _sysLedsMux;
        private SysFile      _sysLedsLatch;
        private SysFile      _sysPowerLedPattern;
        private SysFile      _sysWobbleSettings;
        private SysFile      _sysSpeedLimit;
        private SysFile      _sysTimeScale;
        private SysFile      _driver_stats;

        /// <summary>
        /// Maps a head and its correction slot to the device's flat correction index: head 1,
        /// correction 1 gives 1 * 2 + 1 = 3. Index 4 is the slot SetPowerCorrectionSettings writes
        /// for power correction.
        /// </summary>
        static public int ToDeviceCorrectionIndex(int head, int correction) { return head * NumberOfPowerEngines + correction; }

        /// <summary>
        /// Created once at type initialisation; the constructor performs no I/O, so Init must still
        /// be called before use.
        /// </summary>
        public static EngineSysOperations Instance { get; } = new EngineSysOperations();

        private EngineSysOperations() : base()
        {
        }

        /// <summary>
        /// Allows all MaxCorrections slots only for a single head with at most three axes,
        /// otherwise MaxCorrections / NumberOfHeads = 2. The axis test is a ceiling division: 3
        /// axes give (2 + 3) / 3 = 1 and pass, while 5 axes give (2 + 5) / 3 = 2 and fall through
        /// to the halved limit.
        /// </summary>
        public static int MaxCorrectionsPerHead(ScanHeadFormat headFormat)
        {
            // SSBUGQ-2698 - The boundary condition requires 6 velocity or power corrections per head (both are necessary), but we only have space for 24 and 4 corrections respectivly.
            if( ScannerConfig.GetHeadCount( headFormat ) <= 1 // 1 head
            && ( NumberOfAxes - 1 + ScannerConfig.GetAxisCount( headFormat ) ) / NumberOfAxes <= 1 // at most 3 axes
            ) return MaxCorrections; // All other head formats need more random-access speed; only 2 corrections per head.
            return MaxCorrections / NumberOfHeads;
        }
        /// <summary>
        /// Creates a handle for every attribute file below sysFilePath with the access each one
        /// needs: read-only for status, ID and position files, write-only for trigger files such as
        /// reset_engine and kick_engine, read-write for the rest. Calling it again replaces every
        /// handle. The engine is reset only after all handles exist.
        /// </summary>
        public override void Init( string sysFilePath )
        {
            _sysFpgaVersion               = new SysFile( sysFilePath, "fpga_version",                FileAccess.Read,    2048 );
            _sysDbgGpio                   = new SysFile( sysFilePath, "debug_gpio_reg",              FileAccess.ReadWrite, 2048 );
            _sysEnableFieldCorrection     = new SysFile( sysFilePath, "enable_fcorr",                FileAccess.ReadWrite, 2048 );
            _sysEnablePowerCorrection[0]  = new SysFile( sysFilePath, "enable_pcorr0",               FileAccess.ReadWrite, 2048 );
            _sysEnablePowerCorrection[1]  = new SysFile( sysFilePath, "enable_pcorr1",               FileAccess.ReadWrite, 2048 );
            _sysEnableVelocityCorrection[0]  = new SysFile( sysFilePath, "enable_vcorr0",               FileAccess.ReadWrite, 2048 );
            _sysEnableVelocityCorrection[1]  = new SysFile( sysFilePath, "enable_vcorr1",               FileAccess.ReadWrite, 2048 );
            _sysEnablePowerCalibration[0] = new SysFile( sysFilePath, "enable_power0cal",            FileAccess.ReadWrite, 2048 );
            _sysEnablePowerCalibration[1] = new SysFile( sysFilePath, "enable_power1cal",            FileAccess.ReadWrite, 2048 );
            _sysCorrectionConfig          = new SysFile( sysFilePath, "corr_config",                 FileAccess.ReadWrite, 2048 );
            _sysMode                      = new SysFile( sysFilePath, "mode",                        FileAccess.ReadWrite, 2048 );
            _sysTickle                    = new SysFile( sysFilePath, "tickle",                      FileAccess.ReadWrite, 2048 );
            _sysPowerConfig[0]            = new SysFile( sysFilePath, "power0_config",               FileAccess.ReadWrite, 2048 );
            _sysPowerConfig[1]            = new SysFile( sysFilePath, "power1_config",               FileAccess.ReadWrite, 2048 );
            _sysPowerWriteDelay           = new SysFile( sysFilePath, "power_wr_delay",              FileAccess.ReadWrite, 2048 );
            _sysPowerWriteWidth           = new SysFile( sysFilePath, "power_wr_width",              FileAccess.ReadWrite, 2048 );
            _sysDisableAxes               = new SysFile( sysFilePath, "disable_axes",                FileAccess.ReadWrite, 2048 );
            _sysLastOverflow              = new SysFile( sysFilePath, "last_overflow",               FileAccess.Read,    2048 );
            _sysPositions                 = new SysFile( sysFilePath, "positions",                   FileAccess.Read,    2048 );
            _sysLastPositions             = new SysFile( sysFilePath, "last_positions",              FileAccess.Read,    2048 );
            _sysEnablePilot               = new SysFile( sysFilePath, "enable_pilot",                FileAccess.ReadWrite, 2048 );
            _sysArmLaser                  = new SysFile( sysFilePath, "arm_laser",                   FileAccess.ReadWrite, 2048 );
            _sysLaserStatus               = new SysFile( sysFilePath, "laser_status",                FileAccess.Read, 2048 );

            // Field transform, lag compensation and head bias files exist once per head and carry
            // the head index in their name, e.g. field_xform0 and field_xform1.
            for( int head = 0; head < NumberOfHeads; head++ )
            {
                _sysFieldTransform[head]              = new SysFile( sysFilePath, string.Format( "field_xform{0}", head ),   FileAccess.ReadWrite, 2048 );
                _sysTrackingErrorCompensation[head]   = new SysFile( sysFilePath, string.Format( "lag_comp{0}", head ),     FileAccess.ReadWrite, 2048 );
                _sysHeadBias[head]                    = new SysFile( sysFilePath, string.Format( "head_bias{0}", head ),     FileAccess.ReadWrite, 2048 );
            }
            // This loop is bounded by the inverse transform array's own length rather than
            // NumberOfHeads.
            for( int head = 0; head < _sysInvFieldTransform.Length; head++ )
            { _sysInvFieldTransform[head]                    = new SysFile( sysFilePath, string.Format( "inv_field_xform{0}", head ), FileAccess.ReadWrite, 2048 ); }
            _sysModelConfig               = new SysFile( sysFilePath, "model_config",                FileAccess.ReadWrite, 2048 );
            _sysMaxLag                    = new SysFile( sysFilePath, "lag_max",                     FileAccess.ReadWrite, 2048 );
            _sysCombinedMaxLag            = new SysFile( sysFilePath, "lag_combined_max",            FileAccess.ReadWrite, 2048 );
            _sysResetEngine               = new SysFile( sysFilePath, "reset_engine",                FileAccess.Write,   2048 );
            _sysKickEngine                = new SysFile( sysFilePath, "kick_engine",                 FileAccess.Write,   2048 );
            _sysStartMark                 = new SysFile( sysFilePath, "start_mark",                  FileAccess.Write,   2048 );
            _sysAbortMark                 = new SysFile( sysFilePath, "abort_mark",                  FileAccess.Write,   2048 );
            _sysTriggerScannerError       = new SysFile( sysFilePath, "trigger_scanner_error",       FileAccess.Write,   2048 );
            _sysWakeupID                  = new SysFile( sysFilePath, "wakeup_id",                   FileAccess.ReadWrite, 2048 );
            _sysFrameID                   = new SysFile( sysFilePath, "frame_id",                    FileAccess.Read,    2048 );
            _sysProgressID                = new SysFile( sysFilePath, "progress_id",                 FileAccess.Read,    2048 );
            _sysListID                    = new SysFile( sysFilePath, "list_id",                     FileAccess.Read,    2048 );
            _sysPcuStatus                 = new SysFile( sysFilePath, "pcu_status",                  FileAccess.Read,    2048 );
            _sysPowerScale[0]             = new SysFile( sysFilePath, "power0_scale",                FileAccess.ReadWrite, 2048 );
            _sysPowerScale[1]             = new SysFile( sysFilePath, "power1_scale",                FileAccess.ReadWrite, 2048 );
            _sysDac                       = new SysFile( sysFilePath, "dac",                         FileAccess.ReadWrite, 2048 );
            _sysHeadCommunicationReset    = new SysFile( sysFilePath, "reset_headcomm",              FileAccess.Write,   2048 );
            _sysHeadCommunicationConfig   = new SysFile( sysFilePath, "headcomm_config",             FileAccess.ReadWrite, 2048 );
            _sysHeadCommunication         = new SysFile( sysFilePath, "headcomm_prepare",            FileAccess.Write,   2048 );
            _sysHeadCommunicationExecute  = new SysFile( sysFilePath, "headcomm_execute",            FileAccess.Write,   2048 );
            _sysScannerMonitoringControl  = new SysFile( sysFilePath, "smon_control",                FileAccess.ReadWrite, 2048 );
            _sysScannerMonitoringCommand0 = new SysFile( sysFilePath, "smon_command0",               FileAccess.ReadWrite, 2048 );
            _sysScannerMonitoringMask0    = new SysFile( sysFilePath, "smon_mask0",                  FileAccess.ReadWrite, 2048 );
            _sysScannerMonitoringGoodValue0    = new SysFile( sysFilePath, "smon_goodValue0",        FileAccess.ReadWrite, 2048 );
            _sysScannerMonitoringCommand1 = new SysFile( sysFilePath, "smon_command1",               FileAccess.ReadWrite, 2048 );
            _sysScannerMonitoringMask1    = new SysFile( sysFilePath, "smon_mask1",                  FileAccess.ReadWrite, 2048 );
            _sysScannerMonitoringGoodValue1    = new SysFile( sysFilePath, "smon_goodValue1",        FileAccess.ReadWrite, 2048 );
            _sysScannerMonitoringPeriod   = new SysFile( sysFilePath, "smon_period",                 FileAccess.ReadWrite, 2048 );
            _sysScannerMonitoringTimeout  = new SysFile( sysFilePath, "smon_timeout",                FileAccess.ReadWrite, 2048 );
            _sysScannerMonitoringError    = new SysFile( sysFilePath, "smon_error_status",           FileAccess.Read,    2048 );
            _sysLedsMux                   = new SysFile( sysFilePath, "leds_mux",                    FileAccess.ReadWrite,    2048 );
            _sysLedsLatch                 = new SysFile( sysFilePath, "leds_latch",                  FileAccess.ReadWrite,    2048 );
            _sysPowerLedPattern           = new SysFile( sysFilePath, "pow_led_pattern",             FileAccess.ReadWrite,    2048 );
            _sysWobbleSettings            = new SysFile( sysFilePath, "wobble_settings",             FileAccess.ReadWrite,    2048 );
            _sysSpeedLimit                = new SysFile( sysFilePath, "speed_limit",                 FileAccess.ReadWrite,    2048 );
            _sysTimeScale                 = new SysFile( sysFilePath, "time_scale",                  FileAccess.Read,         2048 );
            _driver_stats                 = new SysFile(sysFilePath,  "driver_stat",                   FileAccess.ReadWrite, 2048 );

            // Reset comes last because SetEngineMode writes through _sysResetEngine, which must
            // already be assigned.
            SetEngineMode( EngineMode.Reset );
        }

        #region Generic commands

        /// <summary>
        /// The laser is disarmed and the pilot switched off before anything else, then both power
        /// scales go to zero. For each head, no axes stay disabled and correction 0 is selected
        /// while the head's current field correction enable flag is kept. Laser sync loopback is
        /// cleared last.
        /// </summary>
        public override void ResetToDefaults()
        {
            ArmLaser( false );
            EnablePilot(false);
            // The index here is passed to SetPowerScale as a power engine, so the bound 2 matches
            // NumberOfPowerEngines.
            for( int head = 0; head < 2; head++ )
                SetPowerScale( head, 0.0 );
            for ( int head = 0; head < 2; head++ )
            {
                DisableAxes( head, Axes.None );
                // Passing the current enable flag back keeps it as it is while forcing the
                // selection to correction 0.
                EnableAndSelectFieldCorrection(head, IsFieldCorrectionEnabled(head), 0);
            }
            EnableLaserSyncLoopback(false);
        }

        /// <summary>
        /// The engine is reset first, then the abort mark is cleared by writing 0, and only after
        /// both writes does the Controller reload its frame ID from the FPGA.
        /// </summary>
        public void ResumeEngineFromAbort()
        {
            SetEngineMode( EngineMode.Reset );
            SetEngineMode( EngineMode.ResumeAbortedEngine );
            Controller.Instance.SetFrameIDFromFPGA();
        }

        #endregion
        #region General Engine Commands

        /// <summary>
        /// The version register is parsed as a 32-bit hex value.
        /// </summary>
        public uint GetFpgaVersion()
        {
            return _sysFpgaVersion.ReadHex32();
        }
        public bool GetDbgGpio()
        {
            return _sysDbgGpio.ReadBool();
        }
        /// <summary>
        /// ClearDriverStat writes 1 to the statistics file, while GetDriverStat returns that file's
        /// whole text unparsed.
        /// </summary>
        public void ClearDriverStat()
        {
            _driver_stats.Write( 1 );
        }
        public string GetDriverStat()
        {
            return _driver_stats.ReadAll();
        }
        public void SetDbgGpio( bool value )
        {
            _sysDbgGpio.Write( value );
        }

        /// <summary>
        /// The disable mask is stored per head as a decimal Axes bit set; Axes.None, which
        /// ResetToDefaults writes, disables no axis.
        /// </summary>
        public Axes GetDisabledAxes( int head )
        {
            CheckHeadIndex( head, "Error checking disabled axes" );

            return (Axes)_sysDisableAxes.ReadDecimal( head );
        }

        public void DisableAxes( int head, Axes axes )
        {
            CheckHeadIndex( head, "Error disabling axes" );

            _sysDisableAxes.Write( head, (int)axes );
        }

        /// <summary>
        /// The head's entry holds two items, the enable flag and the selected correction; any other
        /// item count is treated as disabled rather than as an error.
        /// </summary>
        public bool IsFieldCorrectionEnabled( int head )
        {
            CheckHeadIndex( head, "Error querying field correction's enable flag" );

            string[] items = _sysEnableFieldCorrection.ReadItems( head );
            if( items.Length != 2 ) return false;

            return Convert.ToInt32( items[0] ) == 1;
        }

        /// <summary>
        /// Throws ArgumentException before any read when the correction is beyond the head format's
        /// limit. Returns true only when the flag is 1 and the selected correction equals the
        /// requested one, e.g. items "1 2" give true for correction 2 and false for correction 1.
        /// </summary>
        public bool IsFieldCorrectionEnabled( int head, int correction, ScanHeadFormat headFormat )
        {
            CheckHeadIndex( head, "Error querying field correction's enable flag" );

            if( correction >= MaxCorrectionsPerHead( headFormat ) )
                throw new System.ArgumentException( $"For ScanHeadFormat {headFormat} only {MaxCorrectionsPerHead( headFormat )} corrections per head are supported but correction {correction} was selected." );

            string[] items = _sysEnableFieldCorrection.ReadItems( head );
            if( items.Length != 2 ) return false;

            bool enabled   = Convert.ToInt32( items[0] ) == 1;
            bool correctOS = Convert.ToInt32( items[1] ) == correction;

            return enabled && correctOS; ;
        }

        /// <summary>
        /// Parses the second item of the head's entry, which holds the selected correction index,
        /// the same pair IsFieldCorrectionEnabled reads.
        /// </summary>
        public int GetSelectedFieldCorrection( int head )
        {
            CheckHeadIndex( head, "Error querying field correction's enable flag" );

            string[] items = _sysEnableFieldCorrection.ReadItems( head );

            return Convert.ToInt32( items[1] );
        }

        /// <summary>
        /// Head, flag and correction go out in one write, so enabling and selecting happen
        /// together; EnableFieldCorrection writes only head and flag.
        /// </summary>
        public void EnableAndSelectFieldCorrection(int head, bool enable, int correction)
        {
            CheckHeadIndex( head, "Error setting field correction's enable flag" );

            _sysEnableFieldCorrection.Write( "{0} {1} {2}", head, enable ? 1 : 0, correction );
        }

        public void EnableFieldCorrection( int head, bool enable )
        {
            CheckHeadIndex( head, "Error setting field correction's enable flag" );

            _sysEnableFieldCorrection.Write( "{0} {1}", head, enable ? 1 : 0 );
        }

        /// <summary>
        /// validateCorrection passes a device correction index (0 to 4) as the head argument, so
        /// the entry read is per correction slot. The five items are the X, Y, Z and M layer counts
        /// followed by a further value; the lock serialises access to the shared file with the two
        /// layer-setting methods.
        /// </summary>
        public int[] GetCorrectionSettings( int head )
        {
            int     t       = 0;
            int[]   values  = new int[5];
            string[] items = null;

            lock( _sysCorrectionConfig )
            {
                items = _sysCorrectionConfig.ReadItems( head );
            }
            foreach( string item in items )
            {
                // Only the fifth item is parsed as hex; the first four are decimal and are what
                // validateCorrection compares.
                if( t == 4 ) values[t] = Convert.ToInt32( item.Trim(), 16 );
                else values[t] = Convert.ToInt32( item.Trim() );
                ++t;
            }

            return values;
        }
        /// <summary>
        /// Takes the last item of the head's entry and parses it as hex, ignoring any earlier
        /// items.
        /// </summary>
        public uint GetOverflow( int head )
        {
            string[] items;
            items = _sysLastOverflow.ReadItems(head);
            return Convert.ToUInt32(items[items.Length - 1].Trim(), 16);
        }
        /// <summary>
        /// Each axis contributes 2^layers + 1 grid points, or 1 when its layer count is -1 or less,
        /// and the product must fit _CorrectionMaxSize / 8. Example: X = Y = 10 and Z = M = -1 give
        /// 1025 * 1025 = 1050625, well within; X = Y = 12 give 4097 * 4097 = 16785409, which
        /// exceeds 16777216 and throws NotSupportedException.
        /// </summary>
        void checkLayerLimit( OpticalParameters config )
        {
            int xSize = (int)config.XLayers > -1 ? (1 << (int)config.XLayers) + 1 : 1;
            int ySize = (int)config.YLayers > -1 ? (1 << (int)config.YLayers) + 1 : 1;
            int zSize = (int)config.ZLayers > -1 ? (1 << (int)config.ZLayers) + 1 : 1;
            int mSize = (int)config.MLayers > -1 ? (1 << (int)config.MLayers) + 1 : 1;

            // The first factor is widened to long, so the multiplication runs in 64-bit arithmetic
            // rather than int.
            long required = (long)xSize * ySize * zSize * mSize;
            if( required * 8 > _CorrectionMaxSize )
                throw new NotSupportedException( $"Sum of all layers is not allowed to be larger than {_CorrectionMaxSize / 8} but is ( {xSize} * {ySize} * {zSize} * {mSize} ) = {required}" );
        }
        /// <summary>
        /// Order matters: slot limit check, layer size check, write of the four layer counts to the
        /// slot from ToDeviceCorrectionIndex, then a read-back that throws ApplicationException if
        /// the driver holds different counts. A failing check before the write leaves the device
        /// untouched.
        /// </summary>
        public void SetFieldCorrectionSettings( int head, int correction, OpticalParameters config, ScanHeadFormat headFormat)
        {
            if( correction >= MaxCorrectionsPerHead( headFormat ) )
                throw new System.ArgumentException( $"For ScanHeadFormat {headFormat} only {MaxCorrectionsPerHead( headFormat )} correction files per head are supported but correction {correction} was selected." );

            checkLayerLimit(config);
            int xl = (int)config.XLayers;
            int yl = (int)config.YLayers;
            int zl = (int)config.ZLayers;
            int ml = (int)config.MLayers;
            lock( _sysCorrectionConfig )
            {
                _sysCorrectionConfig.Write( "{0} {1} {2} {3} {4}", ToDeviceCorrectionIndex( head, correction ), xl, yl, zl, ml );
            }
            validateCorrection(ToDeviceCorrectionIndex( head, correction ), config);
        }

        /// <summary>
        /// Same sequence as SetFieldCorrectionSettings, but the slot is fixed at device index 4 and
        /// there is no per-head slot limit.
        /// </summary>
        public void SetPowerCorrectionSettings( OpticalParameters config )
        {
            checkLayerLimit(config);
            int xl = (int)config.XLayers;
            int yl = (int)config.YLayers;
            int zl = (int)config.ZLayers;
            int ml = (int)config.MLayers;
            lock (_sysCorrectionConfig)
            {
                _sysCorrectionConfig.Write( "{0} {1} {2} {3} {4}", 4, xl, yl, zl, ml );
            }
            validateCorrection(4, config);
        }

        /// <summary>
        /// Reads back the slot's settings and compares X and Y together, then Z, then M, throwing
        /// at the first mismatch; the fifth, hex item is not compared. Hardware values are cast to
        /// LAYERS for the message text.
        /// </summary>
        void validateCorrection(int id, OpticalParameters config)
        {
            int[] configuration = GetCorrectionSettings(id);
            if ((int)config.XLayers != configuration[0] || (int)config.YLayers != configuration[1])
                throw new ApplicationException(string.Format("'XY' layers between correction file (={0}/{1}) and hardware do not match (={2}/{3})", config.XLayers, config.YLayers, (LAYERS)configuration[0], (LAYERS)configuration[1]));
            if( (int)config.ZLayers != configuration[2] )
                throw new ApplicationException(string.Format("'Z' layers between correction file (={0}) and hardware do not match (={1})", config.ZLayers, (LAYERS)configuration[2]));
            if( (int)config.MLayers != configuration[3] )
                throw new ApplicationException(string.Format("'M' layers between correction file (={0}) and hardware do not match (={1})", config.MLayers, (LAYERS)configuration[3]));
        }

        /// <summary>
        /// Maps a laser signal to its polarity bit in the mode register; only FPS, Gate and LM have
        /// a bit here, and any other signal throws InvalidOperationException.
        /// </summary>
        uint convert2Mode( LaserSignal signal )
        {
            switch( signal )
            {
            case LaserSignal.FPS: return MODE_FPS_POLARITY;
            case LaserSignal.Gate: return MODE_GATE_POLARITY;
            case LaserSignal.LM: return MODE_LM_POLARITY;
            default: throw new InvalidOperationException( "Error in method convert2Mode: Unknown LaserSignal " + signal.ToString() );
            }
        }
        /// <summary>
        /// A clear bit reads as Negative and a set bit as Positive, e.g. a mode of 0x02 gives
        /// Positive for Gate and Negative for FPS.
        /// </summary>
        public Polarity GetPolarity( LaserSignal signal )
        {
            uint mode = _sysMode.ReadHex32();
            uint mask = convert2Mode( signal );
            if( ( mode & mask ) == 0 ) return Polarity.Negative;
            else return Polarity.Positive;
        }

        /// <summary>
        /// Builds the new mode with the signal's bit set for Positive and cleared otherwise. When
        /// that equals the current value, nothing is written and the laser interface is left as it
        /// is; otherwise the laser interface is disabled through PortSysOperations before the mode
        /// register changes, and this method does not enable it again.
        /// </summary>
        public void SetPolarity( LaserSignal signal, Polarity polarity )
        {
            uint mode     = _sysMode.ReadHex32();
            uint mask     = convert2Mode( signal );
            uint newMode  = mode & ~mask;

            if( Polarity.Positive == polarity )
                newMode |= mask;

            if( newMode == mode )
                return;

            PortSysOperations.Instance.EnableLaserInterface( false );
            _sysMode.Write( newMode );
        }

        /// <summary>
        /// Bit 8 of the mode register.
        /// </summary>
        public bool IsHeadEnabled()
        {
            uint mode = _sysMode.ReadHex32();
            return ( mode & MODE_ENABLE_HEAD ) != 0;
        }

        /// <summary>
        /// Read-modify-write: only MODE_ENABLE_HEAD changes, and every other mode bit, such as
        /// polarity and head format, is written back as read. The Enable methods for gate
        /// modulation, equally spaced pulses, tickle, laser sync and loopback follow the same
        /// pattern.
        /// </summary>
        public void EnableHead( bool enable )
        {
            uint mode = _sysMode.ReadHex32();
            mode &= ~MODE_ENABLE_HEAD;

            if( enable )
                mode |= MODE_ENABLE_HEAD;

            _sysMode.Write( mode );
        }

        public void EnableGateModulatesLm( bool enable )
        {
            uint mode = _sysMode.ReadHex32();
            mode &= ~MODE_ENABLE_GATE_MODULATES_LM;

            if( enable )
                mode |= MODE_ENABLE_GATE_MODULATES_LM;

            _sysMode.Write( mode );
        }

        public void EnableEquallySpacedPulses( bool enable )
        {
            uint mode = _sysMode.ReadHex32();
            mode &= ~MODE_ENABLE_EQUALLY_SPACED_PULSES;

            if( enable )
                mode |= MODE_ENABLE_EQUALLY_SPACED_PULSES;

            _sysMode.Write( mode );
        }

        /// <summary>
        /// Extracts the five-bit field at bits 15 to 19. Example: a mode of 0x00018000 masks to
        /// 0x18000 and shifts to 3, giving F3A. Codes 23 to 31 have no format and throw
        /// InvalidOperationException. This table must stay the exact inverse of the one in
        /// SetScanHeadFormat.
        /// </summary>
        public ScanHeadFormat GetScanHeadFormat()
        {
            uint mode = _sysMode.ReadHex32();
            mode &= ( MODE_HEAD_FORMAT_MASK );
            mode >>= ( int )MODE_HEAD_FORMAT_SHIFT;

            switch( mode )
            {
                case  0U: return ScanHeadFormat.F2;     //   1 Axes of   1 Scanners with    TPO;
                case  1U: return ScanHeadFormat.F2A;    //   3 Axes of   1 Scanners with    TPO;
                case  2U: return ScanHeadFormat.F3;     //   1 Axes of   2 Scanners with    TPO;
                case  3U: return ScanHeadFormat.F3A;    //   3 Axes of   2 Scanners with    TPO;
                case  4U: return ScanHeadFormat.F3B;    //   5 Axes of   2 Scanners with    TPO;
                case  5U: return ScanHeadFormat.F3G;    //   9 Axes of   2 Scanners with    TPO;
                case  6U: return ScanHeadFormat.F3J;    //  15 Axes of   2 Scanners with    TPO;
                case  7U: return ScanHeadFormat.F3D;    //   7 Axes of   2 Scanners with    TPO;
                case  8U: return ScanHeadFormat.F3P;    //   3 Axes of   2 Scanners with    TPO;
                case  9U: return ScanHeadFormat.F4;     //   1 Axes of   4 Scanners with    TPO;
                case 10U: return ScanHeadFormat.F4A;    //   3 Axes of   4 Scanners with    TPO;
                case 11U: return ScanHeadFormat.F4D;    //   7 Axes of   4 Scanners with    TPO;
                case 12U: return ScanHeadFormat.F4G;    //  15 Axes of   4 Scanners with    TPO;
                case 13U: return ScanHeadFormat.F4J;    //  31 Axes of   4 Scanners with    TPO;
                case 14U: return ScanHeadFormat.F4P;    //  15 Axes of   4 Scanners with    TPO;
                case 15U: return ScanHeadFormat.F4X;    //  63 Axes of   4 Scanners with    TPO;
                case 16U: return ScanHeadFormat.F4D_2;  //   7 Axes of   2 Scanners with 2x TPO;
                case 17U: return ScanHeadFormat.F4G_2;  //  15 Axes of   2 Scanners with 2x TPO;
                case 18U: return ScanHeadFormat.F4J_2;  //  31 Axes of   2 Scanners with 2x TPO;
                case 19U: return ScanHeadFormat.F4P_2;  //  15 Axes of   2 Scanners with 2x TPO;
                case 20U: return ScanHeadFormat.F4X_2;  //  63 Axes of   2 Scanners with 2x TPO;
                case 21U: return ScanHeadFormat.F5;     //   1 Axes of   5 Scanners with 2x TPO; illegal combination
                case 22U: return ScanHeadFormat.F2D;    //   7 Axes of   1 Scanners with    TPO;
                default: throw new System.InvalidOperationException( string.Format( "Unknown scan head format: {0}", mode ) );
            }
        }

        /// <summary>
        /// Clears the head format bits, then ORs in the code shifted to bit 15; F3A, for instance,
        /// becomes 3 &lt;&lt; 15 = 0x18000. An unknown enum value throws before anything is
        /// written, so the register keeps its old format.
        /// </summary>
        public void SetScanHeadFormat( ScanHeadFormat mode )
        {
            uint registerValue = _sysMode.ReadHex32();
            registerValue &= ~( MODE_HEAD_FORMAT_MASK ); // Clear hardware mode

            uint modeWithoutHeadFormat = registerValue; // = hardwarMode without last 5 mode bits

            uint headFormat = 0;
            switch( mode )
            {
                case ScanHeadFormat.F2:     headFormat =  0U << ( int )MODE_HEAD_FORMAT_SHIFT; break; //   1 Axes of   1 Galvos with    TPO;
                case ScanHeadFormat.F2A:    headFormat =  1U << ( int )MODE_HEAD_FORMAT_SHIFT; break; //   3 Axes of   1 Galvos with    TPO;
                case ScanHeadFormat.F3:     headFormat =  2U << ( int )MODE_HEAD_FORMAT_SHIFT; break; //   1 Axes of   2 Galvos with    TPO;
                case ScanHeadFormat.F3A:    headFormat =  3U << ( int )MODE_HEAD_FORMAT_SHIFT; break; //   3 Axes of   2 Galvos with    TPO;
                case ScanHeadFormat.F3B:    headFormat =  4U << ( int )MODE_HEAD_FORMAT_SHIFT; break; //   5 Axes of   2 Galvos with    TPO;
                case ScanHeadFormat.F3G:    headFormat =  5U << ( int )MODE_HEAD_FORMAT_SHIFT; break; //   9 Axes of   2 Galvos with    TPO;
                case ScanHeadFormat.F3J:    headFormat =  6U << ( int )MODE_HEAD_FORMAT_SHIFT; break; //  15 Axes of   2 Galvos with    TPO;
                case ScanHeadFormat.F3D:    headFormat =  7U << ( int )MODE_HEAD_FORMAT_SHIFT; break; //   7 Axes of   2 Galvos with    TPO;
                case ScanHeadFormat.F3P:    headFormat =  8U << ( int )MODE_HEAD_FORMAT_SHIFT; break; //   3 Axes of   2 Galvos with    TPO;
                case ScanHeadFormat.F4:     headFormat =  9U << ( int )MODE_HEAD_FORMAT_SHIFT; break; //   1 Axes of   4 Galvos with    TPO;
                case ScanHeadFormat.F4A:    headFormat = 10U << ( int )MODE_HEAD_FORMAT_SHIFT; break; //   3 Axes of   4 Galvos with    TPO;
                case ScanHeadFormat.F4D:    headFormat = 11U << ( int )MODE_HEAD_FORMAT_SHIFT; break; //   7 Axes of   4 Galvos with    TPO;
                case ScanHeadFormat.F4G:    headFormat = 12U << ( int )MODE_HEAD_FORMAT_SHIFT; break; //  15 Axes of   4 Galvos with    TPO;
                case ScanHeadFormat.F4J:    headFormat = 13U << ( int )MODE_HEAD_FORMAT_SHIFT; break; //  31 Axes of   4 Galvos with    TPO;
                case ScanHeadFormat.F4P:    headFormat = 14U << ( int )MODE_HEAD_FORMAT_SHIFT; break; //  15 Axes of   4 Galvos with    TPO;
                case ScanHeadFormat.F4X:    headFormat = 15U << ( int )MODE_HEAD_FORMAT_SHIFT; break; //  63 Axes of   4 Galvos with    TPO;
                case ScanHeadFormat.F4D_2:  headFormat = 16U << ( int )MODE_HEAD_FORMAT_SHIFT; break; //   7 Axes of   2 Galvos with 2x TPO;
                case ScanHeadFormat.F4G_2:  headFormat = 17U << ( int )MODE_HEAD_FORMAT_SHIFT; break; //  15 Axes of   2 Galvos with 2x TPO;
                case ScanHeadFormat.F4J_2:  headFormat = 18U << ( int )MODE_HEAD_FORMAT_SHIFT; break; //  31 Axes of   2 Galvos with 2x TPO;
                case ScanHeadFormat.F4P_2:  headFormat = 19U << ( int )MODE_HEAD_FORMAT_SHIFT; break; //  15 Axes of   2 Galvos with 2x TPO;
                case ScanHeadFormat.F4X_2:  headFormat = 20U << ( int )MODE_HEAD_FORMAT_SHIFT; break; //  63 Axes of   2 Galvos with 2x TPO;
                case ScanHeadFormat.F5:     headFormat = 21U << ( int )MODE_HEAD_FORMAT_SHIFT; break; //   1 Axes of   5 Galvos with 2x TPO; illegal combination
                case ScanHeadFormat.F2D:    headFormat = 22U << ( int )MODE_HEAD_FORMAT_SHIFT; break; //   7 Axes of   1 Galvos with    TPO;
                default:
                    throw new System.InvalidOperationException( string.Format( "Cannot set scan head format: Unknown ScanHeadFormat '{0}'", mode ) );
            }
            registerValue = modeWithoutHeadFormat | headFormat; // Sets head format
            _sysMode.Write( registerValue );
        }

        public bool IsTickleEnabled()
        {
            uint mode = _sysMode.ReadHex32();
            return ( mode & MODE_ENABLE_TICKLE ) != 0;
        }

        public void EnableTickle( bool enable )
        {
            uint mode = _sysMode.ReadHex32();
            mode &= ~MODE_ENABLE_TICKLE;

            if( enable )
                mode |= MODE_ENABLE_TICKLE;

            _sysMode.Write( mode );
        }

        /// <summary>
        /// The tickle entry holds an integer part, a fractional numerator, its denominator and a
        /// width count. Frequency is (items[0] + items[1] / items[2]) * 64 / 2^25, and width is
        /// (items[3] + 1) / 64, so a stored count of 31 reads back as 0.5. A denominator of 0
        /// yields Infinity or NaN rather than an exception, since the division is in double.
        /// </summary>
        public void GetTickle( out double frequency, out double width )
        {
            string[] items = _sysTickle.ReadItems( 0 );
            frequency = double.Parse( items[0] ) + double.Parse( items[1] ) / double.Parse( items[2] );
            frequency = frequency * ( 64.0 / (double)( 1 << 25 ) );
            width = ( int.Parse( items[3] ) + 1 ) * ( 1.0 / 64.0 );
        }

        /// <summary>
        /// Inverse of GetTickle. The width is scaled by 64, rounded by Convert.ToUInt32 and written
        /// minus 1, so width 0.5 becomes 31.
        /// </summary>
        public void SetTickle( double frequency, double width )
        {
            uint w = Convert.ToUInt32( width * 64 );

            // 33554432 is 2^25; div = frequency / 64 * 2^25 is split into its floor and its
            // fraction scaled by 2^24, and 2^24 is written as the denominator. Example: frequency
            // 1.0 gives div 524288, written as "524288 0 16777216", which GetTickle turns back
            // into 524288 * 64 / 2^25 = 1.0.
            double div = frequency * ( 1.0 / 64.0 ) * 33554432.0;
            uint dvndHi = Convert.ToUInt32( System.Math.Floor( div ) );

            uint dvnd2Exp = (uint)( 1 << 24 );
            uint dvndLo = Convert.ToUInt32( System.Math.Floor( ( div - dvndHi ) * dvnd2Exp ) );

            _sysTickle.Write( "{0} {1} {2} {3}", dvndHi, dvndLo, dvnd2Exp, w - 1 );
        }
        public bool IsLaserSyncEnabled()
        {
            uint mode = _sysMode.ReadHex32();
            return ( mode & MODE_ENABLE_LSYNC ) != 0;
        }

        public void EnableLaserSync( bool enable )
        {
            uint mode = _sysMode.ReadHex32();
            mode &= ~MODE_ENABLE_LSYNC;

            if( enable )
                mode |= MODE_ENABLE_LSYNC;

            _sysMode.Write( mode );
        }

        public bool IsLaserSyncLoopbackEnabled()
        {
            uint mode = _sysMode.ReadHex32();
            return ( mode & MODE_ENABLE_LSYNC_LOOPBACK ) != 0;
        }

        public void EnableLaserSyncLoopback( bool enable )
        {
            uint mode = _sysMode.ReadHex32();
            mode &= ~MODE_ENABLE_LSYNC_LOOPBACK;

            if( enable )
                mode |= MODE_ENABLE_LSYNC_LOOPBACK;

            _sysMode.Write( mode );
        }

        /// <summary>
        /// Returns the first item of the engine's config entry as the target; the format code
        /// stored beside it is not returned.
        /// </summary>
        public PowerTarget GetPowerTarget( int pId )
        {
          return ( PowerTarget )Convert.ToInt32( _sysPowerConfig[pId].ReadItem( 0, 0 ) );
        }

        /// <summary>
        /// Records the target in the Controller's PowerFormatSelector first, then asks that
        /// selector for the resulting format, so the code written depends on the selector's
        /// mapping. The entry becomes "target code" with codes 0 to 3 for 1, 2, 8 and 16 bits; an
        /// unmapped format throws after the selector has already been updated.
        /// </summary>
        public void SetPowerTarget( int pId, PowerTarget powerTarget )
        {
            Controller.Instance.PowerFormatSelector[pId] = powerTarget;

            switch (Controller.Instance.PowerFormatSelector.GetPowerFormat(pId))
            {
                case PowerFormat.Resolution1Bit:
                    _sysPowerConfig[pId].Write("{0} 0", (int)Controller.Instance.PowerFormatSelector[pId]);
                    break;
                case PowerFormat.Resolution2Bits:
                    _sysPowerConfig[pId].Write("{0} 1", (int)Controller.Instance.PowerFormatSelector[pId]);
                    break;
                case PowerFormat.Resolution8Bits:
                    _sysPowerConfig[pId].Write("{0} 2", (int)Controller.Instance.PowerFormatSelector[pId]);
                    break;
                case PowerFormat.Resolution16Bits:
                    _sysPowerConfig[pId].Write("{0} 3", (int)Controller.Instance.PowerFormatSelector[pId]);
                    break;
                default:
                    throw new InvalidOperationException("Unknown PowerFormat value: " + Controller.Instance.PowerFormatSelector[pId].ToString());
            }
        }

        /// <summary>
        /// The register holds delay * 64 - 1, so the read adds 1 back: a register of 63 reads as
        /// 1.0.
        /// </summary>
        public double GetPowerWriteDelay()
        {
            return ( _sysPowerWriteDelay.ReadHex32( 0 ) + 1 ) * ( 1.0 / 64.0 );
        }

        /// <summary>
        /// Delays at or below 1/64 are rejected, and the register must not exceed 0xFFFF, which
        /// puts the upper end at 65536 / 64 = 1024. Example: a delay of 1.0 gives Math.Round(64) -
        /// 1 = 63.
        /// </summary>
        public void SetPowerWriteDelay( double delay )
        {
            if( delay <= ( 1.0 / 64.0 ) )
                throw new System.ArgumentException( string.Format( "Cannot set the power write delay: the requested delay {0} must not be smaller than the lower limit of {1}", delay, 1.0 / 64.0 ) );

            uint register = (uint)Math.Round( delay * 64 ) - 1;

            if( register > 0xFFFF )
                throw new System.ArgumentException( string.Format( "Cannot set the power write delay: the requested delay {0} must not be greater than the upper limit of {1}", delay, 1024.0 ) );

            _sysPowerWriteDelay.Write( register );
        }

        /// <summary>
        /// Same encoding as the power write delay: register plus 1, divided by 64.
        /// </summary>
        public double GetPowerWriteWidth()
        {
            return ( _sysPowerWriteWidth.ReadHex32( 0 ) + 1 ) * ( 1.0 / 64.0 );
        }

        /// <summary>
        /// Same limits and rounding as SetPowerWriteDelay: above 1/64 and up to a register of
        /// 0xFFFF.
        /// </summary>
        public void SetPowerWriteWidth( double width )
        {
            if( width <= ( 1.0 / 64.0 ) )
                throw new System.ArgumentException( string.Format( "Cannot set the power write width: the requested width {0} must not be smaller than the lower limit of {1}", width, 1.0 / 64.0 ) );

            uint register = (uint)Math.Round( width * 64 ) - 1;

            if( register > 0xFFFF )
                throw new System.ArgumentException( string.Format( "Cannot set the power write width: the requested width {0} must not be greater than the upper limit of {1}", width, 1024.0 ) );

            _sysPowerWriteWidth.Write( register );
        }
        /// <summary>
        /// The enable flags below are single booleans per power engine, written and read without
        /// further conversion.
        /// </summary>
        public bool IsPowerCorrectionEnabled( int powerEngine )
        {
          return _sysEnablePowerCorrection[powerEngine].ReadBool();
        }

        public void EnablePowerCorrection( bool enable, int powerEngine )
        {
            _sysEnablePowerCorrection[powerEngine].Write( enable );
        }

        public bool IsVelocityCorrectionEnabled( int powerEngine )
        {
          return _sysEnableVelocityCorrection[powerEngine].ReadBool();
        }

        public void EnableVelocityCorrection( bool enable, int powerEngine )
        {
            _sysEnableVelocityCorrection[powerEngine].Write( enable );
        }
        public bool IsPowerCalibrationEnabled( int powerEngine )
        {
          return _sysEnablePowerCalibration[powerEngine].ReadBool();
        }

        public void EnablePowerCalibration( bool enable, int powerEngine )
        {
            _sysEnablePowerCalibration[powerEngine].Write( enable );
        }

        public bool IsPilotEnabled()
        {
            return _sysEnablePilot.ReadBool();
        }

        public void EnablePilot( bool enable )
        {
            _sysEnablePilot.Write( enable );
        }

        public bool IsLaserArmed()
        {
            return _sysArmLaser.ReadBool();
        }

        public void ArmLaser( bool enable )
        {
            _sysArmLaser.Write( enable );
        }

        /// <summary>
        /// Builds the flags from zero, so a status with none of the three mapped bits set returns
        /// an empty LaserStatus.
        /// </summary>
        public LaserStatus ReadLaserStatus()
        {
            uint result = _sysLaserStatus.ReadHex32( 0 );

            LaserStatus status = 0;

            if( ( result & LASER_STATUS_PILOT ) != 0 )
                status |= LaserStatus.Pilot;

            if ((result & LASER_STATUS_ARMED) != 0)
                status |= LaserStatus.Armed;

            if( ( result & LASER_STATUS_ALARM ) != 0 )
                status |= LaserStatus.Alarm;

            return status;
        }
        /// <summary>
        /// Tokens are consumed in order across all lines, regardless of line breaks: the first
        /// nine, divided by 2^22, fill _A in token order, and the next three are the offset in
        /// native units, converted through the Controller. Example: a token of 4194304 becomes 1.0
        /// and -2097152 becomes -0.5.
        /// </summary>
        public Transform3D GetFieldTransform( int head )
        {
            CheckHeadIndex( head, "Error retrieving transformation" );

            List<string> fieldTransform = _sysFieldTransform[head].ReadLines();
            Transform3D xform = new Transform3D();
            int t = 0;
            Point3DInt offset = new Point3DInt();
            foreach( string line in fieldTransform )
            {
                foreach( string item in SysFile.Tokenize( line ) )
                {
                    int val = Convert.ToInt32( item );
                    if( t < 9 ) xform._A[t] = (double)val * ( 1.0 / (double)(1 << 22) );
                    else offset[t - 9] = val;
                    ++t;
                }
            }
            fieldTransform.Clear();
            xform.Offset = Controller.Instance.ConvertFromNativePosition( offset );
            return xform;
        }
        /// <summary>
        /// Writes the nine matrix entries row by row, each scaled by 2^22 and rounded into -2^24 to
        /// 2^24 - 1, which limits entries to about -4 up to just under 4, followed by the three
        /// offset values converted to native units. The text is built fully before the single
        /// write, so a failure in RoundToIntChecked leaves the device file unchanged.
        /// </summary>
        void setFieldTransform(SysFile sysFile, Transform3D xform)
        {
            StringBuilder sb = new StringBuilder();
            for (int row = 0; row < 3; ++row)
            {
                for (int col = 0; col < 3; ++col)
                {
                    double val = (double)(1 << 22) * xform[ row, col ];
                    sb.AppendFormat("{0} ", val.RoundToIntChecked(-1 << 24, (1 << 24) - 1, "field transform"));
                }
            }
            Point3DInt offset = Controller.Instance.ConvertToNativePosition( xform.Offset );
            for (int axis = 0; axis < 3; ++axis) { sb.AppendFormat(" {0}", offset[axis]); }
            sysFile.Write(sb.ToString(), false);
        }
        /// <summary>
        /// Writes the forward transform first, then, for heads covered by the inverse array, the
        /// result of Transform3D.Inverse in the same encoding; a failure on the inverse therefore
        /// leaves only the forward transform updated.
        /// </summary>
        public void SetFieldTransform( int head, Transform3D xform )
        {
            CheckHeadIndex( head, "Error setting transformation" );

            setFieldTransform( _sysFieldTransform[head], xform );
            if( head < _sysInvFieldTransform.Length )
            setFieldTransform( _sysInvFieldTransform[head], xform.Inverse());
        }

        Positions getPositions( SysFile sysFile )
        {
            List<string> matrixLines = sysFile.ReadLines();
            if( matrixLines.Count != 8 )
            { throw new FormatException("Unable to parse positions from sysfs"); }

            Point3D[] nativePositions  = new Point3D[8];

            // Magnifications of the nominal position and of the actual positions of both heads
            double[] actualMag = new double[ 3 ];
            int line = 0, captured = 0;
            // Format [X Y Z (M)] * 8 where M is the native magnification
            foreach( string matrixLine in matrixLines )
            {
                string[] pos = SysFile.Tokenize( matrixLine );
                if( pos.Length < 3 ) throw new FormatException( "Unable to parse positions from sysfs" );
                if( line == 0 || line == 4 || line == 6 )
                {
                    int nativeMag = Convert.ToInt32( pos[3] );
                    actualMag[captured++] = Controller.Instance.MagnificationModification.ConvertFromNativeMagnification( nativeMag );
                }

                Point3DInt posLine = new Point3DInt
                {
                    X = Convert.ToInt32( pos[0] ),
                    Y = Convert.ToInt32( pos[1] ),
                    Z = Convert.ToInt32( pos[2] )
                };

                if( line == 5 || line == 7 )
                { // Head positions require scaling
                    const double fpgaToLens = 1.0/(double)( 1 << 20 );
                    nativePositions[ line++ ]  = posLine * fpgaToLens;
                }
                else
                    nativePositions[ line++ ] = Controller.Instance.ConvertFromNativePosition( posLine );
            }

            
            var actuals    = new Point4D[NumberOfHeads];
            var heads      = new Point3D[NumberOfHeads];
            for( int t = 0; t < NumberOfHeads; ++t )
            {
                actuals[ t ]   = new Point4D( nativePositions[ 4 + 2 * t ], actualMag[ 1 + t ] );
                heads[ t ]     =              nativePositions[ 5 + 2 * t ];
            }

            Positions result = new Positions();
            result.NominalAfterTransformation = new Point4D( nativePositions[ 0 ], actualMag[ 0 ] );
            result.Laser                      = nativePositions[ 1 ];
            result.User                       = nativePositions[ 2 ];
            result.Motf                       = nativePositions[ 3 ];
            result.Actual                     = actuals;
            result.Head                       = heads;
            matrixLines.Clear();
            return result;
        }
        /// <summary>
        /// GetPositions and GetLastPositions differ only in the file they parse.
        /// </summary>
        public Positions GetPositions()
        {
            return getPositions( _sysPositions );
        }

        public Positions GetLastPositions()
        {
            return getPositions( _sysLastPositions );
        }

        /// <summary>
        /// Each line is "axis integer fraction"; the value is (integer + fraction / 2^22) * 10,
        /// stored at that axis, so "2 2097152" reads back as 25.
        /// </summary>
        public Point3D GetTrackingErrorCompensation( int head )
        {
            CheckHeadIndex( head, "Error retrieving lag compensation" );

            List<string> lagCompensation = _sysTrackingErrorCompensation[head].ReadLines();
            Point3D compensation = new Point3D();
            foreach( string line in lagCompensation )
            {
                string[] items = SysFile.Tokenize( line );
                int axis = int.Parse( items[0] );
                double val = int.Parse( items[1] );
                val += int.Parse( items[2] ) * (1.0 / (double)(1 << 22));
                val *= 10;
                compensation[axis] = val;
            }
            lagCompensation.Clear();
            return compensation;
        }

        /// <summary>
        /// Stores (powerChangeSetup + compensation) * 0.1 per axis, split into a truncated integer
        /// and a fraction scaled by 2^22 and truncated. Example: setup 5 and compensation 20 give
        /// 2.5, written as "2 2097152"; GetTrackingErrorCompensation returns the sum 25, not the
        /// two parts.
        /// </summary>
        public void SetTrackingErrorCompensation( int head, double powerChangeSetup, Point3D compensation )
        {
            CheckHeadIndex( head, "Error setting lag compensation" );

            StringBuilder sb = new StringBuilder();
            for( int axis = 0; axis < 3; ++axis )
            {
                double val = ( powerChangeSetup + compensation[axis] ) * 0.1;
                // The value must lie in 0 to 2^24 - 1; the negated test also sends NaN to
                // FastMath.ThrowOverflowError.
                if( !( val >= 0d && val <= (double)( ( 1 << 24 ) - 1 ) ) )
                    FastMath.ThrowOverflowError( val, 0d, (double)( ( 1 << 24 ) - 1 ), "lag compensation" );

                int iVal = (int)val; val -= iVal;
                sb.AppendFormat( "{0} {1} ", iVal, (int)( val * ( 1 << 22 ) ) );
            }
            _sysTrackingErrorCompensation[head].Write( sb.ToString(), false );
        }
        /// <summary>
        /// Same split on (scanHeadDelay + maxTrackingError) * 0.1: inputs 10 and 5 give 1.5,
        /// written as "1 2097152".
        /// </summary>
        public void SetMaxLag( double scanHeadDelay, double maxTrackingError )
        {
            double scaledLag = (scanHeadDelay + maxTrackingError) * 0.1;

            if( !( scaledLag >= 0d && scaledLag <= (double)( ( 1 << 24 ) - 1 ) ) )
                FastMath.ThrowOverflowError( scaledLag, 0d, (double)( ( 1 << 24 ) - 1 ), "max lag" );

            int maxLag1 = (int)scaledLag;
            scaledLag -= maxLag1;

            int maxLag2 = (int)( scaledLag * ( 1L << 22 ) );
            _sysMaxLag.Write( "{0} {1}", maxLag1, maxLag2 );
        }

        /// <summary>
        /// Like SetMaxLag, but the sum also includes powerChangeSetup before scaling by 0.1.
        /// </summary>
        public void SetCombinedMaxLag( double scanHeadDelay, double powerChangeSetup, double maxTrackingError )
        {
            double scaledLag = (scanHeadDelay + powerChangeSetup + maxTrackingError) * 0.1;

            if( !( scaledLag >= 0d && scaledLag <= (double)( ( 1 << 24 ) - 1 ) ) )
                FastMath.ThrowOverflowError( scaledLag, 0d, (double)( ( 1 << 24 ) - 1 ), "max combined lag" );

            int maxLag1 = (int)scaledLag;
            scaledLag -= maxLag1;

            int maxLag2 = (int)( scaledLag * ( 1L << 22 ) );
            _sysCombinedMaxLag.Write( "{0} {1}", maxLag1, maxLag2 );
        }

        /// <summary>
        /// Bias items are counts of 2^-20, so 262144 reads as 0.25.
        /// </summary>
        public Point3D GetHeadBias( int head )
        {
            CheckHeadIndex( head, "Error retrieving head offset" );

            string[] items = _sysHeadBias[head].ReadItems( 0 );
            double LENS_COUNT_TO_LENS = 1.0/(double)( 1 << 20 );
            Point3D bias = new Point3D();
            for( int axis = 0; axis < 3; ++axis )
                bias[axis] = int.Parse( items[axis] ) * LENS_COUNT_TO_LENS;
            return bias;
        }

        /// <summary>
        /// Each axis is scaled by 2^20 and must round into -2^19 to 2^19 counts, about -0.5 to 0.5;
        /// 0.25 becomes 262144.
        /// </summary>
        public void SetHeadBias( int head, Point3D bias )
        {
            CheckHeadIndex( head, "Error setting head bias" );

            Point3DInt hwBias = new Point3DInt();
            for( int axis = 0; axis < 3; ++axis )
            {
                hwBias[axis] = ( bias[axis] * (1 << 20) ).RoundToIntChecked( -( 1 << 19 ), ( 1 << 19 ), "head bias" );
            }
            _sysHeadBias[head].Write( "{0} {1} {2}", hwBias[0], hwBias[1], hwBias[2] );
        }

        /// <summary>
        /// Writes one line per axis, four lines in all, each starting with the axis index and the
        /// split value (scanheadDelay + maxTrackingError - trackingError[axis]) * 0.1,
        /// range-checked like lag compensation, then five coefficients in 2^22 fixed point.
        /// </summary>
        public void SetScannerModel( double scanheadDelay, double maxTrackingError, Point4D trackingError )
        {
            // From here on maxTrackingError includes the scan head delay.
            maxTrackingError += scanheadDelay;

            StringBuilder line = new StringBuilder();
            for( int axis = 0; axis < 4; ++axis )
            {
                line.Clear();

                double powerChangeSetup = ( maxTrackingError - trackingError[axis] ) * 0.1;
                if( !( powerChangeSetup >= 0d && powerChangeSetup <= (double)( ( 1 << 24 ) - 1 ) ) )
                    FastMath.ThrowOverflowError( powerChangeSetup, 0d, (double)( ( 1 << 24 ) - 1 ), "lag compensation" );

                int powerChangeSetup1 = (int)powerChangeSetup;
                int powerChangeSetup2 = (int)( ( powerChangeSetup - powerChangeSetup1 ) * ( 1L << 22 ) );

                line.AppendFormat("{0} {1} {2} ", axis, powerChangeSetup1, powerChangeSetup2 );
                
                // With t = trackingError[axis] * 0.1 / 3 and k = 1 / (t^2 + 2t + 1), the
                // coefficients are a0 = k, 2k, a0 again, b1 = 2(t^2 - 1)k and b2 = (2t - t^2 -
                // 1)k. Example: trackingError 30 gives t = 1 and k = 0.25, so the coefficient part
                // is "1048576 2097152 1048576 0 0".
                double tErr2 = trackingError[axis] * 0.1;
                tErr2 /= 3;
                double bc2 = tErr2 * tErr2;

                double temp = 1.0 / ( bc2 + 2.0 * tErr2 + 1 );
                double a0 =       temp;
                double a1 = 1.0 * temp;
                double a2 = 2.0 * a1;

                double b1 =  2.0 * ( bc2 - 1.0 ) * temp;
                double b2 = ( 2.0 * tErr2 - bc2 - 1.0 ) * temp;

                int a0_i32	= FastMath.RoundToIntChecked(a0 * (double)( 1 << 22 ), -( 1 << 24 ), ( 1 << 24 ) - 1, "sys model config A02" );
                // a1_i32 is computed from a2, which is twice a0.
                int a1_i32  = FastMath.RoundToIntChecked(a2 * (double)( 1 << 22 ), -( 1 << 24 ), ( 1 << 24 ) - 1, "sys model config A1" );
                int b1_i32  = FastMath.RoundToIntChecked(b1 * (double)( 1 << 22 ), -( 1 << 24 ), ( 1 << 24 ) - 1, "sys model config B1" );
                int b2_i32  = FastMath.RoundToIntChecked(b2 * (double)( 1 << 22 ), -( 1 << 24 ), ( 1 << 24 ) - 1, "sys model config B2" );

                line.AppendFormat( "{0} {1} {2} {3} {4}", a0_i32, a1_i32, a0_i32, b1_i32, b2_i32);

                // Each axis is a separate write of one line, so the driver receives four writes
                // per call.
                _sysModelConfig.Write( line.ToString(), false );
            }
        }

        #endregion

        #region Engine Controlling

        /// <summary>
        /// Each mode becomes a single write: Reset and Kick or ForceKick go to their own files,
        /// while Abort and ResumeAbortedEngine write 1 and 0 to the same abort mark file. Unlisted
        /// modes throw NotSupportedException with nothing written.
        /// </summary>
        public void SetEngineMode( EngineMode mode )
        {
            switch( mode )
            {
                case EngineMode.Reset:
                    _sysResetEngine.Write( "1", false );
                    break;
                case EngineMode.Kick:
                    _sysKickEngine.Write( "1", true );
                    break; // normal kick
                case EngineMode.ForceKick:
                    _sysKickEngine.Write( "2", true );
                    break; // force kick - only used to decrease XYPath Poco test duration
                case EngineMode.Abort:
                    _sysAbortMark.Write( "1", false );
                    break;
                case EngineMode.ResumeAbortedEngine:
                    _sysAbortMark.Write( "0", false );
                    break;
                default:
                    throw new NotSupportedException( string.Format( "EngineMode {0} is not supported!", mode ) );
            }
        }

        /// <summary>
        /// Writes 1 to the scanner error trigger file.
        /// </summary>
        public void TriggerScannerError()
        {
            _sysTriggerScannerError.Write( "1", false );
        }

        /// <summary>
        /// Returns false as soon as one PCU status read shows the abort mark clear, and true only
        /// when both reads, separated by Thread.SpinWait(3), show it set.
        /// </summary>
        public bool GetHardwareAbortStatus()
        {
            // delaying abort mark reset by 48 ns should eliminate need to repeatedly check for it
            for( int i = 0; i < 2; ++i )
            {
                if( ( Instance.GetPcuStatus() & PcuStatus.AbortMark ) == 0 )
                    return false;
                Thread.SpinWait( 3 );
            }

            return true;
        }

        /// <summary>
        /// Starts from no flags and adds one per set bit; a raw value of 0x0302, for instance,
        /// yields Running and ListPending.
        /// </summary>
        public PcuStatus GetPcuStatus()
        {
            uint result = _sysPcuStatus.ReadHex32( 0 );

            PcuStatus status = 0;

            if( ( result & PCU_STATUS_ENABLED ) != 0 )
                status |= PcuStatus.Enabled;

            if( ( result & PCU_STATUS_RUNNING ) != 0 )
                status |= PcuStatus.Running;

            if( ( result & PCU_STATUS_START_MARK ) != 0 )
                status |= PcuStatus.StartMark;

            if( ( result & PCU_STATUS_ABORT_MARK ) != 0 )
                status |= PcuStatus.AbortMark;

            if( ( result & PCU_STATUS_PENDING_MASK ) != 0 )
                status |= PcuStatus.ListPending;

            if( ( result & PCU_STATUS_WAIT_MARK ) != 0 )
                status |= PcuStatus.WaitingForMark;

            if( ( result & PCU_STATUS_WAIT_PART ) != 0 )
                status |= PcuStatus.WaitingForPart;

            if( ( result & PCU_STATUS_WAIT_MOTF ) != 0 )
                status |= PcuStatus.WaitingForMotf;

            if( ( result & PCU_STATUS_WAIT_FACET ) != 0 )
                status |= PcuStatus.WaitingForFacet;

            if( ( result & PCU_STATUS_TIMEOUT ) != 0 )
                status |= PcuStatus.TimeoutError;

            if( ( result & PCU_STATUS_SCANNERMONITORING_ERROR ) != 0 )
                status |= PcuStatus.ScannerMonitoringError;

            if( ( result & PCU_STATUS_SCANNERMONITORING_TIMEOUT ) != 0 )
                status |= PcuStatus.ScannerMonitoringTimeout;

            return status;
        }

        public void SetWakeupID( uint id )
        {
            _sysWakeupID.Write( id );
        }

        /// <summary>
        /// Combines the Controller's 64-bit frame ID with the driver's counter: the difference is
        /// sign-extended from its low 25 bits by shifting left and then arithmetically right by 39.
        /// The result matches the driver value modulo 2^25 and lies within -2^24 to 2^24 - 1 of the
        /// Controller's value. Example: Controller 33554437 and driver 3 give a difference whose
        /// low 25 bits mean -2, hence 33554435.
        /// </summary>
        public long GetFrameID()
        {
          long high = Controller.Instance.GetFrameID();
          long low = _sysFrameID.ReadDecimal( 0 ) - high;
          low = low << 39;
          low = low >> 39;
          return high + low;
        }

        public int GetProgressID()
        {
            return _sysProgressID.ReadDecimal( 0 );
        }

        public int GetListID()
        {
            return _sysListID.ReadDecimal( 0 );
        }

        /// <summary>
        /// The power scale register is fixed point with 22 fractional bits: 6291456 reads as 1.5.
        /// </summary>
        public double GetPowerScale( int powerEngine )
        {
          return (double)_sysPowerScale[powerEngine].ReadDecimal() * ( 1.0  / (double)( 1 << 22 ) ); ;
        }

        /// <summary>
        /// Accepts 0 up to but not including 4, because 4 * 2^22 = 2^24 would exceed the upper
        /// bound passed to RoundToIntChecked; 1.5 is written as 6291456.
        /// </summary>
        public void SetPowerScale(int powerEngine, double powerScale)
        {
            if( powerScale < 0 || powerScale >= 4 )
            {
                string message = string.Format( "Error setting power scale: Illegal value {0}. The value must lie between 0 (inclusive) and 4.0 (exclusive)", powerScale );
                throw new ArgumentOutOfRangeException( "scale", powerScale, message );
            }
            _sysPowerScale[powerEngine].Write( ( powerScale * (double)( 1 << 22 ) ).RoundToIntChecked( -( 1 << 24 ), (1 << 24) -1 , "power scale" ) );
        }

        /// <summary>
        /// The DAC entry holds two items: the first goes to commandedValue and the second is the
        /// return value.
        /// </summary>
        public int GetDac(int dac, out int commandedValue)
        {
            string[] items = _sysDac.ReadItems( dac );
            commandedValue = int.Parse( items[0] );
            return int.Parse( items[1] );
        }

        public void SetDac( int dac, int value )
        {
            _sysDac.Write( dac, value );
        }

        /// <summary>
        /// Same coefficient form as SetScannerModel, but with t = lag * 0.1, no division by 3, and
        /// only four values written: a0, 2 * a0, b1 and b2. Example: lag 10 gives t = 1 and writes
        /// "1048576 2097152 0 0".
        /// </summary>
        public void SetWobbleLag( double lag )
        {
            double scaledLag = lag * 0.1;
            double lag2      = scaledLag * scaledLag;

            double tmp = 1.0 / ( lag2 + scaledLag * 2 + 1 );
            double a0  =       tmp;
            double a1  = 1.0 * tmp;
            double a2  = 2.0 * a1;
            double b1  =  2.0 * ( lag2 - 1 ) * tmp;
            double b2  = ( 2.0 * scaledLag - lag2 - 1 ) * tmp;

            const double min = -1 * ( 1 << 24 );
            const double max =      ( 1 << 24 ) - 1;

            int lag_a0 = FastMath.RoundToIntChecked( a0 * (double)( 1 << 22 ), min, max, "wobble lag A0" );
            int lag_a1 = FastMath.RoundToIntChecked( a2 * (double)( 1 << 22 ), min, max, "wobble lag A1" );
            int lag_b1 = FastMath.RoundToIntChecked( b1 * (double)( 1 << 22 ), min, max, "wobble lag B1" );
            int lag_b2 = FastMath.RoundToIntChecked( b2 * (double)( 1 << 22 ), min, max, "wobble lag B2" );

            _sysWobbleSettings.Write( "{0} {1} {2} {3}", lag_a0, lag_a1,lag_b1, lag_b2 );
        }

        /// <summary>
        /// Expects exactly three lines and parses the second space-separated token of each into
        /// components 0, 1 and 2 in turn.
        /// </summary>
        public Point3DInt GetSpeedLimit()
        {
          List<string> result = _sysSpeedLimit.ReadLines();
          if( result.Count != 3 )
              throw new System.FormatException( "Sysfs output is not in the expected format!" );

          Point3DInt lag = new Point3DInt();
          for( int i = 0; i < result.Count; ++i )
            lag[ i ] = int.Parse( result[ i ].Split( ' ' )[1] );

          return lag;
        }

        /// <summary>
        /// Written as one line of three values, while GetSpeedLimit reads three lines, one per
        /// component.
        /// </summary>
        public void SetSpeedLimit( Point3DInt lag )
        {
          _sysSpeedLimit.Write( "{0} {1} {2}", lag.X, lag.Y, lag.Z );
        }

        /// <summary>
        /// 4194304 is 2^22, so the register is read as fixed point with 22 fractional bits.
        /// </summary>
        public double GetTimeScale()
        {
            return _sysTimeScale.ReadDecimal() * ( 1.0 / 4194304.0 );
        }

        #endregion
        #region Head Communication

        

        /// <summary>
        /// After the range check, the head index itself is the value written to the reset file.
        /// </summary>
        public void ResetHeadCommunication( int head )
        {
            CheckHeadIndex( head, "Error resetting the scanner communication" );

            _sysHeadCommunicationReset.Write( head );
        }

        /// <summary>
        /// Each axis owns an 8-bit slot; the mask is 0xC shifted into that slot and the mode code
        /// goes 2 bits above the slot start. Example: axis index 1 with OnChange gives shift 8,
        /// mask 0xC00 and result 2 &lt;&lt; 10 = 0x800. The final AND keeps the result inside the
        /// mask.
        /// </summary>
        uint toReceiveMode( out uint mask, Axis axis, HeadReceiveMode mode )
        {
            int shift = 8 * ( int )axis;

            mask      = HC_CONFIG_RX_MODE_X_MASK << shift;
            shift    += 2;

            uint result;
            switch( mode )
            {
            case HeadReceiveMode.None:     result = 0U << shift; break;
            case HeadReceiveMode.OnPdo:    result = 1U << shift; break;
            case HeadReceiveMode.OnChange: result = 2U << shift; break;
            case HeadReceiveMode.Both:     result = 3U << shift; break;
            default:
                  throw new InvalidOperationException( string.Format( "Unknown HeadReceiveMode: {0}", mode ) );
            }
            result &= mask;
            return result;
        }

        /// <summary>
        /// Read-modify-write of the head's config register: only the axis's two receive mode bits
        /// change, and every other bit keeps its value.
        /// </summary>
        public void SetHeadReceiveMode( int head, Axis axis, HeadReceiveMode mode )
        {
            CheckHeadIndex( head, "Error setting the scanner's receive mode" );

            uint registerValue = _sysHeadCommunicationConfig.ReadHex32( head );

            uint settings, mask;
            settings       = toReceiveMode( out mask, axis, mode );

            registerValue &= ~mask;
            registerValue |= settings;
            
            _sysHeadCommunicationConfig.Write( head, registerValue );
        }

        /// <summary>
        /// Writes head, axis, response flag and delay, appending value as a fifth item only when
        /// supplied; a null value writes four items.
        /// </summary>
        public void PrepareHeadCommunication( int head, Axis axis, bool requestResponse, int responseDelay, uint? value = default(uint?) )
        {
            CheckHeadIndex( head, "Error sending a command to the scanner" );

            if( value != null )
                _sysHeadCommunication.Write( "{0} {1} {2} {3} {4}", head, (int)axis, requestResponse ? 1 : 0, responseDelay, value );
            else
                _sysHeadCommunication.Write( "{0} {1} {2} {3}", head, (int)axis, requestResponse ? 1 : 0, responseDelay );
        }

        /// <summary>
        /// The axes are written as their integer bit set and rxOnly as 1 or 0.
        /// </summary>
        public void ExecuteHeadCommunication( int head, Axes axes, bool rxOnly )
        {
            CheckHeadIndex( head, "Error executing a scanner command" );

            _sysHeadCommunicationExecute.Write( "{0} {1} {2}", head, (int)axes, rxOnly ? 1 : 0 );
        }

        /// <summary>
        /// Changes only the enable flag: the other control fields are read back and rewritten
        /// unchanged, and nothing is written when the flag already matches.
        /// </summary>
        public void EnableScannerMonitoring( bool enable )
        {
            bool enabled, pingPongEnabled;
            Axes head0, head1;
            uint minConsecutiveErrors;
            ReadScannerMonitoringControlRegister( out enabled, out pingPongEnabled, out head0, out head1, out minConsecutiveErrors );
            
            if( enable != enabled )
            { WriteScannerMonitoringControlRegister( enable, pingPongEnabled, head0, head1, minConsecutiveErrors ); }
        }

        /// <summary>
        /// Bit 0 is enable, bit 1 ping-pong, bits 2 to 8 and 9 to 15 the axis sets of heads 0 and
        /// 1, and bits 16 to 25 the minimum consecutive error count. Example: 0x00030007 gives
        /// enabled, ping-pong on, head 0 axes 1, head 1 axes 0 and 3 errors.
        /// </summary>
        void ReadScannerMonitoringControlRegister( out bool enabled, out bool pingPongEnabled, out Axes head0, out Axes head1, out uint minConsecutiveErrors )
        {
            uint registerValue = _sysScannerMonitoringControl.ReadHex32();

            enabled             = ( registerValue & 1U ) != 0U;
            pingPongEnabled     = ( registerValue & 2U ) != 0U;
            head0               =           (Axes)(int)( ( registerValue >>   2 ) & 0x7FU );
            head1               =           (Axes)(int)( ( registerValue >>   9 ) & 0x7FU );
            minConsecutiveErrors =                     ( ( registerValue >>  16 ) & 0x3FFU );
        }

        /// <summary>
        /// Writes the five fields as decimal text rather than as the packed value
        /// ReadScannerMonitoringControlRegister decodes.
        /// </summary>
        void WriteScannerMonitoringControlRegister( bool enabled, bool pingPongEnabled, Axes head0, Axes head1, uint minConsecutiveErrors )
        {
            string reg = $"{( enabled ? 1 : 0 )} {( pingPongEnabled ? 1 : 0 )} {(int)head0} {(int)head1} {minConsecutiveErrors}";
            _sysScannerMonitoringControl.Write( reg, false );
        }

        /// <summary>
        /// Monitoring is switched off first, so the command, mask, good value and timing files
        /// change while it is not running; if config.Enabled is false it stays off and nothing else
        /// is written. Period (1 to 60000) and MinConsecutiveErrors (0 to 1023) are validated after
        /// the disable, so an invalid config also leaves monitoring off.
        /// </summary>
        public void SetScannerMonitoringConfig( ScannerMonitoringConfig config, Axes head0actualAxes, Axes head1actualAxes )
        {
            EnableScannerMonitoring( false );

            if( config.Enabled )
            {
                if( config.Period < 1 || config.Period > 60000 )
                    throw new ArgumentException( $"Period must be in the range between 1 millisecond and 60000 milliseconds (1 minute), but is {config.Period} milliseconds" );

                if( config.MinConsecutiveErrors < 0 || config.MinConsecutiveErrors > 1023 )
                    throw new ArgumentException( $"'MinConsecutiveErrors' must be in the range between 0 and 0x3FF, but is {config.MinConsecutiveErrors}" );

                // At most 60000 * 1023 = 61380000, which fits an int.
                int timeout = config.Period * config.MinConsecutiveErrors;

                _sysScannerMonitoringCommand0.Write( config.Command );
                _sysScannerMonitoringMask0.Write( config.Mask );
                _sysScannerMonitoringGoodValue0.Write( config.GoodValue );
                _sysScannerMonitoringCommand1.Write( config.Command1 );
                _sysScannerMonitoringMask1.Write( config.Mask1 );
                _sysScannerMonitoringGoodValue1.Write( config.GoodValue1 );

                // 1000 / 0.015625 = 64000 counts per unit; the maximum period of 60000 gives
                // 3840000000, still within uint.
                uint periodCount = (uint)( config.Period * 1000 / 0.015625 );
                _sysScannerMonitoringPeriod.Write( periodCount );

                // Timeouts past the register's range (about 67 s) are written as its largest count.
                uint timeoutCount = (uint)Math.Min( timeout * 1000.0 / 0.015625, uint.MaxValue );
                _sysScannerMonitoringTimeout.Write( timeoutCount );

                // The control register is written last, after every other setting, so monitoring
                // is enabled only with the new values already in place.
                WriteScannerMonitoringControlRegister( config.Enabled, config.UsePingPong, head0actualAxes, head1actualAxes, (uint)config.MinConsecutiveErrors );
            }
        }

        public void GetScannerMonitoringError( out Axes head0, out Axes head1, out uint[] errorValues, out uint[] consecutiveErrors )
        {
            uint errorRegister = _sysScannerMonitoringError.ReadHex32( 0 );

            head0 = (Axes)(int)( ( errorRegister >> 0 ) & 0x7U );
            head1 = (Axes)(int)( ( errorRegister >> 3 ) & 0x7U );

            if( errorRegister != 0U )
            {
                var results = _sysScannerMonitoringError.ReadLines();

                errorValues = new uint[6];
                consecutiveErrors = new uint[6];

                uint minConsecutiveErrors;
                bool pingPongEnabled, enabled;
                Axes head0Active, head1Active;
                ReadScannerMonitoringControlRegister( out pingPongEnabled, out enabled, out head0Active, out head1Active, out minConsecutiveErrors );

                for( int i = 0; i < 6; ++i )
                {
                    if( ( (ulong)errorRegister & ( 1UL << i ) ) != 0UL )
                    {                        
                        // Lines are split on tabs with empty entries dropped and the rest trimmed,
                        // so items[4] is the fifth non-empty field.
                        var items = results[4 + i].Split('\t', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                        errorValues[i] = Convert.ToUInt32( items[4], 16 );
                        consecutiveErrors[i] = minConsecutiveErrors;
                    }
                }
            }
            else
            {
                errorValues = null;
                consecutiveErrors = null;
            }
        }

        /// <summary>
        /// Same 3-bit-per-head layout as the error register, taken from item 1 of the same file.
        /// </summary>
        public void GetScannerMonitoringTimeout( out Axes head0, out Axes head1 )
        {
            uint timeoutRegister = _sysScannerMonitoringError.ReadHex32( 1 );
            head0 = (Axes)(int)( ( timeoutRegister >> 0 ) & 0x7U );
            head1 = (Axes)(int)( ( timeoutRegister >> 3 ) & 0x7U );
        }

        #endregion
        #region LEDs

        /// <summary>
        /// The LED and pattern registers below are read as hex and written back as the enum's
        /// integer value.
        /// </summary>
        public Led GetLedMux()
        {
          return (Led)_sysLedsMux.ReadHex32( 0 );
        }

        public void SetLedMux( Led leds )
        {
          _sysLedsMux.Write( (int)leds );
        }

        public Led GetLedLatch()
        {
          return (Led)_sysLedsLatch.ReadHex32( 0 );
        }


        public void SetLedLatch( Led leds )
        {
          _sysLedsLatch.Write( (int)leds );
        }
        public PowerLedPattern GetPowerLedPattern()
        {
          return (PowerLedPattern)_sysPowerLedPattern.ReadHex32( 0 );
        }

        public void SetPowerLedPattern( PowerLedPattern pattern )
        {
          _sysPowerLedPattern.Write( (int)pattern );
        }
        #endregion

        #region Helper functions

        /// <summary>
        /// Valid heads are 0 to NumberOfHeads - 1; otherwise it throws ArgumentOutOfRangeException
        /// for "head" whose message is the caller's text, a new line and the allowed range, here 0
        /// to 1.
        /// </summary>
        public static void CheckHeadIndex( int head, string message )
        {
            if( ( head >= 0 ) && ( head < EngineSysOperations.NumberOfHeads ) )
                return;

            StringBuilder sb = new StringBuilder( message );
            sb.AppendLine();
            sb.AppendFormat( "The head index must range between 0 and {0}", EngineSysOperations.NumberOfHeads - 1 );
            throw new ArgumentOutOfRangeException( "head", head, sb.ToString() );
        }

        #endregion
    }
}

/*
 * Reads version 4 of the system configuration and copies it onto the current SystemConfig.
 * Defaults come from init() at construction and again before deserialization, and a missing
 * scanner monitoring block is replaced afterwards, so Convert finds a ScannerMonitoring object on
 * a deserialized instance. Version() returns 4, so the base class reports 4 as this config's
 * version and 5 as its target version.
 */
using System;
using System.Runtime.Serialization;

namespace OBNELIN.SPICE3.RTB.DeprecatedConfig.SY4
{
    [DataContract]
    public class SystemConfigV4 : OldConfig
    {
        private const int CurrentConfigVersion = 4;
        [DataMember]
        public TimeZone TimeZone { get; set; }	// saved in UTC
        
        [DataMember]
        public bool EnableStandAloneMode { get; set; }

        [DataMember]
        public int StandAloneListID { get; set; }
        /// <summary>
        /// The execute on error list identifier.
        /// </summary>
        [DataMember]
        public int StandAloneExecuteOnErrorListID { get; set; }
        /// <summary>
        /// Access for settings regarding SY-4 scanner monitoring.
        /// </summary>
        [DataMember]
        public ScannerMonitoringConfig ScannerMonitoring { get; set; }

        public SystemConfigV4()
        {
            init();
        }

        [OnDeserializing]
        private void SetValuesOnDeserializing(StreamingContext context)
        {
            init();
        }

        /// <summary>
        /// Runs after all members are read, when init() has already run, so only an explicit null
        /// in the stored data reaches this branch.
        /// </summary>
        [OnDeserialized]
        private void SetValuesOnDeserialized(StreamingContext context)
        {
            if(ScannerMonitoring == null)
            {
                ScannerMonitoring = new ScannerMonitoringConfig();
            }
        }

        protected void init()
        {
            TimeZone = new TimeZone(TimeZoneInfo.Utc);
            EnableStandAloneMode = false;
            StandAloneListID = 0;   // indicates no list set
            StandAloneExecuteOnErrorListID = 0; // indicates no list set
            ScannerMonitoring = new ScannerMonitoringConfig();
        }

        protected override int Version() { return CurrentConfigVersion; }

        /// <summary>
        /// Writes straight into the target's existing ScannerMonitoring object instead of replacing
        /// it. If the axis check below throws, the fields copied before it have already been
        /// changed.
        /// </summary>
        public override void Convert(IConfig config)
        {
            // The check uses an exact type comparison, so a type derived from SystemConfig is
            // rejected as well.
            if (config.GetType() != typeof(SystemConfig))
            {
                throw new NotSupportedException("Incompatible config, conversion failed!");
            }
            SystemConfig target = (SystemConfig)config;

            target.StandAloneListID = StandAloneListID;
            target.StandAloneExecuteOnErrorListID = StandAloneExecuteOnErrorListID;
            // UsePingPong and the members ending in 1 have no counterpart in the version 4
            // settings, so they are set to false and zero.
            target.ScannerMonitoring.UsePingPong = false;
            target.EnableStandAloneMode = EnableStandAloneMode;
            target.ScannerMonitoring.Enabled = ScannerMonitoring.Enabled;
            target.ScannerMonitoring.GoodValue = ScannerMonitoring.GoodValue;
            target.ScannerMonitoring.GoodValue1 = 0;
            target.ScannerMonitoring.Command = ScannerMonitoring.Command;
            target.ScannerMonitoring.Command1 = 0;
            target.ScannerMonitoring.Mask = ScannerMonitoring.Mask;
            target.ScannerMonitoring.Mask1 = 0;
            target.ScannerMonitoring.ContinueOnError = ScannerMonitoring.ContinueOnError;
            target.ScannerMonitoring.MinConsecutiveErrors = ScannerMonitoring.MinConsecutiveErrors;
            target.ScannerMonitoring.Period = ScannerMonitoring.Period;

            // The axes are copied element by element into the target's existing array, so both
            // arrays must exist and be the same length. With the defaults, both sides hold two
            // entries.
            if ((ScannerMonitoring == null) || (target.ScannerMonitoring == null) || (ScannerMonitoring.ScanHeadAxes == null) || (target.ScannerMonitoring.ScanHeadAxes == null) || (ScannerMonitoring.ScanHeadAxes.Length != target.ScannerMonitoring.ScanHeadAxes.Length))
            {
                throw new NotSupportedException("Conversion failed!");
            }

            for (var i = 0; i < ScannerMonitoring.ScanHeadAxes.Length; i++)
            {
                target.ScannerMonitoring.ScanHeadAxes[i] = ScannerMonitoring.ScanHeadAxes[i];
            }
            target.TimeZone = this.TimeZone;
        }
    }
}

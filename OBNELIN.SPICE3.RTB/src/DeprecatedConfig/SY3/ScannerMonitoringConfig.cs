#region Using Directives

using System;

using System.Runtime.Serialization;

#endregion

namespace OBNELIN.SPICE3.RTB.DeprecatedConfig.SY3
{
    /// <summary>
    /// Legacy monitoring settings that only carry which scanhead axes are watched; every other
    /// monitoring value is reset during conversion.
    /// </summary>
    [DataContract]
    public class ScannerMonitoringConfig
    {
        public ScannerMonitoringConfig()
        {
            // Default is two axes, x then y; the conversion requires the target array to have the
            // same length.
            ScanheadAxes = new Axes[2];

            ScanheadAxes[0] = Axes.X;
            ScanheadAxes[1] = Axes.Y;
        }

        #region Serialized contract

        /// <summary>
        /// Gets or sets Axes to monitor 
        /// </summary>
        [DataMember]
        public Axes[] ScanheadAxes { get; private set; }
        #endregion

        #region Serialization

        /// <summary>
        /// Need to set up arrays if they are not set by the serializer
        /// </summary>
        [OnDeserializing]
        void SetValuesOnDeserializing(StreamingContext context)
        {
            // DataContract deserialization skips the constructor, so the two-axis default is
            // rebuilt here before any members are read.
            ScanheadAxes = new Axes[2];

            ScanheadAxes[0] = Axes.X;
            ScanheadAxes[1] = Axes.Y;
        }

        /// <summary>
        /// Need to set up arrays if they are not set by the serializer
        /// </summary>
        [OnDeserialized]
        void SetValuesOnDeserialized(StreamingContext context)
        {
            // The serializer can still assign null from the stream; fall back to the same two-axis
            // default so conversion never sees a null array.
            if (ScanheadAxes == null)
            {
                ScanheadAxes = new Axes[2];

                ScanheadAxes[0] = Axes.X;
                ScanheadAxes[1] = Axes.Y;
            }
        }
        #endregion
    }

    /// <summary>
    /// Configuration settings for the SPICE3
    /// </summary>
    [DataContract]
    public class SystemConfigV3 : OldConfig
    {
        #region Const configuration settings
        /// <summary>
        /// Current configuration version.
        /// Configuration format:
        /// 3 - 8.0 Configuration file
        /// </summary>
        const int CurrentConfigVersion = 3;
        #endregion

        #region Serialized Contract

        /// <summary>
        /// Gets or sets config of the Scanner Monitoring
        /// </summary>
        [DataMember]
        public ScannerMonitoringConfig ScannerMonitoring { get; set; }

        #endregion

        #region Serialization

        /// <summary>
        /// Initializes a new instance of the <see cref="SystemConfigV3"/> class.
        /// </summary>
        public SystemConfigV3()
            : base()
        {
            // NOTE: Serializer bypass the constructors, values must be set in OnDeserializing and OnDeserialized
            ScannerMonitoring = new ScannerMonitoringConfig();
        }

        /// <summary>
        /// Runs instead of the constructor when loading, so a file without this member still gets a
        /// monitoring object.
        /// </summary>
        [OnDeserializing()]
        void SetValuesOnDeserializing(StreamingContext context)
        {
            ScannerMonitoring = new ScannerMonitoringConfig();
        }

        [OnDeserialized()]
        void SetValuesOnDeserialized(StreamingContext context)
        {
            // A stored null replaces the default; restore it so the null check in Convert only
            // fails for a real mismatch.
            if (ScannerMonitoring == null)
            {
                ScannerMonitoring = new ScannerMonitoringConfig();
            }
        }

        /// <summary>
        /// Gets a value indicating the current configuration version number.
        /// New version need some upgrade function for old versions
        /// </summary>
        protected override int Version()
        {
            return CurrentConfigVersion;
        }

        /// <summary>
        /// Converts this configuration to the most recent version.
        /// </summary>
        public override void Convert(IConfig config)
        {
            // Exact type match, so a subclass of SystemConfig is also refused.
            if (config.GetType() != typeof(SystemConfig))
            {
                throw new NotSupportedException("Incompatible config, conversion failed!");
            }

            SystemConfig cfg = (SystemConfig)config;

            // Stand-alone mode did not exist in this format, so it is switched off rather than
            // left at whatever the target held.
            cfg.StandAloneListID = 0;
            cfg.EnableStandAloneMode = false;

            // Only the axis list is carried over; every other monitoring value is forced to zero
            // or false, which leaves monitoring disabled after an upgrade.
            cfg.ScannerMonitoring.Enabled = false;
            cfg.ScannerMonitoring.GoodValue = 0;
            cfg.ScannerMonitoring.GoodValue1 = 0;
            cfg.ScannerMonitoring.Command = 0;
            cfg.ScannerMonitoring.Command1 = 0;
            cfg.ScannerMonitoring.Mask = 0;
            cfg.ScannerMonitoring.Mask1 = 0;
            cfg.ScannerMonitoring.ContinueOnError = false;
            cfg.ScannerMonitoring.MinConsecutiveErrors = 0;
            cfg.ScannerMonitoring.Period = 0;

            // These fields are already written before this check runs, so a failure here leaves
            // the target partly reset.
            if (ScannerMonitoring == null || cfg.ScannerMonitoring == null ||
                ScannerMonitoring.ScanheadAxes == null || cfg.ScannerMonitoring.ScanHeadAxes == null ||
                ScannerMonitoring.ScanheadAxes.Length != cfg.ScannerMonitoring.ScanHeadAxes.Length)
            {
                throw new NotSupportedException("Conversion failed!");
            }

            // Lengths were checked as equal above, so the index stays in range for both arrays.
            for (int i = 0; i < ScannerMonitoring.ScanheadAxes.Length; i++)
            {
                cfg.ScannerMonitoring.ScanHeadAxes[i] = ScannerMonitoring.ScanheadAxes[i];
            }
        }
        #endregion
    }
}

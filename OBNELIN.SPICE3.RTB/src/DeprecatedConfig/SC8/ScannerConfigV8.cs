#region Using Directives

using OBNELIN.SPICE3.Utils;

using System;
using System.Runtime.Serialization;

#endregion

namespace OBNELIN.SPICE3.RTB.DeprecatedConfig.SC8
{
    /// <summary>
    /// Per-head settings for this format; same layout as the next newer format, with axis values in
    /// AxisParameterSet entries.
    /// </summary>
    [DataContract]
    public class ScanHeadConfig
    {
        #region Const configuration settings
        /// <summary>
        /// Current configuration version.
        /// Configuration format:
        /// 8 - 6.0 Configuration file
        /// </summary>
        const int CurrentConfigVersion = 8;
        #endregion
        #region Properties

        /// <summary>
        /// Gets or sets the field transformation matrix.
        /// </summary>
        [DataMember]
        public Transform3D FieldTransform { get; set; }

        /// <summary>
        /// Axis configuration
        /// </summary>
        [DataMember]
        public AxisParameterSet[] Axes { get; set; }

        /// <summary>
        /// Enables/Disables dynamic scanner field correction. This depends on the actual position or scanner mirrors
        /// </summary>
        [DataMember]
        public bool EnableFieldCorrection { get; set; }
        #endregion
    }

    /// <summary>
    /// Configuration settings for the SPICE3 scanner
    /// </summary>
    [DataContract]
    public class ScannerConfigV8 : OldConfig
    {
        #region Const configuration settings
        /// <summary>
        /// Current configuration version.
        /// Configuration format:
        /// 8 - 6.0 Configuration file
        /// </summary>
        const int CurrentConfigVersion = 8;
        #endregion

        #region Serialized Contract
        /// <summary>
        /// Gets or sets Scanning field size [bits] in x, y and z dimensions.
        /// </summary>
        [DataMember]
        public Point3D FieldSize { get; set; }

        /// <summary>
        /// Gets or sets MaxZoom
        /// </summary>
        [DataMember]
        public double MaxZoom { get; set; }

        /// <summary>
        /// Gets or sets the number of present scanheads. Here for compatibility with SPICE2, 
        /// but has no effect as it is overwritten when the scanner config is initialized.
        /// </summary>
        [DataMember]
        public int HeadCount
        {
            // Derived from Heads; throws if Heads is null.
            get { return Heads.Length; }
            // Stored values are ignored; the head count always follows the Heads array.
            set { return; }
        }

        /// <summary>
        /// Scanhead configuration
        /// </summary>
        [DataMember]
        public ScanHeadConfig[] Heads { get; set; }

        /// <summary>
        /// Gets or sets a common settling delay [us] to be added to all jumps when using a multi-head configuration.
        /// This has no effect when using a single scan head.
        /// </summary>
        [DataMember]
        public double ScanHeadDelay { get; set; }

        /// <summary>
        /// Configures format of a scan head (XY2-100 Single or DualHead)
        /// </summary>
        [DataMember]
        public ScanHeadFormat HeadFormat { get; set; }

        #endregion

        #region Serialization

        /// <summary>
        /// Initializes a new instance of the <see cref="ScannerConfigV8"/> class.
        /// </summary>
        public ScannerConfigV8()
            : base()
        {
            // NOTE: Serializer bypass the constructors, values must be set in OnDeserializing and OnDeserialized
            init();
        }

        /// <summary>
        /// Constructor is skipped on load, so defaults are set here first.
        /// </summary>
        [OnDeserializing()]
        void SetValuesOnDeserializing(StreamingContext context)
        {
            // FieldSize is zeroed after init, so a file without that member keeps a zero field
            // size.
            init();
            // Client types must reset to prevent old client from throwing a range of old configs versions
            FieldSize = new Point3D(0.0, 0.0, 0.0);
        }

        [OnDeserialized()]
        void SetValuesOnDeserialized(StreamingContext context)
        {
        }

        /// <summary>
        /// Initialized the config to default values
        /// </summary>
        protected void init()
        {
            // Make a default field size
            FieldSize = new Point3D(1 << 16, 1 << 16, 1);
            // Default of one head in single 3D format, kept when the file has no Heads member.
            HeadFormat = ScanHeadFormat.SL2_Single3D;
            int maxHeads = 1;
            Heads = new ScanHeadConfig[maxHeads];
            for (int i = 0; i < maxHeads; i++)
            {
                Heads[i] = new ScanHeadConfig();
            }
            ScanHeadDelay = 0;
            MaxZoom = 1;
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
        /// Source heads index the target, so the target must have at least as many heads as the
        /// source; axes are copied up to the shorter of the two arrays.
        /// </summary>
        public override void Convert(IConfig config)
        {
            if (config.GetType() != typeof(ScannerConfig))
                throw new NotSupportedException("Incompatible config, conversion failed!");
            ScannerConfig cfg = (ScannerConfig)config;

            cfg.FieldSize = this.FieldSize;
            cfg.ScanHeadDelay = this.ScanHeadDelay;
            cfg.MaxMagnification = MaxZoom;
            cfg.HeadFormat = HeadFormat;
            for (int headIdx = 0; headIdx < this.Heads.Length; headIdx++)
            {
                // The transform is assigned by reference, not copied.
                cfg.Heads[headIdx].FieldTransform = Heads[headIdx].FieldTransform;
                cfg.Heads[headIdx].EnableFieldCorrection = Heads[headIdx].EnableFieldCorrection;
                // Axis count is the shorter of the target and source arrays; a head without axes copies none.
                for (int axisIdx = 0; Heads[headIdx].Axes != null && axisIdx < Math.Min(cfg.Heads[headIdx].Axes.Length, Heads[headIdx].Axes.Length); axisIdx++)
                {
                    cfg.Heads[headIdx].Axes[axisIdx].TrackingError = Heads[headIdx].Axes[axisIdx].TrackingError;
                    cfg.Heads[headIdx].Axes[axisIdx].AccelerationTime = Heads[headIdx].Axes[axisIdx].AccelerationTime;
                    cfg.Heads[headIdx].Axes[axisIdx].HeadBias = Heads[headIdx].Axes[axisIdx].HeadBias;
                }
            }
        }
        #endregion
    }
}

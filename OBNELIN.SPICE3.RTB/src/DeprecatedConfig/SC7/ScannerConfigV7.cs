#region Using Directives

using OBNELIN.SPICE3.Utils;

using System;
using System.Linq;
using System.Runtime.Serialization;

#endregion

namespace OBNELIN.SPICE3.RTB.DeprecatedConfig.SC7
{
    /// <summary>
    /// Per-head settings where axis values are parallel double arrays indexed by axis number.
    /// </summary>
    [DataContract]
    public class ScanHeadConfig
    {
        #region Const configuration settings
        /// <summary>
        /// Current configuration version.
        /// Configuration format:
        /// 7.0 Configuration file
        /// </summary>
        const int CurrentConfigVersion = 6;
        #endregion
        #region Properties

        /// <summary>
        /// Gets or sets the field transformation matrix.
        /// </summary>
        [DataMember]
        public Transform3D FieldTransform { get; set; }

        /// <summary>
        /// The acceleration time for the galvo mirrors
        /// </summary>
        [DataMember]
        public double[] AccelerationTime { get; set; }

        /// <summary>
        /// The tracking errror for each axis (Contains a coefficient which depends on the galvo bias).
        /// </summary>
        [DataMember]
        public double[] TrackingError { get; set; }

        /// <summary>
        /// The head bias [angle] of each axis (External bias to the galvo mirrors)
        /// </summary>
        [DataMember]
        public double[] HeadBias { get; set; }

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
    public class ScannerConfigV7 : OldConfig
    {
        #region Const configuration settings
        /// <summary>
        /// Current configuration version.
        /// </summary>
        const int CurrentConfigVersion = 7;
        #endregion

        #region Serialized Contract
        /// <summary>
        /// Gets or sets Scanning field size [bits] in x dimension.
        /// </summary>
        [DataMember]
        public double FieldSizeX { get; set; }

        /// <summary>
        /// Gets or sets Scanning field size [bits] in y dimension.
        /// </summary>
        [DataMember]
        public double FieldSizeY { get; set; }

        /// <summary>
        /// Gets or sets Scanning field size [bits] in z dimension.
        /// </summary>
        [DataMember]
        public double FieldSizeZ { get; set; }

        /// <summary>
        /// Gets or sets Scanning field size [bits] in x, y and z dimensions.
        /// </summary>
        [DataMember]
        public Point3D FieldSize { get; set; }

        /// <summary>
        /// Gets or sets the number of present scanheads. Here for compatibility with SPICE2, 
        /// but has no effect as it is overwritten when the scanner config is initialized.
        /// </summary>
        [DataMember]
        public int HeadCount
        {
            // Derived from Heads; throws if Heads is null.
            get { return Heads.Length; }
            // Stored values are ignored; the head count follows the Heads array.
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
        /// Initializes a new instance of the <see cref="ScannerConfigV7"/> class.
        /// </summary>
        public ScannerConfigV7()
            : base()
        {
            // NOTE: Serializer bypass the constructors, values must be set in OnDeserializing and OnDeserialized
            init();
        }

        /// <summary>
        /// FieldSizeX/Y/Z are set from the defaults first, so a file holding only FieldSize still
        /// ends up with sensible split values.
        /// </summary>
        [OnDeserializing()]
        void SetValuesOnDeserializing(StreamingContext context)
        {
            init();
            // Copy legacy values to new types
            FieldSizeX = FieldSize.X;
            // FieldSize is zeroed next, so after load a nonzero FieldSize shows it was actually
            // stored in the file.
            FieldSizeY = FieldSize.Y;
            FieldSizeZ = FieldSize.Z;

            // Client types must reset to prevent old client from throwing a range of old configs versions
            FieldSize = new Point3D(0.0, 0.0, 0.0);
        }

        /// <summary>
        /// If FieldSize is still near zero, only the old split X/Y/Z members were present, so they
        /// are combined. For example, a stored FieldSizeX of 65536, FieldSizeY of 65536 and
        /// FieldSizeZ of 1 gives (65536, 65536, 1).
        /// </summary>
        [OnDeserialized()]
        void SetValuesOnDeserialized(StreamingContext context)
        {
            // Copy legacy values to new types
            if (FieldSize.X < 1e-9 && FieldSize.Y < 1e-9 && FieldSize.Z < 1e-9)
            {
                // If the file had neither form, these values are the init defaults copied in
                // before loading.
                FieldSize = new Point3D(FieldSizeX, FieldSizeY, FieldSizeZ);
            }
            // Split members are cleared so that only FieldSize carries the value from here on.
            FieldSizeZ = FieldSizeY = FieldSizeX = 0.0;
        }

        /// <summary>
        /// Initialized the config to default values
        /// </summary>
        protected void init()
        {
            // Make a default field size
            FieldSize = new Point3D(1 << 16, 1 << 16, 1);
            // Default of one head; the axis arrays in this default head are left null.
            HeadFormat = ScanHeadFormat.SL2_Single3D;
            int maxHeads = 1;
            Heads = new ScanHeadConfig[maxHeads];
            for (int i = 0; i < maxHeads; i++)
            {
                Heads[i] = new ScanHeadConfig();
            }
            ScanHeadDelay = 0;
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
        /// MaxMagnification did not exist in this format, so it is fixed at 1.
        /// </summary>
        public override void Convert(IConfig config)
        {
            if (config.GetType() != typeof(ScannerConfig))
                throw new NotSupportedException("Incompatible config, conversion failed!");
            ScannerConfig cfg = (ScannerConfig)config;

            cfg.FieldSize = this.FieldSize;
            cfg.ScanHeadDelay = this.ScanHeadDelay;
            // Not used before
            cfg.MaxMagnification = 1.0;
            cfg.HeadFormat = HeadFormat;
            for (int headIdx = 0; headIdx < this.Heads.Length; headIdx++)
            {
                cfg.Heads[headIdx].FieldTransform = Heads[headIdx].FieldTransform;
                cfg.Heads[headIdx].EnableFieldCorrection = Heads[headIdx].EnableFieldCorrection;

                // Axis count comes from the target, so each source array must hold at least that
                // many entries or it throws.
                for (int axisIdx = 0; axisIdx < cfg.Heads[headIdx].Axes.Length; axisIdx++)
                {
                    // The three parallel arrays are read per axis into the matching
                    // AxisParameterSet entry.
                    cfg.Heads[headIdx].Axes[axisIdx].TrackingError = Heads[headIdx].TrackingError[axisIdx];
                    cfg.Heads[headIdx].Axes[axisIdx].AccelerationTime = Heads[headIdx].AccelerationTime[axisIdx];
                    cfg.Heads[headIdx].Axes[axisIdx].HeadBias = Heads[headIdx].HeadBias[axisIdx];
                }
            }
        }
        #endregion
    }
}

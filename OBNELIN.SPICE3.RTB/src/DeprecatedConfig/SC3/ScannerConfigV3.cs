#region Using Directives

using OBNELIN.SPICE3.Utils;

using System;
using System.Runtime.Serialization;

#endregion

namespace OBNELIN.SPICE3.RTB.DeprecatedConfig.SC3
{
    /// <summary>
    /// Like the newer Point3D-based layout, but tracking error is stored under the name Lag.
    /// </summary>
    [DataContract]
    public class ScanHeadConfig
    {
        #region Properties
        /// <summary>
        /// The acceleration time for the galvo mirrors
        /// X - alpha  //gentler
        /// Y - gamma  //stronger
        /// Z - omega  //same
        /// </summary>
        [DataMember]
        public Point3D AccelerationTime { get; set; }

        /// <summary>
        /// The tracking errror
        /// X - alpha  //less deceleration
        /// Y - gamma  //stronger deceleration
        /// Z - omega  //same
        /// </summary>
        [DataMember]
        public Point3D Lag { get; set; }

        /// <summary>
        /// The head bias
        /// X - alpha  //galvo bias
        /// Y - gamma  //galvo bias
        /// Z - omega  //same
        /// </summary>
        [DataMember]
        public Point3D HeadBias { get; set; }

        /// <summary>
        /// Gets or sets the field correction matrix.
        /// </summary>
        [DataMember]
        public XForm FieldTransform { get; set; }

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
    public class ScannerConfigV3 : OldConfig
    {
        #region Const configuration settings
        /// <summary>
        /// Current configuration version.
        /// Configuration format:
        /// 3 - 5.0 Configuration file
        /// </summary>
        const int CurrentConfigVersion = 3;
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
            // Writes are ignored; the count follows the deserialized Heads array.
            set { return; } // HeadCount is now derived from the number of "ScanHeadConfig"
        }

        /// <summary>
        /// Scan heads configuration
        /// </summary>
        [DataMember]
        public ScanHeadConfig[] Heads { get; private set; }

        /// <summary>
        /// Gets or sets a common settling delay [us] to be added to all jumps when using a multi-head configuration.
        /// This has no effect when using a single scan head.
        /// </summary>
        [DataMember]
        public double ScanHeadDelay { get; set; }

        /// <summary>
        /// Configures format of a scan head (XY2-100 Single or DualHeads)
        /// </summary>
        [DataMember]
        public ScanHeadFormat HeadFormat { get; set; }

        #endregion

        #region Serialization

        /// <summary>
        /// Initializes a new instance of the <see cref="ScannerConfigV3"/> class.
        /// </summary>
        public ScannerConfigV3()
            : base()
        {
            // NOTE: Serializer bypass the constructors, values must be set in OnDeserializing and OnDeserialized
            init();
        }

        /// <summary>
        /// Split members are set from defaults, then FieldSize is zeroed so OnDeserialized can tell
        /// which form the file used.
        /// </summary>
        [OnDeserializing()]
        void SetValuesOnDeserializing(StreamingContext context)
        {
            init();
            // Copy legacy values to new types
            FieldSizeX = FieldSize.X;
            // The Y and Z values follow the same copy as X.
            FieldSizeY = FieldSize.Y;
            FieldSizeZ = FieldSize.Z;

            // Client types must reset to prevent old client from throwing a range of old configs versions
            FieldSize = new Point3D(0.0, 0.0, 0.0);
        }

        /// <summary>
        /// An all-zero FieldSize means only the split members were stored, so they are combined.
        /// For example, 65536, 65536 and 1 gives (65536, 65536, 1).
        /// </summary>
        [OnDeserialized()]
        void SetValuesOnDeserialized(StreamingContext context)
        {
            // Copy legacy values to new types
            if (FieldSize.X < 1e-9 && FieldSize.Y < 1e-9 && FieldSize.Z < 1e-9)
            {
                // Without either form in the file, this gives back the init defaults.
                FieldSize = new Point3D(FieldSizeX, FieldSizeY, FieldSizeZ);
            }
            // Split members are cleared once merged.
            FieldSizeZ = FieldSizeY = FieldSizeX = 0.0;
        }

        /// <summary>
        /// Initialized the config to default values
        /// </summary>
        protected void init()
        {
            // Make a default field size
            FieldSize = new Point3D(1 << 16, 1 << 16, 1);
            // One default head.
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
        /// Field size and format are written before the switch can throw, so a failed conversion
        /// leaves the target partly updated.
        /// </summary>
        public override void Convert(IConfig config)
        {
            if (config.GetType() != typeof(ScannerConfig))
                throw new NotSupportedException("Incompatible config, conversion failed!");
            ScannerConfig cfg = (ScannerConfig)config;

            cfg.FieldSize = this.FieldSize;
            // The legacy enum is mapped onto the current one; unknown values are rejected.
            switch (HeadFormat)
            {
                case ScanHeadFormat.XY2_100:
                    cfg.HeadFormat = OBNELIN.SPICE3.ScanHeadFormat.XY2_100;
                    break;
                case ScanHeadFormat.SL2_Dual2D:
                    cfg.HeadFormat = OBNELIN.SPICE3.ScanHeadFormat.SL2_Dual2D;
                    break;
                case ScanHeadFormat.SL2_Single3D:
                    cfg.HeadFormat = OBNELIN.SPICE3.ScanHeadFormat.SL2_Single3D;
                    break;
                default:
                    throw new ArgumentException("Failed to convert ScanHeadFormat, Unknown value!");
            }
            cfg.ScanHeadDelay = this.ScanHeadDelay;
            // Not used before
            cfg.MaxMagnification = 1.0;
            // The target must have at least as many heads as the source.
            for (int headIdx = 0; headIdx < this.Heads.Length; headIdx++)
            {
                // Identity first, so the cells that are not copied keep identity values.
                cfg.Heads[headIdx].FieldTransform.SetIdentity();
                // Copies the XY block, the z scale and the offset.
                cfg.Heads[headIdx].FieldTransform[0, 0] = Heads[headIdx].FieldTransform.A00;
                cfg.Heads[headIdx].FieldTransform[0, 1] = Heads[headIdx].FieldTransform.A01;
                cfg.Heads[headIdx].FieldTransform[1, 0] = Heads[headIdx].FieldTransform.A10;
                cfg.Heads[headIdx].FieldTransform[1, 1] = Heads[headIdx].FieldTransform.A11;
                cfg.Heads[headIdx].FieldTransform[2, 2] = Heads[headIdx].FieldTransform.Az;
                cfg.Heads[headIdx].FieldTransform.Offset = Heads[headIdx].FieldTransform.B;
                cfg.Heads[headIdx].EnableFieldCorrection = Heads[headIdx].EnableFieldCorrection;

                // Axis count comes from the target and is read through the Point3D indexer.
                for (int axisIdx = 0; axisIdx < cfg.Heads[headIdx].Axes.Length; axisIdx++)
                {
                    // Legacy Lag becomes the current TrackingError.
                    cfg.Heads[headIdx].Axes[axisIdx].TrackingError = Heads[headIdx].Lag[axisIdx];
                    cfg.Heads[headIdx].Axes[axisIdx].AccelerationTime = Heads[headIdx].AccelerationTime[axisIdx];
                    cfg.Heads[headIdx].Axes[axisIdx].HeadBias = Heads[headIdx].HeadBias[axisIdx];
                }
            }
        }
        #endregion
    }
}

#region Using Directives

using OBNELIN.SPICE3.Utils;

using System;
using System.Runtime.Serialization;

#endregion

namespace OBNELIN.SPICE3.RTB.DeprecatedConfig.SC4
{
    /// <summary>
    /// Oldest per-head layout covered here, with per-axis values in Point3D fields and an XForm
    /// transform.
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
        public Point3D TrackingError { get; set; }

        /// <summary>
        /// The head bias
        /// X - alpha  //galvo bias
        /// Y - gamma  //galvo bias
        /// Z - omega  //same
        /// </summary>
        [DataMember]
        public Point3D HeadBias { get; set; }

        /// <summary>
        /// Gets or sets the field transformation matrix.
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
    public class ScannerConfigV4 : OldConfig
    {
        #region Const configuration settings
        /// <summary>
        /// Current configuration version.
        /// </summary>
        const int CurrentConfigVersion = 4;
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
            // Writes are ignored, so the count always follows the deserialized Heads array.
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
        /// Initializes a new instance of the <see cref="ScannerConfigV4"/> class.
        /// </summary>
        public ScannerConfigV4()
            : base()
        {
            // NOTE: Serializer bypass the constructors, values must be set in OnDeserializing and OnDeserialized
            init();
        }

        /// <summary>
        /// Split field size members are set from the defaults, then FieldSize is zeroed to detect
        /// whether the file carried it.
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
        /// An all-zero FieldSize means the file used the split members, so they are combined. For
        /// example, 65536, 65536 and 1 gives (65536, 65536, 1).
        /// </summary>
        [OnDeserialized()]
        void SetValuesOnDeserialized(StreamingContext context)
        {
            // Copy legacy values to new types
            if (FieldSize.X < 1e-9 && FieldSize.Y < 1e-9 && FieldSize.Z < 1e-9)
            {
                // If the file had neither form, this rebuilds the init defaults.
                FieldSize = new Point3D(FieldSizeX, FieldSizeY, FieldSizeZ);
            }
            // Split members are cleared so that only FieldSize remains meaningful.
            FieldSizeZ = FieldSizeY = FieldSizeX = 0.0;
        }

        /// <summary>
        /// Initialized the config to default values
        /// </summary>
        protected void init()
        {
            // Make a default field size
            FieldSize = new Point3D(1 << 16, 1 << 16, 1);
            // One default head; its Point3D and XForm members stay at their defaults.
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
        /// Field size and head format are set before the head loop, so an unknown format throws
        /// with the target already partly written.
        /// </summary>
        public override void Convert(IConfig config)
        {
            if (config.GetType() != typeof(ScannerConfig))
                throw new NotSupportedException("Incompatible config, conversion failed!");
            ScannerConfig cfg = (ScannerConfig)config;

            cfg.FieldSize = this.FieldSize;
            // The legacy enum is mapped by name onto the current ScanHeadFormat; any value not
            // listed is rejected.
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
            // Source heads index the target, so the target needs at least as many heads as the
            // source.
            for (int headIdx = 0; headIdx < this.Heads.Length; headIdx++)
            {
                // Reset to identity first, so the cells that are not copied, including the z shear
                // terms, hold identity values.
                cfg.Heads[headIdx].FieldTransform.SetIdentity();
                // The 2x2 XY part, the z scale and the offset B are copied into the matrix.
                cfg.Heads[headIdx].FieldTransform[0, 0] = Heads[headIdx].FieldTransform.A00;
                cfg.Heads[headIdx].FieldTransform[0, 1] = Heads[headIdx].FieldTransform.A01;
                cfg.Heads[headIdx].FieldTransform[1, 0] = Heads[headIdx].FieldTransform.A10;
                cfg.Heads[headIdx].FieldTransform[1, 1] = Heads[headIdx].FieldTransform.A11;
                cfg.Heads[headIdx].FieldTransform[2, 2] = Heads[headIdx].FieldTransform.Az;
                cfg.Heads[headIdx].FieldTransform.Offset = Heads[headIdx].FieldTransform.B;
                cfg.Heads[headIdx].EnableFieldCorrection = Heads[headIdx].EnableFieldCorrection;

                // Axis index 0..2 reads the Point3D components through its indexer; target axes
                // beyond what that indexer accepts will fail.
                for (int axisIdx = 0; axisIdx < cfg.Heads[headIdx].Axes.Length; axisIdx++)
                {
                    // Tracking error, acceleration time and head bias are each read per axis from
                    // the Point3D fields.
                    cfg.Heads[headIdx].Axes[axisIdx].TrackingError = Heads[headIdx].TrackingError[axisIdx];
                    cfg.Heads[headIdx].Axes[axisIdx].AccelerationTime = Heads[headIdx].AccelerationTime[axisIdx];
                    cfg.Heads[headIdx].Axes[axisIdx].HeadBias = Heads[headIdx].HeadBias[axisIdx];
                }
            }
        }
        #endregion
    }
}

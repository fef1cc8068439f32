/*
 * Describes a scan head's optics as a DataContract config: layer counts per axis, scan angles,
 * geometry distances, field size and offset, a Hash string, and input scale and offset. init
 * supplies defaults, both in the constructor and before deserialization. GetHashCode folds most
 * numeric fields together with XOR. Clone makes a deep copy by writing the object to XML and
 * reading it back, so only DataMember properties carry over to the copy.
 */
using OBNELIN.SPICE3.Utils;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace OBNELIN.SPICE3 {
    [DataContract, Serializable]
    public class OpticalParameters : ConfigBase {

        private const int CurrentConfigVersion = 7;
        internal const int CurrentMinorVersion = 2;

        [DataMember]
        public int MinorVersion { get; set; }

        [DataMember]
        public ScanHeadFormat HeadFormat { get; set; }

        /// <summary>
        /// Describes which axes to compute corrections for on inverse correction files.
        /// </summary>
        [DataMember]
        public Axes UsedAxes { get; set; }

        [DataMember]
        public LAYERS XLayers { get; set; }
        [DataMember]
        public LAYERS YLayers { get; set; }
        [DataMember]
        public LAYERS ZLayers { get; set; }
        [DataMember]
        public LAYERS MLayers { get; set; }

        [DataMember]
        public double MaxAngleX { get; set; }
        [DataMember]
        public double MaxAngleY { get; set; }

        [DataMember]
        public double MaxMagnification { get; set; }
        [DataMember]
        public double Y2Z0 { get; set; }
        [DataMember]
        public double X2Y { get; set; }
        [DataMember]
        public double O2X { get; set; }
        [DataMember]
        public double FocalLength { get; set; }
        [DataMember]
        public double MaxLensTravel { get; set; }
        [DataMember]
        public Point3D FieldSize { get; set; }

        [DataMember]
        public Point3D FieldOffset { get; set; }
        [DataMember]
        public double Aperture { get; set; }
        [DataMember]
        public double WorkingDistance { get; set; }
        [DataMember]
        public double Wavelength { get; set; }
        /// <summary>
        /// The BitPerMicron properties are not DataMembers, so serialization drops them. Clone, and
        /// the JSON round trip, leave them at the init default of 0.
        /// </summary>
        public double BitPerMicronZ0 { get; set; }
        public double BitPerMicronZ1 { get; set; }
        public double BitPerMicronE0 { get; set; }
        public double BitPerMicronE1 { get; set; }
        /// <summary>
        /// Compared by string equality in InverseCorrection.IsInverseOf. It is set from outside and
        /// is not part of GetHashCode.
        /// </summary>
        [DataMember]
        public string Hash { get; set; }

        [DataMember]
        public Point4D InputScale { get; set; }

        [DataMember]
        public Point4D InputOffset { get; set; }

        public OpticalParameters() : base(CurrentConfigVersion) {
            init();
        }

        /// <summary>
        /// Compares only the four layer settings. A null config throws.
        /// </summary>
        public bool EqualLayers(OpticalParameters config) {
            if (XLayers == config.XLayers && YLayers == config.YLayers && ZLayers == config.ZLayers && MLayers == config.MLayers) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// DataContract deserialization skips the constructor, so this sets the defaults that
        /// stored members then overwrite.
        /// </summary>
        [OnDeserializing]
        private void SetValuesOnDeserializing(StreamingContext context) {
            init();
        }

        /// <summary>
        /// Y defaults mirror X: both layer settings are L257 and both angles are π/8. The field
        /// defaults to 65536 × 65536 × 1 with zero offset, and the input scale is 1 on every axis.
        /// </summary>
        protected override void init() {
            MinorVersion = 0;
            UsedAxes = Axes.None;
            XLayers = LAYERS.L257;
            YLayers = XLayers;
            ZLayers = LAYERS.L3;
            MLayers = LAYERS.L1;
            double defaultScanAngle = Math.PI / 8;
            MaxAngleX = defaultScanAngle;
            MaxAngleY = MaxAngleX;
            Y2Z0 = 2.47510e5;
            X2Y = 2.65e4;
            O2X = 1.22950e5;
            FocalLength = 1.39e5;
            MaxLensTravel = 1.1e4;
            FieldSize = new Point3D(1 << 16, 1 << 16, 1);
            FieldOffset = Point3D.Zero;
            Aperture = 0;
            WorkingDistance = 0;
            Wavelength = 0;
            BitPerMicronZ0 = 0;
            BitPerMicronZ1 = 0;
            BitPerMicronE0 = 0;
            BitPerMicronE1 = 0;
            InputScale = new Point4D(1, 1, 1, 1);
            InputOffset = new Point4D();
        }

        /// <summary>
        /// Hash and the input scale and offset are left out. FieldSize and FieldOffset share one
        /// multiplier per axis, so equal values on the same axis cancel under XOR. The sum is
        /// computed in the default unchecked context, so products can wrap without throwing.
        /// </summary>
        public override int GetHashCode() {
            return (0
                ^ (MinorVersion * 0x00000281)
                ^ ((int)HeadFormat * 0x87)
                ^ ((int)UsedAxes * 0x24B)
                ^ ((int)XLayers * 0x4d)
                ^ ((int)YLayers * 0x2c)
                ^ ((int)ZLayers * 0x3b)
                ^ ((int)MLayers * 0x21)
                ^ (int)doubleHash(MaxAngleX) ^ (int)doubleHash(MaxAngleY) ^ (int)doubleHash(MaxMagnification) ^ (int)doubleHash(Y2Z0)
                ^ (int)doubleHash(X2Y) ^ (int)doubleHash(O2X) ^ (int)doubleHash(FocalLength) ^ (int)doubleHash(MaxLensTravel)
                ^ ((int)doubleHash(FieldSize.X) * 0x58)
                ^ ((int)doubleHash(FieldSize.Y) * 0x59)
                ^ ((int)doubleHash(FieldSize.Z) * 0x5a)
                ^ ((int)doubleHash(FieldOffset.X) * 0x58)
                ^ ((int)doubleHash(FieldOffset.Y) * 0x59)
                ^ ((int)doubleHash(FieldOffset.Z) * 0x5a)
                ^ (int)doubleHash(Aperture) ^ (int)doubleHash(WorkingDistance) ^ (int)doubleHash(Wavelength)
                ^ (int)doubleHash(BitPerMicronZ0) ^ (int)doubleHash(BitPerMicronZ1) ^ (int)doubleHash(BitPerMicronE0) ^ (int)doubleHash(BitPerMicronE1)
                );
        }
        /// <summary>
        /// Gives every NaN one fixed value, and both infinities a single shared value, so +∞ and -∞
        /// hash alike. Finite values use double.GetHashCode.
        /// </summary>
        private uint doubleHash(double d) {
            if (double.IsNaN(d)) return 0xf000000f;
            if (double.IsInfinity(d)) return 0x70000007;

            return (uint)d.GetHashCode();
        }
        /// <summary>
        /// A deep copy via DataContractSerializer. Reference-type members come back as new objects,
        /// and non-DataMember properties return to their init defaults.
        /// </summary>
        public OpticalParameters Clone() {
            var sb = new StringBuilder();
            var ser = new DataContractSerializer(typeof(OpticalParameters));
            var xmlSettings = new XmlWriterSettings {
                Indent = true

            };
            // Disposing the writer flushes all XML into sb before it is read back.
            using (var xmlWriter = XmlWriter.Create(sb, xmlSettings)) {
                ser.WriteObject(xmlWriter, this);
            }
            using (var s = new StringReader(sb.ToString())) {
                using var reader = XmlReader.Create(s, new XmlReaderSettings());
                return (OpticalParameters)ser.ReadObject(reader);
            }
        }
    }
}

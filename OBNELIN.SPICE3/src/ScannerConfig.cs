/*
 * Holds the scanner configuration that DataContractSerializer persists, and offers static lookups
 * from a ScanHeadFormat to head count, axis count, axis flags, dimensions and feature tests.
 * Setting HeadFormat keeps the object consistent: it sizes Heads to the format's head count and
 * makes each head resize its Axes to the format's axis count. Defaults come from init, which runs
 * in the constructor and again before deserialization. Load deserializes a file. For config
 * versions below 4 it also reads the Lag elements into per-axis tracking errors and raises the
 * version.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3
{
    [DataContract()]
    public class ScannerConfig : ConfigBase
    {
        /// <summary>
        /// ScannerConfig formatversion feed into ConfigBase
        /// </summary>
        private const Int32 CurrentConfigVersion = 12;

        #region Properties
        /// <summary>
        /// Get or set the size of the deflection field.
        /// </summary>
        [DataMember()]
        public Point3D FieldSize { get; set; }

        [DataMember()]
        public double MaxMagnification { get; set; }

        /// <summary>
        /// Get the scanhead count. This number depends on the used FPGA firmware.
        /// </summary>
        public Int32 HeadCount
        {
            get { return Heads.Length; }
            set { } //read only; Serializer wont work if there is no public setter property so its a dummy
        }

        /// <summary>
        /// Assigned only inside this class, by init, the HeadFormat setter and deserialization. By
        /// default DataContractSerializer reads members in alphabetical order, so HeadFormat is set
        /// before Heads. The Heads read from the file then replace the array that the setter built.
        /// </summary>
        [DataMember()]
        public ScanHeadConfig[] Heads { get; private set; }

        /// <summary>
        /// Get or set the absolute scanhead delay in ns.
        /// </summary>
        [DataMember()]
        public double ScanHeadDelay { get; set; }

        /// <summary>
        /// Get or set the nominal scanhead format.
        /// </summary>
        private ScanHeadFormat _headFormat = ScanHeadFormat.SL2_Single3D;
        [DataMember()]
        public ScanHeadFormat HeadFormat
        {
            get { return _headFormat; }
            set
            {
                // A null Heads array is replaced by a single default head, so the count comparison
                // below always has an array to measure.
                if (this.Heads == null)
                {
                    Heads = new ScanHeadConfig[1];
                    Heads[0] = new ScanHeadConfig();
                }

                // Example: a format that shares a flag bit with XY2_Dual3D gives 2. With one
                // existing head, a two-element array is built, head 0 is kept and head 1 is a new
                // ScanHeadConfig. Going from 2 heads to 1 drops the second head.
                int newCount = GetHeadCount(value);
                if (newCount != HeadCount)
                {
                    var oldHeads = this.Heads;
                    this.Heads = new ScanHeadConfig[newCount];
                    int copyCount = Math.Min(newCount, oldHeads.Length);

                    // copy old values
                    for (int i=0; i<copyCount; i++)
                    {
                        Heads[i] = oldHeads[i];
                    }

                    // fill the rest with new objects
                    for (int i=copyCount; i<newCount; i++)
                    {
                        Heads[i] = new ScanHeadConfig();
                    }
                }

                // each scanhead has its own axes configuration
                foreach (ScanHeadConfig head in Heads)
                {
                    // resizeAxes rebuilds the head's Axes with GetAxisCount(value) entries and
                    // keeps the leading existing entries. Going from 3 to 6 axes keeps axes 0 to 2
                    // and adds three default ones. An unlisted format throws here, from
                    // GetAxisCount.
                    head.resizeAxes(value);
                }

                // The field is stored only after every head has been resized, so a throw above
                // leaves the previous format value in place.
                _headFormat = value;
            }
        }
        #endregion

        public ScannerConfig()
            : base(CurrentConfigVersion)
        {
            // init ends by setting HeadFormat, so after construction the object is already sized
            // for SL2_Single3D.
            init();
        }
        #region DataContract Callbacks
        /// <summary>
        /// DataContractSerializer creates the object without running the constructor or field
        /// initializers. This callback supplies the defaults that any member missing from the file
        /// keeps.
        /// </summary>
        [OnDeserializing()]
        private void SetValuesOnDeserializing(StreamingContext context)
        {
            //Set default values for unset properties
            init();
        }

        [OnDeserialized()]
        private void SetValuesOnDeserialized(StreamingContext context)
        {
        }
        #endregion

        /// <summary>
        /// Gets the number of scanheads of given scanhead format
        /// </summary>
        public static int GetHeadCount(ScanHeadFormat headFormat)
        {
            // Any flag bit shared with XY2_Dual3D means two heads; every other value means one,
            // even a value that the switch lookups reject. This lookup never throws.
            if ((headFormat & ScanHeadFormat.XY2_Dual3D) == 0)
            {
                return 1;
            }
            else
            {
                return 2;
            }
        }

        /// <summary>
        /// Gets the axis count of given scanhead format
        /// </summary>
        public static int GetAxisCount(ScanHeadFormat headFormat)
        {
            // Only exact values match; a combined or unlisted value falls through to the
            // ApplicationException below. For example, RL3_Single4DXA gets six flags from GetAxes
            // and 6 here. ScanHeadConfig.resizeAxes sizes each head's axis array from this value.
            switch (headFormat)
            {
                case ScanHeadFormat.SL2_Dual2D:
                    return 2;
                case ScanHeadFormat.XY2_100:
                case ScanHeadFormat.SL2_Single3D:
                case ScanHeadFormat.RL3_Single3D:
                case ScanHeadFormat.XY2_Dual3D:
                case ScanHeadFormat.RL3_Dual3D:
                case ScanHeadFormat.SL2_Single4DF:
                case ScanHeadFormat.RL3_Single4DF:
                    return 3;
                case ScanHeadFormat.SL2_Single3DA:
                case ScanHeadFormat.RL3_Single3DA:
                case ScanHeadFormat.SL2_Single3DX:
                case ScanHeadFormat.RL3_Single3DX:
                case ScanHeadFormat.SL2_Single4D:
                case ScanHeadFormat.RL3_Single4D:
                case ScanHeadFormat.SL2_Single4DFA:
                case ScanHeadFormat.RL3_Single4DFA:
                case ScanHeadFormat.SL2_Single4DFX:
                case ScanHeadFormat.RL3_Single4DFX:
                    return 4;
                case ScanHeadFormat.RL3_Single3DXA:
                case ScanHeadFormat.RL3_Single4DA:
                case ScanHeadFormat.RL3_Single4DX:
                case ScanHeadFormat.RL3_Single4DFXA:
                    return 5;
                case ScanHeadFormat.RL3_Single4DXA:
                    return 6;
            }
            throw new ApplicationException(String.Format("Unknown head format: {0}", headFormat));
        }

        /// <summary>
        /// Gets the axes of given scanhead format
        /// </summary>
        /// <param name="headFormat"></param>
        /// <returns></returns>
        public static Axes GetAxes(ScanHeadFormat headFormat)
        {
            switch (headFormat)
            {
                case ScanHeadFormat.SL2_Dual2D:
                    return Axes.XY;
                case ScanHeadFormat.XY2_100:
                case ScanHeadFormat.SL2_Single3D:
                case ScanHeadFormat.RL3_Single3D:
                case ScanHeadFormat.XY2_Dual3D:
                case ScanHeadFormat.RL3_Dual3D:
                case ScanHeadFormat.SL2_Single4DF:
                case ScanHeadFormat.RL3_Single4DF:
                    return Axes.XYZ;
                case ScanHeadFormat.SL2_Single3DX:
                case ScanHeadFormat.RL3_Single3DX:
                case ScanHeadFormat.SL2_Single4DFX:
                case ScanHeadFormat.RL3_Single4DFX:
                    return Axes.X | Axes.Y | Axes.Z | Axes.SensorZ;
                case ScanHeadFormat.SL2_Single4D:
                case ScanHeadFormat.RL3_Single4D:
                    return Axes.X | Axes.Y | Axes.Z | Axes.ZoomZ;
                case ScanHeadFormat.SL2_Single3DA:
                case ScanHeadFormat.RL3_Single3DA:
                case ScanHeadFormat.SL2_Single4DFA:
                case ScanHeadFormat.RL3_Single4DFA:
                    return Axes.X | Axes.Y | Axes.Z | Axes.Auxiliary;
                case ScanHeadFormat.RL3_Single3DXA:
                case ScanHeadFormat.RL3_Single4DFXA:
                    return Axes.X | Axes.Y | Axes.Z | Axes.Auxiliary | Axes.SensorZ;
                case ScanHeadFormat.RL3_Single4DX:
                    return Axes.X | Axes.Y | Axes.Z | Axes.ZoomZ | Axes.SensorZ;
                case ScanHeadFormat.RL3_Single4DA:
                    return Axes.X | Axes.Y | Axes.Z | Axes.ZoomZ | Axes.Auxiliary;
                case ScanHeadFormat.RL3_Single4DXA:
                    return Axes.X | Axes.Y | Axes.Z | Axes.ZoomZ | Axes.Auxiliary | Axes.SensorZ;
            }
            throw new ApplicationException(String.Format("Unknown head format: {0}", headFormat));
        }

        /// <summary>
        /// Gets the scanhead axis index for the applied axis for the given scanhead format
        /// </summary>
        /// <param name="headFormat">Scanhead format</param>
        /// <param name="axis">Axis</param>
        /// <returns>Index of axis for scanhead format</returns>
        public static int GetIndexOfAxis(ScanHeadFormat headFormat, Axis axis)
        {
            // Throws ApplicationException for any format that GetAxes does not list.
            Axes axes = GetAxes(headFormat);

            // Iterate throgh axes and increase the counter till the axis is found
            int index = 0;
            // Walks single-bit masks upward while they stay below the whole mask value. The result
            // is the number of set bits below the wanted axis's own bit. Example: with bits 0, 1,
            // 2 and 4 set and axis 4, bits 0 to 2 raise index to 3, bit 3 is clear, and bit 4
            // returns 3.
            for (int i = 1; i < (int)axes; i <<= 1)
            {
                if ((axes & (Axes)i) != 0)
                {
                    // Axis values are taken as bit positions, so axis n matches the mask 1 << n.
                    if (i == 1 << (int)axis)
                        return index;
                    index++;
                }
            }

            // Reached when the axis is not among the format's flags.
            return -1;
        }

        /// <summary>
        /// Gets the axis for the given axis index and scanhead format
        /// </summary>
        /// <param name="headFormat">Scanhead format</param>
        /// <param name="index">Index of the axis</param>
        /// <returns>axis</returns>
        public static Axis GetAxisAtIndex(ScanHeadFormat headFormat, int index)
        {
            // Limits index to the bit positions of a 32-bit mask.
            if (index < 0 || index > 31)
                throw new ArgumentOutOfRangeException("index", index, "Must be between 0 and 31");

            // Keeps the original index for the error message, because the loop counts index down.
            int i = index;

            // select the axes by headformat
            Axes axes = GetAxes(headFormat);

            // iterate through the axes until the index is reached
            int axis = 1;
            int ret = 0;
            // ret holds the bit position of the current mask and becomes the returned Axis, which
            // makes this the inverse of GetIndexOfAxis. Example: with bits 0, 1, 2 and 4 set and
            // index 3, bits 0 to 2 count index down to 0, bit 3 is skipped, and bit 4 returns
            // (Axis)4.
            for (; axis < (int)axes; axis <<= 1, ret++)
            {
                if ((axes & (Axes)axis) == 0)
                {
                    continue;
                }

                if (index == 0)
                {
                    return (Axis)ret;
                }

                index--;
            }

            // Reached when index is not below the number of set flags, for example index 4 when
            // the format has four flags.
            throw new ArgumentException(String.Format("Unable to determine the axis of index {0} for scanhead format {1}", i, headFormat));
        }
        
        /// <summary>
        /// Gets the dimensions of the given scanhead format
        /// </summary>
        public static Int32 GetDimensions(ScanHeadFormat headFormat)
        {
            // This is separate from the axis count. SL2_Single4DF has 3 axes but 4 dimensions, and
            // RL3_Single3DXA has 5 axes but 3 dimensions.
            switch (headFormat)
            {
                case ScanHeadFormat.SL2_Dual2D:
                    return 2;
                case ScanHeadFormat.XY2_100:
                case ScanHeadFormat.SL2_Single3D:
                case ScanHeadFormat.RL3_Single3D:
                case ScanHeadFormat.XY2_Dual3D:
                case ScanHeadFormat.RL3_Dual3D:
                case ScanHeadFormat.SL2_Single3DA:
                case ScanHeadFormat.RL3_Single3DA:
                case ScanHeadFormat.SL2_Single3DX:
                case ScanHeadFormat.RL3_Single3DX:
                case ScanHeadFormat.RL3_Single3DXA:
                    return 3;
                case ScanHeadFormat.SL2_Single4D:
                case ScanHeadFormat.RL3_Single4D:
                case ScanHeadFormat.SL2_Single4DF:
                case ScanHeadFormat.RL3_Single4DF:
                case ScanHeadFormat.RL3_Single4DA:
                case ScanHeadFormat.SL2_Single4DFA:
                case ScanHeadFormat.RL3_Single4DFA:
                case ScanHeadFormat.RL3_Single4DX:
                case ScanHeadFormat.SL2_Single4DFX:
                case ScanHeadFormat.RL3_Single4DFX:
                case ScanHeadFormat.RL3_Single4DXA:
                case ScanHeadFormat.RL3_Single4DFXA:
                    return 4;
            }
            throw new ApplicationException(String.Format("Unknown head format: {0}", headFormat));
        }

        /// <summary>
        /// Get a value that indicates wether the given scanhead format has optical zoom or not.
        /// </summary>
        public static Boolean HasOpticalZoom(ScanHeadFormat headFormat)
        {
            // The true cases are exactly the formats whose GetAxes result includes ZoomZ.
            switch (headFormat)
            {
                case ScanHeadFormat.SL2_Single3D:
                case ScanHeadFormat.RL3_Single3D:
                case ScanHeadFormat.XY2_Dual3D:
                case ScanHeadFormat.SL2_Dual2D:
                case ScanHeadFormat.XY2_100:
                case ScanHeadFormat.RL3_Dual3D:
                case ScanHeadFormat.SL2_Single3DA:
                case ScanHeadFormat.RL3_Single3DA:
                case ScanHeadFormat.SL2_Single3DX:
                case ScanHeadFormat.RL3_Single3DX:
                case ScanHeadFormat.RL3_Single3DXA:
                case ScanHeadFormat.SL2_Single4DF:
                case ScanHeadFormat.RL3_Single4DF:
                case ScanHeadFormat.SL2_Single4DFA:
                case ScanHeadFormat.RL3_Single4DFA:
                case ScanHeadFormat.SL2_Single4DFX:
                case ScanHeadFormat.RL3_Single4DFX:
                case ScanHeadFormat.RL3_Single4DFXA:
                    return false;
                case ScanHeadFormat.SL2_Single4D:
                case ScanHeadFormat.RL3_Single4D:
                case ScanHeadFormat.RL3_Single4DA:
                case ScanHeadFormat.RL3_Single4DX:
                case ScanHeadFormat.RL3_Single4DXA:
                    return true;
            }
            throw new ApplicationException(String.Format("Unknown head format: {0}", headFormat));
        }

        /// <summary>
        /// Get a value that indicates whether the given scanhead format is extended or not.
        /// </summary>
        public static Boolean IsExtended(ScanHeadFormat headFormat)
        {
            // A bit test rather than a switch, so it accepts any value and never throws.
            return ((headFormat & ScanHeadFormat.Extended) != 0);
        }

        /// <summary>
        /// Get a value that indicates whether the given scanhead format has an auxiliary device or not.
        /// </summary>
        public static Boolean HasAuxiliary(ScanHeadFormat headFormat)
        {
            // True when the format shares any bit with the Auxiliary flag; like IsExtended, it
            // never throws.
            return ((headFormat & ScanHeadFormat.Auxiliary) != 0);
        }

        /// <summary>
        /// Initialize resettable properties with their default values.
        /// </summary>
        protected override void init()
        {
            FieldSize = new Point3D(65536, 65536, 1);
            // Heads must exist before HeadFormat is set below, because the setter resizes the
            // existing heads. A new ScanHeadConfig already holds three axes, which SL2_Single3D
            // keeps.
            Heads = new ScanHeadConfig[1];
            Heads[0] = new ScanHeadConfig();
            HeadFormat = ScanHeadFormat.SL2_Single3D;
            ScanHeadDelay = 0;
            MaxMagnification = 1;
        }

        public static ScannerConfig Load(string filename)
        {
            // The as cast yields null when the file's root is not a ScannerConfig. Reading config
            // in the block below then fails, and that failure surfaces as a
            // SerializationException.
            DataContractSerializer dcs = new DataContractSerializer(typeof(ScannerConfig));
            ScannerConfig config; 
            using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
                config = dcs.ReadObject(fs) as ScannerConfig;

            #region Old Value Deserialization
            try
            {
                // A file written with a ConfigVersion below 4 is read a second time as raw XML, to
                // recover Lag values that the current data contract has no member for.
                if (config.ConfigVersion < 4)
                {
                    XmlDocument doc = new XmlDocument();
                    // A null resolver stops the loader from fetching external resources that the
                    // document references.
                    doc.XmlResolver = null;
                    doc.Load(filename);

                    // Matches Lag elements at any depth. Their count must equal the number of
                    // heads, and the i-th Lag is paired with head i.
                    XmlNodeList xnl = doc.GetElementsByTagName("Lag");
                    if (xnl.Count > 0)
                    {
                        if (xnl.Count != config.Heads.Length)
                        {
                            throw new FormatException("Unable to parse xml!");
                        }
                        for (int i = 0; i < xnl.Count; i++)
                        {
                            // Each child element must be X, Y or Z and hold a text value; any
                            // other child name aborts the load.
                            XmlNode node = xnl[i].FirstChild;
                            Point3D lag = new Point3D();
                            while (node != null)
                            {
                                switch (node.LocalName)
                                {
                                    case "X":
                                        // Parsed with the XML number format, independent of the
                                        // current culture.
                                        lag.X = XmlConvert.ToDouble(node.FirstChild.Value);
                                        break;
                                    case "Y":
                                        lag.Y = XmlConvert.ToDouble(node.FirstChild.Value);
                                        break;
                                    case "Z":
                                        lag.Z = XmlConvert.ToDouble(node.FirstChild.Value);
                                        break;
                                    default:
                                        throw new FormatException("Unable to parse xml!");
                                }
                                node = node.NextSibling;
                            }
                            // The Lag X, Y and Z values become the tracking errors of axes 0, 1
                            // and 2 of that head.
                            config.Heads[i].Axes[0].TrackingError = lag.X;
                            config.Heads[i].Axes[1].TrackingError = lag.Y;
                            config.Heads[i].Axes[2].TrackingError = lag.Z;
                        }
                    }

                    // Uses reflection to set ConfigVersion on the base class to the value a newly
                    // constructed ScannerConfig reports, so the loaded config then reports the
                    // current version.
                    config.GetType().BaseType.GetProperty("ConfigVersion", 
                        BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)
                        .SetValue(config, 
                        new ScannerConfig().ConfigVersion);
                }
            }
            catch (Exception e)
            {
                // Any failure during the upgrade is rethrown as a SerializationException with the
                // original as inner exception, and no config is returned.
                throw new SerializationException("Unable to deserialize old values! Config may not be complete!", e);
            }
            #endregion

            return config;
        }

        public void Save(string filename)
        {
            Save<ScannerConfig>(filename);
        }
    }
}

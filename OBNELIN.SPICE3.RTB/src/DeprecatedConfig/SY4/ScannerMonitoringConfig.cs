/*
 * Holds the older SY-4 scanner monitoring settings as a data contract. Defaults are set both in
 * the constructor and just before deserialization, so any member a stored file lacks keeps its
 * default value.
 */
using System.Runtime.Serialization;

namespace OBNELIN.SPICE3.RTB.DeprecatedConfig.SY4
{
    [DataContract]
    public class ScannerMonitoringConfig
    {
        private const uint _defaultStatusCommand = 0x5280;

        public ScannerMonitoringConfig()
        {
            init();
        }

        /// <summary>
        /// The data contract serializer does not call the constructor, so init() runs here to give
        /// members that are absent from the stored data their defaults.
        /// </summary>
        [OnDeserializing]
        private void SetValuesOnDeserializing(StreamingContext context)
        {
            init();
        }

        [OnDeserialized]
        private void SetValuesOnDeserialized(StreamingContext context)
        {
            // ScanHeadAxes has only a private setter and can still come back null if the stored
            // data held an explicit null. This puts back the two-entry default: XYZ first, then
            // None.
            if (ScanHeadAxes == null)
            {
                ScanHeadAxes = new Axes[2];
                ScanHeadAxes[0] = Axes.XYZ;
                ScanHeadAxes[1] = Axes.None;
            }
        }

        protected void init()
        {
            Enabled = false;
            Command = _defaultStatusCommand;
            Mask = 0x2B80;
            GoodValue = 0x2B80;
            Period = 1000;
            MinConsecutiveErrors = 3;
            ScanHeadAxes = new Axes[2];
            ScanHeadAxes[0] = Axes.XYZ;
            ScanHeadAxes[1] = Axes.None;
            ContinueOnError = false;
        }

        [DataMember]
        public bool Enabled { get; set; }

        [DataMember]
        public uint Command { get; set; }

        [DataMember]
        public uint Mask { get; set; }

        [DataMember]
        public uint GoodValue { get; set; }

        [DataMember]
        public int Period { get; set; }

        [DataMember]
        public int MinConsecutiveErrors { get; set; }

        [DataMember]
        public Axes[] ScanHeadAxes { get; private set; }

        [DataMember]
        public bool ContinueOnError { get; set; }
    }
}

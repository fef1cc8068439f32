using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace OBNELIN.SPICE3
{
    [DataContract]
    public class SpiModule : ConfigBase
    {
        /// <summary>
        /// Version stamped into files written from this class. The base receives it through the
        /// constructor.
        /// </summary>
        private const int CurrentConfigVersion = 1;

        [DataMember]
        public bool Enabled { get; set; }
        [DataMember]
        public SyncMode SpiSyncMode { get; set; }
        [DataMember]
        public Order BitOrder { get; set; }
        [DataMember]
        public UInt16 BitsPerWord { get; set; }
        [DataMember]
        public double PreDelay { get; set; }
        [DataMember]
        public double PostDelay { get; set; }
        [DataMember]
        public double FrameDelay { get; set; }
        [DataMember]
        public DataSource OutputSource { get; set; }
        [DataMember]
        public double ClockPeriod { get; set; }

        /// <summary>
        /// A new module starts from the same defaults that deserialization uses as its baseline.
        /// </summary>
        public SpiModule()
            : base(CurrentConfigVersion)
        {
            init();
        }

        /// <summary>
        /// The serializer does not run constructors, so defaults are set here before the stored
        /// members are read. A member missing from an older file keeps its default instead of being
        /// left at zero or null.
        /// </summary>
        [OnDeserializing()]
        private void SetValuesOnDeserializing(StreamingContext context)
        {
            init();
        }

        /// <summary>
        /// Set standard values for the configuration.
        /// </summary>
        protected override void init()
        {
            // Defaults: module disabled, sync per word, MSB first, 32-bit words, no delays, SPI as
            // output source, clock period 1.
            Enabled = false;
            SpiSyncMode = SyncMode.SyncPerWord;
            BitOrder = Order.MsbFirst;
            BitsPerWord = 32;
            PreDelay = 0.0d;
            PostDelay = 0.0d;
            FrameDelay = 0.0d;
            OutputSource = DataSource.Spi;
            ClockPeriod = 1;
        }

        /// <summary>
        /// Deep copy of the SpiModule class.
        /// </summary>
        public SpiModule Clone()
        {
            // Deep copy by a full DataContract round trip through XML text. Only DataMember
            // properties are copied, and the copy goes through SetValuesOnDeserializing before the
            // stored values are applied.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            System.Runtime.Serialization.DataContractSerializer dcs = new DataContractSerializer(typeof(SpiModule));
            using (System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(sb, new System.Xml.XmlWriterSettings() { Indent = true }))
            {
                dcs.WriteObject(writer, this);
            }
            using (System.Xml.XmlReader xr = System.Xml.XmlReader.Create(new System.IO.StringReader(sb.ToString()), new System.Xml.XmlReaderSettings()))
            {
                // The result is a new instance with no references shared with this one.
                return (SpiModule)dcs.ReadObject(xr);
            }
        }
    }

    [DataContract]
    public class SpiConfig : ConfigBase
    {
        /// <summary>
        /// Current version of SpiConfig.
        /// </summary>
        private const int CurrentConfigVersion = 3;

        /// <summary>
        /// Max count of modules in the SPI system (FPGA dependent).
        /// </summary>
        public const int ModuleCount = 4;

        #region data members
        /// <summary>
        /// Define the SPI values.
        /// </summary>
        [DataMember]
        public SpiModule[] Modules { get; private set; }
        #endregion

        public SpiConfig()
            : base(CurrentConfigVersion)
        {
            init();
        }

        /// <summary>
        /// The serializer skips the constructor, so this fills Modules with ModuleCount default
        /// modules first. If the file holds a Modules array, the stored array replaces them.
        /// </summary>
        [OnDeserializing()]
        private void SetValuesOnDeserializing(StreamingContext context)
        {
            init();
        }

        /// <summary>
        /// Set standard values for the configuration.
        /// </summary>
        protected override void init()
        {
            // Always ModuleCount (4) modules, each with SpiModule defaults. Index i is module i.
            Modules = new SpiModule[ModuleCount];

            for (int i = 0; i < ModuleCount; i++)
            {
                Modules[i] = new SpiModule();
            }
        }

        /// <summary>
        /// Hides the base Load so callers get a typed SpiConfig without naming the type argument.
        /// </summary>
        public static new SpiConfig Load(string filename)
        {
            return ConfigBase.Load<SpiConfig>(filename);
        }

        public void Save(string filename)
        {
            base.Save<SpiConfig>(filename);
        }
    }

    internal class ConfigVersion
    {
        /// <summary>
        /// Each entry pairs a firmware version with the config version it accepts from then on.
        /// Entries must be kept in ascending firmware order.
        /// </summary>
        internal List<ValueTuple<Version, int>> SupportedVersion = new List<ValueTuple<Version, int>>();
    }

    static public class SupportedConfigVersion
    {
        static private Dictionary<Type, ConfigVersion> _configs;

        static SupportedConfigVersion()
        {
            // Every type that is looked up needs a key here, even with an empty list. Otherwise
            // the lookup throws.
            _configs = new Dictionary<Type, ConfigVersion>()
            {
                { typeof(AdapterBoardConfig), new ConfigVersion( )},
                { typeof(EventConfig), new ConfigVersion() },
                { typeof(GpioConfig), new ConfigVersion() },
                { typeof(LaserConfig), new ConfigVersion() },
                { typeof(MotfConfig), new ConfigVersion() },
                { typeof(OpticalParameters), new ConfigVersion() },
                { typeof(PortConfig), new ConfigVersion() },
                { typeof(ProcessVariables), new ConfigVersion() },
                { typeof(SkyWritingSettings), new ConfigVersion() },
                { typeof(QuadratureDecoderConfig), new ConfigVersion() },
                { typeof(ScannerConfig), new ConfigVersion()},
                { typeof(ScanHeadConfig), new ConfigVersion() },
                { typeof(SerialPortConfig), new ConfigVersion() },
                { typeof(SpiConfig), new ConfigVersion() },
                { typeof(SystemConfig), new ConfigVersion() },
                { typeof(TraceBufferConfig), new ConfigVersion() }
            };
            // Each entry pairs the lowest firmware version with the config version it accepts from
            // then on. Keep each type's entries in ascending firmware order, because the lookup
            // scans backwards.
            _configs[typeof(ProcessVariables)].SupportedVersion.Add(new ValueTuple<Version, int>(new Version(2, 0), 15));
            _configs[typeof(ProcessVariables)].SupportedVersion.Add(new ValueTuple<Version, int>(new Version(2, 2), 16));
            _configs[typeof(ProcessVariables)].SupportedVersion.Add(new ValueTuple<Version, int>(new Version(3, 1), 17));
            _configs[typeof(ProcessVariables)].SupportedVersion.Add(new ValueTuple<Version, int>(new Version(3, 9), 18));
            _configs[typeof(SkyWritingSettings)].SupportedVersion.Add(new ValueTuple<Version, int>(new Version(2, 0), 3));
            _configs[typeof(SkyWritingSettings)].SupportedVersion.Add(new ValueTuple<Version, int>(new Version(3, 9), 4));
            _configs[typeof(LaserConfig)].SupportedVersion.Add(new ValueTuple<Version, int>(new Version(2, 0), 7));
            _configs[typeof(LaserConfig)].SupportedVersion.Add(new ValueTuple<Version, int>(new Version(2, 5), 8));
            _configs[typeof(ScannerConfig)].SupportedVersion.Add(new ValueTuple<Version, int>(new Version(2, 0), 12));
            _configs[typeof(ScanHeadConfig)].SupportedVersion.Add(new ValueTuple<Version, int>(new Version(2, 0), 10));
            _configs[typeof(MotfConfig)].SupportedVersion.Add(new ValueTuple<Version, int>(new Version(2, 0), 8));
            _configs[typeof(MotfConfig)].SupportedVersion.Add(new ValueTuple<Version, int>(new Version(3, 5), 9));
            _configs[typeof(EventConfig)].SupportedVersion.Add(new ValueTuple<Version, int>(new Version(2, 0), 1));
            _configs[typeof(PortConfig)].SupportedVersion.Add(new ValueTuple<Version, int>(new Version(2, 0), 1));
            _configs[typeof(GpioConfig)].SupportedVersion.Add(new ValueTuple<Version, int>(new Version(2, 0), 1));
            _configs[typeof(AdapterBoardConfig)].SupportedVersion.Add(new ValueTuple<Version, int>(new Version(2, 0), 3));
            _configs[typeof(AdapterBoardConfig)].SupportedVersion.Add(new ValueTuple<Version, int>(new Version(3, 3), 4));
            _configs[typeof(QuadratureDecoderConfig)].SupportedVersion.Add(new ValueTuple<Version, int>(new Version(2, 0), 4));
            _configs[typeof(OpticalParameters)].SupportedVersion.Add(new ValueTuple<Version, int>(new Version(2, 0), 7));
            // The last entry for a type sets what current firmware accepts. Here that is 6, which
            // matches TraceBufferConfig.CurrentConfigVersion.
            _configs[typeof(TraceBufferConfig)].SupportedVersion.Add(new ValueTuple<Version, int>(new Version(2, 0), 5));
            _configs[typeof(TraceBufferConfig)].SupportedVersion.Add(new ValueTuple<Version, int>(new Version(2, 5), 6));
            
            // Must match SpiConfig.CurrentConfigVersion (3) for the files this build writes to be
            // accepted from firmware 2.0 on.
            _configs[typeof(SpiConfig)].SupportedVersion.Add(new ValueTuple<Version, int>(new Version(2, 0), 3));

            _configs[typeof(SystemConfig)].SupportedVersion.Add(new ValueTuple<Version, int>(new Version(2, 0), 4));
            _configs[typeof(SystemConfig)].SupportedVersion.Add(new ValueTuple<Version, int>(new Version(3, 7), 5));
            
            _configs[typeof(SerialPortConfig)].SupportedVersion.Add(new ValueTuple<Version, int>(new Version(2, 0), 1));
        }

        /// <summary>
        /// Generic shortcut for the Type overload. It throws KeyNotFoundException under the same
        /// conditions.
        /// </summary>
        public static int GetSupportedConfigVersion<T>(Version version) where T : IConfig, new()
        {
            return GetSupportedConfigVersion(typeof(T), version);
        }

        public static int GetSupportedConfigVersion(Type type, Version version)
        {
            if (_configs.ContainsKey(type))
            {
                ConfigVersion cv = _configs[type];

                // Walks the list from its end, so entries for a type must be added in ascending
                // firmware version order. The first entry at or below the requested version wins.
                for (int i = cv.SupportedVersion.Count - 1; i >= 0; i--)
                {
                    // CompareTo returns -1, 0 or 1, so "< 1" means the entry's firmware version is
                    // less than or equal to the requested one. For ProcessVariables, a request for
                    // 3.5 skips 3.9, matches 3.1 and returns 17. A request for 3.9 or later
                    // returns 18. Version.CompareTo(null) returns 1, so a null version never
                    // matches.
                    if (cv.SupportedVersion[i].Item1.CompareTo(version) < 1)
                    {
                        return cv.SupportedVersion[i].Item2;
                    }
                }

            }
            // Reached both for a type without a dictionary entry and for a version older than the
            // type's first entry. For example, any type asked for firmware 1.9 ends here.
            throw new KeyNotFoundException("Unable to find supported Version!");
        }
    }

    /// <summary>
    /// Holds a time zone only by its Id string. Equality and the hash code depend on Id alone.
    /// </summary>
    [DataContract]
    public class TimeZone : IEquatable<TimeZone>
    {
        #region private members
        private static string[] _SPICE3StandardTimeZoneList;
        #endregion

        #region public members
        [DataMember]
        public string Id { get; private set; }
        #endregion

        #region constructor
        public TimeZone()
        {
            // The default is the UTC zone's Id.
            this.Id = System.TimeZoneInfo.Utc.Id;
            return;
        }

        /// <summary>
        /// The string is stored as given. It is not checked against the standard list or the
        /// system's time zones.
        /// </summary>
        public TimeZone(string timezone)
        {
            this.Id = timezone;
            return;
        }

        public TimeZone(System.TimeZoneInfo ti)
        {
            this.Id = ti.Id;
            return;
        }
        #endregion

        #region methodes
        public override string ToString()
        {
            return Id;
        }

        public override bool Equals(object obj)
        {
            // An exact type match is required, so an instance of a derived type never equals a
            // TimeZone, even with the same Id.
            if (obj == null || obj.GetType() != typeof(TimeZone))
            {
                return false;
            }
            return this.Equals(obj as TimeZone);
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public bool Equals(TimeZone other)
        {
            // Ordinal, case-sensitive comparison of Ids. This keeps it consistent with
            // GetHashCode, which also uses only Id.
            return other != null && Id.Equals(other.Id);
        }

        public static string[] GetSPICE3StandardTimeZoneList()
        {
            // The list is read once and then cached for the life of the process. Callers receive
            // the same array instance each time.
            if (_SPICE3StandardTimeZoneList == null)
            {
                List<string> _tzList = new List<string>();

                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                // Single throws if no embedded resource name contains this text, and also if more
                // than one does. Exactly one matching resource must be embedded in this assembly.
                var resourceName = assembly.GetManifestResourceNames().Single(rxn => rxn.Contains("SP-ICE-3_StandardTimeZones"));
                using (var reader = new StreamReader(assembly.GetManifestResourceStream(resourceName)))
                {
                    // The pattern binds only while ReadLine returns a string, so the loop ends at
                    // end of stream.
                    while (reader.ReadLine() is string zone)
                    {
                        // Blank and whitespace-only lines are dropped. Other lines are kept as
                        // read, including any surrounding spaces.
                        if (!string.IsNullOrWhiteSpace(zone))
                        {
                            _tzList.Add(zone);
                        }
                    }
                }
                _SPICE3StandardTimeZoneList = _tzList.ToArray();
            }
            return _SPICE3StandardTimeZoneList;
        }
        #endregion
    }

    [DataContract]
    public class TraceBufferConfig0 : ConfigBase
    {
        /// <summary>
        /// Current version of TraceBufferConfig0.
        /// </summary>
        private const int CurrentConfigVersion = 5;

        #region data members
        /// <summary>
        /// Define what PA signals should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool PortA { get; set; }
        /// <summary>
        /// Define what PB signals should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool PortB { get; set; }
        /// <summary>
        /// Define what PC signals should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool PortC { get; set; }
        /// <summary>
        /// Define what PD[7:0] signals should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool PortDLow { get; set; }
        /// <summary>
        /// Define what PD[15:8] signals should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool PortDHigh { get; set; }
        /// <summary>
        /// Define what PE[7:0] signals should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool PortELow { get; set; }
        /// <summary>
        /// Define what PE[15:8] signals should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool PortEHigh { get; set; }
        /// <summary>
        /// Define what trigger state of LA_IN signal should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool PortLaserIn { get; set; }
        /// <summary>
        /// Define what trigger state of LA_IN[0] signal should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool PortLaserIn0 { get; set; }
        /// <summary>
        /// Define what trigger state of LA_IN[1] signal should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool PortLaserIn1 { get; set; }
        /// <summary>
        /// Define what trigger state of LA_OUT signal should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool PortLaserOut { get; set; }
        /// <summary>
        /// Define what trigger state of LA_OUT[0] signal should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool PortLaserOut0 { get; set; }
        /// <summary>
        /// Define what trigger state of LA_OUT[1] signal should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool PortLaserOut1 { get; set; }
        /// <summary>
        /// Define what trigger state of LA_OUT[2]signal should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool PortLaserOut2 { get; set; }
        /// <summary>
        /// Define what value of DAC0 signal should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool Dac0 { get; set; }
        /// <summary>
        /// Define what value of DAC1 signal should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool Dac1 { get; set; }
        /// <summary>
        /// Define what value of LaserPower 16 signal should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool LaserPower16 { get; set; }
        /// <summary>
        /// Define what value of LaserPower 8 signal should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool LaserPower8 { get; set; }
        /// <summary>
        /// Define what value of LaserPower 4 signal should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool LaserPower4 { get; set; }
        /// <summary>
        /// Define what value of LaserPower 2 signal should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool LaserPower2 { get; set; }
        /// <summary>
        /// Define what value of LaserPower1 signal should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool LaserPower1 { get; set; }
        /// <summary>
        /// Define what trigger state of encoder FPS signal should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool Fps { get; set; }
        /// <summary>
        /// Define what trigger state of encoder Gate signal should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool Gate { get; set; }
        /// <summary>
        /// Define what trigger state of encoder LM signal should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool Lm { get; set; }
        /// <summary>
        /// Define what trigger state of laser trigger signal should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool LaserTriggered { get; set; }
        /// <summary>
        /// Define what trigger state of mark start signal should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool StartMark { get; set; }
        /// <summary>
        /// Define what trigger state of mark abort signal should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool AbortMark { get; set; }
        #endregion

        public TraceBufferConfig0()
            : base(CurrentConfigVersion)
        {
            init();
        }

        /// <summary>
        /// Runs before the stored members are read, so any flag absent from the file stays false.
        /// </summary>
        [OnDeserializing()]
        private void SetValuesOnDeserializing(StreamingContext context)
        {
            init();
        }

        /// <summary>
        /// Convert the data configuration to register value
        /// </summary>
        public UInt32 ToRegValue()
        {
            // The bit layout is defined by the generic TraceBuffer helper for this type, not here.
            return TraceBuffer<TraceBufferConfig0>.ToRegValue(this);
        }

        public static new TraceBufferConfig0 FromRegValue(UInt32 value)
        {
            // A fresh default instance is passed in for the helper to fill from the register bits.
            return TraceBuffer<TraceBufferConfig0>.FromRegValue(value, new TraceBufferConfig0());
        }

        /// <summary>
        /// Set standard values for the configuration.
        /// </summary>
        protected override void init()
        {
            // All signals are off by default, so nothing is recorded until a flag is set.
            this.PortA = false;
            this.PortB = false;
            this.PortC = false;
            this.PortDLow = false;
            this.PortDHigh = false;
            this.PortELow = false;
            this.PortEHigh = false;
            this.PortLaserIn = false;
            this.PortLaserIn0 = false;
            this.PortLaserIn1 = false;
            this.PortLaserOut = false;
            this.PortLaserOut0 = false;
            this.PortLaserOut1 = false;
            this.PortLaserOut2 = false;
            this.Dac0 = false;
            this.Dac1 = false;
            this.LaserPower16 = false;
            this.LaserPower8 = false;
            this.LaserPower4 = false;
            this.LaserPower2 = false;
            this.LaserPower1 = false;
            this.Fps = false;
            this.Gate = false;
            this.Lm = false;
            this.LaserTriggered = false;
            this.StartMark = false;
            this.AbortMark = false;
        }
    }

    [DataContract]
    public class TraceBufferConfig1 : ConfigBase
    {
        /// <summary>
        /// Current version of TraceBufferConfig1.
        /// </summary>
        private const int CurrentConfigVersion = 2;

        #region data members
        [DataMember]
        public bool Head0TxX { get; set; }
        [DataMember]
        public bool Head0TxY { get; set; }
        [DataMember]
        public bool Head0TxZ { get; set; }
        [DataMember]
        public bool Head0RxX { get; set; }
        [DataMember]
        public bool Head0RxY { get; set; }
        [DataMember]
        public bool Head0RxZ { get; set; }
        [DataMember]
        public bool Head1TxX { get; set; }
        [DataMember]
        public bool Head1TxY { get; set; }
        [DataMember]
        public bool Head1TxZ { get; set; }
        [DataMember]
        public bool Head1RxX { get; set; }
        [DataMember]
        public bool Head1RxY { get; set; }
        [DataMember]
        public bool Head1RxZ { get; set; }
        #endregion

        public TraceBufferConfig1()
            : base(CurrentConfigVersion)
        {
            init();
        }

        /// <summary>
        /// Runs before the stored members are read, so any flag absent from the file keeps its init
        /// value.
        /// </summary>
        [OnDeserializing()]
        private void SetValuesOnDeserializing(StreamingContext context)
        {
            init();
        }

        /// <summary>
        /// Convert the data configuration to register value
        /// </summary>
        public UInt32 ToRegValue()
        {
            return TraceBuffer<TraceBufferConfig1>.ToRegValue(this);
        }

        public static new TraceBufferConfig1 FromRegValue(UInt32 value)
        {
            // A fresh default instance is passed in for the helper to fill from the register bits.
            return TraceBuffer<TraceBufferConfig1>.FromRegValue(value, new TraceBufferConfig1());
        }

        /// <summary>
        /// Set standard values for the configuration.
        /// </summary>
        protected override void init()
        {
            Head0TxX = false;
            Head0TxY = false;
            Head0TxY = false;
            Head0RxX = false;
            Head0RxY = false;
            Head0RxZ = false;
            Head1TxX = false;
            Head1TxY = false;
            Head1TxZ = false;
            Head1RxX = false;
            Head1RxY = false;
            Head1RxZ = false;
        }
    }

    [DataContract]
    public class TraceBufferConfig2 : ConfigBase
    {
        /// <summary>
        /// Current version of TraceBufferConfig2.
        /// </summary>
        private const int CurrentConfigVersion = 3;

        #region data members
        /// <summary>
        /// Define what 1/16 power channel 0 signals should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool LaserPower0_16 { get; set; }
        /// <summary>
        /// Define what 1/8 power channel 1 signals should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool LaserPower0_8 { get; set; }
        /// <summary>
        /// Define what 1/4 power channel 2 signals should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool LaserPower0_4 { get; set; }
        /// <summary>
        /// Define what 1/2 power channel 3 signals should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool LaserPower0_2 { get; set; }
        /// <summary>
        /// Define what 1/1 power channel 4 signals should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool LaserPower0_1 { get; set; }
        /// <summary>
        /// Define what 1/16 power channel 5 signals should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool LaserPower1_16 { get; set; }
        /// <summary>
        /// Define what 1/8 power channel 6 signals should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool LaserPower1_8 { get; set; }
        /// <summary>
        /// Define what 1/4 power channel 7 signals should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool LaserPower1_4 { get; set; }
        /// <summary>
        /// Define what 1/2 power channel 8 signals should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool LaserPower1_2 { get; set; }
        /// <summary>
        /// Define what 1/1 power channel 9 signals should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool LaserPower1_1 { get; set; }
        #endregion

        public TraceBufferConfig2()
            : base(CurrentConfigVersion)
        {
            init();
        }

        /// <summary>
        /// Runs before the stored members are read, so any flag absent from the file stays false.
        /// </summary>
        [OnDeserializing()]
        private void SetValuesOnDeserializing(StreamingContext context)
        {
            init();
        }

        /// <summary>
        /// Convert the data configuration to register value
        /// </summary>
        public UInt32 ToRegValue()
        {
            return TraceBuffer<TraceBufferConfig2>.ToRegValue(this);
        }

        public static new TraceBufferConfig2 FromRegValue(UInt32 value)
        {
            // A fresh default instance is passed in for the helper to fill from the register bits.
            return TraceBuffer<TraceBufferConfig2>.FromRegValue(value, new TraceBufferConfig2());
        }

        /// <summary>
        /// Set standard values for the configuration.
        /// </summary>
        protected override void init()
        {
            // All power channel flags are off by default.
            this.LaserPower0_16 = false;
            this.LaserPower0_8 = false;
            this.LaserPower0_4 = false;
            this.LaserPower0_2 = false;
            this.LaserPower0_1 = false;
            this.LaserPower1_16 = false;
            this.LaserPower1_8 = false;
            this.LaserPower1_4 = false;
            this.LaserPower1_2 = false;
            this.LaserPower1_1 = false;
        }
    }

    [DataContract]
    public class TraceBufferConfig3 : ConfigBase
    {
        /// <summary>
        /// Current version of TraceBufferConfig3.
        /// </summary>
        private const int CurrentConfigVersion = 4;

        #region data members
        /// <summary>
        /// Define what SPI Rx0 signals should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool Spi0Rx { get; set; }
        /// <summary>
        /// Define what SPI Rx1 signals should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool Spi1Rx { get; set; }
        /// <summary>
        /// Define what SPI Rx2 signals should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool Spi2Rx { get; set; }
        /// <summary>
        /// Define what SPI Rx3 signals should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool Spi3Rx { get; set; }
        /// <summary>
        /// Define what Encoder quadrature 0 I signals should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool Quadrature0I { get; set; }
        /// <summary>
        /// Define what Encoder quadrature 0 A signals should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool Quadrature0A { get; set; }
        /// <summary>
        /// Define what Encoder quadrature 0 B signals should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool Quadrature0B { get; set; }
        /// <summary>
        /// Define what Encoder quadrature 1 I signals should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool Quadrature1I { get; set; }
        /// <summary>
        /// Define what Encoder quadrature 1 A signals should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool Quadrature1A { get; set; }
        /// <summary>
        /// Define what Encoder quadrature 1 B signals should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool Quadrature1B { get; set; }
        /// <summary>
        /// Define what macro label signals should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool Label { get; set; }
        /// <summary>
        /// Define what IO event signals should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool IOEventChange { get; set; }
        /// <summary>
        /// Define what position event signals should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool PositionEventChange { get; set; }
        /// <summary>
        /// Define what control event signals should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public bool ControlEventChange { get; set; }
        #endregion

        public TraceBufferConfig3()
            : base(CurrentConfigVersion)
        {
            init();
        }

        /// <summary>
        /// Runs before the stored members are read, so any flag absent from the file stays false.
        /// </summary>
        [OnDeserializing()]
        private void SetValuesOnDeserializing(StreamingContext context)
        {
            init();
        }

        /// <summary>
        /// Convert the data configuration to register value
        /// </summary>
        public UInt32 ToRegValue()
        {
            return TraceBuffer<TraceBufferConfig3>.ToRegValue(this);
        }

        public static new TraceBufferConfig3 FromRegValue(UInt32 value)
        {
            // A fresh default instance is passed in for the helper to fill from the register bits.
            return TraceBuffer<TraceBufferConfig3>.FromRegValue(value, new TraceBufferConfig3());
        }

        /// <summary>
        /// Set standard values for the configuration.
        /// </summary>
        protected override void init()
        {
            // All control event flags are off by default.
            Spi0Rx = false;
            Spi1Rx = false;
            Spi2Rx = false;
            Spi3Rx = false;
            Quadrature0I = false;
            Quadrature0A = false;
            Quadrature0B = false;
            Quadrature1I = false;
            Quadrature1A = false;
            Quadrature1B = false;
            Label = false;
            IOEventChange = false;
            PositionEventChange = false;
            ControlEventChange = false;
        }
    }

    [DataContract]
    public class TraceBufferConfig : ConfigBase
    {
        /// <summary>
        /// Current version of TraceBufferConfig.
        /// </summary>
        private const int CurrentConfigVersion = 6;

        #region data members
        /// <summary>
        /// Define what IO signals should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public TraceBufferConfig0 IOEvents { get; set; }
        /// <summary>
        /// Define what 12 Analog signals should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public TraceBufferConfig1 PositionEvents { get; set; }
        /// <summary>
        /// Define what 10 Laser power channel signals should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public TraceBufferConfig2 PowerEvents { get; set; }
        /// <summary>
        /// Define what digital signals should be recorded (when event is triggered).
        /// </summary>
        [DataMember]
        public TraceBufferConfig3 ControlEvents { get; set; }
        #endregion

        public TraceBufferConfig()
            : base(CurrentConfigVersion)
        {
            init();
        }

        /// <summary>
        /// Runs before the stored members are read, so a file lacking one of the four groups still
        /// gets a default instance for it.
        /// </summary>
        [OnDeserializing()]
        private void SetValuesOnDeserializing(StreamingContext context)
        {
            init();
        }

        /// <summary>
        /// Set standard values for the configuration.
        /// </summary>
        protected override void init()
        {
            // Each group gets its own new instance. Replacing a group object replaces its whole
            // set of flags.
            this.IOEvents = new TraceBufferConfig0();
            this.PositionEvents = new TraceBufferConfig1();
            this.PowerEvents = new TraceBufferConfig2();
            this.ControlEvents = new TraceBufferConfig3();
        }
    }
}

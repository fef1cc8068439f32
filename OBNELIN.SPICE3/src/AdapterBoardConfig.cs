/*
 * Holds the serializable description of an adapter board: identification numbers, a name and a
 * GPIO port configuration. The Port and Config properties present that configuration as a single
 * port/config pair. Their setters cache values in private fields, and Update rewrites the
 * collection to hold only that pair once both are known. Construction and deserialization both
 * reset the data members through init, and Load/Save delegate to the base class.
 */
using System.Linq;
using System.Runtime.Serialization;

namespace OBNELIN.SPICE3
{
    [DataContract]
    public class AdapterBoardConfig : ConfigBase
    {
        private IOPort? _port;
        private PortConfig _portConfig;

        public const int CurrentConfigVersion = 4;
        public const uint ObnelinVendorID = 0x0000524C;

        [DataMember]
        public uint CardID { get; set; }
        [DataMember]
        public uint VendorID { get; set; }
        [DataMember]
        public uint BoardVersion { get; set; }
        [DataMember]
        public uint FpgaVersion { get; set; }
        [DataMember]
        public string Name { get; set; }

        public IOPort Port
        {
            // Returns the first key of the collection, so Enumerable.First throws when the
            // collection is empty.
            get { return PortConfigCollection.Ports.Keys.First(); }
            set
            {
                _port = value;
                Update();
            }
        }
        
        public PortConfig Config
        {
            get { return PortConfigCollection.Ports[Port]; }
            set
            {
                // If no port was set yet, the port currently in the collection is kept so that
                // Update can re-insert the new config under it.
                if (!_port.HasValue && PortConfigCollection.Ports.Any())
                    _port = Port;
                _portConfig = value;
                Update();
            }
        }

        [DataMember]
        public GpioConfig PortConfigCollection { get; set; }
        public AdapterBoardConfig() : base(AdapterBoardConfig.CurrentConfigVersion)
        {
            init();
        }

        /// <summary>
        /// The data contract serializer does not run constructors, so defaults are set here before
        /// member values are read.
        /// </summary>
        [OnDeserializing]
        private void SetValuesOnDeserializing(StreamingContext context)
        {
            init();
        }

        protected override void init()
        {
            CardID = 0;
            VendorID = 0;
            BoardVersion = 0;
            FpgaVersion = 0;
            Name = "";
            PortConfigCollection = new GpioConfig();
        }

        private void Update()
        {
            // Nothing changes until both a port and a config are known. Then the collection is
            // replaced by exactly that single entry.
            if (_port.HasValue && _portConfig != null)
            {
                PortConfigCollection.Ports.Clear();
                PortConfigCollection.Ports[_port.Value] = _portConfig;
            }
        }

        public static AdapterBoardConfig Load(string filename)
        {
            return Load<AdapterBoardConfig>(filename);
        }

        public void Save(string filename)
        {
            Save<AdapterBoardConfig>(filename);
        }
    }
}

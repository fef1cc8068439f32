/*
 * Serial port settings stored as a ConfigBase, using the System.IO.Ports enumerations for parity,
 * stop bits and handshake. init writes the default constants into the properties. It runs in the
 * constructor and in the OnDeserializing callback, so any value missing from a file keeps its
 * default. Load and Save pass this type to ConfigBase's generic methods.
 */
using System;
using System.IO.Ports;
using System.Runtime.Serialization;

namespace OBNELIN.SPICE3
{
    [DataContract()]
    public class SerialPortConfig : ConfigBase
    {
        private const Int32 CurrentConfigVersion = 1;

        private const Boolean DefaultEnableSerialPort = false;
        private const Int32 DefaultBaudRate = 115200;
        private const Parity DefaultParity = Parity.None;
        private const Int32 DefaultDataBits = 8;
        private const StopBits DefaultStopBits = StopBits.One;
        private const Handshake DefaultHandshake = Handshake.None;
        private const Int32 DefaultReadTimeout = 500;
        private const Int32 DefaultWriteTimeout = 500;
        /// <summary>
        /// A single carriage return.
        /// </summary>
        private const String DefaultNewLine = "\r";

        /// <summary>enable port</summary>
        [DataMember()]
        public Boolean Enabled { get; set; }
        /// <summary>baudrate</summary>
        [DataMember()]
        public Int32 BaudRate { get; set; }
        /// <summary>parity</summary>
        [DataMember()]
        public Parity Parity { get; set; }
        /// <summary>databits</summary>
        [DataMember()]
        public Int32 DataBits { get; set; }
        /// <summary>stopbits</summary>
        [DataMember()]
        public StopBits StopBits { get; set; }
        /// <summary>handshake</summary>
        [DataMember()]
        public Handshake Handshake { get; set; }
        /// <summary>read timeout</summary>
        [DataMember()]
        public Int32 ReadTimeout { get; set; }
        /// <summary>write timeout</summary>
        [DataMember()]
        public Int32 WriteTimeout { get; set; }
        /// <summary>newline string</summary>
        [DataMember()]
        public string NewLine { get; set; }

        public SerialPortConfig()
            : base(CurrentConfigVersion)
        {
            init();
        }

        /// <summary>
        /// DataContractSerializer does not run the constructor. Without this callback, missing
        /// members would stay zero or null instead of taking the defaults.
        /// </summary>
        [OnDeserializing()]
        private void SetValuesOnDeserializing(StreamingContext context)
        {
            //Set default values for unset properties
            init();
        }

        /// <summary>
        /// Enabled is not set here, so it keeps the bool default of false, both after construction
        /// and when a file leaves it out.
        /// </summary>
        protected override void init()
        {
            BaudRate = DefaultBaudRate;
            Parity = DefaultParity;
            DataBits = DefaultDataBits;
            StopBits = DefaultStopBits;
            Handshake = DefaultHandshake;
            ReadTimeout = DefaultReadTimeout;
            WriteTimeout = DefaultWriteTimeout;
            NewLine = DefaultNewLine;
        }

        public static SerialPortConfig Load(string filename)
        {
            return Load<SerialPortConfig>(filename);
        }

        public void Save(string filename)
        {
            Save<SerialPortConfig>(filename);
        }
    }
}

using System.IO.Ports;
using OBNELIN.Marker.Common;

namespace OBNELIN.Marker.Device.SerialController
{
    /// <summary>
    /// A serial port definition wrapper containing various serial port configurations.<br/>
    /// All communication is handled through this type. Messages written to a serial port and optional response messages.
    /// </summary>
    public class SerialPortDefinition
    {
        public SerialPortDefinition()
        {
            // These defaults are 115200 baud, 8N1 framing, no handshake, "\n" as the line
            // delimiter, 500 ms timeouts and an enabled port.
            BaudRate = 115200;
            DataSize = 8;
            Handshake = Handshake.None;
            NewLine = new EscapedText {Text = "\n"};
            Parity = Parity.None;
            StopBits = StopBits.One;
            ReadTimeout = 500;
            WriteTimeout = 500;
            IsEnabled = true;
        }

        /// <summary>
        /// The name of this port definition. E.g. COM1.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// The baud rate of this port definition. E.g. 115200.
        /// </summary>
        public int BaudRate { get; set; }
        /// <summary>
        /// The data size of this port definition. E.g. to 8 indicate 8 bit = 1 byte..
        /// </summary>
        public int DataSize { get; set; }
        /// <summary>
        /// The handshake configuration of this port definition. E.g. <br/>
        /// None - no handshake signals.<br/>
        /// RequestToSend - Set the Request To Send (RTS) signal when this SerialPort object is active and a user attempts to read.<br/>
        /// RequestToSendXOnXOff - After an XOFF character is received, the Request To Send (RTS) signal is switched off. After the XON character has been received, the RTS signal switches back on.<br/>
        /// XOnXOff - Software handshake signals that use control characters in the data stream to signal if the receiving device is ready for more data.<br/>
        /// </summary>
        public Handshake Handshake { get; set; }
        /// <summary>
        /// The delimiter to use for this port definition.
        /// </summary>
        public EscapedText NewLine { get; set; }
        /// <summary>
        /// The parity of this port definition. E.g. <br/>
        /// None - No parity check occurs.<br/>
        /// Odd - Sets the parity bit so that the count of bits set is an odd number.<br/>
        /// Even - Sets the parity bit so that the count of bits set is an even number.<br/>
        /// Mark - Leaves the parity bit set to 1.<br/>
        /// Space - Leaves the parity bit set to 0.<br/>
        /// </summary>
        public Parity Parity { get; set; }
        /// <summary>
        /// The stop bits for this port definition.
        /// </summary>
        public StopBits StopBits { get; set; }
        /// <summary>
        /// The amount of time in milliseconds, that this port definition waits when trying to read a response message.
        /// </summary>
        public int ReadTimeout { get; set; }
        /// <summary>
        /// The amount of time in milliseconds, that this port definition waits when trying to write a message to a response serial port.
        /// </summary>
        public int WriteTimeout { get; set; }
        /// <summary>
        /// If true, the actual serial port will be opened when device is created; otherwise, just the configuration is created in the device instance.
        /// </summary>
        public bool IsEnabled { get; set; }

        #region Overrides
        /********************************************************************/

        public override string ToString()
        {
            return $"\"{Name}\" - {BaudRate}, {DataSize}, {Parity}, {StopBits}";
        }

        /// <summary>
        /// Two definitions count as equal by Name alone, so definitions that differ only in their
        /// settings compare as equal.
        /// </summary>
        private bool Equals(SerialPortDefinition other)
        {
            return string.Equals(Name, other.Name);
        }

        public override bool Equals(object obj)
        {
            if(ReferenceEquals(null, obj)) return false;
            if(ReferenceEquals(this, obj)) return true;
            // Subclass instances never compare equal to base instances.
            if(obj.GetType() != GetType()) return false;
            return Equals((SerialPortDefinition) obj);
        }

        public override int GetHashCode()
        {
            // The hash is consistent with Equals, which compares only Name. A null Name hashes to
            // 0.
            return Name != null ? Name.GetHashCode() : 0;
        }

        #endregion
    }
}

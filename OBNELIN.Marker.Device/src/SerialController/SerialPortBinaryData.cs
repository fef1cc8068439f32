namespace OBNELIN.Marker.Device.SerialController
{
    /// <summary>
    /// A serial port wrapper representing a binary message to be written to a serial port and optionally an expected response message.
    /// </summary>
    public class SerialPortBinaryData
    {
        /// <summary>
        /// The message to be written to the serial port.
        /// </summary>
        public byte[] TransmitMessage { get; set; }
        /// <summary>
        /// Specifies if a response message from the device is expected. If <c>false</c>, then <see cref="ExpectedResponseMessage"/> will be ignored.
        /// </summary>
        public bool HasResponse { get; set; }
        /// <summary>
        /// Optionally defines an expected response message. If null, but <see cref="HasResponse"/> is true, the raw response is returned.
        /// </summary>
        public byte[] ExpectedResponseMessage { get; set; }
    }
}

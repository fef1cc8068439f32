/*
 * Defines the command codes and frame sizes of the trace buffer control protocol, and converts the
 * four configuration register values to and from their payload bytes.
 */
using System;
using System.IO;

namespace OBNELIN.SPICE3.TraceBuffer
{
    enum TraceCommandCode: byte
    {
        DisableRead = 0x10,
        EnableRead = 0x11,
        Clear = 0x20,
        SetConfig = 0x81,
        GetConfig = 0x82,
        ClearConfig = 0x80,
        MessageHeader = 0x4D,
        EoR = 0xB2,
    
    }
    static class TraceBufferLib
    {
        /// <summary>
        /// 19 bytes: header byte, command byte and a 17-byte payload.
        /// </summary>
        public const int ControlMessageLength = 19;
        public const int RequestHeaderLength = 1;
        public const int ResponseHeaderLength = 4;
        /// <summary>
        /// A version byte plus four 32-bit registers.
        /// </summary>
        public const int RequestPayloadLength = 17;

        /// <summary>
        /// Writes the version byte, then the io, position, control and power values, with power
        /// last.
        /// </summary>
        public static byte[] ConfigValuesToByte(uint ioEvents, uint positionEvents, uint powerEvents, uint controlEvents)
        {
            byte[] message = new byte[RequestPayloadLength];
            using (var ms = new MemoryStream(message))
            using (var bw = new BinaryWriter(ms))
            {
                // The version comes from a default TraceBufferConfig, not from the values passed
                // in.
                bw.Write((byte)((ConfigBase)new TraceBufferConfig()).ConfigVersion);
                bw.Write(ioEvents);
                bw.Write(positionEvents);
                bw.Write(controlEvents);
                bw.Write(powerEvents);
            }
            return message;
        }
        /// <summary>
        /// Reads the same layout from offset and returns the version byte; at least 13 bytes are
        /// required, and powerEvents is read only when 17 are present, otherwise it is 0.
        /// </summary>
        public static int ConfigValuesFromByte(byte[] message, out uint ioEvents, out uint positionEvents, out uint powerEvents, out uint controlEvents, int offset = 0)
        {
            bool extra = false;
            if (message.Length < offset + 12 + 1)
            {
                throw new ArgumentException("Illegal message length");
            }
            if (message.Length >= (offset + 16 + 1))
            {
                extra = true;
            }
            //First byte contains config version number
            byte configVersion = message[offset];
            ioEvents = BitConverter.ToUInt32(message, (offset + 1));
            positionEvents = BitConverter.ToUInt32(message, (offset + 4 + 1));
            controlEvents = BitConverter.ToUInt32(message, (offset + 8 + 1));
            if (extra)
            {
                powerEvents = BitConverter.ToUInt32(message, (offset + 12 + 1));
                return configVersion;
            } else
            {
                powerEvents = 0;
                return configVersion;
            }
        }
    }
}

using MsgPack;
using MsgPack.Serialization;

using OBNELIN.MsgPack.Rpc;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    /// <summary>
    /// Serializes serial port settings as a ten-element array. Parity, stop bits and handshake are
    /// packed through the context but read back as Int32 and cast to the System.IO.Ports enums, so
    /// they must travel as integers.
    /// </summary>
    public class CustomSerialPortConfigSerializer : CustomConfigSerializer<SerialPortConfig>
    {
        public CustomSerialPortConfigSerializer(SerializationContext serializationContext, OBNELIN.MsgPack.Rpc.Rpc rpc) : base(serializationContext, rpc)
        {
        }

        protected override void PackToCore(Packer packer, SerialPortConfig value)
        {
            // Ten value array total: config version and nine config values.
            packer.PackArrayHeader(10);

            // Same format as ConfigBase object.
            packer.Pack(((ConfigBase)value).ConfigVersion);

            // Pack enable/disable flag.
            packer.Pack(value.Enabled);

            // Pack baudrate
            packer.Pack(value.BaudRate);

            // Pack parity
            packer.Pack(value.Parity, SerializationContext);

            // Pack data bits
            packer.Pack(value.DataBits);

            // Pack stop bits
            packer.Pack(value.StopBits, SerializationContext);

            // Pack handshake mode
            packer.Pack(value.Handshake, SerializationContext);

            // Pack read timeout
            packer.Pack(value.ReadTimeout);

            // Pack write timeout
            packer.Pack(value.WriteTimeout);

            // Pack newline property.
            packer.Pack(value.NewLine, SerializationContext);
        }

        protected override SerialPortConfig UnpackFromCore(Unpacker unpacker)
        {
            // Create the function return object.
            SerialPortConfig value = new SerialPortConfig();

            // Get the array header length.
            MsgPackSerializerHelper.GetArrayHeader(unpacker);

            // Set and verify the version number.
            MsgPackSerializerHelper.SetAndVerifyConfigVersion(value, MsgPackSerializerHelper.ReadInt32(unpacker));

            // Unpack enabled flag.
            value.Enabled = MsgPackSerializerHelper.ReadBool(unpacker);

            // Unpack baud rate.
            value.BaudRate = MsgPackSerializerHelper.ReadInt32(unpacker);

            // Unpack parity.
            value.Parity = (System.IO.Ports.Parity)MsgPackSerializerHelper.ReadInt32(unpacker);

            // Unpack data bits.
            value.DataBits = MsgPackSerializerHelper.ReadInt32(unpacker);

            // Unpack stop bits.
            value.StopBits = (System.IO.Ports.StopBits)MsgPackSerializerHelper.ReadInt32(unpacker);

            // Unpack handshake mode.
            value.Handshake = (System.IO.Ports.Handshake)MsgPackSerializerHelper.ReadInt32(unpacker);

            // Unpack read timeout.
            value.ReadTimeout = MsgPackSerializerHelper.ReadInt32(unpacker);

            // Unpack write timeout.
            value.WriteTimeout = MsgPackSerializerHelper.ReadInt32(unpacker);

            // Unpack newline property.
            value.NewLine = MsgPackSerializerHelper.Read(unpacker).AsString();

            return value;
        }
    }
}

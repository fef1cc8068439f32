using System.Runtime.Serialization;

using MsgPack;
using MsgPack.Serialization;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    /// <summary>
    /// Older monitoring layout: an eight-element array with no config version and no ping-pong or
    /// second command fields. CustomSystemConfigSerializer picks this one for supported versions up
    /// to 4.
    /// </summary>
    public class CustomScannerMonitoringConfigSerializer : CustomSerializer<ScannerMonitoringConfig>
    {
        public CustomScannerMonitoringConfigSerializer(SerializationContext serializationContext) : base(serializationContext)
        {
        }

        protected override void PackToCore(Packer packer, ScannerMonitoringConfig value)
        {
            // Eight value array: enabled, command, mask, good value, period, minimum consecutive errors, continue on error, and scan head axes.
            packer.PackArrayHeader(8);

            // Pack the enabled value.
            packer.Pack(value.Enabled);

            // Pack the command value.
            packer.Pack(value.Command);

            // Pack the mask value.
            packer.Pack(value.Mask);

            // Pack the good value.
            packer.Pack(value.GoodValue);

            // Pack the period value.
            packer.Pack(value.Period);

            // Pack the minimum consecutive errors value.
            packer.Pack(value.MinConsecutiveErrors);

            // Pack the continue on error value.
            packer.Pack(value.ContinueOnError);

            // Pack scan head axes array.
            packer.PackArrayHeader(value.ScanHeadAxes.Length);
            for (int i = 0; i < value.ScanHeadAxes.Length; i++)
                packer.Pack((int)value.ScanHeadAxes[i]);
        }

        protected override ScannerMonitoringConfig UnpackFromCore(Unpacker unpacker)
        {
            // Create scanner monitoring object.
            ScannerMonitoringConfig value = new ScannerMonitoringConfig();

            // Get the array header length.
            MsgPackSerializerHelper.GetArrayHeader(unpacker);

            // Unpack the enabled value.
            value.Enabled = MsgPackSerializerHelper.ReadBool(unpacker);

            // Unpack the command value.
            value.Command = MsgPackSerializerHelper.ReadUInt32(unpacker);

            // Unpack the mask value.
            value.Mask = MsgPackSerializerHelper.ReadUInt32(unpacker);

            // Unpack the good value.
            value.GoodValue = MsgPackSerializerHelper.ReadUInt32(unpacker);

            // Unpack the period value.
            value.Period = MsgPackSerializerHelper.ReadInt32(unpacker);

            // Unpack the minimum consecutive errors value.
            value.MinConsecutiveErrors = MsgPackSerializerHelper.ReadInt32(unpacker);

            // Unpack the continue onerror value.
            value.ContinueOnError = MsgPackSerializerHelper.ReadBool(unpacker);

            // Unpack scan head axes array.
            uint arrayLength = MsgPackSerializerHelper.ReadArrayHeader(unpacker);
            // ScanHeadAxes has a fixed length set by the constructor; more incoming entries than
            // that fail, fewer leave the rest unchanged.
            if (arrayLength > value.ScanHeadAxes.Length)
                throw new SerializationException("Deserialization failed.");
            for (int i = 0; i < arrayLength; i++)
                value.ScanHeadAxes[i] = (Axes)MsgPackSerializerHelper.ReadInt32(unpacker);

            return value;
        }
    }
}

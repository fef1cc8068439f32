using System.Runtime.Serialization;

using MsgPack;
using MsgPack.Serialization;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    /// <summary>
    /// Newer monitoring layout: thirteen elements, starting with the config version and adding
    /// ping-pong plus a second command, mask and good value. Used for supported versions above 4.
    /// </summary>
    public class CustomScannerMonitoringConfigSerializer2 : CustomSerializer<ScannerMonitoringConfig>
    {
        public CustomScannerMonitoringConfigSerializer2(SerializationContext serializationContext) : base(serializationContext)
        {
        }

        protected override void PackToCore(Packer packer, ScannerMonitoringConfig value)
        {
            // Thirteen value array: config version, monitoring settings, and scan head axes.
            packer.PackArrayHeader(13);

            // Pack the config version.
            packer.Pack(((ConfigBase)value).ConfigVersion);

            // Pack the enabled value.
            packer.Pack(value.Enabled);

            // Pack the ping pong enabled value.
            packer.Pack(value.UsePingPong);

            // Pack the command value.
            packer.Pack(value.Command);

            // Pack the mask value.
            packer.Pack(value.Mask);

            // Pack the good value.
            packer.Pack(value.GoodValue);

            // Pack the command 1 value.
            packer.Pack(value.Command1);

            // Pack the mask 1 value.
            packer.Pack(value.Mask1);

            // Pack the good value 1.
            packer.Pack(value.GoodValue1);

            // Pack the period value.
            packer.Pack(value.Period);

            // Pack the minimum consecutive errors value.
            packer.Pack(value.MinConsecutiveErrors);

            // Pack the continue on error value.
            packer.Pack(value.ContinueOnError);

            // Pack scan head axes array.
            packer.PackArrayHeader(value.ScanHeadAxes.Length);
            // Axes travel as plain integers, and the reader casts them back to Axes without range
            // checks.
            for (int i = 0; i < value.ScanHeadAxes.Length; i++)
                packer.Pack((int)value.ScanHeadAxes[i]);
        }

        protected override ScannerMonitoringConfig UnpackFromCore(Unpacker unpacker)
        {
            // Create scanner monitoring object.
            ScannerMonitoringConfig value = new ScannerMonitoringConfig();

            // Get the array header length.
            MsgPackSerializerHelper.GetArrayHeader(unpacker);

            // Set and verify the version number.
            MsgPackSerializerHelper.SetAndVerifyConfigVersion(value, MsgPackSerializerHelper.ReadInt32(unpacker));

            // Unpack the enabled value.
            value.Enabled = MsgPackSerializerHelper.ReadBool(unpacker);

            // Unpack the ping pong enabled value.
            value.UsePingPong = MsgPackSerializerHelper.ReadBool(unpacker);

            // Unpack the command value.
            value.Command = MsgPackSerializerHelper.ReadUInt32(unpacker);

            // Unpack the mask value.
            value.Mask = MsgPackSerializerHelper.ReadUInt32(unpacker);

            // Unpack the good value.
            value.GoodValue = MsgPackSerializerHelper.ReadUInt32(unpacker);

            // Unpack the command 1 value.
            value.Command1 = MsgPackSerializerHelper.ReadUInt32(unpacker);

            // Unpack the mask 1 value.
            value.Mask1 = MsgPackSerializerHelper.ReadUInt32(unpacker);

            // Unpack the good value 1.
            value.GoodValue1 = MsgPackSerializerHelper.ReadUInt32(unpacker);

            // Unpack the period value.
            value.Period = MsgPackSerializerHelper.ReadInt32(unpacker);

            // Unpack the minimum consecutive errors value.
            value.MinConsecutiveErrors = MsgPackSerializerHelper.ReadInt32(unpacker);

            // Unpack the continue onerror value.
            value.ContinueOnError = MsgPackSerializerHelper.ReadBool(unpacker);

            // Unpack scan head axes array.
            uint arrayLength = MsgPackSerializerHelper.ReadArrayHeader(unpacker);
            // Same bound as the older layout: at most ScanHeadAxes.Length entries are accepted,
            // fewer leave the trailing defaults in place.
            if (arrayLength > value.ScanHeadAxes.Length)
                throw new SerializationException("Deserialization failed.");
            for (int i = 0; i < arrayLength; i++)
                value.ScanHeadAxes[i] = (Axes)MsgPackSerializerHelper.ReadInt32(unpacker);

            return value;
        }
    }
}

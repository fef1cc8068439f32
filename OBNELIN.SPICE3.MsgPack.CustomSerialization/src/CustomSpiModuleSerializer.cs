/*
 * Writes and reads an SpiModule as a ten-element MsgPack array: the config version, then nine
 * module settings in a fixed order. Enum fields travel as Int32 and are cast back when read.
 * BitsPerWord is read as UInt16, and the delays and the clock period as doubles. The order in
 * PackToCore and UnpackFromCore must therefore stay identical.
 */
using MsgPack;
using MsgPack.Serialization;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    public class CustomSpiModuleSerializer : CustomSerializer<SpiModule>
    {
        public CustomSpiModuleSerializer(SerializationContext serializationContext) : base(serializationContext)
        {
        }

        protected override void PackToCore(Packer packer, SpiModule value)
        {
            // Ten value array total: the config version and nine module values.
            packer.PackArrayHeader(10);

            // Same format as ConfigBase object.
            packer.Pack(((ConfigBase)value).ConfigVersion);
            packer.Pack(value.Enabled);
            // Enums are packed as plain int values so UnpackFromCore can read them back with
            // ReadInt32 and a cast.
            packer.Pack((int)value.SpiSyncMode);
            packer.Pack((int)value.BitOrder);
            packer.Pack(value.BitsPerWord);
            packer.Pack(value.PreDelay);
            packer.Pack(value.PostDelay);
            packer.Pack(value.FrameDelay);
            packer.Pack((int)value.OutputSource);
            packer.Pack(value.ClockPeriod);
        }

        protected override SpiModule UnpackFromCore(Unpacker unpacker)
        {
            // Create the function return
            SpiModule value = new SpiModule();

            // Get outer array
            MsgPackSerializerHelper.GetArrayHeader(unpacker);

            // Set and verify version
            MsgPackSerializerHelper.SetAndVerifyConfigVersion(value, MsgPackSerializerHelper.ReadInt32(unpacker));

            // Read
            value.Enabled = MsgPackSerializerHelper.ReadBool(unpacker);
            // The casts do not check the number, so an int that matches no defined enum member is
            // kept as it is.
            value.SpiSyncMode = (SyncMode)MsgPackSerializerHelper.ReadInt32(unpacker);
            value.BitOrder = (Order)MsgPackSerializerHelper.ReadInt32(unpacker);
            value.BitsPerWord = MsgPackSerializerHelper.ReadUInt16(unpacker);
            value.PreDelay = MsgPackSerializerHelper.ReadDouble(unpacker);
            value.PostDelay = MsgPackSerializerHelper.ReadDouble(unpacker);
            value.FrameDelay = MsgPackSerializerHelper.ReadDouble(unpacker);
            value.OutputSource = (DataSource)MsgPackSerializerHelper.ReadInt32(unpacker);
            value.ClockPeriod = MsgPackSerializerHelper.ReadDouble(unpacker);

            return value;
        }
    }
}

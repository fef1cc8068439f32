/*
 * Packs and unpacks SkyWritingSettings as a flat MsgPack array whose layout depends on the config
 * version from GetSupportedConfigVersion. Version 4 and later insert MergedExtensionsMaxCoH right
 * after MinCoH. Both directions use the same field order, so a field that is added or moved must
 * be changed in PackToCore and UnpackFromCore together.
 */
using MsgPack;
using MsgPack.Serialization;

using OBNELIN.MsgPack.Rpc;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    public class CustomSkyWritingSettingsSerializer : CustomConfigSerializer<SkyWritingSettings>
    {
        public CustomSkyWritingSettingsSerializer(SerializationContext serializationContext, OBNELIN.MsgPack.Rpc.Rpc rpc) : base(serializationContext, rpc)
        {
        }

        protected override void PackToCore(Packer packer, SkyWritingSettings value)
        {
            // The version comes from the base class for this object and is written instead of the
            // object's own ConfigVersion. For example, 4 gives nine elements (version, Mode,
            // MinCoH, MergedExtensionsMaxCoH and the five delays and times), while 3 gives eight.
            int version = GetSupportedConfigVersion(value);

            // Base + skywriting version-specific data
            if (version < 4)
                packer.PackArrayHeader(8);
            else
                packer.PackArrayHeader(9);

            // Pack the supported config version and the settings.
            packer.Pack(version);
            packer.Pack(value.Mode, SerializationContext);
            packer.Pack(value.MinCoH);

            // Add version 4 data (preserves backwards compatiblity when not present)
            if (version >= 4)
                packer.Pack(value.MergedExtensionsMaxCoH);

            packer.Pack(value.AccelerationDelay);
            packer.Pack(value.DecelerationDelay);
            packer.Pack(value.ExtensionTime);
            packer.Pack(value.LaserOnDelay);
            packer.Pack(value.LaserOffDelay);
        }

        protected override SkyWritingSettings UnpackFromCore(Unpacker unpacker)
        {
            SkyWritingSettings value = new SkyWritingSettings();
            // The layout that is read depends on the locally supported version, not on the skipped
            // version element or the header length, so both ends must agree on it.
            int version = GetSupportedConfigVersion(value);

            // Get the outer array header length.
            MsgPackSerializerHelper.GetArrayHeader(unpacker);

            // Skip the config version
            unpacker.Read();
            
            // Read the config 
            value.Mode = (SkyWritingMode)MsgPackSerializerHelper.ReadInt32(unpacker);
            value.MinCoH = MsgPackSerializerHelper.ReadDouble(unpacker);

            // Only read V4+ data when the supported version includes it (preserves backwards compatibility)
            if (version >= 4)
                value.MergedExtensionsMaxCoH = MsgPackSerializerHelper.ReadDouble(unpacker);
                        
            value.AccelerationDelay = MsgPackSerializerHelper.ReadDouble(unpacker);
            value.DecelerationDelay = MsgPackSerializerHelper.ReadDouble(unpacker);
            value.ExtensionTime = MsgPackSerializerHelper.ReadDouble(unpacker);
            value.LaserOnDelay = MsgPackSerializerHelper.ReadDouble(unpacker);
            value.LaserOffDelay = MsgPackSerializerHelper.ReadDouble(unpacker);
            
            return value;
        }
    }
}

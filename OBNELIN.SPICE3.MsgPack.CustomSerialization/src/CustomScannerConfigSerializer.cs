using System.Runtime.Serialization;

using MsgPack;
using MsgPack.Serialization;

using OBNELIN.MsgPack.Rpc;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    /// <summary>
    /// Serializes a scanner configuration as a six-element array: version, field size, max
    /// magnification, scan head delay, head format and the heads array.
    /// </summary>
    public class CustomScannerConfigSerializer : CustomConfigSerializer<ScannerConfig>
    {
        private readonly MessagePackSerializer<ScanHeadConfig> _scSerializer;
        private readonly MessagePackSerializer<Point3D> _p3dSerializer;

        public CustomScannerConfigSerializer(SerializationContext serializationContext, OBNELIN.MsgPack.Rpc.Rpc rpc) : base(serializationContext, rpc)
        {
            _p3dSerializer = serializationContext.Serializers.Get<Point3D>(serializationContext);
            _scSerializer = serializationContext.Serializers.Get<ScanHeadConfig>(serializationContext);
        }

        protected override void PackToCore(Packer packer, ScannerConfig value)
        {
            // Six value array total: config version and five config values.
            packer.PackArrayHeader(6);

            // Same format as ConfigBase object.
            packer.Pack(((ConfigBase)value).ConfigVersion);

            // Pack field size
            _p3dSerializer.PackTo(packer, value.FieldSize);

            // Pack max magnification.
            packer.Pack(value.MaxMagnification);

            // Pack scanhead delay.
            packer.Pack(value.ScanHeadDelay);

            // Pack scan head format.
            packer.Pack(value.HeadFormat, SerializationContext);
            
            // Pack head array.
            packer.PackArray(value.Heads, SerializationContext);
        }

        protected override ScannerConfig UnpackFromCore(Unpacker unpacker)
        {
            // Create the function return object.
            ScannerConfig value = new ScannerConfig();

            // Get the array header length.
            MsgPackSerializerHelper.GetArrayHeader(unpacker);

            // Unpacker version number.
            int version = MsgPackSerializerHelper.ReadInt32(unpacker);

            // Set and verify the version number.
            MsgPackSerializerHelper.SetAndVerifyConfigVersion(value, version);

            // Unpack field size
            unpacker.Read();
            value.FieldSize = _p3dSerializer.UnpackFrom(unpacker);

            // Read max magnification value.
            value.MaxMagnification = MsgPackSerializerHelper.ReadDouble(unpacker);

            // Read scanhead delay value.
            value.ScanHeadDelay = MsgPackSerializerHelper.ReadDouble(unpacker);

            // Read format
            value.HeadFormat = (ScanHeadFormat)MsgPackSerializerHelper.ReadInt32(unpacker);

            // Unpack head array.
            uint headArrayCount = MsgPackSerializerHelper.ReadArrayHeader(unpacker);
            // Heads is a fixed-size array created by ScannerConfig; a longer incoming array is
            // rejected, while a shorter one leaves the trailing heads at their defaults.
            if (headArrayCount > value.Heads.Length)
                throw new SerializationException("Deserialization failed.");
            for (int i = 0; i < headArrayCount; i++)
            {
                unpacker.Read();
                // Each head is read by the registered ScanHeadConfig serializer, so the head
                // layout follows CustomScanHeadConfigSerializer.
                value.Heads[i] = _scSerializer.UnpackFrom(unpacker);
            }

            return value;
        }
    }
}

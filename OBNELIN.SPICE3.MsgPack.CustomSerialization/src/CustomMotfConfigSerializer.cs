/*
 * Converts a MotfConfig to and from a fixed-order MessagePack array whose layout depends on a
 * config version obtained from the base class. Nested sources and 3D points go through serializers
 * fetched from the shared serialization context, and unpacking reads the elements in the exact
 * order packing writes them.
 */
using MsgPack;
using MsgPack.Serialization;
using OBNELIN.MsgPack.Rpc;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    public class CustomMotfConfigSerializer : CustomConfigSerializer<MotfConfig>
    {
        private readonly MessagePackSerializer<Point3D> _p3dSerializer;
        private readonly MessagePackSerializer<MotfSource> _meSerializer;

        public CustomMotfConfigSerializer(SerializationContext serializationContext, Rpc rpc)
            : base(serializationContext, rpc)
        {
            _p3dSerializer = serializationContext.Serializers.Get<Point3D>(serializationContext);
            _meSerializer = serializationContext.Serializers.Get<MotfSource>(serializationContext);
        }

        protected override void PackToCore(Packer packer, MotfConfig value)
        {
            int version = GetSupportedConfigVersion(value);

            // Version 8 or lower gives 13 elements and writes the literal 8 as the first one;
            // version 9 and above gives 14, writing ConfigVersion first and OperatingMode last.
            packer.PackArrayHeader(version <= 8 ? 13 : 14);
            packer.Pack(version >= 9 ? value.ConfigVersion : 8);
            packer.Pack(value.MainSource, SerializationContext);
            packer.Pack(value.UseCompensation);
            packer.Pack(value.CompensationSource, SerializationContext);
            packer.Pack(value.EnableDebounce);
            packer.Pack(value.DebounceTime);
            packer.Pack(value.PartDistance);
            packer.Pack(value.ResponseTime);
            _p3dSerializer.PackTo(packer, value.MainDirection);
            _p3dSerializer.PackTo(packer, value.CompensationDirection);
            packer.Pack(value.EnableSuppression);
            packer.Pack(value.SuppressionDistance);
            _p3dSerializer.PackTo(packer, value.Offset);

            if (version >= 9)
            {
                packer.Pack(value.OperatingMode, SerializationContext);
            }
        }

        protected override MotfConfig UnpackFromCore(Unpacker unpacker)
        {
            var config = new MotfConfig();
            // Whether OperatingMode is read depends on the version for a freshly created config,
            // not on the version number read from the stream.
            int version = GetSupportedConfigVersion(config);

            unpacker.GetArrayHeader();
            // The stored version is verified before any field is assigned.
            config.SetAndVerifyConfigVersion(unpacker.ReadInt32());

            // Read() moves onto the nested array so the sub-serializer starts at its header; the
            // same step comes before each nested object below.
            unpacker.Read();
            config.MainSource = _meSerializer.UnpackFrom(unpacker);
            config.UseCompensation = unpacker.ReadBool();
            unpacker.Read();
            config.CompensationSource = _meSerializer.UnpackFrom(unpacker);
            config.EnableDebounce = unpacker.ReadBool();
            config.DebounceTime = unpacker.ReadDouble();
            config.PartDistance = unpacker.ReadDouble();
            config.ResponseTime = unpacker.ReadDouble();
            unpacker.Read();
            config.MainDirection = _p3dSerializer.UnpackFrom(unpacker);
            unpacker.Read();
            config.CompensationDirection = _p3dSerializer.UnpackFrom(unpacker);
            config.EnableSuppression = unpacker.ReadBool();
            config.SuppressionDistance = unpacker.ReadDouble();
            unpacker.Read();
            config.Offset = _p3dSerializer.UnpackFrom(unpacker);

            if (version >= 9)
            {
                // The mode arrives as a raw Int32 and is cast without checking that it names a
                // defined member.
                config.OperatingMode = (MotfOperatingMode)unpacker.ReadInt32();
            }

            return config;
        }
    }
}

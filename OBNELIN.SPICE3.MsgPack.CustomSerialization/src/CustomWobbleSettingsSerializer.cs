/*
 * Writes and reads WobbleSettings as a four-element MessagePack array: the config version, then
 * amplitude, frequency and phase as Point2D values. Each point goes through the Point2D serializer
 * taken from the shared context, so that serializer alone decides the points' inner layout.
 */
using MsgPack;
using MsgPack.Serialization;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    public class CustomWobbleSettingsSerializer : CustomSerializer<WobbleSettings>
    {
        private readonly MessagePackSerializer<Point2D> _p2dSerializer;

        public CustomWobbleSettingsSerializer(SerializationContext serializationContext)
            : base(serializationContext)
        {
            _p2dSerializer = serializationContext.Serializers.Get<Point2D>(serializationContext);
        }

        protected override void PackToCore(Packer packer, WobbleSettings value)
        {
            packer.PackArrayHeader(4);
            packer.Pack(value.ConfigVersion);
            _p2dSerializer.PackTo(packer, value.Amplitude);
            _p2dSerializer.PackTo(packer, value.Frequency);
            _p2dSerializer.PackTo(packer, value.Phase);
        }

        protected override WobbleSettings UnpackFromCore(Unpacker unpacker)
        {
            var result = new WobbleSettings();
            MsgPackSerializerHelper.GetArrayHeader(unpacker);
            MsgPackSerializerHelper.SetAndVerifyConfigVersion(result, MsgPackSerializerHelper.ReadInt32(unpacker));
            // Each Read() moves the unpacker onto the next array element before the Point2D
            // serializer unpacks it, and the three reads follow the order in which PackToCore
            // writes the points.
            unpacker.Read();
            result.Amplitude = _p2dSerializer.UnpackFrom(unpacker);
            unpacker.Read();
            result.Frequency = _p2dSerializer.UnpackFrom(unpacker);
            unpacker.Read();
            result.Phase = _p2dSerializer.UnpackFrom(unpacker);

            return result;
        }
    }
}

/*
 * Writes an EventConfig as a two-element array of its version and a map from EventType to
 * EventStatus, and reads it back. Each map value is handed to the EventStatus serializer taken
 * from the context.
 */
using MsgPack;
using MsgPack.Serialization;
using OBNELIN.MsgPack.Rpc;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    public class CustomEventConfigSerializer : CustomConfigSerializer<EventConfig>
    {
        private readonly MessagePackSerializer<EventStatus> _esSerializer;
        
        public CustomEventConfigSerializer(SerializationContext serializationContext, Rpc rpc) : base(serializationContext, rpc)
        {
            _esSerializer = serializationContext.Serializers.Get<EventStatus>(serializationContext);
        }

        protected override void PackToCore(Packer packer, EventConfig value)
        {
            packer.PackArrayHeader(2);
            packer.Pack(value.ConfigVersion);
            // Keys are read back as integers, so this relies on the context packing EventType as
            // its numeric value.
            packer.PackDictionary(value.EventSettings, SerializationContext);
        }

        protected override EventConfig UnpackFromCore(Unpacker unpacker)
        {
            var value = new EventConfig();
            // Clears any entries a new EventConfig starts with, so only keys from the stream
            // remain.
            value.EventSettings.Clear();
            MsgPackSerializerHelper.GetArrayHeader(unpacker);
            // Writes the stream's version into the instance through reflection and runs its
            // version check before any entries are read.
            MsgPackSerializerHelper.SetAndVerifyConfigVersion(value, MsgPackSerializerHelper.ReadInt32(unpacker));
            var count = MsgPackSerializerHelper.ReadMapHeader(unpacker);
            for (var i = 0; i < count; i++)
            {
                // ReSharper disable once NotAccessedVariable
                var data = unpacker.Read();
                // The key datum was just read, and its integer value becomes the EventType.
                var key = (EventType)unpacker.LastReadData.AsInt32();
                // ReSharper disable once NotAccessedVariable
                data = unpacker.Read();
                // The preceding Read moved onto the value's first datum, which is where UnpackFrom
                // expects to start.
                value.EventSettings.Add(key, _esSerializer.UnpackFrom(unpacker));
            }
            return value;
        }
    }
}

using MsgPack;
using MsgPack.Serialization;

using OBNELIN.SPICE3.Utils;
using OBNELIN.MsgPack.Rpc;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    /// <summary>
    /// Serializes the trace buffer configuration: version, then one [version, register] pair per
    /// event group. Power events appear only when the supported version is at least 6.
    /// </summary>
    public class CustomTraceBufferConfigSerializer : CustomConfigSerializer<TraceBufferConfig>
    {
        private readonly MessagePackSerializer<TraceBufferConfig0> _t0Serializer;
        private readonly MessagePackSerializer<TraceBufferConfig1> _t1Serializer;
        private readonly MessagePackSerializer<TraceBufferConfig2> _t2Serializer;
        private readonly MessagePackSerializer<TraceBufferConfig3> _t3Serializer;

        public CustomTraceBufferConfigSerializer(SerializationContext serializationContext, OBNELIN.MsgPack.Rpc.Rpc rpc) : base(serializationContext, rpc)
        {
            _t0Serializer = serializationContext.Serializers.Get<TraceBufferConfig0>(serializationContext);
            _t1Serializer = serializationContext.Serializers.Get<TraceBufferConfig1>(serializationContext);
            _t2Serializer = serializationContext.Serializers.Get<TraceBufferConfig2>(serializationContext);
            _t3Serializer = serializationContext.Serializers.Get<TraceBufferConfig3>(serializationContext);
        }

        protected override void PackToCore(Packer packer, TraceBufferConfig value)
        {
            // The header count and the presence of PowerEvents must agree; for example, version 5
            // gives 4 elements and version 6 gives 5.
            int version = GetSupportedConfigVersion(value);

            // Five value array total for V6+ (four for earlier versions): config version, the IO events, the position events, power events (V6+ only), and control events.
            packer.PackArrayHeader(version >= 6 ? 5 : 4);

            // Pack the version number.
            packer.Pack(((ConfigBase)value).ConfigVersion);

            // Pack the TraceBufferConfig0 object.
            _t0Serializer.PackTo(packer, value.IOEvents);

            // Pack the TraceBufferConfig1 object.
            _t1Serializer.PackTo(packer, value.PositionEvents);

            // Pack the TraceBufferConfig2 object (V6+ only).
            if (version >= 6)
                _t2Serializer.PackTo(packer, value.PowerEvents);

            // Pack the TraceBufferConfig3 object.
            _t3Serializer.PackTo(packer, value.ControlEvents);
        }

        protected override TraceBufferConfig UnpackFromCore(Unpacker unpacker)
        {
            // Create the function return object.
            TraceBufferConfig value = new TraceBufferConfig();
            // Each sub-config's [version, register] pair is read inline because the
            // sub-serializers cannot unpack.
            int version = GetSupportedConfigVersion(value);

            // Get the array header length.
            MsgPackSerializerHelper.GetArrayHeader(unpacker);

            // Skip the config version.
            unpacker.Read();

            // Get subarray length
            MsgPackSerializerHelper.ReadArrayHeader(unpacker);

            // Verify the valid config version.
            MsgPackSerializerHelper.SetAndVerifyConfigVersion(value.IOEvents, MsgPackSerializerHelper.ReadInt32(unpacker));

            // Assign constituents
            value.IOEvents = TraceBufferConfig0.FromRegValue(MsgPackSerializerHelper.ReadUInt32(unpacker));

            // Get subarray length
            MsgPackSerializerHelper.ReadArrayHeader(unpacker);

            // Verify the valid config version.
            MsgPackSerializerHelper.SetAndVerifyConfigVersion(value.PositionEvents, MsgPackSerializerHelper.ReadInt32(unpacker));

            // FromRegValue replaces the object whose version was just checked, so the checked
            // version lives only on the discarded instance.
            value.PositionEvents = TraceBufferConfig1.FromRegValue(MsgPackSerializerHelper.ReadUInt32(unpacker));

            // Below version 6 there is no power group in the message, and PowerEvents keeps its
            // default.
            if (version >= 6)
            {
                // Get subarray length (V6+ only)
                MsgPackSerializerHelper.ReadArrayHeader(unpacker);

                // Verify the valid config version.
                MsgPackSerializerHelper.SetAndVerifyConfigVersion(value.PowerEvents, MsgPackSerializerHelper.ReadInt32(unpacker));

                value.PowerEvents = TraceBufferConfig2.FromRegValue(MsgPackSerializerHelper.ReadUInt32(unpacker));
            }

            // Get subarray length
            MsgPackSerializerHelper.ReadArrayHeader(unpacker);

            // Verify the valid config version.
            MsgPackSerializerHelper.SetAndVerifyConfigVersion(value.ControlEvents, MsgPackSerializerHelper.ReadInt32(unpacker));

            value.ControlEvents = TraceBufferConfig3.FromRegValue(MsgPackSerializerHelper.ReadUInt32(unpacker));

            return value;
        }
    }
}

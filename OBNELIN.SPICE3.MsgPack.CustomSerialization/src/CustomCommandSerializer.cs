/*
 * Encodes a Command as one flat MessagePack array: the command code, a word holding both parameter
 * counts, the double parameters, the long parameters and at most one nested payload. The payload
 * is written by the bitmap, point-and-shoot or Transform3D serializer, or as an array of doubles.
 * Reading walks the same order, takes the two counts from the count word, and treats any array
 * element left over as the payload. On write the payload kind comes from the command's flags and
 * runtime type, but on read it comes from CmdCode alone, so the two must agree for a command to
 * round-trip. The sub-serializers sit in static fields, which each new instance overwrites.
 */
using System.Collections.Generic;
using MsgPack;
using MsgPack.Serialization;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    public class CustomCommandSerializer : MessagePackSerializer<Command>
    {
        private static MessagePackSerializer<Transform3D> _t3dSerializer;
        private static MessagePackSerializer<BitmapCommand> _bcSerializer;
        private static MessagePackSerializer<PointAndShootCommand> _pasSerializer;

        public CustomCommandSerializer() : this(SerializationContext.Default) { }

        public CustomCommandSerializer(SerializationContext serializationContext)
            : base(serializationContext)
        {
            _t3dSerializer = serializationContext.Serializers.Get<Transform3D>(serializationContext);
            _bcSerializer = serializationContext.Serializers.Get<BitmapCommand>(serializationContext);
            _pasSerializer = serializationContext.Serializers.Get<PointAndShootCommand>(serializationContext);
        }

        protected override void PackToCore(Packer packer, Command value)
        {
            int itemCount = 2; // CmdCode and indexes
            // At most one payload is written, so the count grows by one at most.
            if (value.IsBitmapCommand || value.IsTransformation || value.IsOnOffPattern)
                itemCount++; // a command
            // The header counts every element that follows; for example, DIndex 2 and IIndex 1
            // with a transform gives 3 + 2 + 1 = 6.
            packer.PackArrayHeader(itemCount + value.DIndex + value.IIndex);
            packer.Pack((int)value.CmdCode);
            // IIndex goes in the high bits and DIndex in the low four; for example, DIndex 2 and
            // IIndex 3 give (3 << 4) | 2 = 50.
            packer.Pack((uint)((value.IIndex << 4) | value.DIndex));
            var d = 0.0;
            for (int l = 0; l < value.DIndex; l++)
            {
                // The type of the out variable selects which parameter list Get reads from.
                value.Get(l, out d);
                packer.Pack(d);
            }
            var i = 0L;
            for (int l = 0; l < value.IIndex; l++)
            {
                value.Get(l, out i);
                packer.Pack(i);
            }
            if (value.IsBitmapCommand)
            {
                // This is an exact type match, so a subclass of PointAndShootCommand goes through
                // the plain bitmap serializer.
                if (value.BitmapCmd.GetType() == typeof(PointAndShootCommand))
                    _pasSerializer.PackTo(packer, (PointAndShootCommand)value.BitmapCmd);
                else
                    _bcSerializer.PackTo(packer, value.BitmapCmd);
            }
            else if (value.IsTransformation)
                _t3dSerializer.PackTo(packer, value.TransformCmd);
            else if (value.IsOnOffPattern)
            {
                packer.PackArrayHeader(value.OnOffPattern.Length);
                foreach (double v in value.OnOffPattern)
                    packer.Pack(v);
            }
        }

        protected override Command UnpackFromCore(Unpacker unpacker)
        {
            uint itemCount = MsgPackSerializerHelper.GetArrayHeader(unpacker);
            // Reading must follow the written order: code, count word, doubles, then longs.
            Command t = new Command((CommandCode)MsgPackSerializerHelper.Read(unpacker).AsInt32());
            itemCount--;
            uint mix;
            unpacker.ReadUInt32(out mix);
            itemCount--;
            // Each count is recovered from four bits, so only counts from 0 to 15 come back
            // intact.
            int dIndex = (int)(mix) & 0xF;
            int iIndex = (int)(mix >> 4) & 0xF;
            for (int l = 0; l < dIndex; l++)
            {
                t.Add(MsgPackSerializerHelper.Read(unpacker).AsDouble());
                itemCount--;
            }
            for (int l = 0; l < iIndex; l++)
            {
                t.Add(MsgPackSerializerHelper.Read(unpacker).AsInt64());
                itemCount--;
            }
            // Any element left after the counted parameters is the payload.
            if (itemCount > 0)
            {
                unpacker.Read();
                if (t.CmdCode == CommandCode.TRANSFORM_3D)
                    t.TransformCmd = _t3dSerializer.UnpackFrom(unpacker);
                else if (t.CmdCode == CommandCode.ONOFF_PATTERN)
                {
                    uint vCount = MsgPackSerializerHelper.GetArrayHeader(unpacker);
                    var pattern = new List<double>();
                    for (uint i = 0; i < vCount; i++)
                        pattern.Add(MsgPackSerializerHelper.Read(unpacker).AsDouble());
                    t.OnOffPattern = pattern.ToArray();
                }
                else if (t.CmdCode < CommandCode.CPBW8)
                    t.BitmapCmd = _bcSerializer.UnpackFrom(unpacker);
                else
                    t.BitmapCmd = (BitmapCommand)_pasSerializer.UnpackFrom(unpacker);
            }
            return t;
        }
    }
}

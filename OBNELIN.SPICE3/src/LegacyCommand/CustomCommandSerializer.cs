/*
 * Rebuilds one legacy Command from a MessagePack array: element count, command code, a packed word
 * of value counts, the double and integer values, and at most one trailing payload whose kind
 * depends on the command code. Nested payloads go to the serializers for transforms, bitmaps,
 * point-and-shoot data and integer points, which the constructor fetches from the same
 * serialization context. A running count of remaining elements decides whether the trailing
 * payload is present. Packing is unsupported.
 */
using System;
using System.Collections.Generic;
using OBNELIN.SPICE3.Utils;
using MsgPack;
using MsgPack.Serialization;

namespace OBNELIN.SPICE3.LegacyCommand
{
    class CustomCommandSerializer : MessagePackSerializer<Command>
    {
        private static MessagePackSerializer<Transform3D> _t3dSerializer;
        private static MessagePackSerializer<BitmapCommand> _bcSerializer;
        private static MessagePackSerializer<PointAndShootCommand> _pasSerializer;
        private static MessagePackSerializer<Point3DInt> _p3diSerializer;

        public CustomCommandSerializer()
            : this(SerializationContext.Default)
        {
        }

        public CustomCommandSerializer(SerializationContext serializationContext) : base(serializationContext)
        {
            _t3dSerializer = serializationContext.Serializers.Get<Transform3D>(serializationContext);
            _bcSerializer = serializationContext.Serializers.Get<BitmapCommand>(serializationContext);
            _pasSerializer = serializationContext.Serializers.Get<PointAndShootCommand>(serializationContext);
            _p3diSerializer = serializationContext.Serializers.Get<Point3DInt>(serializationContext);
        }

        protected override void PackToCore(Packer packer, Command value)
        {
            throw new NotImplementedException("Serializing legacy lists is not supported!");
        }

        /// <summary>
        /// count starts at the array length the caller has already read and drops by one for each
        /// element consumed. If it reaches zero after the values, no payload follows.
        /// </summary>
        protected override Command UnpackFromCore(Unpacker unpacker)
        {
            uint count = unpacker.LastReadData.AsUInt32();
            unpacker.Read();

            Command tmp = new Command((CommandCode)unpacker.LastReadData.AsInt32());
            count--;

            uint valueCountIndex;
            unpacker.ReadUInt32(out valueCountIndex);
            count--;

            // The low nibble gives the number of doubles and the next nibble the number of
            // integers, and the doubles come first in the stream. For example, 0x21 reads one
            // double and then two integers. Each count is capped at 15 by the mask.
            for (int i = 0; i < (valueCountIndex & 0xF); i++)
            {
                unpacker.Read();
                tmp.Add(unpacker.LastReadData.AsDouble());
                count--;
            }

            for (int i = 0; i < ((valueCountIndex >> 4) & 0xF); i++)
            {
                unpacker.Read();
                tmp.Add(unpacker.LastReadData.AsInt64());
                count--;
            }

            // count is unsigned, so if the nibbles announce more values than the array length
            // allows, it wraps to a large number instead of reaching zero, and the payload read
            // below is attempted.
            if (count == 0)
                return tmp;

            // This Read moves onto the payload. For the array payloads, LastReadData then holds
            // the element count that the pattern and micro-vector branches use.
            unpacker.Read();
            // The two exact code tests come before the numeric range tests, so these codes take
            // their own branches regardless of where they fall in the enum.
            if (tmp.CmdCode == CommandCode.TRANSFORMATION)
            {
                tmp.TransformCmd = _t3dSerializer.UnpackFrom(unpacker);
            }
            else if (tmp.CmdCode == CommandCode.DASHED_LINE_PATTERN)
            {
                uint arrayLength = unpacker.LastReadData.AsUInt32();
                List<double> pattern = new List<double>();
                for (uint i = 0; i < arrayLength; i++)
                {
                    // ReadNext advances to each pattern entry and raises SerializationException if
                    // the stream ends early.
                    ReadNext(unpacker);
                    pattern.Add(unpacker.LastReadData.AsDouble());
                }
                tmp.OnOffPattern = pattern.ToArray();
            }
            else if ((int)tmp.CmdCode < (int)CommandCode.END_OF_MARK_BMP_COMMANDS) // Marcs
            {
                // Codes below END_OF_MARK_BMP_COMMANDS read a bitmap payload. Codes from that
                // marker up to END_OF_MARK_PAS_COMMANDS take the next branch and read a
                // point-and-shoot payload. Both tests depend on the enum's numeric order.
                tmp.BitmapCmd = _bcSerializer.UnpackFrom(unpacker);
            }
            else if ((int)tmp.CmdCode < (int)CommandCode.END_OF_MARK_PAS_COMMANDS) // PASMarcs
            {
                tmp.BitmapCmd = _pasSerializer.UnpackFrom(unpacker);
            }
            else if (tmp.IsSerialPortCommand)
            {
                byte[] message;
                unpacker.ReadBinary(out message);
                // The message is copied into a freshly allocated array of the same length. The two
                // verify-response codes carry a second binary value holding the expected response.
                tmp.SPMessage = new byte[message.Length];
                Buffer.BlockCopy(message, 0, tmp.SPMessage, 0, message.Length);

                if (tmp.CmdCode == CommandCode.SERIAL_PORT_VERIFY_RESPONSE || tmp.CmdCode == CommandCode.SERIAL_PORT_VERIFY_RESPONSE_LINE)
                {
                    unpacker.ReadBinary(out message);
                    tmp.SPGoodResponse = new byte[message.Length];
                    Buffer.BlockCopy(message, 0, tmp.SPGoodResponse, 0, message.Length);
                }
            }
            else if (tmp.IsMicroVectorCommand)
            {
                uint arrayLength = unpacker.LastReadData.AsUInt32();
                List<Point3DInt> positions = new List<Point3DInt>();
                for (uint i = 0; i < arrayLength; i++)
                {
                    // ReadNext moves to each point before the point serializer reads its three
                    // coordinates, and a truncated stream raises SerializationException.
                    ReadNext(unpacker);
                    positions.Add(_p3diSerializer.UnpackFrom(unpacker));
                }
                tmp.BitPositions = positions.ToArray();
            }
        
            // If the code matches none of the branches, the payload element read above is consumed
            // and ignored.
            return tmp;
        }

        /// <summary>
        /// Wraps Unpacker.Read so that running out of input throws SerializationException instead
        /// of leaving LastReadData holding the previous value.
        /// </summary>
        private static void ReadNext(Unpacker unpacker)
        {
            if (!unpacker.Read())
                throw new System.Runtime.Serialization.SerializationException("Unexpected end of stream.");
        }
    }
}

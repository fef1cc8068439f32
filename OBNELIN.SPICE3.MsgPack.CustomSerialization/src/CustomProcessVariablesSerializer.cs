using MsgPack;
using MsgPack.Serialization;
using OBNELIN.MsgPack.Rpc;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    /// <summary>
    /// Represents the custom serializer for <see cref="ProcessVariables"/> class.
    /// <para>
    /// Serialization of the inner class <see cref="WobbleSettings"/> is done automatically in a chain
    /// from the .NET serializer.
    /// </para>
    /// </summary>
    public class CustomProcessVariablesSerializer : CustomConfigSerializer<ProcessVariables>
    {
        /// <summary>
        /// Contains the serializer for <see cref="Point3D"/> used for
        /// serialization of <see cref="ProcessVariables.HeadingScale"/>.
        /// </summary>
        private readonly MessagePackSerializer<Point3D> _p3dSerializer;

        /// <summary>
        /// Contains the serializer for <see cref="Transform3D"/> used for
        /// serialization of <see cref="ProcessVariables.Transformation"/>.
        /// </summary>
        private readonly MessagePackSerializer<Transform3D> _t3dSerializer;

        /// <summary>
        /// Contains the serializer for <see cref="WobbleSettings"/> used for
        /// serialization of <see cref="ProcessVariables.Wobble"/>.
        /// </summary>
        private readonly MessagePackSerializer<WobbleSettings> _wobbleSerializer;

        /// <summary>
        /// Contains the serializer for <see cref="SkyWritingSettings"/> used for
        /// serialization of <see cref="ProcessVariables.SkyWriting"/>.
        /// </summary>
        private readonly MessagePackSerializer<SkyWritingSettings> _skyWritingSerializer;

        /// <summary>
        /// Initializes a new instance of <see cref="CustomProcessVariablesSerializer"/> class.
        /// </summary>
        /// <param name="serializationContext">Used during serialization context, given from .NET deserializer.</param>
        /// <param name="rpc">The OBNELIN MsgPack rpc instance.</param>
        public CustomProcessVariablesSerializer(SerializationContext serializationContext, Rpc rpc)
            : base(serializationContext, rpc)
        {
            // Get required serializers
            _p3dSerializer = serializationContext.Serializers.Get<Point3D>(serializationContext);
            _t3dSerializer = serializationContext.Serializers.Get<Transform3D>(serializationContext);
            _wobbleSerializer = serializationContext.Serializers.Get<WobbleSettings>(serializationContext);
            _skyWritingSerializer = serializationContext.Serializers.Get<SkyWritingSettings>(serializationContext);
        }

        /// <summary>Pack the process variables object to stream.</summary>
        /// <param name="packer">The msgpack packer.</param>
        /// <param name="value">process variables object to serialize.</param>
        protected override void PackToCore(Packer packer, ProcessVariables value)
        {
            // The negotiated version controls which optional fields are written: TileOffset from
            // 16, Power1 from 17 and HeadingScale from 18.
            int version = GetSupportedConfigVersion(value);

            // Counts follow the optional fields: 24 below version 16, plus TileOffset at 16, plus
            // Power1 at 17, plus HeadingScale from 18 for 27.
            if (version < 16) packer.PackArrayHeader(24);
            else if (version == 16) packer.PackArrayHeader(25);
            else if (version == 17) packer.PackArrayHeader(26);
            else packer.PackArrayHeader(27);

            // Unlike the MotF serializer, the negotiated version is sent as the version value, so
            // the stated version always matches the layout.
            packer.Pack(version);
            packer.Pack(value.SpeedScale);
            packer.Pack(value.JumpSpeed);
            packer.Pack(value.JumpDelay);
            packer.Pack(value.EnableVariableJumpDelay);
            packer.Pack(value.MinJumpDelay);
            packer.Pack(value.JumpLengthLimit);
            packer.Pack(value.MarkSpeed);
            packer.Pack(value.MarkDelay);
            packer.Pack(value.MagnificationSpeed);
            packer.Pack(value.EnableVariablePolyDelay);
            packer.Pack(value.PolyDelay);
            packer.Pack(value.MaxDwellTime);
            packer.Pack(value.LmFrequency);
            packer.Pack(value.LmWidth);
            packer.Pack(value.Power);
            // Power1 must follow Power and come before HeadingScale; UnpackFromCore reads in the
            // same order.
            if (version >= 17)
            {
                packer.Pack(value.Power1);
            }
            if (version >= 18)
            {
                _p3dSerializer.PackTo(packer, value.HeadingScale);
            }
            packer.Pack(value.LaserOnDelay);
            packer.Pack(value.LaserOffDelay);
            _t3dSerializer.PackTo(packer, value.Transformation);
            // TileOffset is written after the transformation but before the pattern array; moving
            // it breaks decoding for peers at version 16 or higher.
            if (version >= 16) packer.Pack(value.TileOffset);
            
            // Pack array with OnOffPatterns, can be null or empty.
            if (value.OnOffPattern == null) packer.PackArrayHeader(0);
            else
            {
                // A null pattern is sent as an empty array, so after a round trip OnOffPattern is
                // an empty array and never null.
                packer.PackArrayHeader(value.OnOffPattern.Length);
                foreach (double oop in value.OnOffPattern) packer.Pack(oop);
            }

            packer.Pack(value.EnableDashedLine);
            packer.Pack(value.EvaluationLeadTime);
            _skyWritingSerializer.PackTo(packer, value.SkyWriting);
            _wobbleSerializer.PackTo(packer, value.Wobble);
        }

        /// <summary>Unpack a process variables object from stream.</summary>
        /// <param name="unpacker">The msgpack unpacker.</param>
        /// <returns>Deserialized process variables object.</returns>
        protected override ProcessVariables UnpackFromCore(Unpacker unpacker)
        {
            var value = new ProcessVariables();
            // The layout expected here is again set by the negotiated version, not by the version
            // value at the head of the stream.
            int version = GetSupportedConfigVersion(value);

            unpacker.GetArrayHeader();

            // The version value is skipped without verification because the optional fields are
            // chosen from the negotiated version instead.
            unpacker.Read();
            value.SpeedScale = unpacker.ReadDouble();
            value.JumpSpeed = unpacker.ReadDouble();
            value.JumpDelay = unpacker.ReadDouble();
            value.EnableVariableJumpDelay = unpacker.ReadBool();
            value.MinJumpDelay = unpacker.ReadDouble();
            value.JumpLengthLimit = unpacker.ReadDouble();
            value.MarkSpeed = unpacker.ReadDouble();
            value.MarkDelay = unpacker.ReadDouble();
            value.MagnificationSpeed = unpacker.ReadDouble();
            value.EnableVariablePolyDelay = unpacker.ReadBool();
            value.PolyDelay = unpacker.ReadDouble();
            value.MaxDwellTime = unpacker.ReadDouble();
            value.LmFrequency = unpacker.ReadDouble();
            value.LmWidth = unpacker.ReadDouble();
            // Power is read as a 16-bit unsigned integer; a larger value from the peer would fail
            // here.
            value.Power = unpacker.ReadUInt16();
            if (version >= 17)
            {
                value.Power1 = unpacker.ReadUInt16();
            }
            if (version >= 18)
            {
                // HeadingScale is a nested array, so Read steps onto it before the Point3D
                // serializer reads it.
                unpacker.Read();
                value.HeadingScale = _p3dSerializer.UnpackFrom(unpacker);
            }
            value.LaserOnDelay = unpacker.ReadDouble();
            value.LaserOffDelay = unpacker.ReadDouble();

            unpacker.Read();
            value.Transformation = _t3dSerializer.UnpackFrom(unpacker);
            if (version >= 16) value.TileOffset = unpacker.ReadDouble();

            uint length = unpacker.ReadArrayHeader();
            // The pattern length is taken from the stream; an empty array gives a zero-length
            // pattern.
            value.OnOffPattern = new double[length];
            for (uint i = 0; i < length; i++) value.OnOffPattern[i] = unpacker.ReadDouble();

            value.EnableDashedLine = unpacker.ReadBool();
            value.EvaluationLeadTime = unpacker.ReadDouble();

            // SkyWriting comes before Wobble, matching the pack order; both are nested objects
            // handled by their own serializers.
            unpacker.Read();
            value.SkyWriting = _skyWritingSerializer.UnpackFrom(unpacker);

            unpacker.Read();
            value.Wobble = _wobbleSerializer.UnpackFrom(unpacker);

            return value;
        }

    }
}

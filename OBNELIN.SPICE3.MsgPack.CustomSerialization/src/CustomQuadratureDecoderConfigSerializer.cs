using MsgPack;
using MsgPack.Serialization;
using OBNELIN.MsgPack.Rpc;
using System;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    /// <summary>
    /// Represents the custom serializer for <see cref="QuadratureDecoderConfig"/> class.
    /// </summary>
    public class CustomQuadratureDecoderConfigSerializer : CustomConfigSerializer<QuadratureDecoderConfig>
    {
        /// <summary>
        /// Contains the serializer for <see cref="QuadratureDecoderModule"/> used for
        /// serializing the decoder modules in the array.
        /// </summary>
        private readonly MessagePackSerializer<QuadratureDecoderModule> _scSerializer;

        /// <summary>
        /// Initializes a new instance of <see cref="CustomQuadratureDecoderConfigSerializer"/> class.
        /// </summary>
        /// <param name="serializationContext">Used during serialization context, given from .NET deserializer.</param>
        /// <param name="rpc">The OBNELIN MsgPack rpc instance.</param>
        public CustomQuadratureDecoderConfigSerializer(SerializationContext serializationContext, Rpc rpc)
            : base(serializationContext, rpc)
        {
            // Get required serializers
            _scSerializer = serializationContext.Serializers.Get<QuadratureDecoderModule>(serializationContext);
        }

        /// <summary>Pack the quadrature decoder config to stream.</summary>
        /// <param name="packer">The msgpack packer.</param>
        /// <param name="value">quadrature decoder config to serialize.</param>
        protected override void PackToCore(Packer packer, QuadratureDecoderConfig value)
        {
            // Two elements: the config version and the module array, each module written through
            // the registered module serializer.
            packer.PackArrayHeader(2);
            packer.Pack(value.ConfigVersion);
            packer.PackArray(value.Modules, SerializationContext);
        }

        /// <summary>Unpack a quadrature decoder config from stream.</summary>
        /// <param name="unpacker">The msgpack unpacker.</param>
        /// <returns>Deserialized quadrature decoder config object.</returns>
        protected override QuadratureDecoderConfig UnpackFromCore(Unpacker unpacker)
        {
            unpacker.GetArrayHeader();
            // The version and module count are read before the object is built, so the count can
            // be checked against the object's fixed module array.
            int configVersion = unpacker.ReadInt32();
            uint length = unpacker.ReadArrayHeader();
            var msg = new QuadratureDecoderConfig();
            msg.SetAndVerifyConfigVersion(configVersion);

            // The received count must equal the number of modules the new config already holds;
            // any other count is rejected, since modules are filled in place.
            if (length != msg.Modules.Length)
                throw new FormatException("Unable to deserialize QuadratureDecoderConfig!");

            for (int i = 0; i < length; i++)
            {
                // Each module is a nested array, so Read steps onto it before the module
                // serializer reads its fields.
                unpacker.Read();
                msg.Modules[i] = _scSerializer.UnpackFrom(unpacker);
            }
            return msg;
        }
    }
}

/*
 * Base class for the hand-written MsgPack serializers; it passes the context, and optionally
 * packer compatibility options, to MessagePackSerializer<T> and keeps the context.
 */
using MsgPack;
using MsgPack.Serialization;


namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    public abstract class CustomSerializer<T> : MessagePackSerializer<T>
    {
        /// <summary>
        /// Subclasses pass this to Packer.Pack and PackArray calls for nested enums, strings and
        /// arrays.
        /// </summary>
        protected SerializationContext SerializationContext { get; }

        protected CustomSerializer(SerializationContext serializationContext) : base(serializationContext)
        {
            SerializationContext = serializationContext;
        }
        protected CustomSerializer(SerializationContext serializationContext, PackerCompatibilityOptions packerCompatibilityOptions) : base(serializationContext, packerCompatibilityOptions)
        {
            SerializationContext = serializationContext;
        }
    }
}

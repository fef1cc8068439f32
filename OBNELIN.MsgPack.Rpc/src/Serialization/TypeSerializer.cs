/*
 * Pairs a Type with a MessagePackSerializer slot; the implicit conversion lets a Type be used
 * wherever a TypeSerializer is expected, leaving SerializerInstance unset until assigned.
 */
using System;
using MsgPack.Serialization;


namespace OBNELIN.MsgPack.Rpc.Serialization
{
    internal sealed class TypeSerializer
    {
        internal Type type { get; private set; }

        internal MessagePackSerializer SerializerInstance;

        private TypeSerializer(Type t)
        {
            type = t;
        }

        public static implicit operator TypeSerializer(Type val)
        {
            return new TypeSerializer(val);
        }
    }
}

// Stand-in for MsgPack.Cli's MessagePackSerializer and MessagePackSerializer<T>. UnpackFrom
// starts at the unpacker's current entry (already read) and leaves it on the last entry it used.
using System;
using System.IO;
using System.Runtime.Serialization;
using MsgPack;

namespace MsgPack.Serialization
{
    public abstract class MessagePackSerializer
    {
        internal MessagePackSerializer(SerializationContext ownerContext)
        {
            OwnerContext = ownerContext ?? throw new ArgumentNullException(nameof(ownerContext));
        }

        public SerializationContext OwnerContext { get; }

        public void PackTo(Packer packer, object objectTree) => PackObject(packer, objectTree);

        public object UnpackFrom(Unpacker unpacker) => UnpackObject(unpacker);

        internal abstract void PackObject(Packer packer, object objectTree);

        internal abstract object UnpackObject(Unpacker unpacker);
    }

    public abstract class MessagePackSerializer<T> : MessagePackSerializer
    {
        protected MessagePackSerializer(SerializationContext ownerContext)
            : this(ownerContext, ownerContext.PackerCompatibilityOptions)
        {
        }

        protected MessagePackSerializer(SerializationContext ownerContext, PackerCompatibilityOptions packerCompatibilityOptions)
            : base(ownerContext)
        {
        }

        public void PackTo(Packer packer, T objectTree)
        {
            if (objectTree == null) packer.PackNull();
            else PackToCore(packer, objectTree);
        }

        public new T UnpackFrom(Unpacker unpacker)
        {
            if (unpacker.LastReadData.IsNil && !unpacker.IsArrayHeader && !unpacker.IsMapHeader && default(T) == null)
                return default(T);
            return UnpackFromCore(unpacker);
        }

        /// <summary>
        /// Of MsgPack.Cli's stream helpers, only this one is here: there is no Pack(Stream, T),
        /// PackSingleObject or UnpackSingleObject. Packing goes through PackTo with a Packer.
        /// </summary>
        public T Unpack(Stream stream)
        {
            Unpacker unpacker = Unpacker.Create(stream, false);
            if (!unpacker.Read()) throw new SerializationException("Stream holds no MessagePack entry.");
            return UnpackFrom(unpacker);
        }

        protected abstract void PackToCore(Packer packer, T objectTree);

        protected abstract T UnpackFromCore(Unpacker unpacker);

        internal override void PackObject(Packer packer, object objectTree) => PackTo(packer, (T)objectTree);

        internal override object UnpackObject(Unpacker unpacker) => UnpackFrom(unpacker);
    }
}

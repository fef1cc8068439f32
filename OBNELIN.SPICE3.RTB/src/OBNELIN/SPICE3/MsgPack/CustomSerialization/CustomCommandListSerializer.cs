namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    using global::MsgPack;
    using global::MsgPack.Serialization;
    using OBNELIN.SPICE3.RTB;

    /// <summary>
    /// This is the serializer to be used by RPC to serialize from and to MesaPack format.
    /// Memberfields that are NOT serializeable with the standard serializer can now be 
    /// handled with this serializer. 
    /// </summary>
    public class CustomCommandListSerializer : CustomSerializer<CommandList>
    {
        /// <summary>
        /// This constructor is called by RPC. DO NOT remove.  
        /// </summary>
        /// <param name="serializationContext">the serializationcontext</param>
        /// <remarks>
        /// CAUTION: NEVER call the base method PackHelper.RegisterType to register this type for msgpack. Otherwise you will occur a stackoverflow!!!
        /// </remarks>
        public CustomCommandListSerializer(SerializationContext serializationContext)
            : base(serializationContext)
        {
            // DO NOT TOUCH
        }

        /// <summary>
        /// This method will be called by RPC on send/receive. (same as the method in CustomSerializer is packing)
        /// </summary>
        /// <param name="packer">the packer</param>
        /// <param name="value">the value to pack</param>
        /// <remarks>
        /// List: CommandList
        /// The List beeing serialized with this serializer must inherit from List and implement the three standard constructors.
        /// </remarks>
        protected override void PackToCore(Packer packer, CommandList value)
        {
            // Packing is delegated entirely to the list's own PackToMessage, using default packing
            // options.
            value.PackToMessage(packer, new PackingOptions());
        }

        /// <summary>
        /// This method will be called by RPC on send/receive. (same as the method in CustomSerializer is unpacking)
        /// </summary>
        /// <param name="unpacker">the unpacker</param>
        /// <returns>the unpacked instance</returns>
        /// <remarks>
        /// List: CommandList
        /// The List beeing deserialized with this serializer must inherit from List and implement the three standard constructors.
        /// </remarks>
        protected override CommandList UnpackFromCore(Unpacker unpacker)
        {
            // The instance is built through CommandList.Create rather than a constructor, then
            // filled in place from the message.
            CommandList commandList = CommandList.Create();
            // The list reads its own members from the unpacker, so the wire layout is whatever
            // PackToMessage wrote.
            commandList.UnpackFromMessage(unpacker);
            // The caller receives the filled instance, or the exception thrown while unpacking.
            return commandList;
        }
    }
}

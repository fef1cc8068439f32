namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    using global::MsgPack;
    using global::MsgPack.Serialization;
    using OBNELIN.SPICE3.RTB;

    /// <summary>
    /// This is the serializer to be used by RPC to serialize from and to MesaPack format.
    /// </summary>
    public class CustomSpice3CommandListSerializer : CustomSerializer<Spice3CommandList>
    {
        /// <summary>
        /// This constructor is called by RPC. DO NOT remove.  
        /// </summary>
        /// <param name="serializationContext">the serializationcontext</param>
        /// <remarks>
        /// CAUTION: NEVER call the base method PackHelper.RegisterType to register this type for msgpack. Otherwise you will occur a stackoverflow!!!
        /// </remarks>
        public CustomSpice3CommandListSerializer(SerializationContext serializationContext)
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
        protected override void PackToCore(Packer packer, Spice3CommandList value)
        {
            // Packing is delegated to the list's own PackToMessage with default packing options,
            // as for CommandList.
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
        protected override Spice3CommandList UnpackFromCore(Unpacker unpacker)
        {
            // A plain CommandList is created and unpacked here even though this serializer is for
            // Spice3CommandList.
            CommandList commandList = CommandList.Create();
            commandList.UnpackFromMessage(unpacker);
            // Returning the CommandList relies on a conversion from CommandList to
            // Spice3CommandList.
            return commandList;
        }
    }
}

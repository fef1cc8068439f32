namespace OBNELIN.MsgPack.Rpc.Serialization
{
    /// <summary>
    /// 'Request' MUST NOT be used for the notification.
    /// </summary>
    internal enum PacketType : byte
    {
        Request = 0,
        Response = 1,
        Notification = 2,
        Error = 128,
        /// <summary>
        /// Error is a high-bit flag: ErrorResponse is 129 and ErrorNotification is 130.
        /// </summary>
        ErrorResponse = Error | Response,
        ErrorNotification = Error | Notification,

        /// <summary>
        /// Outside every valid combination, so it can mark an unparsed type.
        /// </summary>
        Invalid = 255
    }
}

namespace OBNELIN.SPICE3
{
    /// <summary>
    /// Event ids of the card's RPC events (RpcSpice3EventArgs.EventID).
    /// </summary>
    public enum RpcEventType
    {
        ListIdle = 1,
        ListDone = 2,
        // Error events are negative: the RPC layer sends those as error notifications, carrying the
        // exception (RpcErrorEventArgs), which clients read back as event -1.
        ListError = -1,
        Exception = -2,
        Progress = 5,
        HomeDone = 6,
        MoveDone = 7,
    }
}

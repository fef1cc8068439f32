namespace OBNELIN.SPICE3
{
    /// <summary>
    /// Event ids of the card's RPC events (RpcSpice3EventArgs.EventID).
    /// </summary>
    public enum RpcEventType
    {
        ListIdle = 1,
        ListDone = 2,
        ListError = 3,
        Exception = 4,
        Progress = 5,
        HomeDone = 6,
        MoveDone = 7,
    }
}

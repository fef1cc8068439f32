namespace OBNELIN.SPICE3.TraceBuffer
{
    /// <summary>
    /// Command codes the server accepts in byte 1 of a 19-byte control message (byte 0 is 77).
    /// </summary>
    enum TraceCommandCode : byte
    {
        TraceStop = 0x10,
        TraceStart = 0x11,
        TraceClear = 0x20,
        ClearTraceBufferConfig = 0x80,
        SetTraceBufferConfig = 0x81,
        GetTraceBufferConfig = 0x82,
    }
}

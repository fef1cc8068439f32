/*
 * SPI synchronisation modes 0 to 4. The other names on each line are aliases of that value, and
 * FreeRunning (0) is the default.
 */
namespace OBNELIN.SPICE3
{
    /// <summary>
    /// SPI synchronisation.
    /// </summary>
    public enum SyncMode
    {
        FreeRunning = 0, SyncPerWord = FreeRunning, None = FreeRunning,
        AutomaticSync = 1, MarkPostWord = AutomaticSync,
        BendingFetchTriggered = 2, MarkEndOfWord = BendingFetchTriggered,
        ArbitrarySync = 3, MarkEndOfFrame = ArbitrarySync, SYNC_EARLY = ArbitrarySync,
        FrameSync = 4, SyncPerFrame = FrameSync,
    }
}

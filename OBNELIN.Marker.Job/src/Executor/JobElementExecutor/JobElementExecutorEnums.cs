using System;

namespace OBNELIN.Marker.Job.Executor.JobElementExecutor
{
    /// <summary>
    /// Stages and behaviour flags of a run. The four stages (Rebuild, Prepare, Set, Execute) make
    /// ALL_ACTIVE; a profile whose options name no stage runs all four.
    /// </summary>
    [Flags]
    public enum ExecutorOptions
    {
        None = 0,
        Rebuild = 1 << 0,
        Prepare = 1 << 1,
        Set = 1 << 2,
        Execute = 1 << 3,
        ALL_ACTIVE = Rebuild | Prepare | Set | Execute,
        Stream = 1 << 4,
        EnableMarkOnTheFly = 1 << 5,
        EnableEndlessMarkOnTheFly = 1 << 6,
        OBEY_LAYER_STATE = 1 << 7,
        RETURN_FOCUS_MARKER = 1 << 8,
        KeepUploadedJob = 1 << 9,
        NoListUpload = 1 << 10,
        NoEvents = 1 << 11,
        IgnoreMakeOnTheFlyPreview = 1 << 12,
        ResetStartupAndTempState = 1 << 13,
        SkipJumpsToFirstElement = 1 << 14,
        WriteJumpDelays = 1 << 15
    }

    /// <summary>
    /// The stages an element executor passes, in order; an executor waits for a stage of another
    /// through its reset event and reports each one to the profile's ProcessingStageFinishedHandler.
    /// ScanStart/ScanEnd name the start and end of an element's execution; AfterProcessing, Cached,
    /// Mark and ChildrenOnly name the point where its content is built.
    /// </summary>
    public enum WaitType
    {
        None = 0,
        ExecutorAcquired = 1,
        ContentDone = 2,
        AfterProcessing = ContentDone,
        Cached = ContentDone,
        Mark = ContentDone,
        ChildrenOnly = ContentDone,
        ListAcquired = 3,
        ExecutionAppended = 4,
        ExecutionStarted = 5,
        ScanStart = ExecutionStarted,
        ExecutionFinished = 6,
        ScanEnd = ExecutionFinished
    }

    /// <summary>
    /// How the passes of an element are repeated: by a trigger of the host, by repeating the
    /// content in the list, natively on the card, or by setting the list once (streaming).
    /// </summary>
    public enum RepeatMode
    {
        Trigger = 0,
        Content = 1,
        Natively = 2,
        SetOnce = 3
    }
}

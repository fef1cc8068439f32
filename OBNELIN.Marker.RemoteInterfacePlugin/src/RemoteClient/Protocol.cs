namespace RemoteClient
{
    /// <summary>
    /// The numeric value of each entry is its position, so inserting or reordering entries shifts
    /// the codes clients send; add new ones at the end.
    /// </summary>
    internal enum Command
    {
        abort,
        arm,           
        assignscanheads,
        blockgui,
        close,
        closeall,
        disableevent,
        disablepointer,
        disarm,
        enableevent,
        enablepointer,
        executor,
        executormode,
        getexecutionstatistic,
        getjobelements,
        getjobpens,
        getpennumbers,
        getpens,
        setpen,
        modify,
        modifytext,
        modifytransformation,
        gettransformation,
        settransformation,
        open,
        renderasbitmap,
        resetincrement,
        run,
        save,
        setactivejob,
        setpreviewparameters,
        startpreview,
        stoppreview,
        transform,
        trigger,
        unblockgui,
        upload,
        download,
        wait,
        setlaseronproperties,
        /// <summary>
        /// Position 40 counts from abort at 0; keep this marker in step if entries above move.
        /// </summary>
        refreshviewport, // 40
        setparameter,
        modifyjobvariable,
        setscanheadbias,
        setglobalscale,
        /// <summary>
        /// Fixed at 255 so it stays clear of the sequential codes as the list grows.
        /// </summary>
        unknown = 255
    }

    //Local command are handled by Remote Interface plugin
    //They are not passed to server GUI
    internal enum CommandLocal
    {
        connect,
        disconnect,
        address,
        exit,
        clear,
        help
    }


    /// <summary>
    /// The capitalised names are used for enabling events and the lower-case names for waiting, so
    /// each event appears twice under different values.
    /// </summary>
    internal enum Event
    {
        JobStartedEvent,                // Use when Event.Enable
        JobFinishedEvent,               // Use when Event.Enable
        BarcodeContentEvent,            // Use when Event.Enable
        ExecutionErrorEvent,            // Use when Event.Enable
        JobValidationEvent,             // Use when Event.Enable
        barcodecontent,                 // Use when Event.Wait
        executionerror,                 // Use when Event.Wait
        jobfinished,                    // Use when Event.Wait
        jobstarted                      // Use when Event.Wait
    }
    internal enum EventWait
    {
        JobFinishedEvent,               // Use when Event.Wait
        WorkspaceRefreshedEvent,        // Use when Event.Wait
        UnKnown
    }
}

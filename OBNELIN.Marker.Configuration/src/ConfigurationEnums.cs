using System;

namespace OBNELIN.Marker.Configuration
{
    /// <summary>
    /// Where a configuration is stored: the system (all users) or the current user's folder
    /// </summary>
    public enum ConfigurationLevel
    {
        System,
        User,
        Null,
        /// <summary>The application's own settings of the current user (job elements).</summary>
        Application = User,
        /// <summary>Shared by all users of the machine (job element and filling templates).</summary>
        Environment = System,
        /// <summary>The current user's settings, whose pen sets follow the system's (job pen sets).</summary>
        Default = User,
        /// <summary>The settings the machine was delivered with.</summary>
        FactorySpecific = System,
        /// <summary>The machine's device settings (the camera emulator's pictures).</summary>
        Device = System,
        /// <summary>Shared by all users of the machine (the remote interface's GUI limits and devices).</summary>
        Machine = System,
        /// <summary>The marking software's settings of the machine (click &amp; teach settings).</summary>
        MarkingSoftwareMachine = System,
        /// <summary>The GUI's settings of the current user (monitoring notifications).</summary>
        Global = User,
        /// <summary>The current user's shared settings and pen sets (active devices view).</summary>
        MachineSpecific = User,
        /// <summary>The pen sets that every user of the machine sees first (active pen set index below zero).</summary>
        UserSpecific = System,
        /// <summary>The system pen sets shown beside the user's.</summary>
        Enterprise = System,
        /// <summary>The settings the program was installed with (the support data's log location).</summary>
        Packaged = System,
        /// <summary>The machine's GUI settings, beside the user's (marking resets).</summary>
        Local = System,
        /// <summary>The current user's GUI settings as the job editor reads them (transformation ratio lock).</summary>
        Project = User,
        /// <summary>The current user's GUI settings file (error handling of the job editor).</summary>
        File = User,
    }

    /// <summary>
    /// Levels a logger writes
    /// </summary>
    public enum LoggerLevel
    {
        Off,
        Trace,
        Debug,
        Info,
        Warn,
        Error,
        Warning = Warn,
        Normal = Info,
        INFO = Info,
        WARN = Warn,
        ERROR = Error,
    }

    /// <summary>
    /// How the fields of several scan heads make up the workspace
    /// </summary>
    public enum MultiHeadMode
    {
        IndividualFields,
        IntersectedField,
        UnifiedField,
        /// <summary>Each head marks what lies in its own field (the other parts' names).</summary>
        Individual = IndividualFields, Standalone = IndividualFields, STANDALONE = IndividualFields, Parallel = IndividualFields,
        Disabled = IndividualFields, Off = IndividualFields, Single = IndividualFields,
        Intersected = IntersectedField,
        /// <summary>The heads' fields joined into one.</summary>
        Unified = UnifiedField, Join = UnifiedField, JOINED = UnifiedField, Multi = UnifiedField,
        DynamicDotSizing,
    }

    /// <summary>
    /// When the laser is disarmed by itself: never, after an aborted job, after an error, or both
    /// </summary>
    [Flags]
    public enum AutoDisarmMode
    {
        Never = 0,
        Abort = 1,
        Error = 2,
        AbortError = Abort | Error,
    }

    /// <summary>
    /// Where the scan heads go after a job
    /// </summary>
    public enum HomePositionMode
    {
        None,
        JobStartPosition,
        DefinedPosition,
    }
}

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
    }

    /// <summary>
    /// How the fields of several scan heads make up the workspace
    /// </summary>
    public enum MultiHeadMode
    {
        IndividualFields,
        IntersectedField,
        UnifiedField,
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

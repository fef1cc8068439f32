namespace OBNELIN.SPICE3
{
    /// <summary>
    /// A versioned configuration.
    /// </summary>
    public interface IConfig
    {
        int GetConfigVersion();

        /// <summary>
        /// True when the stored version is current, false when it is older; throws
        /// VersionMismatchException when it is newer.
        /// </summary>
        bool VersionChecker();
    }
}

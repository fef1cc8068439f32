/*
 * Abstract base for sysfs controllers: subclasses open their attribute files in Init and restore
 * defaults in ResetToDefaults.
 */
namespace OBNELIN.SPICE3.Driver
{
    using NLog;

    public abstract class SysOperations
    {
        public const string SysPath = "/sys/class/engine/engine";

        protected SysOperations()
        {
        }

        public abstract void Init(string sysFilePath);

        public abstract void ResetToDefaults();
    }
}

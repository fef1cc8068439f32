using System;

namespace OBNELIN.SPICE3.Driver
{
    /// <summary>
    /// Constants and helpers shared by the driver classes.
    /// </summary>
    public static class Utils
    {
        public const double TWO_PI = 2.0 * Math.PI;

        /// <summary>
        /// Folder that stands in for the card's hardware paths: the environment variable SPICE3_HW_ROOT, or null when it is not set.
        /// </summary>
        public static readonly string HardwareRoot = Environment.GetEnvironmentVariable("SPICE3_HW_ROOT");

        /// <summary>
        /// Returns a fixed hardware path (/sys/..., /dev/..., /etc/spice3/..., /tmp/eeprom/..., /home/spice3/...) taken under
        /// <see cref="HardwareRoot"/> when that is set, else the path unchanged.
        /// </summary>
        public static string HardwarePath(string path)
            => string.IsNullOrEmpty(HardwareRoot) ? path : HardwareRoot.TrimEnd('/') + path;
    }
}

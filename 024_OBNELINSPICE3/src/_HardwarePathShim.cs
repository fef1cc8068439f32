// TEMPORARY (H8): stands for 030's OBNELIN.SPICE3.Driver.Utils.HardwarePath until 030 builds; then
// this file goes and 024 references 030.
namespace OBNELIN.SPICE3.Driver
{
    public static class Utils
    {
        public static readonly string HardwareRoot = System.Environment.GetEnvironmentVariable("SPICE3_HW_ROOT");
        public static string HardwarePath(string path) => string.IsNullOrEmpty(HardwareRoot) ? path : HardwareRoot.TrimEnd('/') + path;
    }
}

/*
 * Per-call target and retry options; by default one try with a 1000 ms timeout.
 */
namespace ScannerConfig
{
    internal class ScannerCommunicationSettings
    {
        public int Head { get; set; }
        public OBNELIN.SPICE3.Axis Axis { get; set; }
        public int TimeoutMilliseconds { get; set; } = 1000;
        public int NumTries { get; set; } = 1;
    }
}

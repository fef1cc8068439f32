// Plain stand-in for Teledyne DALSA Sapera LT .NET (DALSA.SaperaLT.SapClassBasic, a camera device SDK
// that no registry serves). Only the members 049's Dalsa camera calls. No Sapera server exists here:
// SapManager finds none, and creating a device, buffer or transfer fails (Create returns false).
using System;

namespace DALSA.SaperaLT.SapClassBasic
{
    public class SapLocation
    {
        public SapLocation(string serverName, int resourceIndex) { ServerName = serverName; ResourceIndex = resourceIndex; }
        public string ServerName { get; }
        public int ResourceIndex { get; }
    }

    public static class SapManager
    {
        public enum ResourceType { AcqDevice }

        public static int GetServerCount() => 0;
        public static string GetServerName(int serverIndex) => throw new ArgumentOutOfRangeException(nameof(serverIndex));
        public static int GetResourceCount(string serverName, ResourceType resourceType) => 0;
    }

    public class SapAcqDevice : IDisposable
    {
        public SapAcqDevice(SapLocation location, string configFile) { Location = location; ConfigFile = configFile; }
        public SapLocation Location { get; }
        public string ConfigFile { get; }
        public bool Create() => false;
        public bool Destroy() => true;
        /// <summary>
        /// Every feature read and write below reports failure and leaves the out-value at null or
        /// 0, where Sapera LT reads or sets the named camera feature.
        /// </summary>
        public bool GetFeatureValue(string featureName, out string value) { value = null; return false; }
        public bool GetFeatureValue(string featureName, out int value) { value = 0; return false; }
        public bool GetFeatureValue(string featureName, out double value) { value = 0; return false; }
        public bool SetFeatureValue(string featureName, int value) => false;
        public bool SetFeatureValue(string featureName, double value) => false;
        public bool SetFeatureValue(string featureName, string value) => false;
        public void Dispose() { }
    }

    public class SapBuffer : IDisposable
    {
        public SapBuffer(int count, SapAcqDevice device) { Count = count; }
        public int Count { get; }
        /// <summary>
        /// Size is fixed at 0 and the device argument is ignored, where a Sapera buffer takes its
        /// size from the device.
        /// </summary>
        public int Width => 0;
        public int Height => 0;
        public int BytesPerPixel => 1;
        public bool Create() => false;
        public bool Destroy() => true;
        public bool GetAddress(out IntPtr address) { address = IntPtr.Zero; return false; }
        public void Dispose() { }
    }

    public class SapAcqDeviceToBuf : IDisposable
    {
        public SapAcqDeviceToBuf(SapAcqDevice device, SapBuffer buffer) { }
        public bool Create() => false;
        public bool Destroy() => true;
        public bool Snap() => false;
        public bool Wait(int timeout) => false;
        public void Dispose() { }
    }
}

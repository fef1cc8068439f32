using System;
using System.Collections.Generic;

namespace OBNELIN.ProductInstaller
{
    /// <summary>
    /// An updater plug-in: finds its devices, reads their versions and updates them; reports
    /// through Progress and Completed.
    /// </summary>
    public interface IDeviceUpdater
    {
        event EventHandler<ProgressEventArgs> Progress;
        event EventHandler<CompletedEventArgs> Completed;

        IEnumerable<Device> Discover();
        void RetrieveVersion(IEnumerable<Device> devices);
        void Update(IEnumerable<Device> devices, string imageFilename);
        void MonitorUpdate(IEnumerable<Device> devices);
        void Cancel();
    }

    public class ProgressEventArgs : EventArgs
    {
        public Device Device { get; set; }
        /// <summary>Percent.</summary>
        public int Progress { get; set; }
    }

    public class CompletedEventArgs : EventArgs
    {
        public Device Device { get; set; }
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class UpdateException : Exception
    {
        public UpdateException(Device device, string message) : base(message)
        {
            Device = device;
        }

        public Device Device { get; }
    }

    /// <summary>
    /// A device's version as read from the device; empty when it is unknown.
    /// </summary>
    public class Version
    {
        public Version() : this("") { }

        public Version(string version)
        {
            Text = version?.Trim() ?? "";
        }

        public string Text { get; }

        public override string ToString() => Text;
    }
}

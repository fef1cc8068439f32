/*
 * Describes a device as the installer lists it, together with the network contract an updater
 * needs for it. UpdateDevice adds address, port, login and firmware details, and turns an
 * UpdateStatus reported by a device into the installer's coarser DeviceStatus.
 */
using System.Net;

namespace OBNELIN.ProductInstaller
{
    public enum DeviceStatus
    {
        Unknown,
        OFFLINE,
        ReadyForUpdate,
        Updating,
    }

    /// <summary>
    /// A device as the installer lists it; an updater plug-in keeps what it needs to reach the
    /// device again in Properties.
    /// </summary>
    public class Device
    {
        public string ID { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// This is the installer's own Version class from this namespace, holding trimmed text.
        /// </summary>
        public Version Version { get; set; }
        public string Properties { get; set; }
        public DeviceStatus Status { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public interface IUpdateDevice
    {
        string ID { get; }
        IPAddress IP { get; set; }
        int Port { get; set; }
        string Username { get; set; }
        string Password { get; set; }
        string LoginUrl { get; set; }
        string FirmwareVersion { get; set; }
        string FirmwareTimeStamp { get; set; }
        void ParseStatus(UpdateStatus updateStatus);
    }

    /// <summary>
    /// A device reached over the network by an updater.
    /// </summary>
    public class UpdateDevice : Device, IUpdateDevice
    {
        public IPAddress IP { get; set; }
        /// <summary>
        /// HostName is not part of IUpdateDevice.
        /// </summary>
        public string HostName { get; set; }
        public int Port { get; set; }
        public string LoginUrl { get; set; }
        public string FirmwareVersion { get; set; }
        public string FirmwareTimeStamp { get; set; }

        /// <summary>
        /// NotUpdated, Updated, Idle and LastUpdateFailed all mean ready for update. Loading
        /// through Finishing mean updating. Error and Unknown match no case, so Status keeps its
        /// previous value.
        /// </summary>
        public void ParseStatus(UpdateStatus updateStatus)
        {
            switch (updateStatus)
            {
                case UpdateStatus.NotUpdated:
                case UpdateStatus.Updated:
                case UpdateStatus.Idle:
                case UpdateStatus.LastUpdateFailed:
                    Status = DeviceStatus.ReadyForUpdate;
                    break;
                case UpdateStatus.Loading:
                case UpdateStatus.Uploading:
                case UpdateStatus.Updating:
                case UpdateStatus.Finishing:
                    Status = DeviceStatus.Updating;
                    break;
            }
        }
    }
}

using System.Collections.Generic;

namespace OBNELIN.Marker.IlluminationControllersPlugin.Base
{
    /// <summary>
    /// One lighting controller as the plug-in's drivers see it: the emulator and the wrapper of a
    /// Gardasoft controller. Connection and command status stay with each implementation, as the
    /// emulator reports them as text and the Gardasoft wrapper as the SDK's values.
    /// </summary>
    public interface IIlluminationController
    {
        string ControllerID { get; }
        string Manufacturer { get; }
        string Model { get; }
        int SerialNumber { get; }
        string MACAddress { get; }
        string IPAddress { get; }
        string Caption { get; }

        string LastCommand { get; }
        string LastResponse { get; }
        bool IsOpen { get; }
        bool IsTrinitiController { get; }
        bool IsLensChannel { get; }
        string Status { get; }

        List<ChannelConfigurationData> ChannelConfigurationData { get; set; }
        int CommunicationsMonitorInterval { get; }
        int ChannelCount { get; }

        void ClearError();
        void Close();
        void Open();
        void SendCommand(string command);
        void StoreConfiguration();

        ControllerData ControllerData { get; set; }
    }
}

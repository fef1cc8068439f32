using OBNELIN.Marker.Permission;

namespace OBNELIN.Marker.GUI.Common.Services
{
    /// <summary>
    /// Settings read once at the GUI's start that take effect only after a restart: changing them
    /// in the preferences does not change these values.
    /// </summary>
    public class OneTimeConfigurationService
    {
        public string Language { get; set; }

        public AuthenticationType AuthenticationType { get; set; }

        public SpeedUnit SpeedUnit { get; set; }
    }
}

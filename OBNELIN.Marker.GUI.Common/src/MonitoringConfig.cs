/*
 * Wraps a single MonitoringAction value as a settable configuration property.
 */
namespace OBNELIN.Marker.GUI.Common
{
    public class MonitoringConfig
    {
        public MonitoringAction Actions { get; set; }
    }
}

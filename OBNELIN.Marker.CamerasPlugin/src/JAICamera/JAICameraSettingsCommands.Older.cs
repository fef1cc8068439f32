/*
 * Exposes three routed commands for the camera settings view, for adding or removing a scan head
 * and editing a device; each is created once in a static field and returned through a read-only
 * property.
 */
using System.Windows.Input;

namespace OBNELIN.Marker.CamerasPlugin.JAICamera
{
    public static class JAICameraSettingsCommands
    {
        private static readonly RoutedCommand AddScanHead                 = new RoutedCommand();
        private static readonly RoutedCommand RemoveScanHead              = new RoutedCommand();
        private static readonly RoutedCommand EditDevice                  = new RoutedCommand();

        public static RoutedCommand AddScanHeadCommand                 { get { return AddScanHead; } }
        public static RoutedCommand RemoveScanHeadCommand              { get { return RemoveScanHead; } }
        public static RoutedCommand EditDeviceCommand                  { get { return EditDevice; } }
    }
}

/*
 * Exposes three WPF routed commands, each created once in a static readonly field and returned by
 * a getter-only property, so every command source and binding shares the same instance.
 */
using System.Windows;
using System.Windows.Input;

namespace OBNELIN.Marker.CamerasPlugin.JAICamera
{
    public static class JAICameraSettingsCommands
    {
        public static RoutedCommand AddScanHeadCommand
        {
            get
            {
                return scanHeadAddCommand;
            }
        }

        public static RoutedCommand RemoveScanHeadCommand
        {
            get
            {
                return scanHeadRemoveCommand;
            }
        }

        public static RoutedCommand EditDeviceCommand
        {
            get
            {
                return editDeviceCommand;
            }
        }

        /// <summary>
        /// Routed commands are matched by reference, so sources and handlers must use these single
        /// instances; each is created without a name or input gestures.
        /// </summary>
        private static readonly RoutedCommand scanHeadAddCommand = new RoutedCommand();
        private static readonly RoutedCommand scanHeadRemoveCommand = new RoutedCommand();
        private static readonly RoutedCommand editDeviceCommand = new RoutedCommand();
    }
}

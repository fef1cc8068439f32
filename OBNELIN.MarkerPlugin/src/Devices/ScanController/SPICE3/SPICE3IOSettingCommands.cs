/*
 * Declares four routed commands for adding, deleting, mass-deleting and toggling select-all on IO
 * settings. They are static singletons, so command bindings and XAML references all use the same
 * instances.
 */
using System.Windows.Input;
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Plugin;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;
using Command = OBNELIN.SPICE3.Command;
using IOPortCondition = OBNELIN.Marker.Device.IOPortCondition;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3
{
	public static class SPICE3IOSettingCommands
	{
		public static RoutedCommand AddCommand { get; } = new RoutedCommand();
		public static RoutedCommand DeleteCommand { get; } = new RoutedCommand();
		public static RoutedCommand MassDeleteCommand { get; } = new RoutedCommand();
		public static RoutedCommand ToggleSelectAllCommand { get; } = new RoutedCommand();
	}
}

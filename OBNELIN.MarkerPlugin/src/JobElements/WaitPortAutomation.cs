/*
 * Waits until an input port of the selected controller reaches PortValue or Timeout passes, by
 * handing the port settings from the base class to Controller.WaitPort. The plain overload passes
 * no condition or parent list. It returns both the list Guid and whether the device was available.
 * The element has no settings view of its own.
 */
using System;
using System.Windows.Controls;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.IOController;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;

namespace OBNELIN.MarkerPlugin.JobElements
{
    [PluginMetadata("Wait for port", "Wait until an input port has a value.")]
    public class WaitPortAutomation : BaseWaitPortAutomation
    {
        protected override (Guid ListGuid, bool DeviceAvailable) Execute(JobElementHolder jobElementHolder)
            => Controller.WaitPort(PortDefinition, PortValue, Timeout, null, null);

        /// <summary>
        /// The conditional run keeps only the list Guid (Item1) from the pair that WaitPort
        /// returns.
        /// </summary>
        protected override Guid Execute(JobElementHolder jobElementHolder, IOPortCondition condition, Guid? parentListGuid)
            => Controller.WaitPort(PortDefinition, PortValue, Timeout, condition, parentListGuid).Item1;

        public override void Initialize()
        {
        }

        /// <summary>The port is chosen through ShowControllerUIDelegate; there is no view of its own.</summary>
        protected override Control DoShowUI(JobElementHolder jobElementHolder, string id) => null;

        protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
        }
    }
}

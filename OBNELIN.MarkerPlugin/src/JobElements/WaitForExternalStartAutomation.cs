/*
 * Waits for the external start signal through the inherited Controller, using the inherited
 * Timeout, and has no settings view or initialization.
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
    [PluginMetadata("Wait for external start", "Wait for the external start signal.")]
    public class WaitForExternalStartAutomation : BaseWaitForExternalStartAutomation
    {
        /// <summary>
        /// Run on its own, it passes no condition or parent list and returns both the list Guid and
        /// whether the device was available.
        /// </summary>
        protected override (Guid ListGuid, bool DeviceAvailable) Execute(JobElementHolder jobElementHolder)
            => Controller.WaitForExternalStart(Timeout, null, null);

        /// <summary>
        /// Inside a list only the Guid is returned; the availability flag is dropped.
        /// </summary>
        protected override Guid Execute(JobElementHolder jobElementHolder, IOPortCondition condition, Guid? parentListGuid)
            => Controller.WaitForExternalStart(Timeout, condition, parentListGuid).Item1;

        public override void Initialize()
        {
        }

        /// <summary>Only the timeout is set, and it has no view of its own.</summary>
        protected override Control DoShowUI(JobElementHolder jobElementHolder, string id) => null;

        protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
        }
    }
}

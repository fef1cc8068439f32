/*
 * Pauses job execution for Duration in one of two ways: on the host, by waiting on the
 * cancellation token, or, with an I/O condition, by handing the delay to the selected scan
 * controller through PrepareDelay. The settings UI lists each scan controller found in
 * DeviceManager and writes the chosen controller and Duration back.
 */
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using System;
using System.Linq;
using System.Threading;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanController;
using System.Windows.Controls;

namespace OBNELIN.MarkerPlugin.JobElements
{
    [PluginMetadata("Delay", "Delay execution by a certain period.")]
    public class DelayAutomation : BaseDelayAutomation
    {
        protected override Guid Execute(JobElementHolder jobElementHolder)
        {
            // Duration is divided by 1000 and rounded up to whole milliseconds, so 1500 waits 2 ms
            // and 1 waits 1 ms; a cancelled token ends the wait early.
            CancellationToken.WaitHandle.WaitOne(
                TimeSpan.FromMilliseconds((int) Math.Ceiling(Duration / 1000d) /* System clock watch max. precision is 1ms */
                ));

            // No list is produced on this path, so Guid.Empty is returned.
            return Guid.Empty;
        }

        protected override Guid Execute(JobElementHolder jobElementHolder, IOPortCondition condition, Guid? parentListGuid)
        {
            // The controller receives the raw Duration, without the millisecond rounding used by
            // the host-side wait.
            return Controller.PrepareDelay(Duration, condition, parentListGuid);
        }

        public override void Initialize()
        {

        }

        protected override Control DoShowUI(JobElementHolder jobElementHolder, string id)
        {
            var settingsView = new DelayAutomationSettingView();
            // Only devices that are BaseScanController instances are offered.
            foreach (var device in DeviceManager.Devices.Where(x => x is BaseScanController))
                settingsView.Controllers.Add((BaseScanController) device);

            settingsView.SelectedController = Controller;
            settingsView.Duration = Duration;
            return settingsView;
        }

        protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
            // The direct cast throws InvalidCastException if the custom view is not a
            // DelayAutomationSettingView.
            var customSettingsView = (DelayAutomationSettingView)settingsView.CustomSettingsView;
            Controller = customSettingsView.SelectedController;
            Duration = customSettingsView.Duration;
        }
    }
}

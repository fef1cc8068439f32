/*
 * Automation that tells a chosen scan controller to switch to a correction file index. DoShowUI
 * builds a settings view from the scan controllers in DeviceManager and the current values.
 * DoShowUICallback copies the user's choice back. Execute then asks the controller to prepare the
 * switch and returns the resulting Guid.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.JobElement.Properties;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;

namespace OBNELIN.Marker.JobElement.Plugin
{
    [PluginMetadata("Set correction file index", "Sets the index of the used correction file.")]
    public class SetCorrectionFileIndexAutomation : BaseOnHardwareAutomation<Guid>, IScanControllerAutomation
    {
        public BaseScanController Controller { get; set; }

        public int CorrectionFileIndex { get; set; }

        /// <summary>
        /// Reports true whether or not Controller is set, so a missing controller is caught only
        /// when Execute runs.
        /// </summary>
        public override bool CanRunOnScanController => true;

        public SetCorrectionFileIndexAutomation() => ScanControllerAutomationFeatureType =
            ScanControllerAutomationFeatureType.SwitchCorrectionFileIndex;

        protected override Control DoShowUI(JobElementHolder jobElementHolder, string id)
        {
            // Collects every registered device that is a BaseScanController. When Controller is
            // unset, the view preselects the first one, or null if there are none.
            var controllers = new ObservableCollection<BaseScanController>(DeviceManager.Devices.OfType<BaseScanController>());

            return new SetCorrectionFileIndexAutomationSettingsView
            {
                Controllers = controllers,
                CorrectionFileIndex = CorrectionFileIndex,
                SelectedController = Controller ?? controllers.FirstOrDefault(),
            };
        }

        protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
            // Returns without changes if the custom view is not the view created by DoShowUI. In
            // that case Controller and the index stay as they were.
            if (settingsView.CustomSettingsView is not SetCorrectionFileIndexAutomationSettingsView settingsViewInstance) {
                return;
            }

            // The selection can be null when no controllers were listed, and Execute then throws.
            Controller = settingsViewInstance.SelectedController;
            CorrectionFileIndex = settingsViewInstance.CorrectionFileIndex;
        }

        protected internal override Guid Execute(JobElementHolder jobElementHolder) => Execute(jobElementHolder, null);

        protected internal override Guid Execute(JobElementHolder jobElementHolder, IOPortCondition condition, Guid? parentListGuid)
        {
            // Throws an ApplicationException that names the element's short label when no
            // controller was chosen.
            if (Controller == null)
                throw new ApplicationException($"Scan controller is not yet set for \"{PluginMetadata.ShortLabel}\".");

            // The index is passed as stored, with no range check here, and the condition argument
            // is not used.
            return Controller.PrepareSetCorrectionFileIndex(CorrectionFileIndex, parentListGuid);
        }
    }
}

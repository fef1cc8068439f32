/*
 * Hardware automation that asks a scan controller to prepare a mark-in-progress or an
 * execution-in-progress signal, set on or off by IsActive. ProgressType is not stored on its own:
 * it is mapped onto the inherited ScanControllerAutomationFeatureType, and that same value decides
 * whether the controller supports the automation. Execute returns the Guid from the controller's
 * Prepare call and passes the parent list Guid through.
 */
using System;
using System.Windows.Controls;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.Profile.Model;

namespace OBNELIN.Marker.JobElement.Plugin
{
    [PluginMetadata("Mark in Progress", "Asserts or deasserts the mark in progress signal.")]
    internal class InProgressAutomation : BaseOnHardwareAutomation<Guid>, IScanControllerAutomation
    {
        public enum InternalProgressType
        {
            Mark, Execution
        }

        public BaseScanController Controller { get; set; }

        /// <summary>
        /// False when no controller is assigned, or when the controller's feature set lacks the
        /// feature type chosen through ProgressType.
        /// </summary>
        public override bool CanRunOnScanController => Controller != null && Controller.AutomationFeatureSet.Contains(ScanControllerAutomationFeatureType);

        public bool IsActive { get; set; }

        public InternalProgressType ProgressType
        {
            // Any feature type other than MarkInProgress reads back as Execution. The setter maps
            // Mark to MarkInProgress and every other value to ExecutionInProgress.
            get => (InternalProgressType)(ScanControllerAutomationFeatureType == ScanControllerAutomationFeatureType.MarkInProgress ? 0 : 1);
            set => ScanControllerAutomationFeatureType = (int)value == 0 ? ScanControllerAutomationFeatureType.MarkInProgress : ScanControllerAutomationFeatureType.ExecutionInProgress;
        }

        public InProgressAutomation()
        {
            // A new instance starts as a mark-in-progress automation because this sets the feature
            // type to MarkInProgress.
            ProgressType = InternalProgressType.Mark;
        }

        public override void Initialize()
        {
        }

        /// <summary>
        /// Forwards to the overload that takes a condition, passing null for it.
        /// </summary>
        protected internal override Guid Execute(JobElementHolder jobElementHolder) => Execute(jobElementHolder, null);

        /// <summary>
        /// The condition argument is not read here. Controller must already be set, because it is
        /// dereferenced without a check.
        /// </summary>
        protected internal override Guid Execute(JobElementHolder jobElementHolder, IOPortCondition condition, Guid? parentListGuid)
        {
            return ProgressType == InternalProgressType.Mark
                ? Controller.PrepareMarkInProgress(IsActive, parentListGuid)
                : Controller.PrepareExecutionInProgress(IsActive, parentListGuid);
        }

        protected override Control DoShowUI(JobElementHolder jobElementHolder, string id)
        {
            return null;
        }

        protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
        }
    }
}

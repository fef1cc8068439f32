/*
 * Builds a master single list on the scan controller from job-level settings held in this
 * element's properties. Execute passes Executions, the in-progress flags, the three
 * mark-on-the-fly trigger profiles, the correction file index, the counter name and the option
 * flags to Controller.PrepareMasterSingleList and returns the Guid it gives back. A parent list
 * Guid can place the new list under an existing one. Controller is shared by Execute and both
 * assert properties, so it has to be set before any of them is read.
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
    [PluginMetadata("Job settings", "Sets the job settings.")]
    internal class JobSettingsAutomation : BaseAutomationJobElement<Guid>
    {
        public enum HeaderFooter { Header, Footer }

        /// <summary>
        /// Defaults to 1, so a new element runs its list once unless changed.
        /// </summary>
        public long Executions { get; set; } = 1;

        public BaseScanController Controller { get; set; }

        /// <summary>
        /// Mark in progress is asserted only if the controller enables it and this element doesn't
        /// opt out.
        /// </summary>
        public bool AssertMarkInProgress => Controller.MarkInProgressEnabled && !IgnoreMarkInProgress;

        /// <summary>
        /// Unlike AssertMarkInProgress, this has no per-element opt-out, and reading it with no
        /// Controller throws NullReferenceException.
        /// </summary>
        public bool AssertExecutionInProgress => Controller.ExecutionInProgressEnabled;

        /// <summary>
        /// When true, mark in progress stays off even if the controller enables it.
        /// </summary>
        public bool IgnoreMarkInProgress { get; set; }

        public bool ZeroPowerAfterExecution { get; set; }

        public bool ProvideInfiniteLoopExit { get; set; }

        public bool CallProcessTransformationList { get; set; }

        public MarkOnTheFlyTriggerProfile MotfTriggerHeadProfile { get; set; }

        public MarkOnTheFlyTriggerProfile MotfTriggerTailProfile { get; set; }

        public MarkOnTheFlyTriggerProfile MotfTriggerRepetitionProfile { get; set; }

        public int CorrectionFileIndex { get; set; }

        public string MarkCounterName { get; set; }

        /// <summary>
        /// Passes a null parent list Guid, so the list is prepared without a parent.
        /// </summary>
        protected internal override Guid Execute(JobElementHolder jobElementHolder) => Execute(jobElementHolder, null);

        /// <summary>
        /// Executions is cast to int, so values above int.MaxValue wrap around. Controller must be
        /// set, otherwise this throws NullReferenceException.
        /// </summary>
        protected internal Guid Execute(JobElementHolder jobElementHolder, Guid? parentListGuid) => Controller.PrepareMasterSingleList((int)Executions,
            AssertExecutionInProgress, AssertMarkInProgress, MotfTriggerHeadProfile, MotfTriggerTailProfile, MotfTriggerRepetitionProfile, parentListGuid,
            ProvideInfiniteLoopExit, CorrectionFileIndex, MarkCounterName, ZeroPowerAfterExecution, CallProcessTransformationList);

        public override void Initialize() {
        }

        /// <summary>
        /// No settings control is shown for this element.
        /// </summary>
        protected override Control DoShowUI(JobElementHolder jobElementHolder, string id) => null;

        protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
        }
    }
}

/*
 * Top-level loop flow that holds the job's elements and runs extra holders before and after the
 * loop body. PreExecute resets its state and handles the holder's prepended job element holders.
 * If any of them is a JobSettingsAutomation it turns on single-iteration mode, and GetCounter then
 * uses that flag to pick the iteration count. PostExecute handles the appended holders after the
 * base run. AppendJobElementHolders adds child elements and notifies subscribers through a weak
 * event source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.Profile.Model;

namespace OBNELIN.Marker.JobElement.Plugin
{
    [PluginMetadata("Job Master Flow JobElement", "Dummy container to wrap all the job elements.")]
    internal class JobMasterFlowJobElement : BaseLoopFlow
    {
        internal event System.EventHandler<IList<JobElementHolder>> JobElementHoldersAdded
        {
            // Handlers go through the weak event source's Subscribe and Unsubscribe rather than
            // through a delegate field.
            add => _jobElementHoldersAdded.Subscribe(value);
            remove => _jobElementHoldersAdded.Unsubscribe(value);
        }

        private readonly WeakEvent.WeakEventSource<IList<JobElementHolder>> _jobElementHoldersAdded;
        /// <summary>
        /// Set in PreExecute and read by GetCounter. It is reset at the start of every PreExecute
        /// so an earlier run does not carry over.
        /// </summary>
        private bool _singleIteration;

        /// <summary>
        /// Resolved once in the constructor through InstanceResolver.
        /// </summary>
        private Func<MarkOnTheFlyHeadJobElement> _motfHeadJobElementFactory;
        private Func<MarkOnTheFlyTailJobElement> _motfTailJobElementFactory;

        public long Iterations { get => InternalIterations; set => InternalIterations = value; }

        public MarkOnTheFlyTriggerProfile MotfTriggerProfile { get; set; }

        public MarkOnTheFlyTriggerProfile MotfRepetitionTriggerProfile { get; set; }

        public double MarkOnTheFlyRepetitionAngle { get; set; }

        public double MarkOnTheFlyMinSegmentWidth { get; set; }

        public MarkOnTheFlyMode MarkOnTheFlyMode { get; set; } = MarkOnTheFlyMode.LIST;

        public JobMasterFlowJobElement()
        {
            _jobElementHoldersAdded = new WeakEvent.WeakEventSource<IList<JobElementHolder>>();
            UseMaxFlowJobElementExecutions = true;
            CanOutputSingleJobElement = false;
            OutputSingleJobElement = false;

            InjectDependencies();
        }

        private void InjectDependencies()
        {
            _motfHeadJobElementFactory = InstanceResolver.Create<Func<MarkOnTheFlyHeadJobElement>>();
            _motfTailJobElementFactory = InstanceResolver.Create<Func<MarkOnTheFlyTailJobElement>>();
        }

        /// <summary>
        /// Adds each holder's JobElement to InternalChildren in list order. It then raises the
        /// event once with the whole list, so subscribers see the children already added.
        /// </summary>
        internal void AppendJobElementHolders(IList<JobElementHolder> jobElementHolders)
        {
            foreach (var jobElementHolder in jobElementHolders)
                InternalChildren.Add(jobElementHolder.JobElement);

            _jobElementHoldersAdded.Raise(this, jobElementHolders);
        }

        public override void Initialize() {
        }

        protected override Control DoShowUI(JobElementHolder jobElementHolder, string id)
        {
            return null;
        }

        protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView) {
        }

        protected internal override bool PreExecute(ProcessingHolder parentProcessingHolder, ProcessingHolder processingHolder, MarkableConfiguration processMarkableConfiguration, System.Guid ownerID, int? maxFlowJobElementExecutions)
        {
            // CurrentIteration and the single-iteration flag both start from zero or false on
            // every run.
            _singleIteration = false;
            CurrentIteration = 0;

            // ToList takes a snapshot, so the loop walks a separate list even if handling a child
            // changes the holder's prepended list.
            foreach (var jobElementHolder in ((JobMasterFlowJobElementHolder)processingHolder.JobElementHolder).PrependedJobElementHolders.ToList())
            {
                HandleLocalChildJobElementIsAvailable(processingHolder, jobElementHolder, processMarkableConfiguration, ownerID, maxFlowJobElementExecutions);

                // A single JobSettingsAutomation among the prepended holders is enough to switch
                // on single-iteration mode for the whole run.
                if (jobElementHolder.JobElement is JobSettingsAutomation)
                    _singleIteration = true;
            }

            // The prepended holders are handled before the base PreExecute, so they run ahead of
            // the loop body.
            return base.PreExecute(parentProcessingHolder, processingHolder, processMarkableConfiguration, ownerID, maxFlowJobElementExecutions);
        }

        protected internal override void PostExecute(ProcessingHolder parentProcessingHolder, ProcessingHolder processingHolder, MarkableConfiguration processMarkableConfiguration, System.Guid ownerID, int? maxFlowJobElementExecutions)
        {
            // The base PostExecute runs first, so the appended holders are handled after the loop
            // body.
            base.PostExecute(parentProcessingHolder, processingHolder, processMarkableConfiguration, ownerID, maxFlowJobElementExecutions);

            foreach (var jobElementHolder in ((JobMasterFlowJobElementHolder)processingHolder.JobElementHolder).AppendedJobElementHolders.ToList())
                HandleLocalChildJobElementIsAvailable(processingHolder, jobElementHolder, processMarkableConfiguration, ownerID, maxFlowJobElementExecutions);
        }

        protected override bool IsChildEditable(long currentIteration) {
            return true;
        }

        /// <summary>
        /// Returns 1 when in single-iteration mode, unless a dynamic child exists and the maximum
        /// is unset or at least 0. It returns -1 when not in single-iteration mode, Repeat is on
        /// and no maximum is given. Otherwise the base decides. Examples: single mode with no
        /// dynamic child gives 1. Single mode with a dynamic child and a maximum of -1 also gives
        /// 1. Single mode with a dynamic child and a null maximum falls to the base. Repeat with a
        /// null maximum gives -1. Repeat with a maximum of 5 falls to the base.
        /// </summary>
        protected internal override long GetCounter(int? maxFlowJobElementExecutions) => _singleIteration && !(HasDynamicChild() && (!maxFlowJobElementExecutions.HasValue || maxFlowJobElementExecutions.Value >= 0)) ? 1
            : !_singleIteration && Repeat && !maxFlowJobElementExecutions.HasValue ? -1
            : base.GetCounter(maxFlowJobElementExecutions);
    }
}

/*
 * Runs its child job elements repeatedly inside a flow element, with the number of passes taken
 * from GetCounter and each pass framed by overridable Pre and Post hooks. For each child, it
 * builds a processing holder whose tag, editability, binning, single-output master and split
 * master are derived from the parent holder and the current iteration. Flow children that take
 * part in single output get a generated vector-graphic content holder. Markable vector graphics
 * that need splitting are wrapped in a generated flow holder, and each generated holder is then
 * processed alongside the child.
 */
using System;
using System.Collections.Generic;

using GlmSharp;

using OBNELIN.Marker.Common;
using OBNELIN.Marker.Common.VariableManager;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.JobElement.Plugin;

namespace OBNELIN.Marker.JobElement
{
    public abstract class BaseLoopFlow : BaseFlowJobElement
    {
        /// <summary>
        /// Produces a fresh local MarkableConfiguration for every iteration.
        /// </summary>
        private Func<MarkableConfiguration> _markableConfigurationFactory;

        private long _internalIterations;

        /// <summary>
        /// The chain features ShouldSplitVectorGraphic looks for on a scan controller to decide
        /// whether a vector-graphic child is split.
        /// </summary>
        private readonly List<ChainableFeatureType> _splitRequirements;

        /// <summary>
        /// When true, a caller-supplied maximum replaces the iteration count in GetCounter, and
        /// children handled at or past that maximum are tagged as multi-head.
        /// </summary>
        protected bool UseMaxFlowJobElementExecutions { get; set; }

        /// <summary>
        /// Zero-based; it is reset to 0 at the start of each ExecuteJobElements run and is read
        /// while children are handled, for their tag and editability.
        /// </summary>
        public long CurrentIteration { get; protected internal set; }

        protected long InternalIterations
        {
            get => _internalIterations;
            // Goes through UpdateField so that changing the count marks the element dirty.
            set => this.UpdateField(ref _internalIterations, value);
        }

        public bool Repeat { get; set; }

        /// <summary>
        /// The base constructor has already resolved the shared dependencies. Setting
        /// InternalIterations to 1 here changes it from 0, which sets IsDirty.
        /// </summary>
        protected BaseLoopFlow()
        {
            InternalIterations = 1;
            _splitRequirements = new List<ChainableFeatureType>(4) { ChainableFeatureType.Positioning, ChainableFeatureType.Template, ChainableFeatureType.CircumCircle, ChainableFeatureType.MarkArea };
            this.InjectDependencies();
        }

        private void InjectDependencies()
        {
            _markableConfigurationFactory = InstanceResolver.Create<Func<MarkableConfiguration>>();
        }

        /// <summary>
        /// Returning false skips the children for this iteration only; PostAllItemIteration still
        /// runs afterwards.
        /// </summary>
        protected internal virtual bool PreAllItemIteration(ProcessingHolder parentProcessingHolder, ProcessingHolder processingHolder, MarkableConfiguration processMarkableConfiguration, MarkableConfiguration localMarkableConfiguration, Guid ownerID, int? maxFlowJobElementExecutions)
        {
            return true;
        }

        /// <summary>
        /// Returning false ends the loop after the current iteration.
        /// </summary>
        protected internal virtual bool PostAllItemIteration(ProcessingHolder parentProcessingHolder, ProcessingHolder processingHolder, MarkableConfiguration processMarkableConfiguration, Guid ownerID, int? maxFlowJobElementExecutions)
        {
            return true;
        }

        protected override void ExecuteJobElements(ProcessingHolder parentProcessingHolder, ProcessingHolder processingHolder, MarkableConfiguration processMarkableConfiguration, Guid ownerID, int? maxFlowJobElementExecutions)
        {
            // A negative counter makes the loop run until it is aborted or PostAllItemIteration
            // returns false.
            var counter = this.GetCounter(maxFlowJobElementExecutions);

            this.CurrentIteration = 0;
            for (; counter < 0 || this.CurrentIteration < counter; this.CurrentIteration++)
            {
                // Single-pass loops do not log iteration numbers.
                if (counter != 1)
                {
                    Logger.Trace(string.Format("Loop iteration {0}", this.CurrentIteration));
                }

                // The abort check runs before each iteration, so an iteration that has already
                // started finishes its children first.
                if (this.IsAborted)
                {
                    Logger.Info("Container " + PluginMetadata.ShortLabel + " is aborting iterations.");
                    break;
                }

                // A fresh local configuration keeps iterations from sharing local markable state.
                var localMarkableConfiguration = _markableConfigurationFactory();

                var shouldContinueIteration = this.PreAllItemIteration(parentProcessingHolder, processingHolder, processMarkableConfiguration, localMarkableConfiguration, ownerID, maxFlowJobElementExecutions);
                if (shouldContinueIteration)
                    this.DoExecuteJobElements(processingHolder, processMarkableConfiguration, localMarkableConfiguration, processingHolder.JobElementHolder.Children, ownerID, maxFlowJobElementExecutions);

                if (!this.PostAllItemIteration(parentProcessingHolder, processingHolder, processMarkableConfiguration, ownerID, maxFlowJobElementExecutions))
                    break;
            }
        }

        /// <summary>
        /// Repeat forces a count of 1, and otherwise InternalIterations is used; a supplied maximum
        /// overrides both when UseMaxFlowJobElementExecutions is set. For example, with Repeat
        /// false and InternalIterations 3 the count is 3, but with the flag set and a maximum of 2
        /// the count is 2.
        /// </summary>
        protected internal virtual long GetCounter(int? maxFlowJobElementExecutions)
        {
            var counter = Repeat ? 1 : InternalIterations;
            return (UseMaxFlowJobElementExecutions && maxFlowJobElementExecutions.HasValue) ? maxFlowJobElementExecutions.Value : counter;
        }

        protected override void HandleLocalChildJobElementIsAvailable(ProcessingHolder processingHolder, JobElementHolder childJobElementHolder, MarkableConfiguration processMarkableConfiguration, Guid ownerID, int? maxFlowJobElementExecutions)
        {
            var isFlowJobElementMaxReached = UseMaxFlowJobElementExecutions && maxFlowJobElementExecutions.HasValue && CurrentIteration >= maxFlowJobElementExecutions;
            var isMultiHead = isFlowJobElementMaxReached;
            BaseMarkableVectorGraphic template = null;

            // A child becomes the single-output master only when no master has been inherited and
            // the child is a flow element that can output and does output a single element;
            // otherwise the parent's master is passed on.
            var singleOutput = processingHolder.SingleOutputMaster is null && childJobElementHolder.JobElement is BaseFlowJobElement cand && cand.CanOutputSingleJobElement && cand.OutputSingleJobElement ? childJobElementHolder : processingHolder.SingleOutputMaster;
            var master = processingHolder.SplitMaster;
            // A child is editable only when its parent is editable and, by IsChildEditable, only
            // during iteration 0.
            var editable = processingHolder.IsEditable && this.IsChildEditable(this.CurrentIteration);
            // Appends the iteration to the parent tag with a dash, and adds a star for multi-head
            // children. For example, parent tag "1-0" at iteration 2 gives "1-0-2" (or "1-0-2*"),
            // and an empty parent tag gives "2".
            var tag = $"{processingHolder.Tag}{(string.IsNullOrWhiteSpace(processingHolder.Tag) ? string.Empty : "-")}{this.CurrentIteration}{(isMultiHead ? "*" : string.Empty)}";
            var childProcessingHolder = new ProcessingHolder
            {
                JobElementHolder = childJobElementHolder,
                Tag = tag,
                SingleOutputMaster = singleOutput,
                SplitMaster = master,
                IsEditable = editable,
                IsMultiHead = processingHolder.IsMultiHead
            };
            if (childJobElementHolder.JobElement is BaseFlowJobElement)
            {
                // Binning accumulates downward: a flow child has binning if any ancestor had it or
                // its holder's or element's condition uses it.
                var hasBinning = childJobElementHolder.Condition.UseCondition | childJobElementHolder.JobElement.Condition.UseCondition;
                childProcessingHolder.HasBinning = processingHolder.HasBinning | hasBinning;
            }
            this.ModifyChildProcessingHolder(processingHolder, childProcessingHolder);

            ProcessingHolder localChildProcessingHolder = null;
            if (childJobElementHolder.JobElement is BaseFlowJobElement)
            {
                // Each flow child under a single-output master gets a generated vector-graphic
                // holder that copies its configuration and is labeled after the innermost
                // single-output flow plus " SO".
                if (childProcessingHolder.SingleOutputMaster != null || singleOutput != null)
                {
                    var singleOutputJobElement = new GenericVectorGraphicJobElement();
                    var singleOutputContent = new JobElementHolder();
                    singleOutputContent.SetJobElement(singleOutputJobElement);
                    singleOutputContent.CopyConfigurationFrom(childJobElementHolder);
                    singleOutputContent.SourceJobElementHolder ??= childJobElementHolder;
                    childProcessingHolder.SingleOutputContent = singleOutputContent;
                    singleOutputJobElement.PluginMetadata.ShortLabel = $"{GetShortLabel(childJobElementHolder)} SO";
                    // When the child is itself the master, its generated content is also processed
                    // as its own single-output item.
                    if (singleOutput == childProcessingHolder.JobElementHolder)
                    {
                        localChildProcessingHolder = new ProcessingHolder
                        {
                            JobElementHolder = singleOutputContent,
                            Tag = childProcessingHolder.Tag,
                            ScanController = childProcessingHolder.ScanController,
                            IsSingleOutputContent = true,
                            TileItem = childProcessingHolder.TileItem
                        };
                    }
                }
            }
            else if (singleOutput == null && childProcessingHolder.SplitMaster == null &&
                     (template = childJobElementHolder.JobElement as BaseMarkableVectorGraphic) != null &&
                     (processingHolder.IsMultiHead || this.ShouldSplitVectorGraphic(processingHolder.ScanController)))
            {
                // A vector-graphic child is split only outside single output and outside an
                // existing split, and only when the parent is multi-head or the scan controller
                // has the required chain.
                var flowJobElement = new GenericFlowJobElement();
                var flowHolder = new JobElementHolder();
                flowHolder.SetJobElement(flowJobElement);
                flowHolder.CopyConfigurationFrom(childJobElementHolder);
                flowHolder.SourceJobElementHolder ??= childJobElementHolder;
                // A new split holder replaces the stored one when the template, its configuration
                // or the holder's configuration is dirty; otherwise an existing SplitContent is
                // reused, with the new holder used when none exists.
                if (!(!template.IsDirty && !template.MarkableConfiguration.IsDirty) || childJobElementHolder.MarkableConfiguration.IsDirty)
                    childJobElementHolder.SplitContent = flowHolder;
                childProcessingHolder.SplitMaster = childJobElementHolder;
                childProcessingHolder.IsMultiHead = true;
                // The split holder starts with no transform of its own.
                flowHolder.MarkableConfiguration.ModelMatrix = dmat4.Identity;
                localChildProcessingHolder = new ProcessingHolder
                {
                    JobElementHolder = childJobElementHolder.SplitContent ?? flowHolder,
                    Tag = childProcessingHolder.Tag,
                    ScanController = childProcessingHolder.ScanController,
                    SplitMaster = childProcessingHolder.JobElementHolder,
                    TileItem = childProcessingHolder.TileItem,
                    IsEditable = childProcessingHolder.IsEditable
                };
            }

            // The child is always started first, and any generated single-output or split holder
            // is started after it.
            this.HandleChildJobElementProcessingStarting(processingHolder, childProcessingHolder, processMarkableConfiguration, ownerID);

            if (localChildProcessingHolder != null)
            {
                this.HandleChildJobElementProcessingStarting(processingHolder, localChildProcessingHolder, processMarkableConfiguration, ownerID);
            }
        }

        /// <summary>
        /// The default only passes the tile item down; overrides may adjust other fields before the
        /// single-output and split handling reads them.
        /// </summary>
        protected virtual void ModifyChildProcessingHolder(ProcessingHolder processingHolder, ProcessingHolder childProcessingHolder)
        {
            childProcessingHolder.TileItem = processingHolder.TileItem;
        }

        protected override bool IsChildEditable(long currentIteration)
        {
            return currentIteration == 0;
        }

        /// <summary>
        /// Zero by default; subclasses may override it to return a per-iteration offset.
        /// </summary>
        public virtual dvec3 CalculateOffsetToCenter(long iteration)
        {
            return dvec3.Zero;
        }

        private bool ShouldSplitVectorGraphic(BaseScanController scanController) => this.DeviceManager.HasChain(scanController, this._splitRequirements);

        /// <summary>
        /// Returns the label of the last single-output flow element found in a depth-first walk,
        /// where a child's nonempty result replaces the holder's own. For example, a single-output
        /// holder "A" whose children are single-output "B" and plain "C" yields "B".
        /// </summary>
        internal static string GetShortLabel(JobElementHolder jobElementHolder)
        {
            var shortLabel = string.Empty;
            if (jobElementHolder.JobElement is BaseFlowJobElement bfje && bfje.OutputSingleJobElement)
                shortLabel = bfje.PluginMetadata.ShortLabel;
            foreach (var child in jobElementHolder.Children)
            {
                var s = GetShortLabel(child);
                if (!string.IsNullOrEmpty(s))
                    shortLabel = s;
            }
            return shortLabel;
        }
    }
}

/*
 * Repeats a child job element once per entry in Transformations, and each pass marks with that
 * entry's own scale, rotation, offset and bit mask. PreExecute sets the loop count from the list.
 * PreAllItemIteration applies the current entry or skips a disabled one, and
 * CalculateOffsetToCenter reports the same entry's offset. The settings UI copies the list into
 * view models and back, and MasterIndex picks the one iteration whose child may be edited.
 */
using GlmSharp;
using Newtonsoft.Json;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows.Controls;

namespace OBNELIN.MarkerPlugin.JobElements
{
    [
        PluginMetadata("Cluster copy", "Copy a job element with independent transformation")
    ]
    public class ClusterCopy : BaseLoopFlow
    {
        /// <summary>
        /// Set through UpdateField, and stays 0 when the list is empty or is rebuilt with no row
        /// flagged as master.
        /// </summary>
        private int _masterIndex;

        /// <summary>
        /// Holds one entry per loop iteration, indexed by CurrentIteration; the property is
        /// get-only, so the list is cleared and refilled in place rather than replaced.
        /// </summary>
        public IList<TransformationWrapper> Transformations { get; }


        public int MasterIndex
        {
            get => _masterIndex;
            set => UpdateField(ref _masterIndex, value);
        }


        public ClusterCopy()
        {
            CanOutputSingleJobElement = true;
            OutputSingleJobElement = false;
            HasConditionValueOverride = true;

            Transformations = new List<TransformationWrapper>();
        }

        public override void Initialize()
        {

        }


        public override dvec3 CalculateOffsetToCenter(long iteration)
        {
            // The cast to int indexes the list directly, so an iteration at or beyond
            // Transformations.Count throws ArgumentOutOfRangeException.
            TransformationWrapper wrapper = Transformations[(int)iteration];
            return wrapper.Offset;
        }

        protected override Control DoShowUI(JobElementHolder jobElementHolder, string id)
        {
            var settingsView = new ClusterCopySettingView();
            // IsMaster is not carried by the copy below; it is set separately from MasterIndex.
            settingsView.TransformationViewModels.Clear();
            settingsView.TransformationViewModels.AddRange(
                    Transformations.Select(
                        x => new TransformationWrapperViewModel
                        {
                            Offset = x.Offset,
                            Rotation = x.Rotation,
                            Scale = x.Scale,
                            IsEnabled = x.IsEnabled,
                            BitMask = x.BitMask,
                        }));
            // With no entries, a single default row flagged as master is shown and MasterIndex is
            // reset to 0; the master check below is then skipped because Count is still 0.
            if (!Transformations.Any())
            {
                settingsView.TransformationViewModels.Add(new TransformationWrapperViewModel
                {
                    IsMaster = true,
                });
                MasterIndex = 0;
            }

            settingsView.SelectedIndex = 0;

            // A supplied holder's condition takes precedence over this element's own Condition.
            var condition = jobElementHolder != null ? jobElementHolder.Condition : Condition;
            settingsView.IsBinning = condition.UseCondition;
            settingsView.SelectedPort = condition.PortDefinition;

            // For example, three entries with MasterIndex 1 flag the second row, while an index at
            // or past Count flags nothing.
            if (MasterIndex < Transformations.Count) settingsView.TransformationViewModels[MasterIndex].IsMaster = true;

            return settingsView;
        }

        protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
            // Any other view type leaves the list and MasterIndex unchanged.
            if (!(settingsView.CustomSettingsView is ClusterCopySettingView customSettingsView)) return;

            // Reset first so that the first entry becomes master when no row is flagged.
            MasterIndex = 0;
            Transformations.Clear();
            Transformations.AddRange(
                    customSettingsView.TransformationViewModels.Select(
                        x => new TransformationWrapper()
                        {
                            Offset = x.Offset,
                            Rotation = x.Rotation,
                            Scale = x.Scale,
                            IsEnabled = x.IsEnabled,
                            BitMask = x.BitMask,
                        }));
            // The first flagged row wins, and any later IsMaster flags are ignored.
            for (int i = 0; i < customSettingsView.TransformationViewModels.Count; i++)
            {
                var viewModel = customSettingsView.TransformationViewModels[i];
                if (viewModel.IsMaster)
                {
                    MasterIndex = i;
                    break;
                }
            }
        }

        protected override bool PreExecute(ProcessingHolder parentProcessingHolder, ProcessingHolder processingHolder, MarkableConfiguration processMarkableConfiguration, Guid ownerID, int? maxFlowJobElementExecutions = default)
        {
            // Adding a default entry guarantees at least one iteration.
            if (!Transformations.Any())
            {
                Transformations.Add(new TransformationWrapper());
                MasterIndex = 0;
            }

            // The loop count equals the entry count, so disabled entries still take an iteration
            // slot and are skipped later.
            InternalIterations = Transformations.Count;

            return base.PreExecute(parentProcessingHolder, processingHolder, processMarkableConfiguration, ownerID, maxFlowJobElementExecutions);
        }

        protected override bool PreAllItemIteration(ProcessingHolder parentProcessingHolder, ProcessingHolder processingHolder, MarkableConfiguration processMarkableConfiguration, MarkableConfiguration localMarkableConfiguration, Guid ownerID, int? maxFlowJobElementExecutions = default)
        {
            TransformationWrapper wrapper = Transformations[(int)CurrentIteration];
            // Returning false skips this pass for a disabled entry without touching
            // localMarkableConfiguration.
            if (!wrapper.IsEnabled)
                return false;

            localMarkableConfiguration.SetTransformation(wrapper.Scale,
                                                wrapper.Rotation,
                                                wrapper.Offset);
            // The bit mask is also applied per iteration and overrides the marker profile's mask
            // for this pass.
            localMarkableConfiguration.MarkerProfile.BitMaskOverride = wrapper.BitMask;

            return base.PreAllItemIteration(parentProcessingHolder, processingHolder, processMarkableConfiguration, localMarkableConfiguration, ownerID, maxFlowJobElementExecutions);
        }

        protected override bool IsChildEditable(long currentIteration)
        {
            // Only the master pass reports its child as editable; for example, MasterIndex 2
            // returns true for iteration 2 and false for all others.
            return currentIteration == MasterIndex;
        }

        [OnDeserializing]
        internal void OnDeserializingMethod(StreamingContext context)
        {
            // Runs before deserialization fills the get-only list, so loaded entries are not
            // appended to ones already in it.
            Transformations.Clear();
        }
    }
}

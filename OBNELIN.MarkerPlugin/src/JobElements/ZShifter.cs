/*
 * Loop flow that repeats its child job elements, shifting each pass along Z. PreExecute sets the
 * number of passes before the base loop starts. PreAllItemIteration then puts the offset for
 * CurrentIteration into the local markable configuration ahead of every pass. A pass's offset is
 * its iteration times ZStep on the Z axis only.
 */
using System;
using System.Windows.Controls;
using GlmSharp;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;

namespace OBNELIN.MarkerPlugin.JobElements
{
    /// <summary>
    /// Repeats its job elements Count times, each pass ZStep higher than the one before.
    /// </summary>
    [
        PluginMetadata("Z shifter", "Repeat job elements at shifted heights")
    ]
    public class ZShifter : BaseLoopFlow
    {
        /// <summary>
        /// Starts at 1, so a new shifter runs its elements once.
        /// </summary>
        private int _count = 1;
        private double _zStep;

        public int Count
        {
            get => _count;
            set => UpdateField(ref _count, value);
        }

        public double ZStep
        {
            get => _zStep;
            set => UpdateField(ref _zStep, value);
        }

        public ZShifter()
        {
            CanOutputSingleJobElement = true;
            OutputSingleJobElement = false;
        }

        public override void Initialize()
        {
        }

        /// <summary>
        /// Example: iteration 2 with ZStep 0.5 gives (0, 0, 1.0). Iteration 0 gives no shift,
        /// whatever ZStep is.
        /// </summary>
        public override dvec3 CalculateOffsetToCenter(long iteration) => new dvec3(0, 0, iteration * ZStep);

        protected override Control DoShowUI(JobElementHolder jobElementHolder, string id) => null;

        protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
        }

        protected override bool PreExecute(ProcessingHolder parentProcessingHolder, ProcessingHolder processingHolder, MarkableConfiguration processMarkableConfiguration, Guid ownerID, int? maxFlowJobElementExecutions = default)
        {
            // A Count of 0 or below still runs one pass.
            InternalIterations = Math.Max(1, Count);
            return base.PreExecute(parentProcessingHolder, processingHolder, processMarkableConfiguration, ownerID, maxFlowJobElementExecutions);
        }

        protected override bool PreAllItemIteration(ProcessingHolder parentProcessingHolder, ProcessingHolder processingHolder, MarkableConfiguration processMarkableConfiguration, MarkableConfiguration localMarkableConfiguration, Guid ownerID, int? maxFlowJobElementExecutions = default)
        {
            // Only the third vector carries the offset; the other two are left at one and zero.
            localMarkableConfiguration.SetTransformation(new dvec3(1), dvec3.Zero, CalculateOffsetToCenter(CurrentIteration));
            return base.PreAllItemIteration(parentProcessingHolder, processingHolder, processMarkableConfiguration, localMarkableConfiguration, ownerID, maxFlowJobElementExecutions);
        }
    }
}

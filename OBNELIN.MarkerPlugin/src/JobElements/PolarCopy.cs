/*
 * Runs its child job elements Count times, but at least once, turning each pass a further
 * AngleStep about the z axis. PreExecute fixes the iteration count. PreAllItemIteration sets the
 * local configuration to unit scale, a z rotation of CurrentIteration times AngleStep, and no
 * offset before the base pass runs.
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
    /// Repeats its job elements on a circle: Count copies, each turned AngleStep (radians) further
    /// about the z axis of the origin.
    /// </summary>
    [
        PluginMetadata("Polar copy", "Copy job elements around a center")
    ]
    public class PolarCopy : BaseLoopFlow
    {
        private int _count = 1;
        /// <summary>
        /// With the zero default, every copy lands at the same angle.
        /// </summary>
        private double _angleStep;

        public int Count
        {
            get => _count;
            set => UpdateField(ref _count, value);
        }

        public double AngleStep
        {
            get => _angleStep;
            set => UpdateField(ref _angleStep, value);
        }

        public PolarCopy()
        {
            CanOutputSingleJobElement = true;
            OutputSingleJobElement = false;
        }

        public override void Initialize()
        {
        }

        protected override Control DoShowUI(JobElementHolder jobElementHolder, string id) => null;

        protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
        }

        protected override bool PreExecute(ProcessingHolder parentProcessingHolder, ProcessingHolder processingHolder, MarkableConfiguration processMarkableConfiguration, Guid ownerID, int? maxFlowJobElementExecutions = default)
        {
            // A Count of zero or below still runs one pass.
            InternalIterations = Math.Max(1, Count);
            return base.PreExecute(parentProcessingHolder, processingHolder, processMarkableConfiguration, ownerID, maxFlowJobElementExecutions);
        }

        protected override bool PreAllItemIteration(ProcessingHolder parentProcessingHolder, ProcessingHolder processingHolder, MarkableConfiguration processMarkableConfiguration, MarkableConfiguration localMarkableConfiguration, Guid ownerID, int? maxFlowJobElementExecutions = default)
        {
            // The angle grows linearly: Count 4 with AngleStep π/2 gives 0, π/2, π and 3π/2, a
            // full turn. With the offset at zero, the turn is about the local frame's origin.
            localMarkableConfiguration.SetTransformation(new dvec3(1), new dvec3(0, 0, CurrentIteration * AngleStep), dvec3.Zero);
            return base.PreAllItemIteration(parentProcessingHolder, processingHolder, processMarkableConfiguration, localMarkableConfiguration, ownerID, maxFlowJobElementExecutions);
        }
    }
}

/*
 * Runs its child job elements once per grid cell. PreExecute sets the iteration count to the
 * product of the three dimensions, each raised to at least 1. Before each pass,
 * PreAllItemIteration gives the local configuration unit scale, no rotation and the cell's offset.
 * The offset counts x fastest, then y, then z, so cells run row by row, layer by layer.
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
    /// Repeats its job elements on a grid: Dimensions copies along x, y and z, Pitches apart.
    /// Copy i sits at column i % x, row (i / x) % y and layer i / (x * y).
    /// </summary>
    [
        PluginMetadata("Matrix copy", "Copy job elements on a grid")
    ]
    public class MatrixCopy : BaseLoopFlow
    {
        private ivec3 _dimensions = new ivec3(1, 1, 1);
        private dvec3 _pitches;

        public ivec3 Dimensions
        {
            get => _dimensions;
            set => UpdateField(ref _dimensions, value);
        }

        public dvec3 Pitches
        {
            get => _pitches;
            set => UpdateField(ref _pitches, value);
        }

        public MatrixCopy()
        {
            CanOutputSingleJobElement = true;
            OutputSingleJobElement = false;
        }

        public override void Initialize()
        {
        }

        public override dvec3 CalculateOffsetToCenter(long iteration)
        {
            // Non-positive dimensions count as 1, as in PreExecute; z needs no clamp here because
            // it only bounds the iteration count. Example, a 3×2 grid with pitches (10,5,0):
            // iteration 4 gives (4%3, 4/3%2, 4/6) = (1,1,0), times the pitches (10,5,0).
            var columns = Math.Max(1, Dimensions.x);
            var rows = Math.Max(1, Dimensions.y);
            return new dvec3(iteration % columns, iteration / columns % rows, iteration / (columns * rows)) * Pitches;
        }

        protected override Control DoShowUI(JobElementHolder jobElementHolder, string id) => null;

        protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
        }

        protected override bool PreExecute(ProcessingHolder parentProcessingHolder, ProcessingHolder processingHolder, MarkableConfiguration processMarkableConfiguration, Guid ownerID, int? maxFlowJobElementExecutions = default)
        {
            // The first factor is cast to long, so the product is computed in long and cannot
            // overflow int.
            InternalIterations = (long)Math.Max(1, Dimensions.x) * Math.Max(1, Dimensions.y) * Math.Max(1, Dimensions.z);
            return base.PreExecute(parentProcessingHolder, processingHolder, processMarkableConfiguration, ownerID, maxFlowJobElementExecutions);
        }

        protected override bool PreAllItemIteration(ProcessingHolder parentProcessingHolder, ProcessingHolder processingHolder, MarkableConfiguration processMarkableConfiguration, MarkableConfiguration localMarkableConfiguration, Guid ownerID, int? maxFlowJobElementExecutions = default)
        {
            // Set before the base call so that the children of this pass see the cell's offset.
            localMarkableConfiguration.SetTransformation(new dvec3(1), dvec3.Zero, CalculateOffsetToCenter(CurrentIteration));
            return base.PreAllItemIteration(parentProcessingHolder, processingHolder, processMarkableConfiguration, localMarkableConfiguration, ownerID, maxFlowJobElementExecutions);
        }
    }
}

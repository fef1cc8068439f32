using System;
using System.Windows.Controls;
using GlmSharp;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.VectorGraphicElement;

namespace OBNELIN.MarkerPlugin.JobElements
{
    /// <summary>
    /// Cuts its job elements into a grid of TileCount tiles of TileSize, centred on the tiler, and
    /// runs the children once per tile. Tile i sits at column i % x, row (i / x) % y and layer
    /// i / (x * y); each child gets a TileItem whose model matrix moves that tile's centre to the
    /// field centre and whose boundary is one tile around it, so the executors clip the children to
    /// the tile.
    /// </summary>
    [
        PluginMetadata("Tiler", "Split job elements into tiles")
    ]
    public class Tiler : BaseLoopFlow
    {
        private ivec3 _tileCount = new ivec3(1, 1, 1);
        private dvec3 _tileSize;
        private TileItem _currentTileItem;

        public ivec3 TileCount
        {
            get => _tileCount;
            set => UpdateField(ref _tileCount, value);
        }

        public dvec3 TileSize
        {
            get => _tileSize;
            set => UpdateField(ref _tileSize, value);
        }

        public override void Initialize()
        {
        }

        public ivec3 CalculateTilePosition(long iteration)
        {
            var columns = Math.Max(1, TileCount.x);
            var rows = Math.Max(1, TileCount.y);
            return new ivec3((int)(iteration % columns), (int)(iteration / columns % rows), (int)(iteration / (columns * rows)));
        }

        /// <summary>The centre of the tile of this iteration, relative to the tiler's centre.</summary>
        public override dvec3 CalculateOffsetToCenter(long iteration)
        {
            var count = new dvec3(Math.Max(1, TileCount.x), Math.Max(1, TileCount.y), Math.Max(1, TileCount.z));
            return ((dvec3)CalculateTilePosition(iteration) + new dvec3(0.5) - count / 2) * TileSize;
        }

        protected override Control DoShowUI(JobElementHolder jobElementHolder, string id) => null;

        protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
        }

        protected override bool PreExecute(ProcessingHolder parentProcessingHolder, ProcessingHolder processingHolder, MarkableConfiguration processMarkableConfiguration, Guid ownerID, int? maxFlowJobElementExecutions = default)
        {
            InternalIterations = (long)Math.Max(1, TileCount.x) * Math.Max(1, TileCount.y) * Math.Max(1, TileCount.z);
            return base.PreExecute(parentProcessingHolder, processingHolder, processMarkableConfiguration, ownerID, maxFlowJobElementExecutions);
        }

        /// <summary>
        /// Builds the tile of this iteration; its tag is the tiler's own, so the children's tags
        /// (which add the iteration) tell them apart from it.
        /// </summary>
        protected override bool PreAllItemIteration(ProcessingHolder parentProcessingHolder, ProcessingHolder processingHolder, MarkableConfiguration processMarkableConfiguration, MarkableConfiguration localMarkableConfiguration, Guid ownerID, int? maxFlowJobElementExecutions = default)
        {
            // The children are placed by the pass configuration, which holds the tiler's holder and element matrices.
            var tileCenter = (processMarkableConfiguration.ModelMatrix * processingHolder.JobElementHolder.MarkableConfiguration.ModelMatrix * MarkableConfiguration.ModelMatrix *
                              new dvec4(CalculateOffsetToCenter(CurrentIteration), 1)).xyz;
            _currentTileItem = new TileItem
            {
                Tag = processingHolder.Tag,
                Iteration = (int)CurrentIteration,
                ModelMatrix = dmat4.Translate(-tileCenter),
                Boundary = new Cuboid(dvec3.Zero, TileSize),
                Position = CalculateTilePosition(CurrentIteration),
                TileCount = new ivec3(Math.Max(1, TileCount.x), Math.Max(1, TileCount.y), Math.Max(1, TileCount.z))
            };
            return base.PreAllItemIteration(parentProcessingHolder, processingHolder, processMarkableConfiguration, localMarkableConfiguration, ownerID, maxFlowJobElementExecutions);
        }

        /// <summary>
        /// Each child gets its own copy of the tile, as its executor stores the child's clipped
        /// holder in it.
        /// </summary>
        protected override void ModifyChildProcessingHolder(ProcessingHolder processingHolder, ProcessingHolder childProcessingHolder)
        {
            childProcessingHolder.TileItem = new TileItem().CopyFrom(_currentTileItem);
        }
    }
}

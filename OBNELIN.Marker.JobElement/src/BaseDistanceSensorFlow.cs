using Newtonsoft.Json;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.VectorGraphicElement;
using System;
using System.Threading;

namespace OBNELIN.Marker.JobElement
{
    /// <summary>
    /// Flow that owns its own vector graphic engine, limited to pen 1. Any content change in the
    /// engine marks the flow dirty.
    /// </summary>
    public abstract class BaseDistanceSensorFlow : BaseRenderableFlow
    {
        private InternalVectorGraphicEngine _vectorGraphicEngine = null;

        [JsonIgnore]
        public CancellationToken? CancellationToken { get; set; } = default;

        /// <summary>
        /// When distance sensors are running each iteration, we need to know if the
        /// iterations will be on the card itself or processed by the GUI thread.
        /// </summary>
        [JsonIgnore]
        public bool IsOnCard { get; set; }

        public VectorGraphicEngine VectorGraphicEngine
        {
            get => _vectorGraphicEngine;
            internal set
            {
                // Other engine types are silently ignored, so only an InternalVectorGraphicEngine
                // is ever held.
                if (value is not InternalVectorGraphicEngine internalVectorGraphicEngine) return;

                // Unsubscribes from the previous engine first, so a replaced engine no longer
                // marks this flow dirty.
                if (_vectorGraphicEngine is not null) Unsubscribe();

                _vectorGraphicEngine = internalVectorGraphicEngine;
                // Keeps the marker profile pen set in step with the current engine.
                MarkableConfiguration.MarkerProfile.PenSet = _vectorGraphicEngine.PenSet;

                value.PenNumber = 1; // Distance sensors can only use pen 1 for now.
                value.DefaultPenNumber = 1; // Distance sensors can only use pen 1 for now.

                Subscribe();
            }
        }

        public BaseDistanceSensorFlow() : base()
        {
            InjectDependencies();

            // Repeats the pen-set assignment. If the resolver returns a non-internal engine,
            // _vectorGraphicEngine stays null and this line throws.
            MarkableConfiguration.MarkerProfile.PenSet = _vectorGraphicEngine.PenSet;
        }

        private void InjectDependencies()
        {
            VectorGraphicEngine = InstanceResolver.Create<InternalVectorGraphicEngine>();
        }

        private void Subscribe()
        {
            _vectorGraphicEngine.ContentChanged += VectorGraphicEngineContentChanged;
        }

        private void Unsubscribe()
        {
            _vectorGraphicEngine.ContentChanged -= VectorGraphicEngineContentChanged;
        }

        private void VectorGraphicEngineContentChanged(CommandListType commandListType)
        {
            IsDirty = true;
        }

        /// <summary>
        /// Estimates the list of the measured layers of the engine, marked with the given pens
        /// (the default pen without any).
        /// </summary>
        public JobElementStatistics GetExecutionStats(OBNELIN.Marker.Profile.Model.MarkingMode mode, PenSet pens, GlmSharp.dmat4 transformation, GlmSharp.dvec3? startPosition)
        {
            var wrapper = new VectorGraphicLayersWrapper();
            foreach (var layer in VectorGraphicEngine.Layers)
            {
                var layerWrapper = new VectorGraphicLayerWrapper();
                foreach (var path in layer.Paths)
                    layerWrapper.PathWrappers.Add(new VectorGraphicPathWrapper { Path = path, PenNumber = path.PenNumber ?? layer.PenNumber ?? 1 });
                wrapper.LayerWrappers.Add(layerWrapper);
            }
            return new JobElementStatistics
            {
                ID = JobElementID,
                JobElementName = PluginMetadata.ShortLabel,
                FirstPosition = startPosition,
                Contour = new ExecutionAnalysis().GetSequenceListStats(new System.Collections.Generic.List<VectorGraphicLayersWrapper> { wrapper }, false, startPosition, pens ?? new PenSet(),
                    transformation, int.MaxValue, int.MaxValue, 0, int.MaxValue, out _)
            };
        }
    }
}

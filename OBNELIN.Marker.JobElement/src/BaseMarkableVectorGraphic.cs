using System;
using System.Collections.Generic;
using System.Linq;
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.Filling;

namespace OBNELIN.Marker.JobElement
{
    /// <summary>
    /// Base of every vector shape: its geometry lives in a vector graphic engine whose pens are
    /// the element's pens. Subclasses draw the geometry in BuildContent; a rebuild draws it
    /// anew and fills it with the element's filling profiles.
    /// </summary>
    public abstract class BaseMarkableVectorGraphic : BaseMarkableJobElement
    {
        private readonly object _rebuildLock = new object();
        private VectorGraphicEngine _vectorGraphicEngine;

        protected BaseMarkableVectorGraphic()
        {
            InjectDependencies();
        }

        private void InjectDependencies()
        {
            MarkableConfiguration.MarkerProfile = InstanceResolver.Create<VectorGraphicMarkerProfile>();
            VectorGraphicEngine = InstanceResolver.Create<InternalVectorGraphicEngine>();
        }

        /// <summary>
        /// Replacing the engine makes its pen set the element's pen set.
        /// </summary>
        public VectorGraphicEngine VectorGraphicEngine
        {
            get => _vectorGraphicEngine;
            internal set
            {
                if (value is null) return;
                if (_vectorGraphicEngine is not null) _vectorGraphicEngine.PenSetUpdated -= InvokePenSetUpdated;
                _vectorGraphicEngine = value;
                MarkableConfiguration.MarkerProfile.PenSet = value.PenSet;
                _vectorGraphicEngine.PenSetUpdated += InvokePenSetUpdated;
            }
        }

        public VectorGraphicMarkerProfile MarkerProfile => (VectorGraphicMarkerProfile)MarkableConfiguration.MarkerProfile;

        /// <summary>
        /// The geometry is kept as it is (imported) rather than drawn by BuildContent; a rebuild
        /// then only renews the fillings and text.
        /// </summary>
        public bool PersistVectorGraphic { get; protected set; }

        /// <summary>
        /// The content changes from one execution to the next (e.g. counters, reloaded files).
        /// </summary>
        public bool IsDynamic { get; protected set; }

        public virtual bool IsUsingVariable => false;

        /// <summary>
        /// Cell fillings (hatch, circle or drill cells) fit the element.
        /// </summary>
        public virtual bool SupportsCellFilling => true;

        /// <summary>
        /// Fillings fit the element; shapes without an inside (lines, drills) turn it off.
        /// </summary>
        public bool IsFillable { get; protected set; } = true;

        public IEnumerable<BaseFillingProfile> FillingProfiles => VectorGraphicEngine.FillingManager.FillingProfiles;

        /// <summary>
        /// The filling pen of the first execution sequence; unset, the fillings use the outline pen.
        /// </summary>
        public int FillingPenNumber
        {
            get => ExecutionSequences?.FirstOrDefault()?.FillingPenNumber ?? PenNumber;
            set
            {
                if (!ExecutionSequences.Any()) return;
                ExecutionSequences.First().FillingPenNumber = value;
                lock (DirtyFlagLocker)
                {
                    IsDirty = true;
                }
            }
        }

        public void AddFilling(BaseFillingProfile fillingProfile)
        {
            VectorGraphicEngine.FillingManager.AddFilling(fillingProfile);
            lock (DirtyFlagLocker)
            {
                IsDirty = true;
            }
        }

        /// <summary>
        /// Draws the content anew for the model matrix and fills it; kept (imported) geometry is
        /// only filled anew.
        /// </summary>
        public override void Rebuild(dmat4 modelMatrix)
        {
            if (PersistVectorGraphic)
            {
                Rebuild(modelMatrix, CommandListType.Fill);
                return;
            }

            lock (_rebuildLock)
            {
                if (IsDirty)
                    BoundingBoxMap.Clear();

                VectorGraphicEngine.Clear(CommandListType.Contour);
                BuildContent();
                BuildFillings(modelMatrix);
            }
        }

        /// <summary>
        /// Generates the filling paths of the element's filling profiles, one set per execution
        /// sequence.
        /// </summary>
        protected virtual void BuildFillings(dmat4 modelMatrix)
        {
            VectorGraphicEngine.FillingManager.GenerateFillingElements(VectorGraphicEngine.Layers, Math.Max(1, ExecutionSequences.Count), PenNumber, modelMatrix);
        }

        public virtual void UpdateDynamicContent(bool preUpdate, Guid? simulationID)
        {
            if (!IsDynamic) return;
            DoUpdateDynamicContent(preUpdate, simulationID);
            VectorGraphicEngine.UpdateDynamicContent(preUpdate, simulationID);
        }

        protected virtual void DoUpdateDynamicContent(bool preUpdate, Guid? simulationID)
        {
        }

        public override bool IsEmpty() => VectorGraphicEngine.IsEmpty();

        protected override Cuboid GetTransformedBoundingBox(dmat4 transformation) => VectorGraphicEngine.GetBoundingBox(transformation);

        public (ISet<int>, int, int) GetPenNumbers() => VectorGraphicEngine.GetPenNumbers(GetSequencePenNumbers(false));

        public ISet<int> GetFillingPenNumbers() => VectorGraphicEngine.GetFillingPenNumbers(GetSequencePenNumbers(true));

        public JobElementStatistics GetExecutionStats(MarkingMode mode, PenSet pens, dmat4 transformation) => GetExecutionStats(mode, pens, transformation, null);

        /// <summary>
        /// Estimates the outline and filling lists that the marking mode marks, with the pens of
        /// the pen set.
        /// </summary>
        public override JobElementStatistics GetExecutionStats(MarkingMode mode, PenSet pens, dmat4 transformation, dvec3? startPosition)
        {
            var statistics = new JobElementStatistics
            {
                ID = JobElementID,
                JobElementName = PluginMetadata.ShortLabel,
                ContourThenFilling = mode != MarkingMode.FillingOutline,
                FirstPosition = startPosition
            };
            var analysis = new ExecutionAnalysis();
            var contour = GetLayersWrappers(false);
            var filling = GetLayersWrappers(true);
            bool withContour = mode is MarkingMode.OutlineOnly or MarkingMode.OutlineFilling or MarkingMode.FillingOutline;
            bool withFilling = mode is MarkingMode.FillingsOnly or MarkingMode.OutlineFilling or MarkingMode.FillingOutline;
            if (statistics.ContourThenFilling)
            {
                if (withContour) statistics.Contour = analysis.GetSequenceListStats(contour, false, startPosition, pens, transformation, int.MaxValue, int.MaxValue, 0, int.MaxValue, out _);
                if (withFilling) statistics.Filling = analysis.GetSequenceListStats(filling, true, null, pens, transformation, int.MaxValue, int.MaxValue, 0, int.MaxValue, out _);
            }
            else
            {
                statistics.Filling = analysis.GetSequenceListStats(filling, true, startPosition, pens, transformation, int.MaxValue, int.MaxValue, 0, int.MaxValue, out _);
                statistics.Contour = analysis.GetSequenceListStats(contour, false, null, pens, transformation, int.MaxValue, int.MaxValue, 0, int.MaxValue, out _);
            }
            return statistics;
        }

        /// <summary>
        /// The path indices at which the element's lists are split, so that the first list takes
        /// about firstListExecutionTime ms and each further one subsequentListExecutionTime ms
        /// (within the point limits). Empty when all fits into one list.
        /// </summary>
        public IList<int> GetExecutionTimeSplitIndices(IList<VectorGraphicLayersWrapper> layersWrappers, PenSet pens, dmat4 transformation, int firstListExecutionTime, int subsequentListExecutionTime, int minListSize, int maxListSize)
        {
            new ExecutionAnalysis().GetSequenceListStats(layersWrappers, null, null, pens, transformation, firstListExecutionTime, subsequentListExecutionTime, minListSize, maxListSize, out var splitIndices);
            return splitIndices;
        }

        /// <summary>
        /// Splits the element at the plane through p0, p1 and p2 (in the transformed
        /// coordinates): each path goes, whole, to the side where its bounding box centre lies;
        /// the planes are shifted by the deltas along the plane normal. The marking mode and the
        /// settings of the element are kept by both parts.
        /// </summary>
        public override (BaseMarkableJobElement, BaseMarkableJobElement) SplitAtPlane(Func<BaseMarkableJobElement> jobElementFactory, dvec3 p0, dvec3 p1, dvec3 p2, dmat4 transformation, MarkingMode markingMode, double deltaPositiveSide = 0, double deltaNegativeSide = 0)
        {
            var normal = dvec3.Cross(p1 - p0, p2 - p0).Normalized;
            var positive = (BaseMarkableVectorGraphic)jobElementFactory();
            var negative = (BaseMarkableVectorGraphic)jobElementFactory();
            foreach (var part in new[] { positive, negative })
            {
                part.MarkableConfiguration.CopyFrom(MarkableConfiguration);
                part.MarkerProfile.MarkingMode = markingMode;
                part.ExecutionSequences.Clear();
                foreach (var sequence in ExecutionSequences) part.ExecutionSequences.Add(new ExecutionSequence().CopyFrom(sequence));
            }

            var layers = VectorGraphicEngine.Layers.ToList();
            if (markingMode != MarkingMode.OutlineOnly) layers.AddRange(VectorGraphicEngine.GetAllFillings(null, 1));
            foreach (var layer in layers)
            {
                VectorGraphicLayer positiveLayer = null, negativeLayer = null;
                foreach (var path in layer.Paths)
                {
                    var box = path.GetBoundingBox(transformation);
                    if (box == null) continue;
                    var distance = dvec3.Dot(box.Center - p0, normal);
                    var target = distance >= deltaPositiveSide ? positive : distance <= -deltaNegativeSide ? negative : null;
                    if (target == null) continue;
                    ref var targetLayer = ref target == positive ? ref positiveLayer : ref negativeLayer;
                    if (targetLayer == null)
                    {
                        targetLayer = target.VectorGraphicEngine.AddLayer();
                        targetLayer.VectorGraphicElementMarkerProfile.CopyFrom(layer.VectorGraphicElementMarkerProfile);
                    }
                    targetLayer.AddPath(dvec3.Zero).CopyFrom(path);
                }
            }

            return (positive.IsEmpty() ? null : positive, negative.IsEmpty() ? null : negative);
        }

        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                VectorGraphicEngine?.Dispose();
            base.Dispose();
        }

        private IList<int> GetSequencePenNumbers(bool isFilling) =>
            (ExecutionSequences.Any() ? ExecutionSequences : new List<ExecutionSequence> { new ExecutionSequence() })
                .Select(x => (isFilling ? x.FillingPenNumber ?? x.OutlinePenNumber : x.OutlinePenNumber) ?? DefaultPenNumber).ToList();

        private IList<VectorGraphicLayersWrapper> GetLayersWrappers(bool isFilling)
        {
            var layers = isFilling ? VectorGraphicEngine.GetAllFillings(null, Math.Max(1, ExecutionSequences.Count)) : VectorGraphicEngine.Layers.ToList();
            var penNumber = isFilling ? FillingPenNumber : PenNumber;
            var wrapper = new VectorGraphicLayersWrapper { Executions = Executions };
            foreach (var layer in layers.Where(x => x.VectorGraphicElementMarkerProfile.ShouldMark))
            {
                var layerWrapper = new VectorGraphicLayerWrapper();
                foreach (var path in layer.Paths)
                    layerWrapper.PathWrappers.Add(new VectorGraphicPathWrapper { Path = path, PenNumber = path.PenNumber ?? layer.PenNumber ?? penNumber, IsFilling = isFilling });
                wrapper.LayerWrappers.Add(layerWrapper);
            }
            return new List<VectorGraphicLayersWrapper> { wrapper };
        }
    }
}

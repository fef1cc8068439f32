/*
 * Holds an ordered list of vector graphic layers and treats them as one element. Content arrives
 * through direct insertion, file import, barcode generation or text generation. Each layer
 * inserted through InsertLayer gets the shared profile, and its change, pen-number and
 * dynamic-text events are wired to ContentChanged and IsDynamic. Geometry and pen queries walk the
 * layers and their paths, and most list changes and traversals lock on the layer list itself. For
 * marking and preview, PrepareLayersWrappers orders contour layers and generated fillings into
 * wrapper passes and resolves a pen for each path and sequence. ProjectOnSurface rebuilds the
 * layers and fillings as new layers whose heights come from a triangle mesh.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using GlmSharp;

using MIConvexHull;

using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement.Barcode;
using OBNELIN.Marker.VectorGraphicElement.Exporter;
using OBNELIN.Marker.VectorGraphicElement.Filling;
using OBNELIN.Marker.VectorGraphicElement.Importer;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.Marker.VectorGraphicElement.Solid;
using OBNELIN.Shared;

using SkiaSharp;

using RenderSettings = OBNELIN.Marker.VectorGraphicElement.RenderSettings;

namespace OBNELIN.Marker.VectorGraphicElement
{
    public abstract class VectorGraphicEngine : BaseVectorGraphicElement
    {
        #region Fields

        /// <summary>
        /// Ordered contour layers; index order is drawing order. The list is also the lock object
        /// for list changes and traversals throughout this class. Monitor locks are re-entrant, so
        /// a method that holds it can still call InsertLayer.
        /// </summary>
        private readonly List<VectorGraphicLayer> _layers;
        /// <summary>
        /// The three factories are resolved once through InstanceResolver. They create fresh
        /// layers, text layers and paths, including the temporary layers that PrepareLayersWrappers
        /// builds for fillings.
        /// </summary>
        private Func<VectorGraphicLayer> _layerFactory;
        private Func<VectorGraphicTextLayer> _textLayerFactory;
        /// <summary>
        /// The bool argument is passed through to the resolved factory; GetConvexHull2D calls it
        /// with false.
        /// </summary>
        private Func<bool, VectorGraphicPath> _pathFactory;
        private BarcodeGenerator _barcodeGenerator;
        private TextGenerator _textGenerator;
        private VectorGraphicImporter _vectorGraphicImporter;

        #endregion

        #region Prperties

        public bool AutomaticMotfResetJumps { get; set; } = true;

        /// <summary>
        /// Effective pen of the engine: the set pen number, or DefaultPenNumber when none has been
        /// set. For example, a PenNumber of null with DefaultPenNumber 1 gives 1.
        /// </summary>
        private int InternalPenNumber => PenNumber ?? DefaultPenNumber;

        public int DefaultPenNumber { get; internal set; }

        public PenSet PenSet { get; internal set; }

        /// <summary>
        /// The engine must always carry a concrete pen, so assigning null throws
        /// ApplicationException instead of reaching the base property.
        /// </summary>
        public override int? PenNumber
        {
            get => base.PenNumber;
            set => base.PenNumber =
                value ?? throw new ApplicationException("Pen number cannot be null for vector graphic engine.");
        }

        /// <summary>
        /// Taken from the last layer in list order, or the zero vector when there are no layers.
        /// </summary>
        public override dvec3 EndPoint => Layers.Any() ? Layers.Last().EndPoint : dvec3.Zero;

        /// <summary>
        /// Reads and writes the flag on the shared profile, so every layer that shares that profile
        /// sees the same value.
        /// </summary>
        public bool QueueMetafileCommandsUpdate
        {
            get => SharedProfile.QueueMetafileCommandsUpdate;
            set => SharedProfile.QueueMetafileCommandsUpdate = value;
        }

        public IReadOnlyList<VectorGraphicLayer> Layers => _layers;

        public VectorGraphicOptimizer VectorGraphicOptimizer { get; private set; }

        public bool IsDynamic { get; internal set; }

        #endregion

        #region Events

        public event Action<CommandListType> ContentChanged;

        public event Action<bool> PenSetUpdated;

        #endregion

        #region Constructors

        /// <summary>
        /// DefaultPenNumber is set to 1 before the dependencies are resolved. The layer list is
        /// created afterwards and starts empty.
        /// </summary>
        protected VectorGraphicEngine()
        {
            DefaultPenNumber = 1;

            InjectDependencies();
            _layers = new List<VectorGraphicLayer>();
        }

        /// <summary>
        /// Fills the factories, generators, optimizer, importer and pen set from InstanceResolver.
        /// Everything else in this class assumes these are non-null, so this must run before any
        /// other member is used.
        /// </summary>
        private void InjectDependencies()
        {
            _layerFactory = InstanceResolver.Create<Func<VectorGraphicLayer>>();
            _textLayerFactory = InstanceResolver.Create<Func<VectorGraphicTextLayer>>();
            _pathFactory = InstanceResolver.Create<Func<bool, VectorGraphicPath>>();
            _barcodeGenerator = InstanceResolver.Create<BarcodeGenerator>();
            _textGenerator = InstanceResolver.Create<TextGenerator>();
            VectorGraphicOptimizer = InstanceResolver.Create<VectorGraphicOptimizer>();
            _vectorGraphicImporter = InstanceResolver.Create<VectorGraphicImporter>();
            PenSet = InstanceResolver.Create<PenSet>();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Appends by inserting at the current count. AddTextLayer does the same for a new text
        /// layer.
        /// </summary>
        public virtual VectorGraphicLayer AddLayer() => InsertLayer(_layers.Count);

        public virtual VectorGraphicTextLayer AddTextLayer() => InsertTextLayer(_layers.Count);

        public virtual VectorGraphicLayer InsertLayer(int index)
        {
            var layer = _layerFactory();
            InsertLayer(index, layer);

            return layer;
        }

        public virtual VectorGraphicTextLayer InsertTextLayer(int index)
        {
            var layer = _textLayerFactory();
            InsertLayer(index, layer);

            return layer;
        }

        /// <summary>
        /// Central insertion path. It assigns the shared profile, subscribes to the layer's change
        /// and pen-number events and inserts under the lock. For a text layer it also subscribes to
        /// DynamicChanged and switches IsDynamic on if the layer is dynamic. It then raises
        /// ContentChanged for contours. The index must lie from 0 to Count, as List.Insert
        /// requires.
        /// </summary>
        public virtual VectorGraphicLayer InsertLayer(int index, VectorGraphicLayer layer)
        {
            layer.SharedProfile = SharedProfile;

            layer.VectorGraphicElementChanged += OnContentChanged;
            layer.PenNumberChanged += OnPenNumberChanged;

            lock (_layers)
            {
                _layers.Insert(index, layer);
            }

            if (layer is VectorGraphicTextLayer textLayer)
            {
                textLayer.DynamicChanged += OnTextLayerDynamicChanged;

                if (!IsDynamic && textLayer.IsDynamic) IsDynamic = true;
            }

            OnContentChanged();

            return layer;
        }

        /// <summary>
        /// Undoes InsertLayer for the layer at the given index. IsDynamic is recomputed over the
        /// remaining layers only when the removed layer was a dynamic text layer. With disposeLayer
        /// false, the caller keeps the removed layer alive and owns it.
        /// </summary>
        public virtual void RemoveLayer(int index, bool disposeLayer = true)
        {
            VectorGraphicLayer layer = _layers[index];

            layer.VectorGraphicElementChanged -= OnContentChanged;
            layer.PenNumberChanged -= OnPenNumberChanged;

            lock (_layers)
            {
                _layers.RemoveAt(index);
            }

            if (layer is VectorGraphicTextLayer textLayer)
            {
                textLayer.DynamicChanged -= OnTextLayerDynamicChanged;

                if (IsDynamic && textLayer.IsDynamic)
                {
                    lock (_layers)
                    {
                        IsDynamic =
                            _layers.Any(x => x is VectorGraphicTextLayer vectorGraphicTextLayer &&
                                             vectorGraphicTextLayer.IsDynamic);
                    }
                }
            }

            if (disposeLayer) layer.Dispose();

            OnContentChanged();
        }

        /// <summary>
        /// A layer that is not in the list gives index -1, and the list indexer then throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public virtual void RemoveLayer(VectorGraphicLayer layer, bool disposeLayer = true)
            => RemoveLayer(_layers.IndexOf(layer), disposeLayer);

        public virtual void MoveLayer(int oldIndex, int newIndex)
            => MoveLayerRange(oldIndex, 1, newIndex);

        /// <summary>
        /// The range is removed first, so newIndex counts positions in the shortened list. For
        /// example, from A B C D, startIndex 0, count 2 and newIndex 1 remove A and B to leave C D,
        /// then insert at 1 to give C A B D. The call returns early without an event when newIndex
        /// equals startIndex.
        /// </summary>
        public virtual void MoveLayerRange(int startIndex, int count, int newIndex)
        {
            if (newIndex == startIndex) return;

            lock (_layers)
            {
                List<VectorGraphicLayer> range = _layers.GetRange(startIndex, count);
                _layers.RemoveRange(startIndex, count);
                _layers.InsertRange(newIndex, range);
            }

            OnContentChanged();
        }

        public void BuildTextLayers()
        {
            lock (_layers)
            {
                foreach (VectorGraphicTextLayer textLayer in _layers.OfType<VectorGraphicTextLayer>())
                    textLayer.BuildContent();
            }
        }

        /// <summary>
        /// Forwards to every text layer with false as the first argument, plus preUpdate and
        /// simulationID. Non-text layers are left untouched.
        /// </summary>
        public virtual void UpdateDynamicContent(bool preUpdate, Guid? simulationID)
        {
            lock (_layers)
            {
                foreach (VectorGraphicTextLayer textLayer in _layers.OfType<VectorGraphicTextLayer>())
                    textLayer.UpdateDynamicContent(false, preUpdate, simulationID);
            }
        }

        /// <summary>
        /// Contour disposes all layers but keeps the shared profile and fillings. Filling clears
        /// only the engine's own filling elements. Any other type changes nothing here, but still
        /// raises ContentChanged with that type.
        /// </summary>
        public virtual void Clear(CommandListType type = CommandListType.Contour)
        {
            switch (type)
            {
                case CommandListType.Contour:
                    DoDispose(true, true);
                    break;
                case CommandListType.Filling:
                    FillingManager.ClearFillingElements();
                    break;
            }

            OnContentChanged(type);
        }

        /// <summary>
        /// The engine's own filling profiles come first, followed by each layer's profiles in layer
        /// order.
        /// </summary>
        public override IList<BaseFillingProfile> GetAllFillingProfiles()
        {
            var result = new List<BaseFillingProfile>();
            result.AddRange(FillingManager.FillingProfiles);

            lock (_layers)
            {
                foreach (VectorGraphicLayer layer in _layers)
                    result.AddRange(layer.GetAllFillingProfiles());
            }

            return result;
        }

        /// <summary>
        /// Starts from every contour path. When an own filling profile is an inverted barcode with
        /// a quiet zone above 1e-6, it also adds the paths of the sequence-0 fillings before
        /// measuring. The list from GetFlattenedPaths is a fresh copy, so appending to it leaves
        /// the layers untouched.
        /// </summary>
        public override Cuboid GetBoundingBox(dmat4 transformation)
        {
            IList<VectorGraphicPath> flattenedPaths = GetFlattenedPaths();

            if (FillingManager.FillingProfiles.Any(x
                    => x is IInvertableBarcodeProfile p && p.Invert && p.QuietZone > 1e-6))
            {
                IList<VectorGraphicLayer> layers = GetAllFillings(0, -1);
                flattenedPaths.AddRange(layers.SelectMany(x => x.Paths));
            }

            return VectorGraphicRenderer.GetBoundingBox(transformation, flattenedPaths);
        }

        public Cuboid GetMetafileCommandBoundingBox(dmat4 transformation, BaseMetafileCommand command)
            => VectorGraphicRenderer.GetBoundingBox(transformation, command);

        public override long GetPointCount()
            => Layers.Aggregate(0L, (current, layer) => current + layer.GetPointCount());

        /// <summary>
        /// Translates the element so that its bounding-box centre sits at the origin, or only its
        /// XY centre when onlyXY is set. For example, origin (0,0,0) and size (10,4,2) give the
        /// translation (-5,-2,-1), or (-5,-2,0) with onlyXY. The method returns the old centre,
        /// here (5,2,1) or (5,2,0).
        /// </summary>
        public virtual dvec3 Center(bool onlyXY = false)
        {
            IList<VectorGraphicPath> flattenedPaths = GetFlattenedPaths();

            Cuboid bbox = GetBoundingBox();

            dvec3 center = -(bbox.Origin + bbox.Size / 2);
            if (onlyXY) center = new dvec3(center.xy, 0);

            dmat4 transformation = dmat4.Translate(center);

            // Change notifications through the shared profile are suspended, and metafile command
            // updates are queued during the transform. Each path captured before the transform is
            // then flushed, and both flags go back to their previous values before one change
            // event is raised.
            bool prevSuspendVectorGraphicElementChanged = SharedProfile.SuspendVectorGraphicElementChanged;
            SharedProfile.SuspendVectorGraphicElementChanged = true;

            bool prev = SharedProfile.QueueMetafileCommandsUpdate;
            SharedProfile.QueueMetafileCommandsUpdate = true;
            Transform(transformation);
            SharedProfile.QueueMetafileCommandsUpdate = prev;

            foreach (VectorGraphicPath path in flattenedPaths) path.FlushMetafileCommandsUpdate();

            SharedProfile.SuspendVectorGraphicElementChanged = prevSuspendVectorGraphicElementChanged;
            OnVectorGraphicElementChanged();

            return -center;
        }

        /// <summary>
        /// Without Append, the existing layers are disposed before the file path is checked. An
        /// empty or blank path therefore still clears the content, then returns with an empty
        /// warning and raises no event.
        /// </summary>
        public virtual void Import(ImportSettings settings, out string warning)
        {
            warning = "";

            if (!settings.Append) DoDispose(true, true);
            if (string.IsNullOrWhiteSpace(settings.FilePath)) return;

            IList<VectorGraphicLayer> layers = _vectorGraphicImporter.Import(settings, PenSet, out warning);

            // The shared-profile change suspension is saved and restored around the inserts.
            // InsertLayer still raises ContentChanged for each imported layer, and once more after
            // the loop, followed by PenSetUpdated with the OverwritePens setting.
            bool prevSuspendVectorGraphicElementChanged = SharedProfile.SuspendVectorGraphicElementChanged;
            SharedProfile.SuspendVectorGraphicElementChanged = true;

            lock (_layers)
            {
                foreach (VectorGraphicLayer layer in layers) InsertLayer(_layers.Count, layer);
            }

            SharedProfile.SuspendVectorGraphicElementChanged = prevSuspendVectorGraphicElementChanged;
            OnContentChanged();
            OnPenSetUpdated(settings.OverwritePens);
        }

        /// <summary>
        ///     Please use VectorGraphicImporter.ImportPointCloud instead.
        /// </summary>
        [Obsolete("Please use VectorGraphicImporter.ImportPointCloud instead.")]
        public IList<VectorGraphicLayer> ImportPointCloud(ImportSettings settings, PenSet penSet)
            => _vectorGraphicImporter.ImportPointCloud(settings, penSet);

        public virtual System.Windows.Media.ImageSource GetImportPreview(string fileName, ivec2 size)
            => _vectorGraphicImporter.GetPreview(fileName, size);

        /// <summary>
        /// The generated layers are added straight to the list under the lock rather than through
        /// InsertLayer. The row and column counts come back from the barcode generator unchanged.
        /// </summary>
        public virtual void CreateBarcode(BaseBarcodeProfile profile, out int numberOfRows, out int numberOfColumns)
        {
            lock (_layers)
            {
                _layers.AddRange(_barcodeGenerator.GenerateBarcode(profile, out numberOfRows, out numberOfColumns));
            }
        }

        /// <summary>
        /// The generated text becomes a new layer when createNewLayer is set or no layer exists
        /// yet. Otherwise its paths are appended, in order, to the end of the last existing layer.
        /// </summary>
        public virtual void CreateText(string text, FontInformation fontInformation, dvec3 offset,
            double rotation, dvec2 scale, dvec2? fixedSize = null, bool createNewLayer = true)
        {
            VectorGraphicLayer textLayer =
                _textGenerator.GenerateText(text, fontInformation, offset, rotation, scale, null, fixedSize);

            if (createNewLayer || _layers.Count == 0) InsertLayer(_layers.Count, textLayer);
            else
                foreach (VectorGraphicPath path in textLayer.Paths)
                    _layers.Last().InsertPath(_layers.Last().Paths.Count, path);
        }

        public virtual IList<string> GetStrokeFontList()
            => _textGenerator.GetStrokeFontList();

        public virtual StrokeFont GetStrokeFont(string name)
            => _textGenerator.GetStrokeFont(name);

        /// <summary>
        /// Renders either the filtered layers or all of them. Fillings come before outlines, and
        /// only the first iteration is prepared. Unmarked layers are included unless
        /// IgnoreNonMarked is set. The lookup maps each text-layer path back to its layer for the
        /// renderer.
        /// </summary>
        public virtual JobElementPanel ExportAsUIElement(RenderSettings renderSettings)
        {
            IList<VectorGraphicLayer> layers = renderSettings.LayerFilter ?? _layers;

            IList<VectorGraphicLayersWrapper> contourLayerWrappers = PrepareLayersWrappers(layers,
                MarkingMode.FillingOutline, renderSettings.IterationLevel, renderSettings.IsAlternate, true,
                !renderSettings.IgnoreNonMarked);

            var vectorGraphicPathWrappers = new List<VectorGraphicPathWrapper>();

            foreach (VectorGraphicLayersWrapper layersWrapper in contourLayerWrappers)
                vectorGraphicPathWrappers.AddRange(layersWrapper.GetFlattenedPaths());

            var parentLayersLookup = new Dictionary<VectorGraphicPath, VectorGraphicLayer>();

            foreach (VectorGraphicTextLayer layer in layers.OfType<VectorGraphicTextLayer>())
                foreach (VectorGraphicPath path in layer.Paths)
                    parentLayersLookup[path] = layer;

            return VectorGraphicRenderer.ExportAsUIElement(vectorGraphicPathWrappers, parentLayersLookup,
                renderSettings);
        }

        /// <summary>
        /// Builds an ordered list of pass wrappers. Each pass gets layer wrappers, and each layer
        /// wrapper gets path wrappers carrying a pen and an execution count. The nested helpers
        /// share state through captured locals: orderedLayers queues the layers of the current
        /// pass, layersWrapper is the pass being filled, and currentSequenceIndex and
        /// currentPassIndex track the loop. dummyLayersMap records, for each path placed on a
        /// temporary layer, whose execution sequences should decide its pen.
        /// </summary>
        internal IList<VectorGraphicLayersWrapper> PrepareLayersWrappers(IEnumerable<VectorGraphicLayer> contourLayers,
            MarkingMode markingMode, IterationLevel iterationLevel, bool isAlternate, bool onlyFirstIteration,
            bool ignoreScanController)
        {
            var wrappers = new List<VectorGraphicLayersWrapper>();
            var orderedLayers = new List<(IReadOnlyList<VectorGraphicLayer> Layers, bool IsFilling)>();
            var dummyLayersMap
                = new Dictionary<(VectorGraphicLayer Layer, VectorGraphicPath Path), IList<ExecutionSequence>>();

            // With onlyFirstIteration, at most the first execution sequence is prepared; an empty
            // sequence list gives 0.
            int sequenceCount = onlyFirstIteration ? Math.Min(ExecutionSequences.Count, 1) : ExecutionSequences.Count;

            int currentSequenceIndex = 0;
            int currentPassIndex = 0;

            VectorGraphicLayersWrapper layersWrapper = null;
            bool hasIterationBasedFilling = false;

            #region Helper methods

            // One outline entry holding every contour layer that should be marked, or every layer
            // when ignoreScanController is set. Nothing is queued when there are no layers.
            void AddOutlinePass()
            {
                if (contourLayers.Any())
                    orderedLayers.Add((contourLayers
                        .Where(x => ignoreScanController || x.VectorGraphicElementMarkerProfile.ShouldMark).ToList(),
                        false));
            }

            // Collects, into one temporary filling layer, the fillings of each selected contour
            // layer's paths, then of the layer itself, and finally the engine's own fillings, all
            // for the given pass index.
            void AddFillingPass(int passIndex)
            {
                var layer = _layerFactory();
                orderedLayers.Add((new List<VectorGraphicLayer> { layer }, true));

                foreach (VectorGraphicLayer contourLayer in contourLayers
                             .Where(x => ignoreScanController || x.VectorGraphicElementMarkerProfile.ShouldMark))
                {
                    foreach (VectorGraphicPath path in contourLayer.Paths)
                        AddFillingsToLayer(passIndex, layer, contourLayer.ExecutionSequences, path);

                    AddFillingsToLayer(passIndex, layer, contourLayer.ExecutionSequences, contourLayer);
                }

                AddFillingsToLayer(passIndex, layer, ExecutionSequences, this);
            }

            void DoRepetitions(Action adderDelegate, bool hasFilling)
            {
                // Shared with ApplyPenMappings. It is true only for filling passes in which at
                // least one filling profile, own or from a layer, is iteration based.
                hasIterationBasedFilling = hasFilling && GetAllFillingProfiles().Any(x => x.IsIterationBased);

                currentPassIndex = 0;

                for (int sequenceIndex = 0; sequenceIndex < sequenceCount; sequenceIndex++)
                {
                    currentSequenceIndex = sequenceIndex;
                    // Sequences repeat explicitly only for iteration-based fillings, when each
                    // repetition needs its own pass index. Otherwise there is one wrapper per
                    // sequence, whose Executions carries the sequence's count. For example,
                    // sequences with 3 and 2 executions give five wrappers with pass indices 0 to
                    // 4, each with Executions 1. Without iteration-based fillings they give two
                    // wrappers with Executions 3 and 2.
                    int repetitionCount = (onlyFirstIteration || !hasFilling || !hasIterationBasedFilling)
                        ? 1
                        : ExecutionSequences[sequenceIndex].Executions;

                    for (int repetition = 0; repetition < repetitionCount; repetition++)
                    {
                        layersWrapper = new VectorGraphicLayersWrapper
                        {
                            Executions =
                                (onlyFirstIteration || (hasFilling && hasIterationBasedFilling))
                                    ? 1
                                    : ExecutionSequences[sequenceIndex].Executions
                        };
                        wrappers.Add(layersWrapper);

                        // Queued layers from the previous repetition are released and the queue is
                        // cleared before this repetition's layers are queued and mapped.
                        AddLayerWrappers();

                        adderDelegate?.Invoke();

                        ApplyPenMappings();

                        // The pass index advances only for iteration-based fillings.
                        // AddFillingsToLayer then reads SequenceFillings at that index, so a list
                        // with more than one entry needs one entry per pass.
                        if (hasFilling && hasIterationBasedFilling) ++currentPassIndex;
                    }
                }
            }

            // Same loop as DoRepetitions, but its filling profiles come from the given provider,
            // which is one layer's or one path's. It also opens a new pass wrapper only in
            // alternate mode. Otherwise every repetition adds to the single wrapper the caller
            // created before the loop.
            void DoNestedRepetitions(Action adderDelegate, bool hasFilling,
                Func<IEnumerable<BaseFillingProfile>> fillingProfilesProvider)
            {
                hasIterationBasedFilling = hasFilling && fillingProfilesProvider().Any(x => x.IsIterationBased);

                currentPassIndex = 0;

                for (int sequenceIndex = 0; sequenceIndex < sequenceCount; sequenceIndex++)
                {
                    currentSequenceIndex = sequenceIndex;
                    int repetitionCount = (onlyFirstIteration || !hasFilling || !hasIterationBasedFilling)
                        ? 1
                        : ExecutionSequences[sequenceIndex].Executions;

                    for (int repetition = 0; repetition < repetitionCount; repetition++)
                    {
                        if (isAlternate)
                        {
                            layersWrapper = new VectorGraphicLayersWrapper
                            {
                                Executions =
                                    (onlyFirstIteration || (hasFilling && hasIterationBasedFilling))
                                        ? 1
                                        : ExecutionSequences[sequenceIndex].Executions
                            };
                            wrappers.Add(layersWrapper);
                        }

                        currentSequenceIndex = sequenceIndex;

                        AddLayerWrappers();

                        adderDelegate?.Invoke();

                        ApplyPenMappings();

                        if (hasFilling && hasIterationBasedFilling) ++currentPassIndex;
                    }
                }
            }

            void AddContourLayer(VectorGraphicLayer contourLayer)
            {
                orderedLayers.Add((new List<VectorGraphicLayer> { contourLayer }, false));
            }

            void AddContourLayerFillingLayer(int sequenceIndex, VectorGraphicLayer contourLayer)
            {
                var layerFillingLayer = _layerFactory();
                orderedLayers.Add((new List<VectorGraphicLayer> { layerFillingLayer }, true));

                foreach (VectorGraphicPath contourPath in contourLayer.Paths)
                    AddFillingsToLayer(sequenceIndex, layerFillingLayer, contourLayer.ExecutionSequences, contourPath);

                AddFillingsToLayer(sequenceIndex, layerFillingLayer, contourLayer.ExecutionSequences, contourLayer);
            }

            void AddContourPathFillingLayer(int sequenceIndex, VectorGraphicPath contourPath,
                VectorGraphicLayer contourLayer)
            {
                var pathFillingLayer = _layerFactory();
                orderedLayers.Add((new List<VectorGraphicLayer> { pathFillingLayer }, true));
                AddFillingsToLayer(sequenceIndex, pathFillingLayer, contourLayer.ExecutionSequences, contourPath);
            }

            // Puts the contour path itself on a temporary layer and maps it to its parent layer's
            // execution sequences, so the path's pens resolve per sequence from that layer.
            void AddContourPathFillingLayerDummy(VectorGraphicPath contourPath, VectorGraphicLayer contourLayer)
            {
                var dummyLayer = _layerFactory();
                dummyLayer.AppendPath(contourPath);

                dummyLayersMap.Add((dummyLayer, contourPath), contourLayer.ExecutionSequences);

                orderedLayers.Add((new List<VectorGraphicLayer> { dummyLayer }, false));
            }

            // Arranges outline and filling work by marking mode. In alternate mode both run in the
            // same repetition, in the mode's order, and follow filling repetition rules. Otherwise
            // there are two separate runs, for example all filling passes for every sequence and
            // then all outline passes for FillingOutline. The filling lambdas read
            // currentPassIndex when invoked, so each repetition gets the current value.
            void PopulatePasses(Action outlineDelegate, Action<int> fillingsDelegate,
                Action<Action, bool> populateDelegate)
            {
                switch (markingMode)
                {
                    case MarkingMode.OutlineOnly:
                        populateDelegate?.Invoke(outlineDelegate, false);
                        break;
                    case MarkingMode.FillingsOnly:
                        populateDelegate?.Invoke(() => fillingsDelegate?.Invoke(currentPassIndex), true);
                        break;
                    case MarkingMode.OutlineFilling:
                        if (isAlternate)
                        {
                            populateDelegate?.Invoke(() =>
                            {
                                outlineDelegate?.Invoke();
                                fillingsDelegate?.Invoke(currentPassIndex);
                            }, true);
                        }
                        else
                        {
                            populateDelegate?.Invoke(outlineDelegate, false);
                            populateDelegate?.Invoke(() => fillingsDelegate?.Invoke(currentPassIndex), true);
                        }
                        break;
                    case MarkingMode.FillingOutline:
                        if (isAlternate)
                        {
                            populateDelegate?.Invoke(() =>
                            {
                                fillingsDelegate?.Invoke(currentPassIndex);
                                outlineDelegate?.Invoke();
                            }, true);
                        }
                        else
                        {
                            populateDelegate?.Invoke(() => fillingsDelegate?.Invoke(currentPassIndex), true);
                            populateDelegate?.Invoke(outlineDelegate, false);
                        }
                        break;
                }
            }

            #endregion

            switch (iterationLevel)
            {
                case IterationLevel.PerMarkingProcess:
                    PopulatePasses(AddOutlinePass, AddFillingPass, DoRepetitions);
                    break;
                case IterationLevel.PerParentVectorGraphicElement:
                    // In non-alternate mode, everything for this level goes into one pass wrapper.
                    // Per-layer outlines and fillings come first, and the engine's own fillings
                    // follow after all layers, whatever the marking order.
                    if (!isAlternate) wrappers.Add(layersWrapper = new VectorGraphicLayersWrapper());

                    foreach (VectorGraphicLayer contourLayer in contourLayers
                                 .Where(x => ignoreScanController || x.VectorGraphicElementMarkerProfile.ShouldMark))
                    {
                        PopulatePasses(() => AddContourLayer(contourLayer),
                            passIndex => AddContourLayerFillingLayer(passIndex, contourLayer),
                            (adderDelegate, hasFilling) => DoNestedRepetitions(adderDelegate, hasFilling,
                                () => contourLayer.GetAllFillingProfiles()));
                    }

                    switch (markingMode)
                    {
                        case MarkingMode.FillingsOnly:
                        case MarkingMode.FillingOutline:
                        case MarkingMode.OutlineFilling:
                            // Only the engine's own profiles decide repetition here, since the
                            // layers' fillings were already handled inside each layer's loop.
                            hasIterationBasedFilling = FillingManager.FillingProfiles.Any(x
                                => x.IsIterationBased);

                            currentPassIndex = 0;

                            for (int sequenceIndex = 0; sequenceIndex < sequenceCount; sequenceIndex++)
                            {
                                currentSequenceIndex = sequenceIndex;
                                int repetitionCount = (onlyFirstIteration || !hasIterationBasedFilling)
                                    ? 1
                                    : ExecutionSequences[sequenceIndex].Executions;

                                for (int repetition = 0; repetition < repetitionCount; repetition++)
                                {
                                    if (isAlternate)
                                    {
                                        layersWrapper = new VectorGraphicLayersWrapper
                                        {
                                            Executions = (onlyFirstIteration || hasIterationBasedFilling)
                                                ? 1
                                                : ExecutionSequences[sequenceIndex].Executions
                                        };
                                        wrappers.Add(layersWrapper);
                                    }

                                    currentSequenceIndex = sequenceIndex;

                                    AddLayerWrappers();

                                    var fillingLayer = _layerFactory();
                                    orderedLayers.Add((new List<VectorGraphicLayer> { fillingLayer }, true));

                                    AddFillingsToLayer(currentPassIndex, fillingLayer, ExecutionSequences, this);

                                    ApplyPenMappings();

                                    if (hasIterationBasedFilling) ++currentPassIndex;
                                }
                            }
                            break;
                        default:
                            break;
                    }
                    break;
                case IterationLevel.PerSublayer:
                    // Works path by path. Each marked path gets its own outline and filling passes
                    // driven by that path's filling profiles. Layer-level and engine-level
                    // fillings are then gathered together in one parent filling layer per
                    // repetition.
                    if (!isAlternate) wrappers.Add(layersWrapper = new VectorGraphicLayersWrapper());

                    foreach (VectorGraphicLayer contourLayer in contourLayers.Where(x =>
                        ignoreScanController || x.VectorGraphicElementMarkerProfile.ShouldMark))
                    {
                        foreach (VectorGraphicPath contourPath in contourLayer.Paths)
                            PopulatePasses(() => AddContourPathFillingLayerDummy(contourPath, contourLayer),
                                passIndex => AddContourPathFillingLayer(passIndex, contourPath, contourLayer),
                                (adderDelegate, hasFilling) => DoNestedRepetitions(adderDelegate, hasFilling,
                                    () => contourPath.GetAllFillingProfiles()));
                    }

                    switch (markingMode)
                    {
                        case MarkingMode.FillingsOnly:
                        case MarkingMode.FillingOutline:
                        case MarkingMode.OutlineFilling:
                            // Repetition is needed when the engine or any selected layer has an
                            // iteration-based filling profile.
                            hasIterationBasedFilling = FillingManager.FillingProfiles.Any(x
                                                           => x.IsIterationBased) ||
                                                       contourLayers.Any(x =>
                                                           (ignoreScanController ||
                                                            x.VectorGraphicElementMarkerProfile
                                                                .ShouldMark) && x.FillingManager.FillingProfiles
                                                               .Any(y => y.IsIterationBased));

                            currentPassIndex = 0;

                            for (int sequenceIndex = 0; sequenceIndex < sequenceCount; sequenceIndex++)
                            {
                                currentSequenceIndex = sequenceIndex;
                                int repetitionCount = (onlyFirstIteration || !hasIterationBasedFilling)
                                    ? 1
                                    : ExecutionSequences[sequenceIndex].Executions;

                                for (int repetition = 0; repetition < repetitionCount; repetition++)
                                {
                                    if (isAlternate)
                                    {
                                        layersWrapper = new VectorGraphicLayersWrapper
                                        {
                                            Executions = (onlyFirstIteration || hasIterationBasedFilling)
                                                ? 1
                                                : ExecutionSequences[sequenceIndex].Executions
                                        };
                                        wrappers.Add(layersWrapper);
                                    }

                                    currentSequenceIndex = sequenceIndex;

                                    AddLayerWrappers();

                                    // One temporary layer collects the layer-level fillings of
                                    // every selected layer plus the engine's own fillings for the
                                    // current pass.
                                    var parentLayer = _layerFactory();
                                    orderedLayers.Add((new List<VectorGraphicLayer> { parentLayer }, true));

                                    foreach (VectorGraphicLayer contourLayer in contourLayers.Where(x =>
                                        ignoreScanController || x.VectorGraphicElementMarkerProfile.ShouldMark))
                                    {
                                        AddFillingsToLayer(currentPassIndex, parentLayer,
                                            contourLayer.ExecutionSequences, contourLayer);
                                    }

                                    AddFillingsToLayer(currentPassIndex, parentLayer, ExecutionSequences, this);

                                    ApplyPenMappings();

                                    if (hasIterationBasedFilling) ++currentPassIndex;
                                }
                            }
                            break;
                        default:
                            break;
                    }
                    break;
            }

            // Releases whatever the last repetition queued, so no temporary layer outlives this
            // call.
            AddLayerWrappers();

            return wrappers;

            #region Helper methods

            void AddLayerWrappers()
            {
                // Only the layers created by the helpers are released: those whose ID is absent
                // from this engine's Layers. The real contour layers are left intact.
                foreach (VectorGraphicLayer layer in orderedLayers.SelectMany(x => x.Layers).Where(x
                             => Layers.All(y => y.ID != x.ID))) layer.DisposeWrapper();

                orderedLayers.Clear();
            }

            // Converts each queued entry into wrappers. Each sequence's default pen is the filling
            // pen for filling entries, then the outline pen, then DefaultPenNumber. For example,
            // sequences {filling null, outline 3} and {filling 5, outline null} give [3, 5] for
            // fillings and [3, 1] for outlines when the default is 1.
            void ApplyPenMappings()
            {
                foreach ((IReadOnlyList<VectorGraphicLayer> passLayers, bool isFilling) in orderedLayers)
                {
                    IList<int> sequencePenNumbers = ExecutionSequences
                        .Select(x => (isFilling ? x.FillingPenNumber : x.OutlinePenNumber) ??
                                     x.OutlinePenNumber ?? DefaultPenNumber)
                        .ToList();

                    foreach (VectorGraphicLayer passLayer in passLayers)
                    {
                        // Empty layers add no layer wrapper at all.
                        if (!passLayer.Paths.Any()) continue;

                        IList<int> resolvedLayerPenNumbers =
                            passLayer.ResolveSequencePenNumbers(sequencePenNumbers, isFilling);

                        // The count is 1 unless one of two cases holds. It takes the sequence's
                        // Executions under PerParentVectorGraphicElement when the mode is not
                        // alternate, not first-iteration-only and without iteration-based
                        // fillings. It also does so for PerSublayer non-alternate filling entries
                        // without iteration-based fillings. For example, a sequence with 4
                        // executions in the first case gives a layer wrapper with Executions 4.
                        var layerWrapper = new VectorGraphicLayerWrapper
                        {
                            Executions =
                                (onlyFirstIteration || hasIterationBasedFilling ||
                                 iterationLevel != IterationLevel.PerParentVectorGraphicElement || isAlternate) &&
                                !(!hasIterationBasedFilling && iterationLevel == IterationLevel.PerSublayer &&
                                  !isAlternate && isFilling)
                                    ? 1
                                    : ExecutionSequences[currentSequenceIndex].Executions
                        };
                        layersWrapper.LayerWrappers.Add(layerWrapper);

                        foreach (VectorGraphicPath passPath in passLayer.Paths)
                        {
                            // For a path placed on a temporary layer, the layer's pens are rebuilt
                            // from the mapped owner's sequences, falling back to the engine-level
                            // pen where the owner has no pen or fewer sequences. For example,
                            // engine pens [2, 2] and an owner with one sequence whose outline pen
                            // is 7 give [7, 2].
                            if (dummyLayersMap.TryGetValue((passLayer, passPath),
                                    out IList<ExecutionSequence> pathExecutionSequences))
                            {
                                resolvedLayerPenNumbers.Clear();

                                for (int i = 0; i < sequencePenNumbers.Count; i++)
                                {
                                    int? penNumber = pathExecutionSequences.Count <= i
                                        ? null
                                        : isFilling
                                            ? pathExecutionSequences[i].FillingPenNumber
                                            : pathExecutionSequences[i].OutlinePenNumber;

                                    resolvedLayerPenNumbers.Add(penNumber ?? sequencePenNumbers[i]);
                                }
                            }

                            IList<int> resolvedPathPenNumbers =
                                passPath.ResolveSequencePenNumbers(resolvedLayerPenNumbers, isFilling);
                            bool isNotMarked = !passLayer.VectorGraphicElementMarkerProfile.ShouldMark;
                            // The path-level count is the sequence's Executions only for
                            // PerSublayer outline paths in non-alternate mode, unless only the
                            // first iteration is prepared. In every other case it is 1.
                            int executions =
                                onlyFirstIteration || iterationLevel != IterationLevel.PerSublayer || isAlternate ||
                                isFilling
                                    ? 1
                                    : ExecutionSequences[currentSequenceIndex].Executions;

                            layerWrapper.PathWrappers.Add(CreatePathWrapper(currentSequenceIndex, passPath, isFilling,
                                executions, resolvedPathPenNumbers, isNotMarked));
                        }
                    }
                }
            }

            // Appends the paths of an element's fillings for one pass to the temporary layer and
            // maps each one to the given execution sequences. When SequenceFillings has exactly
            // one entry, it serves every pass index. Otherwise the index selects the entry, and an
            // element without sequence fillings adds nothing.
            void AddFillingsToLayer(int localPassIndex, VectorGraphicLayer dummyLayer, IList<ExecutionSequence>
                    executionSequences,
                BaseVectorGraphicElement vectorGraphicElement)
            {
                if (!vectorGraphicElement.FillingManager.SequenceFillings.Any()) return;

                IList<VectorGraphicLayer> fillingLayers = vectorGraphicElement.FillingManager.SequenceFillings.Count == 1
                    ? vectorGraphicElement.FillingManager.SequenceFillings[0]
                    : vectorGraphicElement.FillingManager.SequenceFillings[localPassIndex];

                foreach (VectorGraphicLayer fillingLayer in fillingLayers)
                {
                    foreach (VectorGraphicPath fillingPath in fillingLayer.Paths)
                    {
                        dummyLayer.AppendPath(fillingPath);
                        dummyLayersMap.Add((dummyLayer, fillingPath), executionSequences);
                    }
                }
            }

            #endregion
        }

        /// <summary>
        /// Flattens the layers into prepared geometric paths. Contour uses the engine's layers, and
        /// any other type uses the sequence-0 fillings. Pens fall back from path to layer to engine
        /// to DefaultPenNumber. A repetition count is passed only when there is exactly one
        /// sequence with more than one execution, for example 3. Otherwise -1 is passed.
        /// </summary>
        public virtual IList<VectorGraphicPath> PrepareExecution(CommandListType commandListType, PenSet penSet,
            dmat4 transformation, bool doRamping, bool onlyGeometric, bool resolveShouldMark)
        {
            var geometricPaths = new List<VectorGraphicPath>();

            IList<VectorGraphicLayer> layers =
                commandListType == CommandListType.Contour ? _layers : GetAllFillings(0, -1);

            lock (_layers)
            {
                foreach (VectorGraphicLayer layer in layers)
                {
                    int localPenNumber = layer.PenNumber ?? InternalPenNumber;

                    foreach (VectorGraphicPath path in layer.Paths)
                    {
                        int localPathPenNumber = path.PenNumber ?? localPenNumber;

                        geometricPaths.AddRange(path.PrepareExecution(penSet, transformation, doRamping, onlyGeometric,
                            resolveShouldMark, localPathPenNumber,
                            ExecutionSequences.Count == 1 && ExecutionSequences.First().Executions > 1
                                ? ExecutionSequences.First().Executions
                                : -1));
                    }
                }
            }

            return geometricPaths;
        }

        /// <summary>
        /// With a sequence index, a single SequenceFillings entry serves every index, and an index
        /// past the end adds nothing of the engine's own. With null, a single entry is repeated
        /// sequenceCount times, so 3 gives three copies and 0 or -1 gives none. Otherwise every
        /// entry is concatenated. Each layer's fillings are appended after the engine's own.
        /// </summary>
        public override IList<VectorGraphicLayer> GetAllFillings(int? sequenceIndex, int sequenceCount)
        {
            var result = new List<VectorGraphicLayer>();

            if (sequenceIndex != null)
            {
                if (FillingManager.SequenceFillings.Count == 1)
                    result.AddRange(FillingManager.SequenceFillings[0]);
                else if (FillingManager.SequenceFillings.Count > sequenceIndex)
                    result.AddRange(FillingManager.SequenceFillings[(int)sequenceIndex]);
            }
            else
            {
                if (FillingManager.SequenceFillings.Count == 1)
                {
                    for (int i = 0; i < sequenceCount; i++) result.AddRange(FillingManager.SequenceFillings[0]);
                }
                else
                {
                    foreach (IList<VectorGraphicLayer> layers in FillingManager.SequenceFillings)
                        result.AddRange(layers);
                }
            }

            lock (_layers)
            {
                foreach (VectorGraphicLayer layer in _layers)
                    result.AddRange(layer.GetAllFillings(sequenceIndex, sequenceCount));
            }

            return result;
        }

        /// <summary>
        /// The set holds the resolved sequence pens plus every layer's pens. The first pen is the
        /// first layer's first pen and the last pen is the last layer's last pen. With no layers,
        /// both are the first resolved sequence pen. First() throws InvalidOperationException if
        /// resolution yields an empty list.
        /// </summary>
        public override (ISet<int> Contour, int penNumber, int lastPenNumber)
            GetPenNumbers(IList<int> defaultSequencePenNumbers)
        {
            IList<int> resolvedSequencePenNumbers = ResolveSequencePenNumbers(defaultSequencePenNumbers);

            int firstPenNumber = resolvedSequencePenNumbers.First();
            int lastPenNumber = firstPenNumber;
            bool firstRun = true;

            var result = new HashSet<int>();
            foreach (int penNumber in resolvedSequencePenNumbers) result.Add(penNumber);

            lock (_layers)
            {
                foreach (VectorGraphicLayer layer in _layers)
                {
                    (ISet<int> penNumbers, int innerFirstPenNumber, int innerLastPenNumber) =
                        layer.GetPenNumbers(resolvedSequencePenNumbers);

                    lastPenNumber = innerLastPenNumber;

                    if (firstRun)
                    {
                        firstRun = false;
                        firstPenNumber = innerFirstPenNumber;
                    }

                    result.UnionWith(penNumbers);
                }
            }

            return (result, firstPenNumber, lastPenNumber);
        }

        /// <summary>
        /// The engine's own resolved filling pens count only when it has its own filling profiles;
        /// the layers' filling pens are always merged in.
        /// </summary>
        public override ISet<int> GetFillingPenNumbers(IList<int> defaultSequencePenNumbers)
        {
            var result = new HashSet<int>();
            IList<int> resolvedSequencePenNumbers = ResolveSequencePenNumbers(defaultSequencePenNumbers, true);

            if (FillingManager.FillingProfiles.Any()) result.UnionWith(resolvedSequencePenNumbers);

            lock (_layers)
            {
                foreach (VectorGraphicLayer layer in _layers)
                    result.UnionWith(layer.GetFillingPenNumbers(resolvedSequencePenNumbers));
            }

            return result;
        }

        /// <summary>
        /// True for an empty layer list as well, since All over no items is true.
        /// </summary>
        public override bool IsEmpty()
        {
            lock (_layers)
            {
                return _layers.All(x => x.IsEmpty());
            }
        }

        /// <summary>
        /// Adds each layer's transformed length, plus the straight jump from the previous non-empty
        /// layer's end point to this layer's first path start. For example, an end at (0,0,0) and a
        /// next start at (3,4,0) add 5. Empty layers neither add a jump nor reset the last point.
        /// </summary>
        public override double GetTransformedLength(dmat4 transformation)
        {
            var length = 0.0;
            dvec3? lastPoint = null;

            for (int i = 0; i < Layers.Count; i++)
            {
                VectorGraphicLayer layer = Layers[i];
                if (i != 0 && !layer.IsEmpty() && lastPoint != null)
                    length += (layer.Paths.First().Location - (dvec3)lastPoint).Length;
                if (!layer.IsEmpty()) lastPoint = layer.EndPoint;

                length += layer.GetTransformedLength(transformation);
            }

            return length;
        }

        /// <summary>
        /// Layers that the optimizer drops are removed through RemoveLayer, which disposes them and
        /// raises ContentChanged.
        /// </summary>
        public void OptimizeVectors(OptimizationSettings optimizationSettings, dmat4 transformation,
            double motfAngle = 0)
            => VectorGraphicOptimizer.OptimizeVectors(_layers, optimizationSettings,
                transformation, (_, layer) => RemoveLayer(layer), motfAngle,
                DefaultPenNumber, PenSet);

        /// <summary>
        /// Collects the XY of every path start and of every command point, using polylines as they
        /// are and turning other commands into 20-point polylines. It builds a 2D hull with
        /// tolerance 1e-10. The new path starts at the last hull point and draws through all hull
        /// points in result order, which closes the outline.
        /// </summary>
        public VectorGraphicPath GetConvexHull2D()
        {
            var points = new List<double[]>();

            foreach (var layer in Layers)
            {
                foreach (var path in layer.Paths)
                {
                    points.Add(new[] { path.Location.x, path.Location.y });

                    foreach (var command in path.Commands)
                    {
                        var pl = command as PolyLineMetafileCommand ?? command.CreatePolyline(20);
                        foreach (var p in pl.Points)
                        {
                            points.Add(new[] { p.x, p.y });
                        }
                    }
                }
            }
            var convexHull = ConvexHull.Create2D(points, 1e-10);
            var hullPoints = convexHull.Result.Select(p => new dvec3(p.X, p.Y, 0)).ToList();
            var res = _pathFactory(false);
            res.Location = hullPoints.LastOrDefault();
            res.PolyLineTo(hullPoints);
            return res;
        }

        public void ProjectOnSurface(IList<Facet> facets, dmat4 transformation, dmat4 surfaceTransformation,
            double defaultZ, double maxLength, MarkingMode markingMode, bool useTop = true, int numberOfPoints = 500,
            double collinearityDistance = 100)
        {
            // maxLength is the longest segment allowed before subdivision; values below 1 are
            // rejected with ArgumentException.
            if (maxLength < 1) throw new ArgumentException("maxLength must be at least 1µm");

            bool exportOutline = markingMode != MarkingMode.FillingsOnly;
            bool exportFills = markingMode != MarkingMode.OutlineOnly;

            // Maps the surface mesh into the element's local coordinates, so the heights can be
            // looked up directly with untransformed path points.
            dmat4 combindedTransformation = transformation.Inverse * surfaceTransformation;

            // The facets are transformed once up front, because PointTransformer scans every facet
            // for each projected point.
            Facet[] facetsTransformed = facets.Select(x => new Facet
            {
                Point0 = Utils.TransformPoint(x.Point0, combindedTransformation),
                Point1 = Utils.TransformPoint(x.Point1, combindedTransformation),
                Point2 = Utils.TransformPoint(x.Point2, combindedTransformation)
            }).ToArray();

            // The existing layers are detached first. ProcessLayer then appends a new projected
            // layer for each one through AddLayer. The old layers are disposed once their fillings
            // have been projected.
            var oldLayers = Layers.ToList();
            // GetAllFillings also walks the layer list, so the fillings are gathered before the
            // list is cleared. Passing null with 1 yields each sequence-filling entry once.
            var fillings = GetAllFillings(null, 1);
            _layers.Clear();

            // Turns every command into polylines, then appends a new layer through AddLayer and
            // fills it with projected copies of the input paths. Marking on the new layer is
            // switched off when enable is false. The input layer is disposed only if doDispose is
            // set.
            VectorGraphicLayer ProcessLayer(VectorGraphicLayer layer, bool doDispose, bool enable)
            {
                VectorGraphicOptimizer.ReplaceAllCommandsByPolylines(layer, numberOfPoints, collinearityDistance);

                VectorGraphicLayer inLayer = layer;
                VectorGraphicLayer outLayer = AddLayer();

                var pathAddedEvent = new object();

                void PathTransformer(int pathIndex)
                {
                    VectorGraphicPath inPath = inLayer.Paths[pathIndex];

                    dvec3 outPathLocation = PointTransformer(inPath.Location.xy);
                    // Paths are transformed in parallel but must be appended to outLayer in the
                    // same order as in inLayer. A worker whose predecessors have not been added
                    // yet waits until all of them are present before it calls AddPath.
                    VectorGraphicPath outPath;
                    lock (pathAddedEvent)
                    {
                        while (outLayer.Paths.Count < pathIndex) Monitor.Wait(pathAddedEvent);
                        outPath = outLayer.AddPath(outPathLocation, false);
                        // PulseAll rather than Pulse, since only the worker holding the next index
                        // can proceed, and a single pulse could wake a different waiter.
                        Monitor.PulseAll(pathAddedEvent);
                    }

                    outPath.PenNumber = inPath.PenNumber;

                    var lastPoint = inPath.Location.xy;
                    foreach (BaseMetafileCommand command in inPath.Commands)
                    {
                        if (command is PolyLineMetafileCommand pl)
                        {
                            var newPoints = new List<dvec3>();
                            for (var i = 0; i < pl.PointCount; i++)
                            {
                                var p = pl[i].xy;
                                var d = p - lastPoint;
                                var l = d.Length;
                                // Long segments get evenly spaced intermediate points, so the
                                // projected line follows the surface. For example, a length of 25
                                // with maxLength 10 gives cnt = Math.Round(2.5) = 2 under banker's
                                // rounding. That is a step of 12.5 and one extra point halfway.
                                if (l > maxLength)
                                {
                                    var cnt = (int)Math.Round(l / maxLength);
                                    var effD = l / cnt;
                                    var dir = d.Normalized * effD;
                                    for (var j = 1; j < cnt; j++)
                                    {
                                        var additional = lastPoint + j * dir;
                                        newPoints.Add(PointTransformer(additional));
                                    }
                                }

                                newPoints.Add(PointTransformer(p));
                                lastPoint = p;
                            }

                            outPath.PolyLineTo(newPoints);
                        }
                        else
                        {
                            outPath.AddMetafileCommand(command);
                        }
                    }
                }

                // Blocks until every path has been transformed, so outLayer is complete when
                // ProcessLayer returns.
                Parallel.For(0, inLayer.Paths.Count, PathTransformer);

                // An outline layer stays marked only if outlines are exported, and a filling layer
                // only if fillings are exported. A layer that was unmarked before stays unmarked.
                outLayer.VectorGraphicElementMarkerProfile.ShouldMark &= enable;

                if (doDispose)
                {
                    inLayer.Dispose();
                }

                return outLayer;
            }

            // Projected outlines are appended first, then projected fillings, so fillings come
            // after all contours in the new layer order.
            foreach (var layer in oldLayers)
                ProcessLayer(layer, false, exportOutline);

            foreach (var layer in fillings)
            {
                VectorGraphicLayer filling = ProcessLayer(layer, false, exportFills);
                filling.Label = "Filling";
            }

            // The old layers are disposed only after their own fillings have been projected,
            // because those fillings were collected from them.
            foreach (var layer in oldLayers)
                layer.Dispose();

            // The fillings now exist as ordinary layers labelled "Filling", so the filling store
            // is emptied to keep them from appearing twice.
            FillingManager.ClearAllFillings();


            // The point's height comes from every facet whose XY triangle contains it: the highest
            // with useTop, else the lowest. It takes defaultZ when no facet covers it, and XY is
            // kept unchanged.
            dvec3 PointTransformer(dvec2 point)
            {
                var zValues = new List<double>();
                foreach (var triangle in facetsTransformed)
                {
                    if (!Utils.PointInTriangle(point, triangle.Point0.xy, triangle.Point1.xy, triangle.Point2.xy))
                        continue;

                    zValues.Add(GetZForPoint(point, triangle));
                }

                double newZ = zValues.Count > 0
                    ? useTop
                        ? zValues.Max()
                        : zValues.Min()
                    : defaultZ;

                return new dvec3(point.xy, newZ);
            }
        }

        public override void Dispose() => DoDispose(false, false);

        /// <summary>
        /// Unsubscribes from every layer's events before disposing it with the same flags, then
        /// clears the list and IsDynamic before the base class runs.
        /// </summary>
        protected internal override void DoDispose(bool preserveSharedProfile, bool preserveFillings)
        {
            lock (_layers)
            {
                foreach (VectorGraphicLayer layer in _layers)
                {
                    layer.VectorGraphicElementChanged -= OnContentChanged;
                    layer.PenNumberChanged -= OnPenNumberChanged;

                    if (layer is VectorGraphicTextLayer textLayer)
                        textLayer.DynamicChanged -= OnTextLayerDynamicChanged;

                    layer.DoDispose(preserveSharedProfile, preserveFillings);
                }

                _layers.Clear();
            }

            IsDynamic = false;

            base.DoDispose(preserveSharedProfile, preserveFillings);
        }

        /// <summary>
        /// Reverses the layer order and, when recursive, each layer's own order. Each layer
        /// receives this engine's effective pen number as its default. An empty list returns at
        /// once.
        /// </summary>
        protected override void DoReverseOrder(int defaultPenNumber, bool recursive = true)
        {
            if (!_layers.Any()) return;

            lock (_layers)
            {
                if (recursive)
                {
                    foreach (VectorGraphicLayer layer in _layers)
                        layer.ReverseOrder(InternalPenNumber, true);
                }

                _layers.Reverse();
            }
        }

        protected override void DoTransform(dmat4 transformation)
        {
            lock (_layers)
            {
                foreach (VectorGraphicLayer layer in _layers) layer.Transform(transformation);
            }
        }

        /// <summary>
        /// Always throws ApplicationException.
        /// </summary>
        protected override void DoCopyFrom(BaseVectorGraphicElement source)
            => throw new ApplicationException("This feature is not available.");

        private IList<VectorGraphicPath> GetFlattenedPaths() => GetFlattenedPaths(_layers);

        private IList<VectorGraphicPath> GetFlattenedPaths(IEnumerable<VectorGraphicLayer> layers)
        {
            var flattenedPaths = new List<VectorGraphicPath>();

            foreach (VectorGraphicLayer layer in layers) flattenedPaths.AddRange(layer.Paths);

            return flattenedPaths;
        }

        /// <summary>
        /// Raises ContentChanged directly. It also serves as the handler subscribed to each layer's
        /// VectorGraphicElementChanged.
        /// </summary>
        private void OnContentChanged(CommandListType commandListType = CommandListType.Contour)
        {
            ContentChanged?.Invoke(commandListType);
        }

        private void OnPenSetUpdated(bool overwritePens)
        {
            PenSetUpdated?.Invoke(overwritePens);
        }

        /// <summary>
        /// Layers merged away by the optimizer are removed through RemoveLayer, which disposes
        /// them; GroupPathsByPen uses the same callback.
        /// </summary>
        public void JoinLayers(bool byName = false) => VectorGraphicOptimizer.JoinLayers(_layers, byName,
            (_, layer) => RemoveLayer(layer));

        public void GroupPathsByPen()
            => VectorGraphicOptimizer.GroupPathsByPen(_layers, (_, layer) => RemoveLayer(layer));

        /// <summary>
        /// Exports the contour layers first, then, for each sequence-filling entry, that sequence's
        /// fillings including those of the layers.
        /// </summary>
        public void AddToCadImage(dmat4 trafo, CadExporter cadExporter, PenSet penSet)
        {
            cadExporter.AddToCadImage(trafo, Layers.ToList(), penSet, PenNumber);

            for (int index = 0; index < FillingManager.SequenceFillings.Count; index++)
                cadExporter.AddToCadImage(trafo, GetAllFillings(index, -1), penSet, PenNumber);
        }

        private void OnTextLayerDynamicChanged(bool value)
        {
            // The flag is recomputed across all layers, because another dynamic text layer may
            // still be present.
            lock (_layers)
            {
                IsDynamic = value || _layers.Any(x => x is VectorGraphicTextLayer vectorGraphicTextLayer &&
                                                      vectorGraphicTextLayer.IsDynamic);
            }
        }

        /// <summary>
        /// The pen is taken at the sequence index, so the resolved list must have more entries than
        /// that index.
        /// </summary>
        private static VectorGraphicPathWrapper CreatePathWrapper(int localSequenceIndex, VectorGraphicPath path,
            bool isFilling, int executions, IList<int> resolvedPathSequencePenNumbers, bool isNotMarked)
            => new VectorGraphicPathWrapper
            {
                Path = path,
                Executions = executions,
                PenNumber = resolvedPathSequencePenNumbers[localSequenceIndex],
                IsFilling = isFilling,
                IsNotMarked = isNotMarked
            };

        /// <summary>
        /// Solves a x + b y + c z + d = 0 for z, treating the facet plane as (a, b, c, d): z = -(a
        /// x + b y + d) / c. For example, any scaling of the plane z = 2, (0, 0, k, -2k), gives z =
        /// 2k / k = 2. A plane with c = 0 gives an infinite or NaN result under double arithmetic.
        /// </summary>
        private static double GetZForPoint(dvec2 position, Facet facet)
        {
            dvec4 plane = Utils.GetPlane(facet[0], facet[1], facet[2], dmat4.Identity);

            return -dvec4.Dot(new dvec4(position, 0, 1), plane) / dvec3.Dot(dvec3.UnitZ, plane.xyz);
        }

        #endregion
    }
}

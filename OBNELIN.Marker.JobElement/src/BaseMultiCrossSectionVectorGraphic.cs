using GlmSharp;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace OBNELIN.Marker.JobElement
{
    /// <summary>
    /// Multi Cross Section reslice a model into multictoss sections which will be pushed
    /// to ScanController. The re-sectioned geometry is "installed" with the geometry
    /// that is on the Marker GUI.
    ///
    /// Reslice the model again if any properties that affected the re-sectioned geometry
    /// shape changed.
    /// </summary>
    [JobElementPluginMetadata(null, "ProductShape", 10)]
    public abstract class BaseMultiCrossSectionVectorGraphic : BaseMarkableVectorGraphic
    {
        /// <summary>
        /// Raised only when DoBuildSlice reports that a new slice was actually built.
        /// </summary>
        public event Action<int> SliceBuilt;

        public abstract bool HasSlice(int sliceIndex);

        /// <summary>
        /// Clear all slices
        /// </summary>
        public abstract void ClearSlices();

        /// <summary>
        /// Interval between cross sections, can't be smaller than
        /// the Z layer where cross sections are being taken
        /// </summary>
        public double DeltaZ { get => _deltaZ;
            // Changing the spacing by more than Delta invalidates every built slice, so they are
            // cleared before the new value is stored.
            set
            {
                // CLEAR SLICES if property changed
                if (Math.Abs(value - _deltaZ) > Delta)
                    ClearSlices();

                UpdateField(ref _deltaZ, value);
            }
        }

        /// <summary>
        /// Number of slices in total.
        /// For slices activation, use <see cref="ActiveSliceIndex"/>
        /// </summary>
        public virtual int SliceCount { get; set; }

        private int _activeSliceIndex;

        /// <summary>
        /// Current activated slice index
        /// </summary>
        public int ActiveSliceIndex
        {
            // Clamped on read as well, because SliceCount can shrink after the index was set; with
            // SliceCount 0 this yields 0.
            get
            {
                var index = Math.Max(0, Math.Min(SliceCount - 1, _activeSliceIndex));
                return index;
            }
            // Clamped to 0..SliceCount-1; for example, with SliceCount 5, setting 9 stores 4 and
            // setting -2 stores 0.
            set => _activeSliceIndex = Math.Max(0, Math.Min(SliceCount - 1, value));
        }

        /// <summary>
        /// Defines the order in which the cross-sections should be processed
        /// </summary>
        public ProcessingOrder ProcessingOrder
        {
            get { return _processingOrder; }
            // A different order changes which geometry each slice holds, so the built slices are
            // cleared; setting the same value keeps them.
            set
            {
                if (_processingOrder != value)
                    ClearSlices();
                _processingOrder = value;
            }
        }

        private ProcessingOrder _processingOrder = ProcessingOrder.TopDown;

        protected Func<VectorGraphicLayer> LayerFactory { get; private set; }

        protected internal virtual int MarkedSliceIndex { get; set; }

        protected internal CancellationToken CancellationToken { get; set; }

        /// <summary>
        /// Delta
        /// </summary>
        protected double Delta => 0.0000005;

        /// <summary>
        /// The default spacing is 100, in whatever units the model uses.
        /// </summary>
        private double _deltaZ = 100;

        /// <summary>
        /// Each cross section is marked as its own layer, so the iteration level is per layer and
        /// alternation is on.
        /// </summary>
        protected BaseMultiCrossSectionVectorGraphic()
        {
            InjectDependencies();
            MarkerProfile.IterationLevel = IterationLevel.ElementLayer;
            MarkerProfile.IsAlternate = true;
        }

        private void InjectDependencies()
        {
            LayerFactory = InstanceResolver.Create<Func<VectorGraphicLayer>>();
        }

        protected abstract bool DoBuildSlice(int sliceIndex, dmat4 modelMatrix);

        /// <summary>
        /// Build new slice at given index, this does <b>not</b> show it
        /// <para>
        /// This method won't build a new Slice if it's already build for given <paramref name="sliceIndex"/>
        /// </para>
        /// </summary>
        /// <param name="sliceIndex"></param>
        public void BuildSlice(int sliceIndex, dmat4 modelMatrix)
        {
            // DoBuildSlice returns false when nothing new was built, so a slice that already
            // exists raises no event.
            var res = DoBuildSlice(sliceIndex, modelMatrix);

            if (res)
                InvokeSliceBuilt(sliceIndex);
        }

        protected virtual void InvokeSliceBuilt(int sliceIndex)
        {
            SliceBuilt?.Invoke(sliceIndex);
        }

        /// <summary>
        /// Activate previously built slices from <paramref name="startIndex"/> to <paramref name="endIndex"/>
        /// All previously activated slices will be cleared before activate new ones.
        /// </summary>
        /// <param name="startIndex"></param>
        /// <param name="endIndex"></param>
        public void ActivateSlices(int startIndex, int endIndex, dmat4 modelMatrix)
        {
            // Clear all previously activated slices
            var layers = VectorGraphicEngine.Layers.ToList();

            // Every engine layer is switched off first, so only the requested range stays marked.
            foreach (var l in layers)
                l.VectorGraphicElementMarkerProfile.ShouldMark = false;

            var slices = GetSlices(startIndex, endIndex);

            foreach (var l in slices)
            {
                l.VectorGraphicElementMarkerProfile.ShouldMark = true;
            }

            // The activated slices now match the request, so the element is treated as up to date.
            IsDirty = false;
        }

        /// <summary>
        /// Clear(if any, no performance penalty) and re-cross-section the model.
        /// </summary>
        public override void Rebuild(dmat4 modelMatrix)
        {
            // Clearing comes first so that DoRebuild and the base rebuild work from an empty slice
            // set.
            ClearSlices();
            DoRebuild(modelMatrix);
            base.Rebuild(modelMatrix);
        }

        protected virtual void DoRebuild(dmat4 modelMatrix)
        {
            // Do nothing
        }

        public abstract IList<VectorGraphicLayer> GetSlices(int startIndex, int endIndex);
    }
}

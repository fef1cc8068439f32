/*
 * Abstract base for job elements that can be marked. It owns a shared helper created by an
 * injected factory, sends every geometric transform to that helper, and takes its configuration
 * from it. Per-pass pens and pass counts live in a list of execution sequences, and the first
 * entry backs Executions and PenNumber. The settings UI runs in three steps: ShowUI builds views
 * from the current state, ShowUICallback writes back only what the property mask marks dirty (or
 * everything when there is no mask), and DisposeUI unhooks and restores the views. Bounding boxes
 * are rebuilt lazily when the element is dirty and stored per transformation matrix.
 */
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.JobElement.GUI;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.Filling;
using OBNELIN.Marker.VectorGraphicElement.GUI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBNELIN.Marker.JobElement
{
    public abstract class BaseMarkableJobElement : BaseJobElement, IMarkableJobElement, ITransformable, IRenderableJobElement, IVectorGraphicDataReferenceModel
    {
        /// <summary>
        /// Not readonly because InjectDependencies assigns it after the constructor has started; it
        /// is invoked exactly once, in the constructor.
        /// </summary>
        private Func<CommonMarkableJobElement> _commonMarkableJobElementFactory;

        /// <summary>
        /// Holds the transform state: every ITransformable call below is forwarded here, so
        /// replacing this object would detach the element from its placement.
        /// </summary>
        private readonly CommonMarkableJobElement _commonMarkableJobElement;

        protected BaseMarkableJobElement()
        {
            AllowedScanControllers = new HashSet<BaseScanController>();
            SupportIterationLevel = true;
            // Must run before the next line, which invokes the factory this call assigns; with the
            // order swapped the factory would still be null.
            InjectDependencies();
            _commonMarkableJobElement = _commonMarkableJobElementFactory();
            // The element exposes the helper's configuration rather than creating its own, so
            // transforms made through the helper and settings read here go through the same
            // configuration object.
            this.MarkableConfiguration = _commonMarkableJobElement.MarkableConfiguration;
            // Starts with one default sequence, so Executions and PenNumber have a first entry to
            // read and write.
            ExecutionSequences = new List<ExecutionSequence>() { new ExecutionSequence() };
        }

        private void InjectDependencies()
        {
            _commonMarkableJobElementFactory = InstanceResolver.Create<Func<CommonMarkableJobElement>>();
            VectorGraphicElementTilerFactory = InstanceResolver.Create<Func<VectorGraphicElementTiler>>();
        }

        public abstract void Rebuild(dmat4 modelMatrix);

        /// <summary>
        /// The default ignores the command list type and does a plain rebuild; GetBoundingBox calls
        /// this overload with default(CommandListType).
        /// </summary>
        protected internal virtual void Rebuild(dmat4 modelMatrix, CommandListType type) => Rebuild(modelMatrix);

        protected abstract void BuildContent();

        public abstract bool IsEmpty();

        /// <summary>
        /// Takes the configuration of a processing pass into the panel the workspace draws the
        /// element as, and gives the geometry to draw; null when there is nothing to draw (an empty
        /// element, or one without vector data).
        /// </summary>
        public virtual JobElementGeometry JobElementArtifactUpdater(ProcessingHolder processingHolder, JobElementPanel panel)
        {
            var configuration = processingHolder.MarkableProcessConfiguration;
            panel.ModelMatrix = configuration.ModelMatrix;
            panel.Rotation = configuration.Rotation;
            panel.FlippedAxes = configuration.FlippedAxes;
            panel.PenSet = configuration.MarkerProfile.PenSet;
            // Geometry is produced only when the element is not empty and its reference data is a
            // VectorGraphicEngine; in every other case the panel is still updated but null is
            // returned.
            return !IsEmpty() && ReferenceModelVectorGraphicData is VectorGraphicEngine engine ? new JobElementGeometry(engine) : null;
        }

        /// <summary>
        /// Only BaseMarkableVectorGraphic subclasses yield data here; for any other subclass this
        /// is null unless overridden, so JobElementArtifactUpdater returns null for them.
        /// </summary>
        public virtual object ReferenceModelVectorGraphicData => (this as BaseMarkableVectorGraphic)?.VectorGraphicEngine;

        public virtual object Layer => null;

        public virtual bool TraverseGraph => false;

        public virtual double ReduceTravelDistanceSkeletonSize => 0;

        protected abstract Cuboid GetTransformedBoundingBox(dmat4 transformation);

        public virtual void AlterPenSetPreBuild(PenSet penSet)
        {
        }

        public virtual void AlterPenSetPostBuild(PenSet penSet)
        {
        }

        public abstract (BaseMarkableJobElement, BaseMarkableJobElement) SplitAtPlane(Func<BaseMarkableJobElement> jobElementFactory, dvec3 p0, dvec3 p1, dvec3 p2, dmat4 transformation, MarkingMode markingMode, double deltaPositiveSide = 0, double deltaNegativeSide = 0);

        public virtual JobElementStatistics GetExecutionStats(MarkingMode mode, PenSet pens, dmat4 transformation, dvec3? startPosition)
        {
            // The default reports empty statistics; subclasses that can estimate marking time or
            // distance override this.
            return new JobElementStatistics();
        }

        public void Transform(dmat4 transformationMatrix)
        {
            this._commonMarkableJobElement.Transform(transformationMatrix);
            // Only bitmap graphics are flagged dirty after a transform, which makes GetBoundingBox
            // rebuild them on its next call; other element types are not flagged here.
            if (this is BaseMarkableBitmapGraphic)
                this.IsDirty = true;
        }
        public void CenterToOrigin() => this._commonMarkableJobElement.CenterToOrigin();
        public void Scale(double uniformScale) => this._commonMarkableJobElement.Scale(uniformScale);
        public void Scale(dvec3 scale) => this._commonMarkableJobElement.Scale(scale);
        public void ScalePrepend(double uniformScale) => this._commonMarkableJobElement.ScalePrepend(uniformScale);
        public void ScalePrepend(dvec3 scale) => this._commonMarkableJobElement.ScalePrepend(scale);
        public void Rotate(double angle, dvec3 axis) => this._commonMarkableJobElement.Rotate(angle, axis);
        /// <summary>
        /// The single-argument overload rotates about the z axis, that is, within the marking
        /// plane.
        /// </summary>
        public void Rotate(double angle) => this._commonMarkableJobElement.Rotate(angle, new dvec3(0, 0, 1));
        public void Translate(dvec3 translation) => this._commonMarkableJobElement.Translate(translation);
        public void Flip(bvec3 axesFlag, bool isRelative)
        {
            // The pivot is the centre of the untransformed box; when there is no box, the method
            // returns without flipping.
            var e = this.GetNontransformedBoundingBox();
            if (e is null) return;
            var pivot = e.Center;
            this._commonMarkableJobElement.Flip(axesFlag, isRelative, pivot);
        }
        public void MoveTo(dvec3 offset) => this._commonMarkableJobElement.MoveTo(offset);
        public bool HasPoint(dvec3 point) => this._commonMarkableJobElement.HasPoint(point);

        internal Func<VectorGraphicElementTiler> VectorGraphicElementTilerFactory { get; private set; }

        public bool IsLocked { get; set; }

        public IList<ExecutionSequence> ExecutionSequences { get; }

        /// <summary>
        /// A negative value means infinite passes; ShowUICallback stores that as -1.
        /// </summary>
        public int Executions
        {
            // Falls back to 1 when there is no sequence list or it is empty.
            get => ExecutionSequences?.FirstOrDefault()?.Executions ?? 1;
            set
            {
                // With no sequences the assignment is dropped silently.
                if (!ExecutionSequences.Any()) return;
                var e = ExecutionSequences.First();
                e.Executions = value;
            }
        }

        /// <summary>
        /// Falls back to pen 1 when there is no configuration.
        /// </summary>
        protected int DefaultPenNumber { get => this.MarkableConfiguration?.MarkerProfile.PenSet.DefaultPenNumber ?? 1; }

        public virtual int PenNumber
        {
            get
            {
                // Returns the first sequence's outline pen, or the profile default when there is
                // no sequence or that pen is null.
                return ExecutionSequences?.FirstOrDefault()?.OutlinePenNumber ?? DefaultPenNumber;
            }
            set
            {
                if (!ExecutionSequences.Any()) return;
                var e = ExecutionSequences.First();
                e.OutlinePenNumber = value;
                // The dirty flag is set under DirtyFlagLocker so the write is coordinated with
                // other code that takes the same lock.
                lock (DirtyFlagLocker)
                {
                    IsDirty = true;
                }
            }
        }

        public MarkableConfiguration MarkableConfiguration { get; protected set; }

        public ISet<BaseScanController> AllowedScanControllers { get; }

        public ISet<BaseScanController> AvailableScanControllers { get; } = new HashSet<BaseScanController>();

        public bool SupportIterationLevel { get; protected set; }

        public EnvelopingOutline EnvelopingOutline { get; set; } = EnvelopingOutline.Box;

        /// <summary>
        /// Filled by GetBoundingBox with the last box computed for each transformation matrix.
        /// </summary>
        protected IDictionary<dmat4, Cuboid> BoundingBoxMap { get; } = new Dictionary<dmat4, Cuboid>();

        public HashSet<dvec2> POIs { get; } = new HashSet<dvec2>();

        /// <summary>
        /// Raised only through InvokePenSetUpdated; the argument tells listeners whether pens are
        /// to be overwritten.
        /// </summary>
        internal event Action<bool> PenSetUpdated;

        public override PluginSettingsView ShowUI(JobElementHolder jobElementHolder, string id,
            PropertyMask dirtyStatusMask)
        {
            var settingsView = base.ShowUI(jobElementHolder, id, dirtyStatusMask);

            // The holder wraps the base custom view and replaces it at 178. ShowUICallback and
            // DisposeUI swap the original back in, so base code always sees its own view.
            var holderView = new JobElementSettingsHolderView
            {
                SettingsView = settingsView.CustomSettingsView,
                PenNumber = PenNumber,
                HasUserEditJobsPermission = true
            };

            settingsView.CustomSettingsView = holderView;
            holderView.ActiveTabIndexChanged += settingsView.UpdateVisibility;

            // Infinite passes (negative Executions) are shown as 1 with the infinite flag set, so
            // the count field never shows a negative number.
            var sharedView = new SharedMarkableJobElementSettingsView
            {
                Mask = dirtyStatusMask,
                JobElementExecutions = Executions < 0 ? 1 : Executions,
                IsInfinitePasses = Executions < 0,
                ExecutionSequences = new System.Collections.ObjectModel.ObservableCollection<ExecutionSequenceViewModel>()
            };

            // Without a mask the path is empty, the check below fails, and the element's own
            // sequences are listed.
            var sequencesPropertyPath =
                dirtyStatusMask?.GetPropertyFullName(typeof(SharedMarkableJobElementSettingsView),
                    nameof(SharedMarkableJobElementSettingsView.ExecutionSequences)) ?? string.Empty;
            // When the selected elements have differing sequences, a single placeholder with every
            // value null is shown instead of any one element's list.
            if (dirtyStatusMask?.PropertyMap.ContainsKey(sequencesPropertyPath) == true &&
                dirtyStatusMask.PropertyMap[sequencesPropertyPath].HasFlag(MultipleValuesFlag.MultipleValues))
            {
                var seq = new ExecutionSequenceViewModel
                {
                    OutlinePenNumber = null,
                    FillingPenNumber = null,
                    Executions = null,
                    IsInfinitePasses = null
                };
                sharedView.ExecutionSequences.Add(seq);
            }
            else
            {
                foreach (var sequence in ExecutionSequences)
                {
                    // DefaultOutlinePenNumber is what the view shows when no outline pen is set,
                    // using the profile default pen.
                    var seq = new ExecutionSequenceViewModel
                    {
                        DefaultOutlinePenNumber = sequence.OutlinePenNumber ?? DefaultPenNumber,
                        OutlinePenNumber = sequence.OutlinePenNumber,
                        FillingPenNumber = sequence.FillingPenNumber,
                        Executions = sequence.Executions < 0 ? 1 : sequence.Executions,
                        IsInfinitePasses = sequence.Executions < 0
                    };
                    sharedView.ExecutionSequences.Add(seq);
                }
            }

            // Every available controller is listed, and it is ticked when it is in the allowed
            // set.
            sharedView.AvailableScanControllers =
                new System.Collections.ObjectModel.ObservableCollection<ScanControllerViewModel>(
                    AvailableScanControllers.Select(x => new ScanControllerViewModel
                    {
                        ScanController = x,
                        IsSelected = AllowedScanControllers.Contains(x)
                    }));

            sharedView.JobElementShouldMark = this.MarkableConfiguration.MarkerProfile.ShouldMark;
            sharedView.JobElementHolder = jobElementHolder;
            sharedView.SupportIterationLevel = SupportIterationLevel;
            ((SharedJobElementSettingsView)settingsView.SharedSettingsView).SharedSettingsView = sharedView;
            // Pen number edits in the shared view are forwarded to the holder; DisposeUI removes
            // this handler.
            sharedView.PenNumberChanged += holderView.OnUpdatePenNumber;

            settingsView.UpdateViews();

            return settingsView;
        }

        /// <summary>
        /// Writes the view's values back into the element. With a mask, only properties flagged
        /// Dirty are applied, so unedited fields of a multi-selection keep each element's own
        /// value.
        /// </summary>
        public override void ShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
            if (settingsView.SharedSettingsView is SharedJobElementSettingsView sharedView &&
                sharedView.SharedSettingsView is SharedMarkableJobElementSettingsView jobElementView)
            {
                var mask = jobElementView.Mask;

                var infinitePassesFlag = MultipleValuesFlag.None;
                var executionsFlag = MultipleValuesFlag.None;
                var availableControllersFlag = MultipleValuesFlag.None;
                var shouldMarkFlag = MultipleValuesFlag.None;
                var sequencesFlag = MultipleValuesFlag.None;

                // The property map is indexed directly, so a mask must contain entries for all
                // five properties read here.
                if (mask != null)
                {
                    var propFullName = mask.GetPropertyFullName(typeof(SharedMarkableJobElementSettingsView),
                        nameof(SharedMarkableJobElementSettingsView.IsInfinitePasses));
                    infinitePassesFlag = mask.PropertyMap[propFullName];

                    propFullName = mask.GetPropertyFullName(typeof(SharedMarkableJobElementSettingsView),
                        nameof(SharedMarkableJobElementSettingsView.JobElementExecutions));
                    executionsFlag = mask.PropertyMap[propFullName];

                    propFullName = mask.GetPropertyFullName(typeof(SharedMarkableJobElementSettingsView),
                        nameof(SharedMarkableJobElementSettingsView.AvailableScanControllers));
                    availableControllersFlag = mask.PropertyMap[propFullName];

                    propFullName = mask.GetPropertyFullName(typeof(SharedMarkableJobElementSettingsView),
                    nameof(SharedMarkableJobElementSettingsView.JobElementShouldMark));
                    shouldMarkFlag = mask.PropertyMap[propFullName];

                    propFullName = mask.GetPropertyFullName(typeof(SharedMarkableJobElementSettingsView),
                        nameof(SharedMarkableJobElementSettingsView.ExecutionSequences));
                    sequencesFlag = mask.PropertyMap[propFullName];
                }

                // Example: IsInfinitePasses true gives -1; otherwise a null count gives 1, and a
                // count of 3 gives 3.
                if (mask is null || infinitePassesFlag.HasFlag(MultipleValuesFlag.Dirty) ||
                    executionsFlag.HasFlag(MultipleValuesFlag.Dirty))
                    Executions = jobElementView.IsInfinitePasses == true
                        ? -1
                        : (int)(jobElementView.JobElementExecutions ?? 1);

                if (mask is null || availableControllersFlag.HasFlag(MultipleValuesFlag.Dirty))
                {
                    // The allowed set is replaced as a whole by the controllers ticked in the
                    // view.
                    AllowedScanControllers.Clear();
                    AllowedScanControllers.UnionWith(jobElementView.AvailableScanControllers.Where(x => x.IsSelected)
                        .Select(x => x.ScanController));
                }

                // A null choice, as from a mixed selection, is stored as true.
                if (mask is null || shouldMarkFlag.HasFlag(MultipleValuesFlag.Dirty))
                    this.MarkableConfiguration.MarkerProfile.ShouldMark =
                        jobElementView.JobElementShouldMark ?? true;

                if (mask is null || sequencesFlag.HasFlag(MultipleValuesFlag.Dirty))
                {
                    // The sequence list is rebuilt from the view models. An unset outline pen is
                    // stored as the profile default pen, and infinite passes as -1.
                    ExecutionSequences.Clear();
                    foreach (var viewModel in jobElementView.ExecutionSequences)
                    {
                        var seq = new ExecutionSequence
                        {
                            OutlinePenNumber = viewModel.OutlinePenNumber ?? DefaultPenNumber,
                            FillingPenNumber = viewModel.FillingPenNumber,
                            Executions = viewModel.IsInfinitePasses == true ? -1 : viewModel.Executions ?? 1
                        };
                        ExecutionSequences.Add(seq);
                    }

                    // Reassigning PenNumber copies the first sequence's outline pen and also sets
                    // IsDirty under the lock. First() expects the view to supply at least one
                    // sequence.
                    PenNumber = ExecutionSequences.First().OutlinePenNumber ?? DefaultPenNumber;
                }
            }

            // The base callback runs with the original custom view in place, and the holder is put
            // back afterwards so the UI keeps showing it.
            var holder = settingsView.CustomSettingsView as JobElementSettingsHolderView;
            if (holder != null)
            {
                // Set the settings view back before calling own method
                settingsView.CustomSettingsView = holder.SettingsView;
            }

            base.ShowUICallback(jobElementHolder, settingsView);

            if (holder != null)
            {
                // Set the holder back
                settingsView.CustomSettingsView = holder;
            }

            // Runs after every callback, whatever the mask says, so the configuration is always
            // treated as changed.
            this.MarkableConfiguration.IsDirty = true;
        }

        public override void DisposeUI(PluginSettingsView settingsView)
        {
            if (settingsView.SharedSettingsView is SharedJobElementSettingsView sharedView &&
                sharedView.SharedSettingsView is SharedMarkableJobElementSettingsView markableView)
            {
                // View references are cleared so the view holds nothing of this element once the
                // UI is closed.
                markableView.AvailableScanControllers = new System.Collections.ObjectModel.ObservableCollection<ScanControllerViewModel>();
                markableView.PenNumberResolutionMap = null;
                markableView.JobElementHolder = null;
                markableView.ExecutionSequences = null;
                
                if (settingsView.CustomSettingsView is JobElementSettingsHolderView holderView)
                    markableView.PenNumberChanged -= holderView.OnUpdatePenNumber;
            }

            // The original custom view is restored before the holder is disposed, so the base
            // DisposeUI called last acts on the original view.
            if (settingsView.CustomSettingsView is JobElementSettingsHolderView jobElementSettingsHolderView)
            {
                settingsView.CustomSettingsView = jobElementSettingsHolderView.SettingsView;
                jobElementSettingsHolderView.Dispose();
                jobElementSettingsHolderView.SettingsView = null;
                jobElementSettingsHolderView.MarkerPenView = null;
                jobElementSettingsHolderView.FillingsView = null;
                jobElementSettingsHolderView.StatisticsViews = null;
                jobElementSettingsHolderView.PenNumberResolutionMap = null;
                jobElementSettingsHolderView.ActiveTabIndexChanged -= settingsView.UpdateVisibility;
            }

            base.DisposeUI(settingsView);
        }

        /// <summary>
        /// Called once for each other element in a selection. Each property that differs from the
        /// other element gets the MultipleValues flag, and a property already flagged is not
        /// compared again.
        /// </summary>
        public override void CompareWith(JobElementHolder jobElementHolder, JobElementHolder other, PropertyMask dirtyStatusMask)
        {
            base.CompareWith(jobElementHolder, other, dirtyStatusMask);

            if (other.JobElement is BaseMarkableJobElement otherMarkableJobElement)
            {
                var propFullName = dirtyStatusMask.GetPropertyFullName(typeof(SharedMarkableJobElementSettingsView),
                    nameof(SharedMarkableJobElementSettingsView.JobElementShouldMark));
                var flag = dirtyStatusMask.PropertyMap[propFullName];
                if (!flag.HasFlag(MultipleValuesFlag.MultipleValues))
                {
                    if (!Equals(this.MarkableConfiguration.MarkerProfile.ShouldMark,
                        otherMarkableJobElement.MarkableConfiguration.MarkerProfile.ShouldMark))
                        dirtyStatusMask.AddFlag(propFullName, MultipleValuesFlag.MultipleValues);
                }

                propFullName = dirtyStatusMask.GetPropertyFullName(typeof(SharedMarkableJobElementSettingsView),
                    nameof(SharedMarkableJobElementSettingsView.JobElementExecutions));
                flag = dirtyStatusMask.PropertyMap[propFullName];
                // Executions are compared only when this element's count is positive, so an
                // element with infinite passes never raises the flag itself. A difference flags
                // both the count and the infinite-passes field.
                if (!flag.HasFlag(MultipleValuesFlag.MultipleValues) && Executions > 0 &&
                    !Equals(Executions, otherMarkableJobElement.Executions))
                {
                    dirtyStatusMask.AddFlag(propFullName, MultipleValuesFlag.MultipleValues);
                    propFullName = dirtyStatusMask.GetPropertyFullName(typeof(SharedMarkableJobElementSettingsView),
                        nameof(SharedMarkableJobElementSettingsView.IsInfinitePasses));
                    dirtyStatusMask.AddFlag(propFullName, MultipleValuesFlag.MultipleValues);
                }

                propFullName = dirtyStatusMask.GetPropertyFullName(typeof(SharedMarkableJobElementSettingsView),
                    nameof(SharedMarkableJobElementSettingsView.AvailableScanControllers));
                flag = dirtyStatusMask.PropertyMap[propFullName];
                if (!flag.HasFlag(MultipleValuesFlag.MultipleValues) &&
                    !AllowedScanControllers.SetEquals(otherMarkableJobElement.AllowedScanControllers))
                    dirtyStatusMask.AddFlag(propFullName, MultipleValuesFlag.MultipleValues);

                propFullName = dirtyStatusMask.GetPropertyFullName(typeof(SharedMarkableJobElementSettingsView),
                   nameof(SharedMarkableJobElementSettingsView.ExecutionSequences));
                flag = dirtyStatusMask.PropertyMap[propFullName];
                // Sequences must match in count, in order and element by element under the
                // sequence comparer.
                if (!flag.HasFlag(MultipleValuesFlag.MultipleValues) &&
                    !this.ExecutionSequences.SequenceEqual(otherMarkableJobElement.ExecutionSequences,
                        new ExecutionSequence.ExecutionSequenceEqualityComparer()))
                    dirtyStatusMask.AddFlag(propFullName, MultipleValuesFlag.MultipleValues);
            }
        }

        protected void InvokePenSetUpdated(bool overwritePens)
        {
            PenSetUpdated?.Invoke(overwritePens);
        }

        public virtual Cuboid GetBoundingBox(dmat4 transformation)
        {
            // A dirty element is rebuilt with the requested matrix first, and the flag is cleared
            // so later calls skip the rebuild.
            if (IsDirty)
            {
                this.Rebuild(transformation, default(CommandListType));
                this.IsDirty = false;
            }

            if (IsEmpty())
                return null;

            // apply scaling and only rebuild transformation matrix when rotation is applied
            Utils.GetScaleAbsRotation(transformation, out dvec2 scale, out double rotation);
            // A rotation below 0.02 is treated as none, which avoids the more costly
            // GetTransformedBoundingBox call.
            if (Math.Abs(rotation) < 0.02)
            {
                var bbox = GetNontransformedBoundingBox();
                bbox.Scale(scale);
                // Column3.xyz is the translation part of the matrix.
                bbox.Origin += transformation.Column3.xyz;
                this.BoundingBoxMap[transformation] = bbox;
                return bbox;
            }

            // Any larger rotation goes to the subclass, which computes the box under the full
            // matrix; both paths store their result in BoundingBoxMap.
            var transformedBoundingBox = GetTransformedBoundingBox(transformation);
            this.BoundingBoxMap[transformation] = transformedBoundingBox;
            return transformedBoundingBox;
        }

        protected virtual Cuboid GetNontransformedBoundingBox()
        {
            // By default the untransformed box is the transformed box under the identity matrix;
            // subclasses may override this.
            return GetTransformedBoundingBox(dmat4.Identity);
        }

        public (BaseMarkableJobElement, BaseMarkableJobElement) SplitAtPlane(Func<BaseMarkableJobElement> jobElementFactory, dvec3 p0, dvec3 p1,
            dvec3 p2, dmat4 transformation, double deltaPositiveSide = 0, double deltaNegativeSide = 0,
            bool convertFilling = true)
        {
            // convertFilling chooses the marking mode: true splits as OutlineByFilling, false as
            // Outline.
            return SplitAtPlane(
                jobElementFactory,
                p0, p1, p2,
                transformation,
                convertFilling ? MarkingMode.OutlineByFilling : MarkingMode.Outline,
                deltaPositiveSide,
                deltaNegativeSide
            );
        }

        public (BaseMarkableJobElement, BaseMarkableJobElement) SplitAtPlane(Func<BaseMarkableJobElement> jobElementFactory, dvec2 p0, dvec2 p1,
            dmat4 transformation, double deltaPositiveSide = 0, double deltaNegativeSide = 0,
            bool convertFilling = true)
        {
            // The 2D line becomes a vertical plane: the third point lies under p0 at z = -1000.
            // Example: p0 (0,0) and p1 (1,0) give the points (0,0,0), (1,0,0) and (0,0,-1000),
            // which is the plane y = 0.
            return SplitAtPlane(
                jobElementFactory,
                new dvec3(p0, 0), 
                new dvec3(p1, 0), 
                new dvec3(p0, -1000), 
                transformation,
                deltaPositiveSide,
                deltaNegativeSide,
                convertFilling
            );
        }

        public (BaseMarkableJobElement, BaseMarkableJobElement) SplitAtPlane(Func<BaseMarkableJobElement> jobElementFactory, dvec2 p0, dvec2 p1,
            dmat4 transformation, MarkingMode markingMode, double deltaPositiveSide = 0, double deltaNegativeSide = 0)
        {
            // Same vertical-plane construction as the overload above, but with the marking mode
            // given directly.
            return SplitAtPlane(
                jobElementFactory,
                new dvec3(p0, 0), 
                new dvec3(p1, 0), 
                new dvec3(p0, -1000), 
                transformation,
                markingMode,
                deltaPositiveSide,
                deltaNegativeSide
            );
        }

        public virtual void CreateFromBox(dvec3 p0, dvec3 p1)
        {
            // Example: p0 (0,0,0) and p1 (10,4,0) give the centre (5,2,0).
            var center = p0 + (p1 - p0) / 2;
            // The model matrix is replaced by a pure translation, so any earlier scale or rotation
            // is dropped.
            this.MarkableConfiguration.ModelMatrix = dmat4.Translate(center);
        }

        internal bool HasMultiplePaths()
        {
            // Elements that are not vector graphics always report false.
            if (!(this is BaseMarkableVectorGraphic vectorGraph))
                return false;
            // Geometry counts as multiple when all layers together hold more than one path, and
            // filling counts when any filling profile exists. The marking mode decides which of
            // the two matters, and an unknown mode throws.
            bool geo = vectorGraph.VectorGraphicEngine.Layers.Sum(x => x.Paths.Count) > 1;
            bool filling = ((BaseVectorGraphicElement)vectorGraph.VectorGraphicEngine).GetAllFillingProfiles().Any();
            return vectorGraph.MarkerProfile.MarkingMode switch
            {
                MarkingMode.Outline => geo,
                MarkingMode.Filling => filling,
                MarkingMode.OutlineAndFilling => geo || filling,
                MarkingMode.OutlineByFilling => geo || filling,
                _ => throw new ApplicationException("Unknown marking mode.")
            };
        }
    }
}

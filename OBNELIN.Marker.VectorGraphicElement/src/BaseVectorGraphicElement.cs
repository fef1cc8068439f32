using GlmSharp;

using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.VectorGraphicElement.Filling;

using System;
using System.Collections.Generic;
using System.Linq;

namespace OBNELIN.Marker.VectorGraphicElement
{
    /// <summary>
    ///   Represents all vector graphic element types that the Laser Engine supports. Each class that inherits this abstract class
    ///   will also inherit the <see cref="VectorGraphicLayer"/>s generated from the <see cref="FillingManager"/>.
    /// </summary>
    public abstract class BaseVectorGraphicElement : IDisposable
    {
        private VectorGraphicEngineProfile _sharedProfile;

        /// <summary>
        ///   This guid allows us to turn vector graphic elements into a dictionary. This may be useful for layer exports
        ///   as layers of the same type may have the same parameters.
        /// </summary>
        public Guid ID { get; set; } = Guid.NewGuid();

        /// <summary>
        ///   Returns the endpoint of the vector graphic element. Necessary for free job execution.
        /// </summary>
        public abstract dvec3 EndPoint { get; }

        /// <summary>
        ///   Retrieves all layers needed to be executed by the Laser Engine.
        ///   Contains the vector graphic layer of <see cref="VectorGraphicRenderer"/> at index 0 followed by all
        ///   layers generated from the <see cref="FillingManager"/>.
        /// </summary>
        /// <returns>All layers needed to be executed by the Laser Engine.</returns>
        public abstract IList<VectorGraphicLayer> GetAllFillings(int? sequenceIndex, int sequenceCount);

        /// <summary>
        ///   Returns filling profiles.
        /// </summary>
        /// <returns>All filling profiles in the <see cref="FillingManager"/>.</returns>
        public abstract IList<BaseFillingProfile> GetAllFillingProfiles();

        /// <summary>
        ///   Returns a set with outline pen numbers in <see cref="ExecutionSequences"/>.
        /// </summary>
        /// <param name="defaultSequencePenNumbers">Default outline pen numbers.</param>
        /// <returns>Outline pen numbers.</returns>
        public abstract (ISet<int> Contour, int penNumber, int lastPenNumber) GetPenNumbers(IList<int> defaultSequencePenNumbers);

        /// <summary>
        ///   Returns a set with filling pen numbers in <see cref="ExecutionSequences"/>.
        /// </summary>
        /// <param name="defaultSequencePenNumbers">Default filling pen numbers.</param>
        /// <returns>Filling pen numbers.</returns>
        public abstract ISet<int> GetFillingPenNumbers(IList<int> defaultSequencePenNumbers);

        /// <summary>
        ///   Returns <c>true</c> if the contour is empty.
        /// </summary>
        public abstract bool IsEmpty();

        /// <summary>
        ///   Computes the expected length of the output in mm.
        /// </summary>
        /// <param name="transformation">Additional transformation to consider.</param>
        /// <returns>Length in mm.</returns>
        public abstract double GetTransformedLength(dmat4 transformation);

        /// <summary>
        ///   Reverses the order of the contour.
        /// </summary>
        protected abstract void DoReverseOrder(int defaultPenNumber, bool recursive = true);

        /// <summary>
        ///   Executes all transformations.
        /// </summary>
        /// <param name="transformation">The transformation.</param>
        protected abstract void DoTransform(dmat4 transformation);

        /// <summary>
        ///   Perform the copy of all relevant fields.
        /// </summary>
        /// <param name="source">The other vector graphic element to copy from.</param>
        protected abstract void DoCopyFrom(BaseVectorGraphicElement source);

        /// <summary>
        ///   Computes the bounding box for all contours.
        ///   The object is first converted to laser engine coordinates (using the current <see cref="Transformation"/>), then
        ///   the <paramref name="transformation"/> is applied,
        ///   then the bounding box is computed
        ///   and the result is converted to marker coordinates, returning a bounding box in marker
        ///   coordinates.
        /// </summary>
        /// <returns>The bounding box.</returns>
        public abstract Cuboid GetBoundingBox(dmat4 transformation);

        /// <summary>
        ///   Gets and sets a shared profile between all layers.
        /// </summary>
        internal VectorGraphicEngineProfile SharedProfile
        {
            // Null only after DoDispose without preserveSharedProfile;
            // OnVectorGraphicElementChanged and WrapProcess dereference it without a check, so
            // they throw after that.
            get => _sharedProfile;
            set
            {
                // The field is assigned before UpdateSharedProfile so overrides read the new
                // profile, which can be null when DoDispose clears it.
                _sharedProfile = value;
                UpdateSharedProfile();
            }
        }

        /// <summary>
        ///   Gets the renderer for the vector graphic element.
        ///   This class would consume the vector graphic element, divide it into segments and turn it into <see cref="LengthCommand"/>s.
        /// </summary>
        internal VectorGraphicRenderer VectorGraphicRenderer { get; private set; }

        /// <summary>
        ///   Returns the profile's settings for the fillings that should be used during engraving.
        /// </summary>
        public IFillingManager FillingManager { get; private set; }

        /// <summary>
        ///   Accesses the outline pen number of the first entry of <see cref="ExecutionSequences"/>.
        ///   Setting the value creates an entry if there is none.
        /// </summary>
        public virtual int? PenNumber
        {
            get
            {
                // An element with no execution sequences reports a null pen number rather than
                // throwing.
                ExecutionSequence executionSequence = ExecutionSequences.FirstOrDefault();

                return executionSequence?.OutlinePenNumber;
            }

            set
            {
                // Setting the pen number on an empty list creates the first sequence, so a get
                // right after a set never returns null because of a missing entry.
                if (!ExecutionSequences.Any())
                {
                    ExecutionSequences.Add(new ExecutionSequence());
                }

                ExecutionSequence executionSequence = ExecutionSequences.First();

                executionSequence.OutlinePenNumber = value;

                // Raised on every set, even when the value is unchanged or null.
                PenNumberChanged?.Invoke();
            }
        }

        public IList<ExecutionSequence> ExecutionSequences { get; internal set; }

        /// <summary>
        ///   Invoked when the element is modified.
        ///   Should appear whenever a contour or filling is modified.
        ///   Does not fire when dealing with translation, rotation or scaling.
        /// </summary>
        internal event Action<CommandListType> VectorGraphicElementChanged;

        internal event Action PenNumberChanged;

        /// <summary>
        /// Order matters: dependencies are resolved first because the FillingChanged subscription
        /// below needs FillingManager, and SharedProfile is set before anything can raise
        /// OnVectorGraphicElementChanged.
        /// </summary>
        protected BaseVectorGraphicElement()
        {
            InjectDependencies();

            // Going through the setter runs UpdateSharedProfile from the base constructor, before
            // a derived constructor body has run, so overrides must not rely on derived fields
            // being set.
            SharedProfile = new VectorGraphicEngineProfile();

            ExecutionSequences = new List<ExecutionSequence>();

            // Unsubscribed in DoDispose only when fillings are not preserved; with
            // preserveFillings the handler stays attached to the shared filling manager.
            FillingManager.FillingChanged += OnFillingChanged;
        }

        private void InjectDependencies()
        {
            FillingManager = InstanceResolver.Create<IFillingManager>();

            VectorGraphicRenderer = InstanceResolver.Create<VectorGraphicRenderer>();
        }

        /// <summary>
        ///   Reverses the order of the contour as applicable.
        ///   Note that this may not apply to the filling scan direction.
        /// </summary>
        public void ReverseOrder(int defaultPenNumber, bool recursive = true)
        {
            // The whole reversal raises at most one VectorGraphicElementChanged at the end instead
            // of one per inner change.
            WrapProcess(() => DoReverseOrder(defaultPenNumber, recursive));
        }

        /// <summary>
        ///   Executes all transformation.
        /// </summary>
        /// <param name="transformation">The transformation to apply.</param>
        /// <returns>A vector graphic element with all transformations applied.</returns>
        public BaseVectorGraphicElement Transform(dmat4 transformation)
        {
            // Transform returns this for chaining and raises a Contour change once afterwards,
            // although the event summary says transforms do not raise it.
            WrapProcess(() => DoTransform(transformation));

            return this;
        }

        /// <summary>
        ///   Returns the computed length of the vector graphic element in mm (with all transformations applied).
        /// </summary>
        /// <returns>The expected length of the vector graphic element in mm.</returns>
        public double GetLength()
        {
            return GetTransformedLength(dmat4.Identity);
        }

        /// <summary>
        ///   Copy all relevant fields from another vector graphic element.
        /// </summary>
        /// <param name="source">The other vector graphic element to copy from.</param>
        /// <returns>Returns <see langword="this" /> with a copy of the other vector graphic element.</returns>
        public BaseVectorGraphicElement CopyFrom(BaseVectorGraphicElement source)
        {
            // Existing sequences are dropped and replaced by fresh copies, so later edits to the
            // source sequences do not reach this element.
            ExecutionSequences.Clear();

            foreach (var item in source.ExecutionSequences)
            {
                ExecutionSequences.Add(new ExecutionSequence().CopyFrom(item));
            }

            // DoCopyFrom runs after the sequences are copied, so overrides can already see the new
            // ExecutionSequences.
            DoCopyFrom(source);

            // Filling profiles are added to the existing ones, not replacing them; calling
            // CopyFrom twice adds the source profiles twice.
            foreach (var item in source.FillingManager.FillingProfiles)
            {
                FillingManager.AddFilling(item);
            }

            return this;
        }

        /// <summary>
        ///   Releases all resources used by the current instance of the <see cref="BaseVectorGraphicElement"/> class.
        ///   Also releases the <see cref="FillingManager"/>.
        ///   Calls <see cref="DoDispose"/>.
        /// </summary>
        public virtual void Dispose()
        {
            DoDispose(false, false);
        }

        /// <summary>
        ///   Releases all resources used by the current instance of the <see cref="BaseVectorGraphicElement"/> class.
        ///   This method may be called by a derived class too.
        /// </summary>
        protected internal virtual void DoDispose(bool preserveSharedProfile, bool preserveFillings)
        {
            // With preserveFillings the filling manager stays alive and subscribed, so it can be
            // handed on to another element.
            if (!preserveFillings)
            {
                FillingManager.FillingChanged -= OnFillingChanged;
                FillingManager.Dispose();
            }

            // The change event is raised before SharedProfile is cleared, because
            // OnVectorGraphicElementChanged dereferences it.
            OnVectorGraphicElementChanged();

            if (!preserveSharedProfile)
            {
                SharedProfile = null;
            }
        }

        /// <summary>
        ///   Invokes <see cref="VectorGraphicElementChanged"/> when <see cref="VectorGraphicEngineProfile.SuspendVectorGraphicElementChanged"/>
        ///   of <see cref="SharedProfile"/>is not set.
        /// </summary>
        protected void OnVectorGraphicElementChanged(CommandListType commandListType = CommandListType.Contour)
        {
            // While suspended the change is dropped, not queued; WrapProcess raises one Contour
            // change afterwards instead.
            if (!SharedProfile.SuspendVectorGraphicElementChanged)
            {
                VectorGraphicElementChanged?.Invoke(commandListType);
            }
        }

        /// <summary>
        ///   Suspends <see cref="VectorGraphicElementChanged"/> while a function is executing and executes <see cref="VectorGraphicElementChanged"/> afterwards.
        /// </summary>
        /// <param name="mainDelegate">The action to suspend <see cref="VectorGraphicElementChanged"/>.</param>
        protected void WrapProcess(Action mainDelegate)
        {
            // The previous flag is saved and restored, so nested WrapProcess calls do not end the
            // outer suspension early.
            var originalSuspend = SharedProfile.SuspendVectorGraphicElementChanged;

            SharedProfile.SuspendVectorGraphicElementChanged = true;

            // If the delegate throws, the flag is not restored and change events stay suspended
            // for every element sharing this profile.
            mainDelegate?.Invoke();

            SharedProfile.SuspendVectorGraphicElementChanged = originalSuspend;

            // Always raised with CommandListType.Contour, even when only fillings changed inside
            // the delegate.
            OnVectorGraphicElementChanged();
        }

        /// <summary>
        ///   Override this method to update <see cref="SharedProfile"/> in derived classes.
        /// </summary>
        protected virtual void UpdateSharedProfile() { }

        protected virtual void OnPenNumberChanged()
        {
            PenNumberChanged?.Invoke();
        }

        /// <summary>
        ///   Invoked when the filling is changed. This method forwards the changed event to <see cref="VectorGraphicElementChanged"/>.
        /// </summary>
        private void OnFillingChanged()
        {
            OnVectorGraphicElementChanged(CommandListType.Filling);
        }

        /// <summary>
        ///   Computes the bounding box for all contours.
        ///   The object is first converted to laser engine coordinates (using the current <see cref="Transformation"/>), then
        ///   the bounding box is computed
        ///   and the result is converted to marker coordinates, returning a bounding box in marker coordinates.
        /// </summary>
        /// <returns>The bounding box.</returns>
        public Cuboid GetBoundingBox()
        {
            return GetBoundingBox(dmat4.Identity);
        }

        /// <summary>
        ///   Returns the number of points in the contour.
        /// </summary>
        /// <returns>The number of points.</returns>
        public virtual long GetPointCount()
        {
            return 0;
        }

        /// <summary>
        /// The result always has one entry per default pen number; a sequence with a null pen
        /// number, or no sequence at that index, falls back to the default. Example: defaults
        /// [1,2,3] with outline pens [5,null] give [5,2,3].
        /// </summary>
        public IList<int> ResolveSequencePenNumbers(IList<int> sequencePenNumbers, bool isFilling = false)
        {
            IList<int> resolvedPenNumbers = new List<int>();

            for (int index = 0; index < sequencePenNumbers.Count; index++)
            {
                // Sequences beyond sequencePenNumbers.Count are ignored.
                int? penNumber = ExecutionSequences.Count <= index ? null :
                    isFilling ? ExecutionSequences[index].FillingPenNumber :
                    ExecutionSequences[index].OutlinePenNumber;

                resolvedPenNumbers.Add(penNumber is null ? sequencePenNumbers[index] : penNumber.Value);
            }

            return resolvedPenNumbers;
        }

        /// <summary>
        /// Merges pen numbers: the element's own sequences are copied first, then each list in
        /// allExecutionSequences overwrites them in turn wherever it has a value, so later lists
        /// win.
        /// </summary>
        public IList<ExecutionSequence> ResolveExecutionSequences(IList<IList<ExecutionSequence>> allExecutionSequences)
        {
            IList<ExecutionSequence> resolvedExecutionSequences = new List<ExecutionSequence>();

            // There are no objects to check..
            if (!allExecutionSequences.Any())
            {
                // With no lists to merge the result is empty, even if this element has sequences
                // of its own.
                return resolvedExecutionSequences;
            }

            foreach (ExecutionSequence executionSequence in ExecutionSequences)
            {
                resolvedExecutionSequences.Add(new ExecutionSequence().CopyFrom(executionSequence));
            }

            foreach (IList<ExecutionSequence> executionSequences in allExecutionSequences)
            {
                // The result grows to the longest list seen; a shorter list leaves later entries
                // untouched. Example: own [5] merged with [null,7] gives [5,7].
                int maxSequenceCount = Math.Max(resolvedExecutionSequences.Count, executionSequences.Count);

                for (int index = 0; index < maxSequenceCount; index++)
                {
                    int? outlinePenNumber = executionSequences.Count <= index ? null : executionSequences[index].OutlinePenNumber;
                    int? fillingPenNumber = executionSequences.Count <= index ? null : executionSequences[index].FillingPenNumber;

                    // Index grows by one per step, so at most one new sequence is needed to reach
                    // it.
                    if (resolvedExecutionSequences.Count < index + 1)
                    {
                        resolvedExecutionSequences.Add(new ExecutionSequence());
                    }

                    // A null in the incoming list never clears an already resolved pen number.
                    if (outlinePenNumber.HasValue)
                    {
                        resolvedExecutionSequences[index].OutlinePenNumber = outlinePenNumber;
                    }

                    if (fillingPenNumber.HasValue)
                    {
                        resolvedExecutionSequences[index].FillingPenNumber = fillingPenNumber;
                    }
                }
            }

            return resolvedExecutionSequences;
        }
    }
}

/*
 * Keeps an ordered list of paths for one layer. It subscribes to each path's change and pen
 * events, and raises a contour change after each structural edit of the list. Queries for
 * fillings, pen numbers, length, point count and bounding box walk the paths in list order and
 * merge their results with the layer's own filling manager. The path factory and marker profile
 * are resolved in the constructor. The two wrapper classes at the end flatten layers into one path
 * list, repeated according to execution counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement.Filling;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using GlmSharp;
using OBNELIN.Marker.DependencyFactory;

namespace OBNELIN.Marker.VectorGraphicElement
{
    internal class VectorGraphicEngineProfile
    {
        public bool QueueMetafileCommandsUpdate { get; set; }
        public bool SuspendVectorGraphicElementChanged { get; set; }
    }

    public abstract class VectorGraphicLayer : BaseVectorGraphicElement
    {
        #region public properties

        public VectorGraphicElementMarkerProfile VectorGraphicElementMarkerProfile { get; set; }

        public string Label { get; set; }

        public IReadOnlyList<VectorGraphicPath> Paths => InternalPaths;

        /// <summary>
        /// Returns the end point of the last path, or the origin when the layer has no paths.
        /// </summary>
        public override dvec3 EndPoint => Paths.Any() ? Paths.Last().EndPoint : dvec3.Zero;

        #endregion

        #region non public properties

        /// <summary>
        /// The bool argument reaches the factory as isNonJump from InsertPath, and as the negation
        /// of the source path's HasJump when copying.
        /// </summary>
        protected Func<bool, VectorGraphicPath> PathFactory { get; private set; }

        protected List<VectorGraphicPath> InternalPaths { get; }

        #endregion

        protected VectorGraphicLayer()
        {
            InternalPaths = new List<VectorGraphicPath>();
            // The list is created before dependencies are resolved, so any override that touches
            // InternalPaths during injection already sees an empty list.
            InjectDependencies();
        }

        private void InjectDependencies()
        {
            PathFactory = InstanceResolver.Create<Func<bool, VectorGraphicPath>>();
            VectorGraphicElementMarkerProfile = InstanceResolver.Create<VectorGraphicElementMarkerProfile>();
        }

        /// <summary>
        /// With onlyNewLocation set, no duplicate path is created at the point where the last path
        /// already ends. For example, if the last path ends at (1,2,0), AddPath((1,2,0),
        /// onlyNewLocation: true) returns that same path.
        /// </summary>
        public virtual VectorGraphicPath AddPath(dvec3 location, bool isNonJump = false, bool onlyNewLocation = false)
        {
            // Paths returns InternalPaths itself, so this lock and the one taken in InsertPath are
            // on the same object. The monitor is re-entrant, so the nested call does not block.
            lock (Paths)
            {
                var lastPath = InternalPaths.LastOrDefault();
                if (onlyNewLocation && lastPath != null && lastPath.EndPoint == location) return lastPath;

                var path = InsertPath(InternalPaths.Count, location, isNonJump);
                return path;
            }
        }

        public virtual VectorGraphicPath InsertPath(int index, dvec3 location, bool isNonJump = false)
        {
            var path = PathFactory(isNonJump);
            // The location is set before insertion, so the change notifications raised by the
            // insert already see it.
            path.Location = location;
            InsertPath(index, path);
            return path;
        }

        /// <summary>
        /// The shared profile and event handlers are attached before the list changes, and both
        /// notifications are raised afterwards. List.Insert throws unless index lies between 0 and
        /// Count.
        /// </summary>
        public virtual VectorGraphicPath InsertPath(int index, VectorGraphicPath path)
        {
            lock (Paths)
            {
                path.SharedProfile = SharedProfile;
                path.VectorGraphicElementChanged += OnVectorGraphicElementChanged;
                path.PenNumberChanged += OnPenNumberChanged;

                InternalPaths.Insert(index, path);
                OnPenNumberChanged();
                OnVectorGraphicElementChanged(CommandListType.Contour);

                return path;
            }
        }

        public virtual VectorGraphicPath AppendPath(VectorGraphicPath path) => InsertPath(InternalPaths.Count, path);

        /// <summary>
        /// Handlers are detached so a removed path no longer notifies this layer. Passing false for
        /// disposePath leaves the path usable, for example to add it to another layer. An invalid
        /// index throws before anything changes.
        /// </summary>
        public virtual void RemovePath(int index, bool disposePath = true)
        {
            lock (Paths)
            {
                var path = InternalPaths[index];
                path.VectorGraphicElementChanged -= OnVectorGraphicElementChanged;
                path.PenNumberChanged -= OnPenNumberChanged;

                InternalPaths.RemoveAt(index);

                if (disposePath) path.Dispose();
                OnVectorGraphicElementChanged(CommandListType.Contour);
            }
        }

        /// <summary>
        /// The handlers are detached, disposal happens and the contour change is raised even when
        /// the path is not in the list, because the result of List.Remove is not checked.
        /// </summary>
        public virtual void RemovePath(VectorGraphicPath path, bool disposePath = true)
        {
            lock (Paths)
            {
                path.VectorGraphicElementChanged -= OnVectorGraphicElementChanged;
                path.PenNumberChanged -= OnPenNumberChanged;

                InternalPaths.Remove(path);

                if (disposePath) path.Dispose();
                OnVectorGraphicElementChanged(CommandListType.Contour);
            }
        }

        /// <summary>
        /// Only a contour change is raised here; unlike InsertPath, no pen change follows.
        /// </summary>
        public virtual void ClearPaths(bool disposePath = true)
        {
            lock (Paths)
            {
                foreach (var path in InternalPaths)
                {
                    path.VectorGraphicElementChanged -= OnVectorGraphicElementChanged;
                    path.PenNumberChanged -= OnPenNumberChanged;

                    if (disposePath) path.Dispose();
                }
                InternalPaths.Clear();
                OnVectorGraphicElementChanged(CommandListType.Contour); 
            }
        }

        public virtual void MovePath(int oldIndex, int newIndex) => MovePathRange(oldIndex, 1, newIndex);

        /// <summary>
        /// newIndex refers to positions after the range has been removed. For example, with
        /// A,B,C,D, MovePathRange(0, 2, 1) removes A,B, leaving C,D, then inserts at 1, giving
        /// C,A,B,D. Valid values therefore run from 0 to Count minus count.
        /// </summary>
        public virtual void MovePathRange(int startIndex, int count, int newIndex)
        {
            lock (Paths)
            {
                // When the target equals the start, nothing is removed or reinserted and no change
                // is raised.
                if (newIndex == startIndex) return;

                var paths = InternalPaths.GetRange(startIndex, count);
                InternalPaths.RemoveRange(startIndex, count);
                InternalPaths.InsertRange(newIndex, paths);

                OnVectorGraphicElementChanged(CommandListType.Contour); 
            }
        }

        /// <summary>
        /// Every set-pen command whose number is in targetPenNumbers is rewritten in place across
        /// all paths. A single pen change is raised at the end, not one per command, and no contour
        /// change is raised.
        /// </summary>
        public virtual void SwitchPen(ISet<int> targetPenNumbers, int replacementPenNumber)
        {
            foreach (var path in InternalPaths)
            {
                foreach (var metafileCommand in path.Commands)
                {
                    if (metafileCommand is SetPenMetafileCommand setPenMetafileCommand && targetPenNumbers.Contains(setPenMetafileCommand.PenNumber))
                    {
                        setPenMetafileCommand.PenNumber = replacementPenNumber;
                    }
                }
            }

            OnPenNumberChanged();
        }

        /// <summary>
        /// With a sequence index, a single sequence filling list serves every index. Otherwise the
        /// index selects its own list, and an index past the end adds nothing. Without an index, a
        /// single list is repeated sequenceCount times (one list, sequenceCount 3 gives that list
        /// three times), while several lists are each added once. The fillings of the paths follow,
        /// in path order.
        /// </summary>
        public override IList<VectorGraphicLayer> GetAllFillings(int? sequenceIndex, int sequenceCount)
        {
            var fillings = new List<VectorGraphicLayer>();

            if (sequenceIndex != null)
            {
                if (FillingManager.SequenceFillings.Count == 1)
                {
                    fillings.AddRange(FillingManager.SequenceFillings[0]);
                }
                else if (FillingManager.SequenceFillings.Count > sequenceIndex)
                {
                    fillings.AddRange(FillingManager.SequenceFillings[sequenceIndex.Value]);
                }
            }
            else
            {
                if (FillingManager.SequenceFillings.Count == 1)
                {
                    for (var i = 0; i < sequenceCount; i++)
                    {
                        fillings.AddRange(FillingManager.SequenceFillings[0]);
                    }
                }
                else
                {
                    foreach (var sequenceFilling in FillingManager.SequenceFillings)
                    {
                        fillings.AddRange(sequenceFilling);
                    }
                }
            }

            foreach (var path in Paths)
            {
                fillings.AddRange(path.GetAllFillings(sequenceIndex, sequenceCount));
            }

            return fillings;
        }

        /// <summary>
        /// The layer's own profiles come first, followed by each path's profiles in path order.
        /// </summary>
        public override IList<BaseFillingProfile> GetAllFillingProfiles()
        {
            var profiles = new List<BaseFillingProfile>();
            profiles.AddRange(FillingManager.FillingProfiles);

            foreach (var layer in Paths)
            {
                profiles.AddRange(layer.GetAllFillingProfiles());
            }

            return profiles;
        }

        /// <summary>
        /// The set combines the resolved sequence pens with each path's set. The second element
        /// comes from the first path, falling back to the first resolved sequence pen when there
        /// are no paths. The third element comes from the last path. First() throws if the resolved
        /// list is empty.
        /// </summary>
        public override (ISet<int> Contour, int penNumber, int lastPenNumber) GetPenNumbers(IList<int> defaultSequencePenNumbers)
        {
            var sequencePenNumbers = ResolveSequencePenNumbers(defaultSequencePenNumbers, false);
            var minPenNumber = sequencePenNumbers.First();
            var lastPenNumber = minPenNumber;
            var isFirst = true;
            var penNumbers = new HashSet<int>(sequencePenNumbers);

            foreach (var path in Paths)
            {
                var (subPenNumbers, pathMinPenNumber, subLastPenNumber) = path.GetPenNumbers(sequencePenNumbers);

                lastPenNumber = subLastPenNumber;

                if (isFirst)
                {
                    isFirst = false;
                    minPenNumber = pathMinPenNumber;
                }

                penNumbers.UnionWith(subPenNumbers);
            }

            return (penNumbers, minPenNumber, lastPenNumber);
        }

        public override ISet<int> GetFillingPenNumbers(IList<int> defaultSequencePenNumbers)
        {
            var penNumbers = new HashSet<int>();
            var sequencePenNumbers = ResolveSequencePenNumbers(defaultSequencePenNumbers, true);
            // Sequence pens are counted only when the layer itself has filling profiles; the paths
            // contribute their own pens regardless.
            if (FillingManager.FillingProfiles.Any())
            {
                penNumbers.UnionWith(sequencePenNumbers);
            }

            foreach (var path in Paths)
            {
                penNumbers.UnionWith(path.GetFillingPenNumbers(sequencePenNumbers));
            }

            return penNumbers;
        }

        public override bool IsEmpty() => !Paths.Any();

        /// <summary>
        /// The total adds each path's transformed length and the jump between consecutive paths,
        /// measured from the previous EndPoint to the next Location. For example, a path ending at
        /// (0,0,0) followed by one starting at (3,4,0) adds 5 for the gap.
        /// </summary>
        public override double GetTransformedLength(dmat4 transformation)
        {
            var length = 0.0;
            for (var i = 0; i < Paths.Count; ++i)
            {
                var path = Paths[i];
                if (i != 0) length += (path.Location - Paths[i - 1].EndPoint).Length;
                length += path.GetTransformedLength(transformation);
            }
            return length;
        }

        public override void Dispose() => DoDispose(false, false);

        /// <summary>
        /// Each path is unsubscribed and disposed with the same preserve flags before the list is
        /// cleared and the base state is released.
        /// </summary>
        protected internal override void DoDispose(bool preserveSharedProfile, bool preserveFillings)
        {
            lock (Paths)
            {
                foreach (var path in Paths)
                {
                    path.VectorGraphicElementChanged -= OnVectorGraphicElementChanged;
                    path.PenNumberChanged -= OnPenNumberChanged;
                    path.DoDispose(preserveSharedProfile, preserveFillings);
                }
                InternalPaths.Clear();
                base.DoDispose(preserveSharedProfile, preserveFillings); 
            }
        }

        /// <summary>
        /// Unsubscribes and clears the paths without disposing them, then releases the base state
        /// while keeping the shared profile.
        /// </summary>
        internal void DisposeWrapper()
        {
            foreach (var path in Paths)
            {
                path.VectorGraphicElementChanged -= OnVectorGraphicElementChanged;
                path.PenNumberChanged -= OnPenNumberChanged;
            }
            InternalPaths.Clear();
            base.DoDispose(true, false);
        }

        /// <summary>
        /// The pen passed down is the layer's own PenNumber, or the default when that is unset.
        /// When recursive, each path is reversed first, and then the order of the paths is
        /// reversed.
        /// </summary>
        protected override void DoReverseOrder(int defaultPenNumber, bool recursive = true)
        {
            if (!Paths.Any()) return;

            var penNumber = PenNumber ?? defaultPenNumber;
            if (recursive)
            {
                foreach (var path in Paths)
                {
                    path.ReverseOrder(penNumber, true);
                }
            }
            InternalPaths.Reverse();
        }

        protected override void DoTransform(dmat4 transformation)
        {
            foreach (var path in Paths)
            {
                path.Transform(transformation);
            }
        }

        /// <summary>
        /// The cast throws if the source is not a layer. Each source path is copied into a new
        /// factory path, and the new path is non-jump exactly when the source has no jump. Copies
        /// are added through InsertPath, so they get this layer's handlers and shared profile.
        /// </summary>
        protected override void DoCopyFrom(BaseVectorGraphicElement source) => WrapProcess(() =>
        {
            var layerSource = (VectorGraphicLayer)source;

            Label = layerSource.Label;

            InternalPaths.Clear();
            // The flag is read before copying and written back afterwards, so it ends with the
            // value it had when the copy began.
            var suspendChanged = SharedProfile.SuspendVectorGraphicElementChanged;
            foreach (var path in layerSource.Paths)
            {
                var sourcePath = (VectorGraphicPath)PathFactory(!path.HasJump).CopyFrom(path);
                InsertPath(InternalPaths.Count, sourcePath);
            }

            VectorGraphicElementMarkerProfile.CopyFrom(layerSource.VectorGraphicElementMarkerProfile);
            SharedProfile.SuspendVectorGraphicElementChanged = suspendChanged;

            OnVectorGraphicElementChanged(CommandListType.Contour);
        });

        /// <summary>
        /// The null check covers calls made before InternalPaths has been assigned.
        /// </summary>
        protected override void UpdateSharedProfile()
        {
            if (InternalPaths != null)
            {
                foreach (var path in InternalPaths)
                {
                    path.SharedProfile = SharedProfile;
                }
            }
        }

        /// <summary>
        /// Returns the first position that compares equal with ==, or -1 when no path matches.
        /// </summary>
        public int GetPathIndex(VectorGraphicPath path)
        {
            for (var i = 0; i < Paths.Count; ++i)
            {
                if (Paths[i] == path) return i;
            }
            return -1;
        }

        public override Cuboid GetBoundingBox(dmat4 transformation)
        {
            return VectorGraphicRenderer.GetBoundingBox(transformation, InternalPaths);
        }

        public override long GetPointCount()
        {
            // Counts are summed as long, starting from 0, so an empty layer yields 0.
            var count =  Paths.Aggregate(0L, (current, path) => current + path.GetPointCount());
            return count;
        }

        public override string ToString()
        {
            return $"{Label}, {Paths.Count}, {FillingManager.SequenceFillings.Count}";
        }
    }

    /// <summary>
    /// Groups layer wrappers under an execution count that defaults to 1.
    /// </summary>
    public class VectorGraphicLayersWrapper
    {
        #region public properties

        public IList<VectorGraphicLayerWrapper> LayerWrappers { get; }

        public int Executions { get; set; }

        #endregion

        public VectorGraphicLayersWrapper()
        {
            LayerWrappers = new List<VectorGraphicLayerWrapper>();
            Executions = 1;
        }

        /// <summary>
        /// The whole list of layers is repeated Executions times, and each layer is repeated by its
        /// own Executions. A negative count is treated as 1, while 0 yields nothing. For example,
        /// outer Executions 2 and one layer with Executions 3 and two paths give 12 entries. A null
        /// isFilling keeps every path; otherwise only paths whose IsFilling matches are kept.
        /// </summary>
        public IList<VectorGraphicPathWrapper> GetFlattenedPaths(bool? isFilling = null)
        {
            var flattened = new List<VectorGraphicPathWrapper>();

            var layersExes = Executions < 0 ? 1 : Executions;
            for (var i = 0; i < layersExes; ++i)
            {
                foreach (var layerWrapper in LayerWrappers)
                {
                    var executions = layerWrapper.Executions < 0 ? 1 : layerWrapper.Executions;
                    for (var j = 0; j < executions; ++j)
                    {
                        if (isFilling != null)
                        {
                            flattened.AddRange(layerWrapper.PathWrappers.Where(x => x.IsFilling == isFilling));
                        }
                        else
                        {
                            flattened.AddRange(layerWrapper.PathWrappers);
                        }
                    }
                }
            }

            return flattened;
        }

        public override string ToString()
        {
            return $"{Executions}, {LayerWrappers.Count}";
        }
    }

    /// <summary>
    /// Holds one layer's path wrappers and how often they are repeated when flattened, 1 by
    /// default.
    /// </summary>
    public class VectorGraphicLayerWrapper
    {
        #region public properties

        public IList<VectorGraphicPathWrapper> PathWrappers { get; }

        public int Executions { get; set; }

        #endregion

        public VectorGraphicLayerWrapper()
        {
            PathWrappers = new List<VectorGraphicPathWrapper>();

            Executions = 1;
        }

        public override string ToString()
        {
            return $"{Executions}, {PathWrappers.Count}";
        }
    }
}

/*
 * Rewrites vector graphic layers and paths in place, changing the order, direction, grouping and
 * geometry of their commands. OptimizeVectors is the entry point. It first merges or regroups
 * whole layers, then runs the per-layer passes chosen by OptimizationSettings in a fixed order, so
 * each pass sees the result of the ones before it. Most path-level methods walk a path's command
 * list by index and replace, merge or remove commands as they go, moving the index to match each
 * change; the layer-level overloads apply them to every path. The sorting passes reorder paths so
 * each starts near the previous end and reverse paths through InvertOrientation, while Segment and
 * SegmentByTime cut layers with planes through VectorGraphicElementTiler, the latter sizing each
 * slice by root finding on its estimated execution time. New layers, paths and commands come from
 * the three factories resolved in the constructor.
 */
namespace OBNELIN.Marker.VectorGraphicElement
{
    using GlmSharp;
    using MathNet.Numerics.Providers.LinearAlgebra;
    using MathNet.Numerics.RootFinding;
    using OBNELIN.Marker.Common;
    using OBNELIN.Marker.Configuration;
    using OBNELIN.Marker.DependencyFactory;
    using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
    using OBNELIN.Shared;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Runtime;
    using System.Runtime.CompilerServices;
    using System.Security.Permissions;
    using System.Threading;

    /// <summary>
    /// Holds no state besides the three factories and two constants, so one instance can serve
    /// repeated calls; the methods change the layer, path or list they are given rather than
    /// returning changed copies.
    /// </summary>
    public class VectorGraphicOptimizer
    {
        /// <summary>
        /// Creates empty layers: a scratch layer in Segment and SegmentByTime, and one layer per
        /// pen in GroupPathsByPen.
        /// </summary>
        private Func<VectorGraphicLayer> _layerFactory;
        /// <summary>
        /// Creates paths; OptimizeOrientationFilling calls it with false to get a scratch path that
        /// receives a copy of each layer path.
        /// </summary>
        private Func<bool,VectorGraphicPath> _pathFactory;
        /// <summary>
        /// Creates a command of the requested type; callers cast the result, as
        /// ReplaceStraightCurvesByLines and ReplaceAllByDrills do for polylines.
        /// </summary>
        private Func<Type,BaseMetafileCommand> _metafileCommandFactory;

        /// <summary>
        /// Slack for floating-point comparisons: Segment keeps paths up to range + _delta wide and
        /// cuts while start &lt; end + _delta, and ReplaceAllByDrills uses it when testing a
        /// command's remaining length against the spacing.
        /// </summary>
        private const double _delta = 0.000001;

        /// <summary>
        /// Gates the Debug.WriteLineIf traces in SegmentByTime; while it is false they write
        /// nothing.
        /// </summary>
        private const bool _printDebug = false;

        public VectorGraphicOptimizer()
        {
            // Must run before any method that builds layers, paths or commands, since those call
            // the factories filled in here.
            this.InjectDependencies();
        }

        /// <summary>
        /// Resolves each factory once through InstanceResolver; the resolved delegates are then
        /// reused for every object the class creates.
        /// </summary>
        private void InjectDependencies()
        {
            this._layerFactory = InstanceResolver.Create<Func<VectorGraphicLayer>>();
            this._pathFactory = InstanceResolver.Create<Func<bool,VectorGraphicPath>>();
            this._metafileCommandFactory = InstanceResolver.Create<Func<Type,BaseMetafileCommand>>();
        }

        /// <summary>
        /// Uses CleanUpLayer, which removes merged or regrouped layers from the list and disposes
        /// them, and a new PenSet for the execution-time estimates in SegmentByTime.
        /// </summary>
        public void OptimizeVectors(IList<VectorGraphicLayer> layers, OptimizationSettings optimizationSettings, dmat4 transformation, double motfAngle = 0, int defaultPenNumber = 1, CancellationToken? cancellationToken = null) => this.OptimizeVectors(layers, optimizationSettings, transformation, CleanUpLayer, motfAngle, defaultPenNumber, new PenSet(), cancellationToken);
        /// <summary>
        /// Same as the overload above, except that the caller supplies the PenSet that
        /// SegmentByTime uses when estimating execution times.
        /// </summary>
        public void OptimizeVectors(IList<VectorGraphicLayer> layers, OptimizationSettings optimizationSettings, dmat4 transformation, double motfAngle, int defaultPenNumber, PenSet penSet, CancellationToken? cancellationToken = null) => this.OptimizeVectors(layers, optimizationSettings, transformation, CleanUpLayer, motfAngle, defaultPenNumber, penSet, cancellationToken);
        /// <summary>
        /// The cleanup delegate decides what happens to layers emptied by JoinLayers and
        /// GroupPathsByPen; CleanUpLayer removes and disposes them. The list-level steps run first
        /// so that the per-layer loop below iterates over the merged or regrouped layers. A sort
        /// direction from the settings overrides motfAngle in every direction-dependent pass.
        /// </summary>
        internal void OptimizeVectors(IList<VectorGraphicLayer> layers, OptimizationSettings optimizationSettings, dmat4 transformation, Action<IList<VectorGraphicLayer>,VectorGraphicLayer> cleanUpLayerDelegate, double motfAngle, int defaultPenNumber, PenSet penSet, CancellationToken? cancellationToken = null)
        {
            // With byName false, every marking layer is merged into the first marking layer and
            // every other layer into the first contour layer, as decided by ShouldMark.
            if(optimizationSettings.JoinLayers)
                this.JoinLayers(layers, false, cleanUpLayerDelegate);

            // Replaces the layers by one new layer per pen number; it runs after the join, so
            // paths from merged layers are regrouped too.
            if(optimizationSettings.GroupPathsByPen)
                this.GroupPathsByPen(layers, cleanUpLayerDelegate);

            // The list itself is not changed inside this loop; each pass below modifies only the
            // current layer and its paths.
            foreach(var currentLayer in layers)
            {
                // The layer's own pen wins and defaultPenNumber is used only when the layer has
                // none; the result is the fallback pen for paths without their own in the sorting
                // passes.
                int penNumber = currentLayer.PenNumber ?? defaultPenNumber;
                // Joins neighbours in the layer's incoming path order, before any sorting; a null
                // path list lets every adjacent pair qualify.
                if(optimizationSettings.JoinTouchingPaths) this.JoinTouchingPaths(currentLayer, null, optimizationSettings.TolerancesLocation);
                // Skipped when SegmentByTime is on, because SegmentByTime sorts each time slice
                // itself when MinimizeJumpLength is set, passing the same tolerance and pen.
                if(optimizationSettings.Sort.MinimizeJumpLength && !optimizationSettings.Sort.SegmentByTime) this.SortVectorsMinJump(currentLayer, optimizationSettings.Sort.TolerancesSort, penNumber, null, optimizationSettings.Sort.RemoveEmptyPaths);
                // Segment and SegmentByTime are not exclusive: with both flags set, the layer is
                // first cut into fixed-width strips and then cut again by time.
                if(optimizationSettings.Sort.Segment) this.Segment(currentLayer, transformation, optimizationSettings.Sort.SortDirection ?? motfAngle, optimizationSettings.Sort.MaxWidth);
                // Receives the direction sort as a flag instead of running it here, which is why
                // the plain direction sort sits in the else branch: with SegmentByTime on, the
                // direction sort is applied to each slice rather than to the whole layer.
                if(optimizationSettings.Sort.SegmentByTime) this.SegmentByTime(currentLayer, 
                    transformation, 
                    optimizationSettings.Sort.SortDirection ?? motfAngle, 
                    optimizationSettings.Sort.SegmentTimeInSeconds, 
                    optimizationSettings.Sort.MaxWidth,
                    optimizationSettings.Sort.ByDirection,
					optimizationSettings.Sort.SortRange,
                    optimizationSettings.Sort.MinimizeJumpLength,
					optimizationSettings.Sort.TolerancesSort,
					penSet, 
					penNumber,
                    cancellationToken);
				else if(optimizationSettings.Sort.ByDirection) this.SortVectorsByDirection(currentLayer, transformation, optimizationSettings.Sort.SortDirection ?? motfAngle, optimizationSettings.Sort.SortRange);

				// The remaining passes run in this fixed order: paths are closed and gaps joined
				// before orientation is fixed, duplicates and straight points are removed before
				// curves are simplified, and straight lines and arcs are joined last.
				if (optimizationSettings.ClosePaths) this.ClosePaths(currentLayer);
				if(optimizationSettings.CloseGaps) this.CloseGaps(currentLayer, optimizationSettings.TolerancesLocation);
				// Runs after ClosePaths and CloseGaps, so the nesting test sees paths that may
				// have just been closed or joined.
				if(optimizationSettings.ChangeOrientation) this.OptimizeOrientationFilling(currentLayer);
				if(optimizationSettings.ForceZCoordinatesToZero) this.SetZCoordsToZero(currentLayer);
				if(optimizationSettings.RemoveDrills) this.RemoveDrills(currentLayer);
				// The location tolerance serves both to collapse loops inside polylines and to
				// decide whether two whole paths are equal.
				if(optimizationSettings.RemoveDuplicates) this.RemoveDuplicates(currentLayer, optimizationSettings.TolerancesLocation);
				if(optimizationSettings.RemoveStraightPoints) this.RemoveStraightPoints(currentLayer, optimizationSettings.TolerancesCollinearityDistance);
				if(optimizationSettings.ReplaceStraightCurvesByLines) this.ReplaceStraightCurvesByLines(currentLayer, optimizationSettings.TolerancesCollinearityDistance);
				// Despite the setting's name, only circular arcs are converted here; elliptical
				// arcs are left as they are.
				if(optimizationSettings.ReplaceArcsByCubicCurves) this.ReplaceCircularArcsByCubicCurves(currentLayer);
				// Replaces every path of the layer by single-point drill paths, using
				// LaserOnMode.Pulse when UsePulses is set and LaserOnMode.Time otherwise. After it
				// runs the layer holds only drill paths, so the two joining passes below find no
				// lines or arcs to merge.
				if(optimizationSettings.ReplaceByDrills) this.ReplaceAllByDrills(currentLayer, 
																									transformation, 
																									optimizationSettings.ReplaceByDrillSettings.Spacing, 
																									optimizationSettings.ReplaceByDrillSettings.ForceCorners, 
																									optimizationSettings.ReplaceByDrillSettings.UsePulses ? LaserOnMode.Pulse : LaserOnMode.Time, 
																									optimizationSettings.ReplaceByDrillSettings.Pulses, 
																									optimizationSettings.ReplaceByDrillSettings.Time);
				// Merges collinear single-segment polylines within each path and then between
				// neighbouring paths.
				if(optimizationSettings.ConcatenateStraightLines) this.JoinStraightLines(currentLayer, optimizationSettings.TolerancesCollinearityDistance);
				// Merges adjacent circular arcs inside each path when they share a centre and meet
				// within the location tolerance.
				if(optimizationSettings.ConcatenateSimilarArcs) this.JoinSimilarArcs(currentLayer, optimizationSettings.TolerancesLocation);
			}
		}
		/// <summary>
		/// Works on polyline copies so the layer's own commands are never discretised; only the
		/// final InvertOrientation call changes the layer. Polygon index i stays equal to path
		/// index i, which both the tree and InvertOrientation depend on.
		/// </summary>
		public void OptimizeOrientationFilling(VectorGraphicLayer layer)
		{
			// Convert the layer to a collection of list<dvec3>
			List<List<dvec3>> polygons = new List<List<dvec3>>();

			//discretize all paths to a list of lines
			foreach(var path in layer.Paths)
			{
				// A fresh scratch path per layer path; the copy, not the original, is flattened
				// below.
				VectorGraphicPath pathCopy = this._pathFactory(false);
				pathCopy.CopyFrom(path);
				// 500 points and collinearity distance 100 match the defaults of
				// ReplaceAllCommandsByPolylines.
				this.ReplaceAllCommandsByPolylines(pathCopy, 500, 100);
				// A polygon begins with the path's start point, because polyline commands list
				// only the points after their start.
				List<dvec3> current = new List<dvec3>() { path.Location };
				// Commands that CreatePolyline could not convert stay unchanged in the copy and
				// are skipped by OfType, so they add no points.
				current.AddRange(pathCopy.Commands.OfType<PolyLineMetafileCommand>().SelectMany(x => x.Points));
				polygons.Add(current);
			}

			// Enclose all in a big rectangle
			double sizeOfMarkingField = 1000000;
			// The square, 2,000,000 units on a side around the origin and closed by repeating its
			// first corner, is appended last so it becomes the root without shifting the indices
			// of the real paths.
			polygons.Add(new List<dvec3>() 
			{
				new dvec3(-sizeOfMarkingField, -sizeOfMarkingField, 0), 
				new dvec3(sizeOfMarkingField, -sizeOfMarkingField, 0), 
				new dvec3(sizeOfMarkingField, sizeOfMarkingField, 0), 
				new dvec3(-sizeOfMarkingField, sizeOfMarkingField, 0), 
				new dvec3(-sizeOfMarkingField, -sizeOfMarkingField, 0)
			});
			int root = polygons.Count - 1;

			// build tree depending on the included polygons
			VectorTreeNode baseNode = new(root, polygons);
			// Stops before the root index, so only real path indices are inserted under the
			// square.
			for (int i = 0; i < polygons.Count - 1; i++) 
				baseNode.AddNode(i);

			// For each polygon, check its level inside in its parents tree to decide if it shall be outer or inner!
			// The root shall be always the renderable layer layer!
			// A child shall be an inner if the parent is an inner! -> Invert orientation
			HashSet<int> toInvert = new();
			// Starts with false for the root square; the collected indices are path indices,
			// because polygons were built in layer order.
			baseNode.GetPolygonsToInvert(false, toInvert);

			this.InvertOrientation(layer, toInvert);
		}

        /// <summary>
        /// Indices refer to the layer's current path order, so paths must not be reordered between
        /// collecting them and calling this. Each listed path is reversed once; the pen passed
        /// along falls back from the path to the layer and then to 1.
        /// </summary>
        private void InvertOrientation(VectorGraphicLayer layer, HashSet<int> toInvert)
        {
            foreach(var index in toInvert)
            {
                var path = layer.Paths[index];
                path.ReverseOrder(path.PenNumber ?? layer.PenNumber ?? 1, true);
            }
        }

        /// <summary>
        /// Works in three stages. First it chains paths whose ends meet within tolerance into
        /// groups, reversing single paths or whole groups where a chain only continues backwards.
        /// Then it rebuilds the layer in group order, merging a path into the previous one when it
        /// starts where that one ends. Finally it picks a start far from the centre of all end
        /// points, orders the rest greedily by nearest end, reversing where the end is nearer, and
        /// removes repeated pen commands.
        /// </summary>
        public void SortVectorsMinJump(VectorGraphicLayer layer, double tolerance = 1, int defaultPenNumber = 1, int? startIndex = null, bool removeEmptyPaths = false)
        {
            if(!layer.Paths.Any()) return;

            // Indices of paths to reverse in the first stage; membership is toggled when a whole
            // group is turned round, so a path reversed twice ends up unreversed.
            var toInvert = new HashSet<int>();
            // Distances are compared squared throughout, so the tolerance is squared once:
            // tolerance 1 gives 1, tolerance 0.5 gives 0.25.
            var tolSqr = tolerance * tolerance;
            var currentGroup = new List<int>();
            // Ordered list of groups; each lists path indices in travel order, and the first group
            // begins with the chosen start path.
            var pathGroups = new List<List<int>>() { currentGroup };
            // Marks paths already placed, so each path joins exactly one group.
            var pathsProcessed = new HashSet<int>();

            // Start and end points are captured before any reversal; every distance test of the
            // first stage uses these original points.
            var (starts, ends) = (new List<dvec3>(), new List<dvec3>());
            var pathCount = layer.Paths.Count;
            bool doInvert = false;

            foreach(var p in layer.Paths)
            {
                starts.Add (p.Location);
                ends.Add (p.EndPoint);
            }
            // Counts, per candidate start path, the other path ends lying near its start point;
            // filled only when no start index is given.
            var lonelyPoints = new int[starts.Count];
            // Below 5000 paths all pairwise distances are precomputed. The table holds n·n·2 pairs
            // of doubles, so at 4999 paths it has about 50 million pairs, roughly 800 MB; at 5000
            // or more, GetDistanceValues computes each distance on demand.
            var doCache = pathCount < 5000;
            var distances = doCache ? new (double, double)[pathCount, pathCount, 2] : null;
            if(doCache)
            {
                // Entry [i, j, 0] pairs |start i − start j|² with |start i − end j|², and entry
                // [i, j, 1] pairs |end i − start j|² with |end i − end j|².
                for(int i = 0; i < pathCount; i++)
                {
                    for(int j = 0; j < pathCount; j++)
                    {
                        // A path compared with itself gets 0 for the point it stands at and
                        // MaxValue for its other end; the main loop never reads these, since
                        // processed paths, including the current one, are skipped as candidates.
                        if(i == j)
                        {
                            distances[i, j, 0] = (0.0, Double.MaxValue);
                            distances[i, j, 1] = (Double.MaxValue, 0.0);
                        }
                        else
                        {
                            var dStartStart = (starts[i] - starts[j]).LengthSqr;
                            var dStartEnd = (starts[i] - ends[j]).LengthSqr;
                            distances[i, j, 0] = (dStartStart, dStartEnd);
                            dStartStart = (ends[i] - starts[j]).LengthSqr;
                            dStartEnd = (ends[i] - ends[j]).LengthSqr;
                            distances[i, j, 1] = (dStartStart, dStartEnd);
                        }
                    }
                }
            }

            (double dStartStart, double dStartEnd) GetDistanceValues(int source, int target, int index)
            {
                // Returns the same pairs as the table, from the cache or computed on demand, so
                // both branches give identical results.
                if(doCache)
                    return distances[source, target, index];

                else if(source == target)
                    return index == 0 ? (0.0, Double.MaxValue) : (Double.MaxValue, 0.0);

                else
                {
                    if(index == 0)
                    {
                        var dStartStart = (starts[source] - starts[target]).LengthSqr;
                        var dStartEnd = (starts[source] - ends[target]).LengthSqr;
                        return (dStartStart, dStartEnd);
                    }
                    else
                    {
                        var dStartStart = (ends[source] - starts[target]).LengthSqr;
                        var dStartEnd = (ends[source] - ends[target]).LengthSqr;
                        return (dStartStart, dStartEnd);
                    }
                    
                }
            }

            // Without a given start, the first path with a positive, even number of neighbouring
            // ends at its start point is chosen; if none qualifies, path 0 is the start.
            if(!startIndex.HasValue)
            {
                startIndex = 0;
                for(int i00 = 0; i00 < starts.Count; i00++)
                {
                    for(int i01 = i00 + 1; i01 < starts.Count; i01++)
                    {
                        // Only later paths are checked here, counting starts of path i01 within
                        // tolerance of i00's start and closer to it than i01's end.
                        var (dStartStart, dStartEnd) = GetDistanceValues(i00, i01, 0);
                        if(dStartStart < tolSqr && dStartStart < dStartEnd) lonelyPoints[i00] += 1;
                    }
                    // This loop checks every other path; since slot 0 is measured from i00's
                    // start, the two values are start-to-start and start-to-end, and it counts
                    // ends of other paths near i00's start that lie nearer than their starts.
                    for(int i01 = 0; i01 < ends.Count; i01++)
                    {
                        if(i00 == i01) continue;
                        
                        var (dEndStart, dEndEnd) = GetDistanceValues(i00, i01, 0);
                        if(dEndEnd < tolSqr && dEndEnd < dEndStart) lonelyPoints[i00] += 1;
                    }
                    // Example: two other path ends touching this start give 2, so the path is
                    // taken; a single touching end gives 1 and the search goes on.
                    if(lonelyPoints[i00] > 0 && lonelyPoints[i00] % 2 == 0)
                    {
                        startIndex = i00;
                        break;
                    }
                }
            }

            // isStart false means the walk stands at the end of the path, so the start path is
            // taken in its own direction.
            var current = (index: startIndex.Value, isStart: false);
            pathsProcessed.Add(startIndex.Value);
            currentGroup.Add(current.index);

            // i advances only past processed paths; each pass of the body either appends one path
            // to the current group, switches to searching backwards from the group's first path,
            // or opens a new group with path i.
            for(int i = 0; i < layer.Paths.Count;)
            {
                if(pathsProcessed.Contains(i))
                {
                    i++;
                }
                else
                {
                    // After a failed forward search, the next search starts from the start point
                    // of the group's first path, to see whether the chain can be extended at its
                    // other end.
                    if(doInvert)
                    {
                        var groupStartIndex = currentGroup.Any() ? currentGroup.First() : startIndex.Value;
                        current = (groupStartIndex, true);
                    }
                    double minDis = Double.MaxValue;
                    var nextIndex = (0, true);
                    // slot selects whether distances are measured from the current path's start (slot
                    // 0) or its end (slot 1).
                    int slot = current.isStart ? 0 : 1;
                    for(int i2 = 0; i2 < layer.Paths.Count; i2++)
                    {
                        // Only unplaced paths are candidates, which also keeps the current path
                        // from matching itself.
                        if(pathsProcessed.Contains(i2)) continue;
                        
                        // Both the candidate's start and its end are tried; on a tie the start
                        // wins, because the end must be strictly nearer.
                        var (dStartStart, dStartEnd) = GetDistanceValues(current.index, i2, slot);
                        if(dStartStart < minDis)
                        {
                            minDis = dStartStart;
                            nextIndex = (i2, true);
                        }
                        if(dStartEnd < minDis)
                        {
                            minDis = dStartEnd;
                            nextIndex = (i2, false);
                        }
                    }
                    // The strict comparison means a neighbour at exactly the tolerance distance
                    // does not connect.
                    if(minDis < tolSqr)
                    {
                        var nIndex = nextIndex.Item1;
                        // The nearest point is the candidate's start, so the candidate keeps its
                        // direction and the walk moves on to its end.
                        if(nextIndex.Item2)
                        {
                            // A backward extension turns the group round: its order is reversed
                            // and each member's reversal flag flips, so the group now ends where
                            // it used to start and continues into the new path.
                            if(doInvert)
                            {
                                currentGroup.Reverse();
                                foreach(var index in currentGroup)
                                {
                                    if(toInvert.Contains(index)) toInvert.Remove(index);
                                    else toInvert.Add(index);
                                }
                            }
                            doInvert = false;
                            currentGroup.Add(nIndex);
                            current = (nIndex, false);
                            pathsProcessed.Add(nIndex);
                            // Advances i when the placed path is the one it points at, so the
                            // outer loop moves straight on.
                            if(nIndex == i) i++;
                        }
                        else
                        {
                            if(doInvert)
                            {
                                currentGroup.Reverse();
                                foreach (var index in currentGroup)
                                {
                                    if (toInvert.Contains(index)) toInvert.Remove(index);
                                    else toInvert.Add(index);
                                }
                            }
                            doInvert = false;
                            currentGroup.Add(nIndex);
                            // The candidate is entered at its end, so it is marked for reversal
                            // and the walk continues from its original start, which becomes its
                            // end once it is reversed.
                            toInvert.Add(nIndex);
                            current = (nIndex, true);
                            pathsProcessed.Add(nIndex);
                            if(nIndex == i) i++;
                        }
                    }
                    else
                    {
                        // The first failure only arms the backward search; a second consecutive
                        // failure, this time from the group's start, closes the group.
                        if(!doInvert) doInvert = true;
                        else
                        {
                            doInvert = false;
                            // A new group opens with the lowest unplaced path, taken in its own
                            // direction.
                            currentGroup = new List<int>() { i };
                            pathGroups.Add(currentGroup);
                            current = (i, false);
                            pathsProcessed.Add(i);
                        }
                    }
                }
            }

            // First-stage reversals are applied before paths move, while layer indices still match
            // the ones collected.
            this.InvertOrientation(layer, toInvert);

            var paths = layer.Paths.ToList();
            // The paths are held in the local list and put back below in group order.
            layer.ClearPaths(false);

            dvec3? lastEndPoint = null;
            int currentPenNumber = defaultPenNumber;
            foreach (var group in pathGroups)
            {
                foreach (var index in group)
                {
                    var path = paths[index];
                    // A path whose start, after reversal, lies within tolerance of the previous
                    // path's end is merged into the previous layer path instead of being inserted;
                    // this test also spans group boundaries.
                    var twist = lastEndPoint.HasValue && (path.Location - lastEndPoint.Value).LengthSqr < tolSqr;
                    lastEndPoint = path.EndPoint;
                    if (twist)
                    {
                        var layerPath = layer.Paths.Last();
                        var pathPenNumber = path.PenNumber ?? defaultPenNumber;
                        // When the merged path's pen differs from the pen in force at the end of
                        // the previous path, a pen change is inserted before its commands are
                        // copied.
                        if(currentPenNumber != pathPenNumber) layerPath.SetPen(pathPenNumber);
                        layerPath.CopyAndAppendMetafileCommands(path.Commands);
                        // Its commands now live in the previous path, so the merged path object
                        // itself is disposed.
                        path.Dispose();
                    }
                    else
                    {
                        layer.InsertPath(layer.Paths.Count, path);
                    }
                    var lastPath = layer.Paths.Last();
                    // The pen in force after this path is that of its last SetPen command, else
                    // the path's pen, else the default.
                    var lastSetPen = lastPath.Commands.LastOrDefault(x => x as SetPenMetafileCommand != null) as SetPenMetafileCommand;
                    currentPenNumber = lastSetPen?.PenNumber ?? lastPath.PenNumber ?? defaultPenNumber;
                }
            }

            // Merges layer paths that now meet exactly, drops near-zero-length commands and, when
            // asked, empty paths.
            this.RemoveEmptyVectors(layer, removeEmptyPaths);

            // Flip orientation to have less jumps
            if(layer.Paths.Count == 0) return;
            // The set is reused for the third stage, where indices are positions in the new order
            // rather than original indices.
            toInvert.Clear();
            var invert = false;
            // max and min start at the opposite extremes so the first path sets both; together
            // they bound all start and end points.
            var max = dvec3.MinValue;
            var min = dvec3.MaxValue;
            foreach (var path in layer.Paths)
            {
                max = dvec3.Max(path.EndPoint, max);
                max = dvec3.Max(path.Location, max);
                min = dvec3.Min(path.EndPoint, min);
                min = dvec3.Min(path.Location, min);
            }
            // The centre of that box; the final ordering starts from the end point farthest from
            // it.
            var orig = (max + min) / 2;
            // Running maximum of squared distance, seeded just above zero. A point replaces the
            // best only if it is more than 0.01% farther, so among near-equal distances the
            // earlier point is kept, and a start beats the end of the same path. Example: best
            // 4.0, candidate 4.0003 gives ratio 1.000075 and is ignored; 4.001 gives 1.00025 and
            // is taken.
            var tol = 0.0000000001;
            // A single path needs no search and keeps its direction.
            if(layer.Paths.Count == 1)
            {
                startIndex = 0;
            }
            else
            {
                for (var i = 0; i < layer.Paths.Count; i++)
                {
                    var distSqr = (layer.Paths[i].Location - orig).LengthSqr;
                    if (distSqr / tol > 1.0001)
                    {
                        tol = distSqr;
                        startIndex = i;
                        invert = false;
                    }
                    distSqr = (layer.Paths[i].EndPoint - orig).LengthSqr;
                    // A farthest end point means the path should be traversed from its end, so it
                    // is marked for reversal.
                    if (distSqr / tol > 1.0001)
                    {
                        tol = distSqr;
                        startIndex = i;
                        invert = true;
                    }
                }
            }

            // The start path is moved to position 0 next, so its reversal flag is recorded under
            // that position.
            if(invert) toInvert.Add(0);
            layer.MovePath(startIndex.Value, 0);
            // Reversals are not yet applied, so the far end of a path marked for reversal is its
            // Location.
            dvec3? lastEnd = invert ? layer.Paths[0].Location : layer.Paths[0].EndPoint;
            // Greedy nearest-neighbour ordering: each position takes whichever remaining path has
            // its start or end nearest to the last end, costing O(n²) distance checks in all.
            for(var position = 1; position < layer.Paths.Count; position++)
            {
                invert = false;
                var minIndex = 0;
                var minDist = Double.MaxValue;
                for (var i = position; i < layer.Paths.Count; i++)
                {
                    var dist = (layer.Paths[i].Location - lastEnd.Value).LengthSqr;
                    if (dist < minDist)
                    {
                        minIndex = i;
                        minDist = dist;
                        invert = false;
                    }
                    dist = (layer.Paths[i].EndPoint - lastEnd.Value).LengthSqr;
                    if (dist < minDist)
                    {
                        minIndex = i;
                        minDist = dist;
                        invert = true;
                    }
                }
                if(invert) toInvert.Add(position);
                // All positions not yet filled are searched again at the next step, so the order
                // of the remaining paths after the move does not matter.
                layer.MovePath(minIndex, position);
                lastEnd = invert ? layer.Paths[position].Location : layer.Paths[position].EndPoint;
            }

            // Applies the third-stage reversals by final position, then removes pen commands that
            // repeat the pen already in force.
            this.InvertOrientation(layer, toInvert);
            this.RemoveSuperfluousPens(layer);
        }

        /// <summary>
        /// Orders paths in bands across the rotated x axis, rising in y within even bands and
        /// falling within odd bands, then reverses each path whose end is nearer to the previous
        /// end than its start.
        /// </summary>
        public void SortVectorsByDirection(VectorGraphicLayer layer, dmat4 transformation, double angle, double range)
        {
            // Rotating by −angle turns the sort direction onto the x axis, so bands and
            // coordinates below are measured in that rotated frame.
            var rotMat = dmat4.RotateZ(-angle);
            var fullTransformation = rotMat * transformation;
            var boundingBox = layer.GetBoundingBox(fullTransformation);
            var origin = boundingBox.Origin.x;

            var pathEdgeMap = new Dictionary<VectorGraphicPath,lvec2>();
            foreach(var path in layer.Paths)
            {
                var pathBoundingBox = path.GetBoundingBox(fullTransformation);
                // Band index from the x of the path box's MaxMinMax relative to the layer box's
                // origin. Example: range 10, origin 0 and a value of 25 give band 2; a value of 15
                // gives band 1.
                long quotient = (int)Math.Floor((pathBoundingBox.MaxMinMax.x - origin) / range);
                // Paths sort by rising y in even bands and by falling y in odd bands, giving a
                // back-and-forth order: y values 3 and 7 sort 3, 7 in band 2 but 7, 3 in band 1.
                // The int cast truncates, so paths less than one unit apart in y may tie and then
                // keep their previous order, since OrderBy is stable.
                var xCoord = (quotient % 2 == 0 ? 1 : -1) * (int)pathBoundingBox.MaxMinMax.y;
                pathEdgeMap.Add(path, new lvec2(quotient, xCoord));
            }

            // Sorting into a separate list before the layer is cleared keeps the paths, which are
            // appended back in the new order.
            var orderedPaths = layer.Paths.OrderBy(x => pathEdgeMap[x].x).ThenBy(x => pathEdgeMap[x].y).ToList();
            layer.ClearPaths(false);
            dvec3 lastEndPoint = dvec3.Zero;

            for (int i = 0; i < orderedPaths.Count; i++)
            {
                VectorGraphicPath path = orderedPaths[i];
                // The first path keeps its direction; each later one is compared with the actual
                // end of the path before it, after any reversal of that path.
                if (i != 0)
                {
                    var dStart = (path.Location - lastEndPoint).LengthSqr;
                    var dEnd = (path.EndPoint - lastEndPoint).LengthSqr;

                    if (dEnd < dStart)
                    {
                        path.ReverseOrder(path.PenNumber ?? layer.PenNumber ?? 1, true);
                    }
                }
                lastEndPoint = path.EndPoint;
                layer.AppendPath(path);
            }
        }

        /// <summary>
        /// Cuts each path wider than range into strips of that width across the rotated x axis;
        /// narrower paths pass through whole. Strip boundaries start at each path's own left edge,
        /// not the layer's, and all pieces are appended to the layer in path order.
        /// </summary>
        public void Segment(VectorGraphicLayer layer, dmat4 transformation, double angle, double range)
        {
            var rotMat = dmat4.RotateZ(-angle);
            var fullTransformation = rotMat * transformation;
            var boundingBox = layer.GetBoundingBox(fullTransformation);

            // A layer that already fits into one strip is left unchanged.
            if(boundingBox.SizeX <= range) return;

            var tiler = new VectorGraphicElementTiler();
            var finalPaths = new List<VectorGraphicPath>();

            // Scratch layer holding one wide path at a time while it is cut.
            var remainingLayer = this._layerFactory();

            // Optimization 1
            for(int i = 0; i < layer.Paths.Count;)
            {
                var path = layer.Paths[i];
                var boundingBoxPath = path.GetBoundingBox(fullTransformation);
                // With range 10, a path exactly 10 wide is kept whole thanks to _delta, while one
                // 10.5 wide is cut.
                if(boundingBoxPath.SizeX < range + _delta)
                {
                    finalPaths.Add(path);
					i++;
					continue;
                }
                remainingLayer.ClearPaths(false);
                remainingLayer.AppendPath(path);

                // The first cut lies one strip width right of the path's left edge. Example: a
                // path from x 0 to 25 with range 10 is cut at 10 and 20; the next start, 30, lies
                // past 25 and ends the loop, and the piece from 20 to 25 is added after it.
                double start = boundingBoxPath.Origin.x + range;
                double end = boundingBoxPath.Origin.x + boundingBoxPath.SizeX;
                IList<VectorGraphicLayer> currentLayers = new List<VectorGraphicLayer>() { remainingLayer };
                
                while(start < end +  _delta)
                {
                    var vec1 = new dvec3(start, 0, 0);
                    var vec2 = new dvec3(start, 1000, 0);
                    // The third point's z offset is −1000 when the transformation's determinant is
                    // positive and +1000 otherwise, so a mirroring transformation gets the
                    // opposite offset; the three points span the plane x = start.
                    var mulByDeterminant = transformation.Determinant > 0 ? -1 : 1;
                    var vec3 = new dvec3(start, 0, mulByDeterminant * 1000);
                    tiler.GeneratePlanes(vec1, vec2, vec3, fullTransformation, 0, 0);
                    (var active, var remaining) = tiler.SplitLayers(currentLayers, true);
                    finalPaths.AddRange(active.SelectMany(l => l.Paths));
                    currentLayers = remaining;
                    if(remaining == null) break;
                    start += range;
                }

                // Whatever remains after the last cut becomes the path's final piece.
                if(currentLayers != null) finalPaths.AddRange(currentLayers.SelectMany(l => l.Paths));
				i++;
            }

            // The original paths are cleared and replaced by the collected pieces, in the order
            // they were produced.
            layer.ClearPaths(false);

            foreach(var path in finalPaths)
                layer.AppendPath(path);
        }
        /// <summary>
        /// Cuts the layer across the rotated x axis into consecutive slices whose estimated
        /// execution time is close to timeInSeconds. Each slice width is found by root finding on
        /// slice time minus target; each slice may be sorted before it is timed, and the first path
        /// of every slice is flagged with IsMotfResetJump. A layer that already fits in the time is
        /// left uncut.
        /// </summary>
        public void SegmentByTime(VectorGraphicLayer layer, dmat4 transformation, double angle, double timeInSeconds, double maxWidth, bool sortByDirection, double sortRange, bool sortMinJump, double minJumpTolerance, PenSet penSet, int defaultPenNumber = 1, CancellationToken? cancellationToken = null)
        {
            var rotMat = dmat4.RotateZ(-angle);
            // A frame turned one degree further, used as a fallback cutting direction when the
            // time at the found root still misses the target.
            var rotMat2 = dmat4.RotateZ(-angle - 1 * MathNet.Numerics.Constants.Degree);
            var fullTransformation = rotMat * transformation;
            var fullTransformation2 = rotMat2 * transformation;
            var combindedActive = fullTransformation;

            // Timed with the unrotated transformation, like every time estimate in this method;
            // the rotation only positions the cutting planes.
            var fullExecTime = this.GetExecutionTime(layer.Paths, layer.PenNumber ?? defaultPenNumber, penSet, transformation);
            // The target in milliseconds with a 1% tolerance. Example: 2 seconds gives 2000 ms and
            // 20 ms, so a layer of up to 2020 ms is not cut.
            var time = timeInSeconds * 1000;
            var timeTolerance = time * 0.01;

			if (fullExecTime.TotalMilliseconds <= time + timeTolerance)
            {
                // Even an uncut layer gets the flag on its first path.
                if(layer.Paths.Any()) layer.Paths[0].IsMotfResetJump = true;
                return;
			}
            
            var tiler = new VectorGraphicElementTiler();
            var paths = new List<VectorGraphicPath>();

            var mergedLayer = this._layerFactory();

            // Box and origin are in the rotated frame; origin.x marks where the next slice starts
            // and advances by each slice width.
            var boundingBox = layer.GetBoundingBox(fullTransformation);
            var origin = boundingBox.Origin;

            // start optimization with 1 micrometer tolerance
            double regionStep = boundingBox.Size.x - 1;
            int iterations = 0;

            // The part still to be sliced: the layer itself at first, then each split's remainder.
            VectorGraphicLayer remainingLayer = layer;
            TimeSpan? lastExecTime = fullExecTime;
            int segmentCount = 1;
            
            (IList<VectorGraphicLayer>, IList<VectorGraphicLayer>) splitLayers = default;
            // splitLayers and splitTime are overwritten by every FuncToOptimize call, so they
            // always describe the last width evaluated; the code below re-evaluates at the chosen
            // width before using them.
            TimeSpan splitTime = default(TimeSpan);
            // Slicing stops once no more than one unit of width is left.
            double stepFloor = 1;
            int sangle = 0;
            var dif = new List<double>();
            double t = 0;
            while(regionStep > stepFloor)
            {
                Debug.WriteLineIf(_printDebug, $"Segment #{sangle}, start {origin.x}");
                Debug.WriteLineIf(_printDebug, "-----------");
                combindedActive = fullTransformation;
                
                // No slice is wider than maxWidth, even when its time would allow it.
                var stepIn = Math.Min(regionStep, maxWidth);
                double result;

                // Time excess if the whole allowed width became one slice; zero or below means
                // that width fits and is taken as is.
                t = FuncToOptimize(stepIn);
                if(t <= 0) 
                {
                    result = stepIn;
                }
                else
                {
                    // Brent searches between 0 and stepIn for the width whose slice time equals
                    // the target, with timeTolerance as accuracy and at most 50 iterations.
                    if(Brent.TryFindRoot(FuncToOptimize, 0, stepIn, timeTolerance, 50, out result))
                        Debug.WriteLineIf(_printDebug, $"found: {result}");
                    else Debug.WriteLineIf(_printDebug, $"not found");
                     
                    // Evaluating again at the found width both measures the miss and leaves
                    // splitLayers holding the split at that width, which is what gets appended
                    // below.
                    t = Math.Abs(FuncToOptimize(result));
                
                    if(Math.Abs(t) > timeTolerance)
                    {
                        Debug.WriteLineIf(_printDebug, $"not continuous");
                        // Retries with the cutting plane tilted one more degree; the rest of this
                        // slice's evaluations also use that direction, since combindedActive is
                        // reset only at the top of the loop.
                        combindedActive = fullTransformation2;
                        if(!Brent.TryFindRoot(FuncToOptimize, 0, stepIn, timeTolerance, 50, out result))
                        {
                            Debug.WriteLineIf(_printDebug, $"not found 2");
                            // When the tilted search fails too, origin and regionStep move on by
                            // result without appending a slice, and the loop continues.
                            origin += new dvec3(result, 0, 0);
                            regionStep -= result;
                            iterations = 0;
                            segmentCount++;
                            sangle++;
                            continue;
                        }
                        Debug.WriteLineIf(_printDebug, $"found 2: {result}");
                        t = Math.Abs(FuncToOptimize(result));
                        if (Math.Abs(t) > timeTolerance)
                            Debug.WriteLineIf(_printDebug, $"still not continuous");
                    }
                } 

                // The active side of the last evaluated split becomes a finished slice.
                if(splitLayers.Item1.Any()) AppendToPath(splitLayers.Item1[0]);
                dif.Add(t + time);
                // When the split leaves no remainder, a new empty layer takes its place, so the
                // final AppendToPath adds nothing.
                remainingLayer = splitLayers.Item2.FirstOrDefault() ?? this._layerFactory();
                var execTime = splitLayers.Item2.Any() ? GetLayerExecTime(splitLayers.Item2[0]) : default;
                lastExecTime = execTime;
                origin += new dvec3(result, 0, 0);
                regionStep -= result;
                iterations = 0;
                segmentCount++;
                sangle++;
                    
                // Stops when the remainder is no wider than the floor or its time is within 110%
                // of the target; with 2000 ms, a remainder of up to 2200 ms becomes the last slice
                // as it is.
                if(regionStep <= stepFloor || execTime.TotalMilliseconds <= time * 1.1)
                {
                    break;
                }
            }

            // The remainder, possibly over the target by up to 10%, becomes the last slice.
            AppendToPath(remainingLayer);
            dif.Add(t + time);
            // The layer is refilled with the slices in cutting order.
            layer.ClearPaths(false);
            foreach(var path in paths)
                layer.AppendPath(path);

            // Maps a slice width t to slice time minus target in milliseconds, so a root is a
            // width whose slice takes exactly the target time. Every call cuts remainingLayer
            // afresh and overwrites splitLayers and splitTime. A cancellation request raises a
            // plain Exception.
            double FuncToOptimize(double t)
            {
                ref var ct = ref cancellationToken;
                if(ct?.IsCancellationRequested ?? false)
                    throw new Exception("Optimization aborted.");
                iterations++;
                var point1 = new dvec3(t, 0, 0);
                // Adding the scalar t shifts all three components of origin, but the plane is
                // spanned by the unit y and z directions, so it is the plane x = origin.x + t in
                // the coordinates passed to GeneratePlanes.
                tiler.GeneratePlanes(origin + t, origin + t + dvec3.UnitY, origin + t - dvec3.UnitZ, combindedActive, 0, 0);
                splitLayers = tiler.SplitLayers(new List<VectorGraphicLayer>() { remainingLayer }, true);
                if (splitLayers.Item1.Any())
                {
                    // The slice is sorted before timing, so the measured time reflects the order
                    // it will be run in.
                    if (sortMinJump) this.SortVectorsMinJump(splitLayers.Item1[0], minJumpTolerance, defaultPenNumber);
                    if(sortByDirection) this.SortVectorsByDirection(splitLayers.Item1[0], transformation, angle, sortRange);
				}
                // An empty active side counts as zero time, so the function returns −target there.
                var execTime = splitLayers.Item1.Any() ? GetLayerExecTime(splitLayers.Item1[0]) : default;
                splitTime = execTime;
                return splitTime.TotalMilliseconds - time;
            }

            // Marks the first path of each appended slice with IsMotfResetJump and clears the flag
            // on the others.
            void AppendToPath(VectorGraphicLayer layer)
            {
                for(int i = 0; i < layer.Paths.Count; i++)
                {
                    var path = layer.Paths[i];
                    path.IsMotfResetJump = i == 0;
                    paths.Add(path);
                }
            }

            // Uses the layer's pen, falling back to defaultPenNumber, as the pen for paths without
            // their own.
            TimeSpan GetLayerExecTime(VectorGraphicLayer layer)
            {
                return this.GetExecutionTime(layer.Paths, layer.PenNumber ?? defaultPenNumber, penSet, transformation);
            }
        }

        /// <summary>
        /// Wraps the paths in one layer wrapper inside one layer-list wrapper, each path carrying
        /// its own pen or the given default, and returns the execution time ExecutionAnalysis
        /// reports for that sequence; the wrappers only reference the paths.
        /// </summary>
        private TimeSpan GetExecutionTime(IEnumerable<VectorGraphicPath> paths, int defaultPenNumber, PenSet penSet, dmat4 transformation)
        {
            var list = new VectorGraphicLayersWrapper();
            var layer = new VectorGraphicLayerWrapper();
            list.LayerWrappers.Add(layer);
            foreach(var path in paths)
            {
                var wrapper = new VectorGraphicPathWrapper();
                layer.PathWrappers.Add(wrapper);
                wrapper.Path = path;
                wrapper.PenNumber = path.PenNumber ?? defaultPenNumber;
            }
            var stat = new ExecutionAnalysis().GetSequenceListStats(new List<VectorGraphicLayersWrapper>() { list }, null, null, penSet, transformation, int.MaxValue, int.MaxValue, 0, int.MaxValue, out _);
            return stat.ExecutionTime;
        }

        /// <summary>
        /// Does two jobs in one pass: a path starting exactly where the previous one ends is
        /// appended to it and removed; otherwise near-zero-length commands are deleted from the
        /// path, followed by the path itself when it ends up empty and removeEmptyPaths is set.
        /// </summary>
        private void RemoveEmptyVectors(VectorGraphicLayer layer, bool removeEmptyPaths)
        {
            for(int i = 0; i < layer.Paths.Count; )
            {
                VectorGraphicPath path = layer.Paths[i];
                // Exact vector equality, no tolerance. After a merge the index ends up unchanged,
                // so the path that moved into this slot is tested against the grown previous path.
                if(i > 0 && layer.Paths[i - 1].EndPoint == path.Location)
                {
                    layer.Paths[i - 1].CopyAndAppendMetafileCommands(path.Commands);
                    layer.RemovePath(i, true);
                    i--;
                } 
                else
                {
                    var metaFileCommands = path.Commands;
                    // Walks backwards so removals do not shift commands still to be checked.
                    for (int k = metaFileCommands.Count; --k >= 0;)
                    {
                        // A command directly after a SetPen command is kept even when its length
                        // is zero.
                        if (k > 0 && metaFileCommands[k - 1] as SetPenMetafileCommand != null) continue;
                        // Commands whose Length is null are kept; the others are removed when
                        // their absolute length is below 1e-8.
                        if (metaFileCommands[k].Length != null && Math.Abs(metaFileCommands[k].Length.Value) < 0.00000001) 
                            path.RemoveMetafileCommandAt(k); 
                    }

                    // The index steps back after removing the path, so the path that moved into
                    // this slot is examined next.
                    if(removeEmptyPaths && path.IsEmpty())
                    {
                        layer.RemovePath(i, true);
                        i--;
                    }
                }
                i++;
            }
        }

        /// <summary>
        /// Drops a pen command when it selects the pen already in force, starting from the path's
        /// pen or else the layer's. Example: in a path with pen 2 and commands SetPen 2, SetPen 3,
        /// SetPen 3, the first and third are removed. When neither path nor layer has a pen, the
        /// first pen command is always kept.
        /// </summary>
        private void RemoveSuperfluousPens(VectorGraphicLayer vectorGraphicLayer)
        {
            foreach(var path in vectorGraphicLayer.Paths)
            {
                // Save the pen-color before the cut
                int? lastPen = path.PenNumber ?? vectorGraphicLayer.PenNumber;

                // travere the commands, check for pen commands
                for(int i = 0; i < path.Commands.Count; i++)
                {
                    // If node is a pen command, check against last pen: if the same remove
                    var command = path.Commands[i];
                    if(command is SetPenMetafileCommand foundColor)
                    {
                        if(lastPen.HasValue && foundColor.PenNumber == lastPen.Value) {
                            path.RemoveMetafileCommandAt(i);
                            // Stepping back keeps the command that moved into this slot from being
                            // skipped.
                            i--;
                        } else
                            lastPen = foundColor.PenNumber;
                    }
                }
            }
        }

        /// <summary>
        /// Each polyline collapses its own loops within locationDistance; other commands are
        /// untouched.
        /// </summary>
        public void RemoveDuplicates(VectorGraphicPath path, double locationDistance = 500)
        {
            foreach(var command in path.Commands)
            {
                if(command is PolyLineMetafileCommand polyLine)
                    polyLine.RemoveLoops(locationDistance);
            }
        }
        
        /// <summary>
        /// A quadratic or cubic curve accepted by CheckOnLinearityWithDistance is replaced at the
        /// same index by a one-point polyline from its start to its end, dropping its control
        /// points; one-for-one replacement keeps indices stable.
        /// </summary>
        public void ReplaceStraightCurvesByLines(VectorGraphicPath path, double collinearityDistance = 100) 
        {
            for(int i = 0; i < path.Commands.Count; i++)
            {
                var cmd = path.Commands[i];
                var found = false;
                if(cmd is QuadraticCurveToMetafileCommand quad)
                    found = quad.CheckOnLinearityWithDistance(collinearityDistance);
                if(cmd is CubicCurveToMetafileCommand cubic)
                    found = cubic.CheckOnLinearityWithDistance(collinearityDistance);

                if(found)
                {
                    var replacement = (PolyLineMetafileCommand)this._metafileCommandFactory(typeof(PolyLineMetafileCommand));
                    replacement.SegmentEndPointPair = (cmd.SegmentEndPointPair.startPoint, cmd.SegmentEndPointPair.endPoint);
                    replacement.AddPoint(cmd.SegmentEndPointPair.endPoint);
                    path.RemoveMetafileCommandAt(i);
                    path.InsertMetafileCommand(i, replacement);
                }
            }
        }

        public void RemoveStraightPoints(VectorGraphicPath path, double collinearityDistance = 100)
        {
            foreach(var cmd in path.Commands)
            {
                if(cmd is PolyLineMetafileCommand polyLine)
                    polyLine.RemoveStraightPoints(collinearityDistance);
            }
        }

        /// <summary>
        /// Adjacent polylines are merged by appending the second's points to the first; stepping
        /// the index back lets the grown polyline absorb any further polyline that follows.
        /// </summary>
        public void JoinPolylines(VectorGraphicPath path)
        {
             for(int i = 1; i < path.Commands.Count; i++)
             {
                var cmd0 = path.Commands[i-1];
                var cmd1 = path.Commands[i];
                if(cmd0 is PolyLineMetafileCommand polyLine && cmd1 is PolyLineMetafileCommand polyLine2)
                {
                    polyLine.AddPoints(polyLine2.Points);
                    path.RemoveMetafileCommandAt(i);
                    i--;
                }
            }
        }

        /// <summary>
        /// Join a list of straight lines commands if collinear to a single polyline command. 
        /// </summary>
        /// <param name="path">The path with the support for mutliple metafile commands.</param>
        /// <param name="commandsToJoin">Metafile commands to be joined if they match the criteria.</param>
        /// <param name="collinearityDistance">The distance when points are concidered collinear.</param>
        public void JoinStraightLines(VectorGraphicPath path, List<BaseMetafileCommand> commandsToJoin, double collinearityDistance = 100)
        {
            // A polyline closing the path back to its start is taken out first, kept out of
            // RemoveStraightPoints and the merge loop, and appended again at the end, so it stays
            // the last command.
            var firstPolyline = this.CheckIfClosedByPolylineAndOpen(path);
            this.RemoveStraightPoints(path, collinearityDistance);

            for(int i = 1; i < path.Commands.Count; i++)
            {
                var cmd0 = path.Commands[i-1];
                var cmd1 = path.Commands[i];
                // Both commands must be in the given list; the concatability check runs last
                // because it changes cmd0 when it succeeds.
                var found = commandsToJoin.Contains(cmd0) && commandsToJoin.Contains(cmd1) && this.CheckLinesOnConcatability(cmd0, cmd1, collinearityDistance);
                if(found)
                {
                    // cmd0 now spans both segments, so cmd1 is removed and the index steps back to
                    // test cmd0 against the next command.
                    path.RemoveMetafileCommandAt(i);
                    i--;
                }
            }

            if(firstPolyline != null)
                path.AddMetafileCommand(firstPolyline);
        }

        /// <summary>
        /// Same as the overload above, except that every adjacent pair of commands is a candidate.
        /// </summary>
        public void JoinStraightLines(VectorGraphicPath path, double collinearityDistance = 100)
        {
            var firstPolyline = this.CheckIfClosedByPolylineAndOpen(path);
            this.RemoveStraightPoints(path, collinearityDistance);

            for(int i = 1; i < path.Commands.Count; i++)
            {
                var cmd0 = path.Commands[i-1];
                var cmd1 = path.Commands[i];
                var found = this.CheckLinesOnConcatability(cmd0, cmd1, collinearityDistance);
                if(found)
                {
                    path.RemoveMetafileCommandAt(i);
                    i--;
                }
            }

            if(firstPolyline != null)
                    path.AddMetafileCommand(firstPolyline);
        }

        /// <summary>
        /// Removes and returns the last command when it is a polyline ending exactly at the path's
        /// start; otherwise returns null and changes nothing, including for a path without
        /// commands.
        /// </summary>
        private PolyLineMetafileCommand CheckIfClosedByPolylineAndOpen(VectorGraphicPath path)
        {
            PolyLineMetafileCommand firstPolyline = null;
            var lastIndex = path.Commands.Count - 1;
            var lastCmd = lastIndex >= 0 ? path.Commands[lastIndex] : null;

            if(lastCmd is PolyLineMetafileCommand && lastCmd.SegmentEndPointPair.endPoint == path.Location)
            {
                firstPolyline = (PolyLineMetafileCommand)lastCmd;
                path.RemoveMetafileCommandAt(lastIndex);
            }

            return firstPolyline;
        }

        /// <summary>
        /// Succeeds only for two one-point polylines, i.e. two single straight segments, that meet
        /// within delta and where both points of the second lie within delta of the line through
        /// the first. On success cmd1 is changed in place to run from its own start to cmd2's end;
        /// the caller then removes cmd2.
        /// </summary>
        private bool CheckLinesOnConcatability(BaseMetafileCommand cmd1, BaseMetafileCommand cmd2, double delta = 100)
        {
            var found = false;
            
            var cmdPoly1 = cmd1 is PolyLineMetafileCommand;
            var cmdPoly2 = cmd2 is PolyLineMetafileCommand;

            if(cmdPoly1 && cmdPoly2)
            {
                var polyCmd1 = (PolyLineMetafileCommand)cmd1;
                var polyCmd2 = (PolyLineMetafileCommand)cmd2;

                var polyLineCount1 = polyCmd1.Points.Count == 1;
                var polyLineCount2 = polyCmd2.Points.Count == 1;

                if(polyLineCount1 && polyLineCount2)
                {
                    var startPoint1 = cmd1.SegmentEndPointPair.startPoint;
                    var endPoint1 = cmd1.SegmentEndPointPair.endPoint;
                    var startPoint2 = cmd2.SegmentEndPointPair.startPoint;
                    var endPoint2 = cmd2.SegmentEndPointPair.endPoint;

                    var connected = BaseMetafileCommand.AreVecsEqual(endPoint1, startPoint2, delta);
                    if(connected)
                    {
                        var collinear1 = Utils.CheckThreePointsOnLinearityWithDistance(startPoint1, endPoint1, startPoint2, delta);
                        var collinear2 = Utils.CheckThreePointsOnLinearityWithDistance(startPoint1, endPoint1, endPoint2, delta);
                        found = collinear1 && collinear2;

                        if(found)
                        {
                            polyCmd1.Points[0] = polyCmd2.Points[0];
                            polyCmd1.SegmentEndPointPair = (polyCmd1.SegmentEndPointPair.startPoint, polyCmd2.SegmentEndPointPair.endPoint);
                        }
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// Only a path of exactly one command is considered. A circular arc qualifies when its
        /// radius, measured from centre to start, is at most radius; an elliptical arc qualifies
        /// when its length, limited to one turn, is at most the circumference of a circle of that
        /// radius. A qualifying path loses its command, moves its Location to the centre and gets a
        /// laser-on command.
        /// </summary>
        public void ReplaceArcByDrill(VectorGraphicPath path, double radius, LaserOnMode mode = LaserOnMode.Pulse, int pulses = 1, double time = 100)
        {
            if(path.Commands.Count != 1) return;

            var cmd = path.Commands[0];
            dvec3 center = dvec3.Zero;
            var found = false;
            if (cmd is ArcToMetafileCommand arc)
            {
                var arcRadius = (arc.CenterPoint - arc.SegmentEndPointPair.startPoint).Length;
                center = arc.CenterPoint;
                if (arcRadius <= radius)
                    found = true;
            }
            if (cmd is EllipseToMetafileCommand ellipse)
            {
                // Example: radius 50 gives a limit of about 314.16.
                var circumference = radius * 2 * Math.PI;
                var ellipseCircumference = ellipse.Length.Value;
                center = ellipse.CenterPoint;
                // An ellipse sweeping more than a full turn is measured over one turn only, using
                // a copy whose end point is recomputed from its start.
                if (Math.Abs(ellipse.SweepAngle) > 2 * Math.PI)
                {
                    var oneRevolution = new EllipseToMetafileCommand()
                    {
                        AxesRatio = ellipse.AxesRatio,
                        CenterPoint = ellipse.CenterPoint,
                        SweepAngle = 2 * Math.PI,
                        OrientationAngle = ellipse.OrientationAngle,
                        SegmentEndPointPair = (ellipse.SegmentEndPointPair.startPoint, ellipse.SegmentEndPointPair.endPoint)
                    };
                    oneRevolution.UpdateEndPoint(oneRevolution.SegmentEndPointPair.startPoint);
                    ellipseCircumference = oneRevolution.Length.Value;
                }
                if(ellipseCircumference <= circumference)
                    found = true;
            }

            if(found)
            {
                path.RemoveMetafileCommandAt(0);
                path.Location = center;
                path.LaserOn(pulses, time, mode);
            }
        }

        /// <summary>
        /// A path holding only a laser-on command becomes a full-circle arc around the drill point,
        /// starting and ending the radius above it in y. Example: a drill at (10, 20, 0) with
        /// radius 5 gives a circle starting at (10, 25, 0).
        /// </summary>
        public void ReplaceDrillByCircle(VectorGraphicPath path, double radius)
        {
            if(path.Commands.Count != 1) return;

            var cmd = path.Commands[0];
            if(cmd is LaserOnMetafileCommand drill)
            {
                var arc = new ArcToMetafileCommand();
                arc.CenterPoint = drill.SegmentEndPointPair.startPoint;
                arc.Angle = 2 * Math.PI;
                
                var newPoint = new dvec3(arc.CenterPoint.x, arc.CenterPoint.y + radius, arc.CenterPoint.z);
                path.Location = new dvec3(arc.CenterPoint.x, arc.CenterPoint.y + radius, arc.CenterPoint.z);
                arc.SegmentEndPointPair = (newPoint, newPoint);
                arc.UpdateEndPoint(newPoint);

                path.RemoveMetafileCommandAt(0);
                path.InsertMetafileCommand(0, arc);
            }
        }

        /// <summary>
        /// Commands for which CreatePolyline returns null stay in place; the rest are replaced one
        /// for one, so indices do not shift.
        /// </summary>
        public void ReplaceAllCommandsByPolylines(VectorGraphicPath path, int numberOfPoints = 500, double collinearityDistance = 100)
        {
            for(int i = 0; i < path.Commands.Count; i++)
            {
                var cmd = path.Commands[i];
                var replace = cmd.CreatePolyline(numberOfPoints, collinearityDistance);
                if(replace != null)
                {
                    path.RemoveMetafileCommandAt(i);
                    path.InsertMetafileCommand(i, replace);
                }
            }
        }

        /// <summary>
        /// With no list every adjacent pair is a candidate; with a list both commands must be in
        /// it, since &amp;&amp; binds tighter than ||. A merged pair is reduced to the first arc
        /// and the index steps back, so a run of several arcs collapses into one.
        /// </summary>
        public void JoinSimilarArcs(VectorGraphicPath path, List<ArcToMetafileCommand> arcList = null, double locationDistance = 500)
        {
            for(int i = 1; i < path.Commands.Count; i++)
            {
                var cmd0 = path.Commands[i-1];
                var cmd1 = path.Commands[i];
                var found = arcList == null || arcList.Contains(cmd0) && arcList.Contains(cmd1);
                found = found && this.CheckArcsOnConcatability(cmd0, cmd1, locationDistance);
                if(found)
                {
                    path.RemoveMetafileCommandAt(i);
                    i--;
                }
            }
        }

        /// <summary>
        /// Two circular arcs join when their centres agree and the first ends where the second
        /// starts, both within locationDistance; radii are not compared separately. On success the
        /// first arc takes the second's end point, adds its angle and recomputes its end from its
        /// start, so two 90-degree arcs around one centre become one 180-degree arc.
        /// </summary>
        private bool CheckArcsOnConcatability(BaseMetafileCommand cmd1, BaseMetafileCommand cmd2, double locationDistance = 500)
        {
            var found = false;
            
            var cmdArc1 = cmd1 is ArcToMetafileCommand;
            var cmdArc2 = cmd2 is ArcToMetafileCommand;

            if(cmdArc1 && cmdArc2)
            {
                var arcCmd1 = (ArcToMetafileCommand)cmd1;
                var arcCmd2 = (ArcToMetafileCommand)cmd2;

                var center1 = arcCmd1.CenterPoint;
                var center2 = arcCmd2.CenterPoint;

                var startPoint2 = arcCmd1.SegmentEndPointPair.endPoint;
                var endPoint1 = arcCmd2.SegmentEndPointPair.startPoint;

                var equalCenter = BaseMetafileCommand.AreVecsEqual(center1, center2, locationDistance);
                var connected = BaseMetafileCommand.AreVecsEqual(startPoint2, endPoint1, locationDistance);

                found = equalCenter && connected;
                
                if(found)
                {
                    arcCmd1.SegmentEndPointPair = (arcCmd1.SegmentEndPointPair.startPoint, arcCmd2.SegmentEndPointPair.endPoint);
                    arcCmd1.Angle += arcCmd2.Angle;
                    arcCmd1.UpdateEndPoint(arcCmd1.SegmentEndPointPair.startPoint);
                }
            }

            return found;
        }

        /// <summary>
        /// A command that splits yields two halves, both inserted in its place; the pre-increment
        /// moves the index onto the second half, so halves are not split again in the same call. An
        /// empty result leaves the command as it is.
        /// </summary>
        public void SplitIntoTwo(VectorGraphicPath path)
        {
             List<BaseMetafileCommand> substitute;
             for(int i = 0; i < path.Commands.Count; i++)
            {
                var metafileToSplit = path.Commands[i];
                substitute = metafileToSplit.SplitIntoTwo();

                if(substitute.Count > 0)
                {
                    path.RemoveMetafileCommandAt(i);
                    path.InsertMetafileCommand(i, substitute[0]);
                    path.InsertMetafileCommand(++i, substitute[1]);
                }
            }
        }

        /// <summary>
        /// Stepping the index back after a removal keeps consecutive laser-on commands from being
        /// skipped.
        /// </summary>
        public void RemoveDrills(VectorGraphicPath path)
        {
            for(int i = 0; i < path.Commands.Count; i++)
            {
                // If node is a drill command, remove it
                var command = path.Commands[i];
                if(command is LaserOnMetafileCommand)
                {
                    path.RemoveMetafileCommandAt(i);
                    i--;
                }   
            }
        }

        /// <summary>
        /// dvec3 is a struct, so Location is read into a local copy, changed and written back;
        /// assigning to z on the property's value directly would not compile.
        /// </summary>
        public void SetZCoordsToZero(VectorGraphicPath path)
        {
            // Vectors
            var p = path.Location;
            p.z = 0;
            path.Location = p;

            // Commands
            for(int i = 0; i < path.Commands.Count; i++)
            {
                var cmd = path.Commands[i];
                cmd.SetZCoordsToZero();
            }
        }

        /// <summary>
        /// Polylines for which CreateArc returns null are kept; the others are replaced one for one
        /// at the same index.
        /// </summary>
        public void ReplacePolylinesByArcs(VectorGraphicPath path)
        {
            for(int i = 0; i < path.Commands.Count; i++)
            {
                var cmd = path.Commands[i];
                if(cmd is PolyLineMetafileCommand polyline)
                {
                    var res = cmd.CreateArc();
                    if(res != null)
                    {
                        path.RemoveMetafileCommandAt(i);
                        path.InsertMetafileCommand(i, res);
                    }
                }
            }
        }

        /// <summary>
        /// A polyline may be replaced by several commands. Example: a polyline at index 2 replaced
        /// by three commands fills 2 to 4; the insert loop leaves i at 5, the decrement sets it to
        /// 4 and the loop's increment resumes at 5, the first command not yet visited.
        /// </summary>
        public void ReplacePolylineSectionsByArcs(VectorGraphicPath path, double collinearityDistance = 100)
        {
            for(int i = 0; i < path.Commands.Count; i++)
            {
                var cmd = path.Commands[i];
                if(cmd is PolyLineMetafileCommand polyline)
                {
                    var res = polyline.CreateArcs(-1, 0, collinearityDistance, 0.3);
                    if(res != null && res.Count > 0)
                    {
                        path.RemoveMetafileCommandAt(i);

                        foreach(var command in res)
                            path.InsertMetafileCommand(i++, command);
                        i--;
                    }
                }
            }
        }

        /// <summary>
        /// Every polyline is replaced by however many curves it yields, and the index jumps past
        /// them. Example: three curves at index 2 leave i at 4 before the loop's increment; an
        /// empty result sets i to 1, so the command that moved into slot 2 is visited next.
        /// </summary>
        public void ReplacePolylinesByQuadraticCurves(VectorGraphicPath path)
        {
            List<QuadraticCurveToMetafileCommand> substitute;
            int inserted;
            for(int i = 0; i < path.Commands.Count; i++)
            {
                var cmd = path.Commands[i];
                if(cmd is PolyLineMetafileCommand polyline)
                {
                    substitute = polyline.CreateQuadraticCurves();
                    path.RemoveMetafileCommandAt(i);

                    for(inserted = 0; inserted < substitute.Count; inserted++)
                        path.InsertMetafileCommand(i + inserted, substitute[inserted]);

                    i += inserted - 1;
                }
            }
        }

        /// <summary>
        /// Same index handling as ReplacePolylinesByQuadraticCurves, with cubic curves.
        /// </summary>
        public void ReplacePolylinesByCubicCurves(VectorGraphicPath path)
        {
            List<CubicCurveToMetafileCommand> substitute;
            int inserted;
            for(int i = 0; i < path.Commands.Count; i++)
            {
                var cmd = path.Commands[i];
                if(cmd is PolyLineMetafileCommand polyline)
                {
                    substitute = polyline.CreateCubicCurves();
                    path.RemoveMetafileCommandAt(i);
                    
                    for(inserted = 0; inserted < substitute.Count; inserted++)
                        path.InsertMetafileCommand(i + inserted, substitute[inserted]);

                    i += inserted - 1;
                }
            }
        }

        public void DoublePointsInPolylines(VectorGraphicPath path)
        {
            for(int i = 0; i < path.Commands.Count; i++)
            {
                var cmd = path.Commands[i];
                if(cmd is PolyLineMetafileCommand polyline)
                    polyline.DoublePoints();
            }
        }

        /// <summary>
        /// Every circular arc is replaced by the result of CreatePolyline(1), one for one, so
        /// indices do not shift.
        /// </summary>
        public void ReplaceCircularArcsByLines(VectorGraphicPath path)
        {
            for(int i = 0; i < path.Commands.Count; i++)
            {
                var cmd = path.Commands[i];
                if(cmd is ArcToMetafileCommand arc)
                {
                    var res = arc.CreatePolyline(1);
                    path.RemoveMetafileCommandAt(i);
                    path.InsertMetafileCommand(i, res);
                }
            }
        }

        public void ReplaceCircularArcsByPolylines(VectorGraphicPath path, int numberOfPoints = 500, double collinearityDistance = 100)
        {
            for(int i = 0; i < path.Commands.Count; i++)
            {
                var cmd = path.Commands[i];
                if(cmd is ArcToMetafileCommand arc)
                {
                    var res = arc.CreatePolyline(numberOfPoints, collinearityDistance);
                    path.RemoveMetafileCommandAt(i);
                    path.InsertMetafileCommand(i, res);
                }
            }
        }

        public void ReplaceCircularArcsByEllipticalArcs(VectorGraphicPath path)
        {
            for(int i = 0; i < path.Commands.Count; i++)
            {
                var cmd = path.Commands[i];
                if(cmd is ArcToMetafileCommand arc)
                {
                    var res = arc.CreateEllipse();
                    path.RemoveMetafileCommandAt(i);
                    path.InsertMetafileCommand(i, res);
                }
            }
        }

        /// <summary>
        /// Same index handling as ReplacePolylinesByQuadraticCurves, applied to circular arcs.
        /// </summary>
        public void ReplaceCircularArcsByQuadraticCurves(VectorGraphicPath path)
        {
            List<QuadraticCurveToMetafileCommand> substitute;
            int inserted;
            for(int i = 0; i < path.Commands.Count; i++)
            {
                var cmd = path.Commands[i];
                if(cmd is ArcToMetafileCommand arc)
                {
                    substitute = arc.CreateQuadraticCurves();
                    path.RemoveMetafileCommandAt(i);
                    
                    for(inserted = 0; inserted < substitute.Count; inserted++)
                        path.InsertMetafileCommand(i + inserted, substitute[inserted]);
                    i += inserted - 1;
                }
            }
        }
        public void ReplaceCircularArcsByCubicCurves(VectorGraphicPath path)
        {
            List<CubicCurveToMetafileCommand> substitute;
            int inserted;
            for(int i = 0; i < path.Commands.Count; i++)
            {
                var cmd = path.Commands[i];
                if(cmd is ArcToMetafileCommand arc)
                {
                    substitute = arc.CreateCubicCurves();
                    path.RemoveMetafileCommandAt(i);

                    for(inserted = 0; inserted < substitute.Count; inserted++)
                        path.InsertMetafileCommand(i + inserted, substitute[inserted]);

                    i += inserted - 1;
                }
            }
        }

        public void ReplaceEllipticalArcsByLines(VectorGraphicPath path)
        {
            for(int i = 0; i < path.Commands.Count; i++)
            {
                var cmd = path.Commands[i];
                if(cmd is EllipseToMetafileCommand ellipse)
                {
                    var res = ellipse.CreatePolyline(1);
                    path.RemoveMetafileCommandAt(i);
                    path.InsertMetafileCommand(i, res);
                }
            }
        }

        public void ReplaceEllipticalArcsByPolylines(VectorGraphicPath path, int numberOfPoints = 500, double collinearityDistance = 100)
        {
            for(int i = 0; i < path.Commands.Count; i++)
            {
                var cmd = path.Commands[i];
                if(cmd is EllipseToMetafileCommand ellipse)
                {
                    var res = ellipse.CreatePolyline(numberOfPoints, collinearityDistance);
                    path.RemoveMetafileCommandAt(i);
                    path.InsertMetafileCommand(i, res);
                }
            }
        }

        /// <summary>
        /// Ellipses for which CreateArc returns null are kept.
        /// </summary>
        public void ReplaceEllipticalArcsByCircularArcs(VectorGraphicPath path)
        {
            for(int i = 0; i < path.Commands.Count; i++)
            {
                var cmd = path.Commands[i];
                if(cmd is EllipseToMetafileCommand ellipse)
                {
                    var res = ellipse.CreateArc();
                    if(res != null)
                    {
                        path.RemoveMetafileCommandAt(i);
                        path.InsertMetafileCommand(i, res);
                    }
                }
            }
        }

        public void ReplaceEllipticalArcsByQuadraticCurves(VectorGraphicPath path)
        {
            List<QuadraticCurveToMetafileCommand> substitute;
            int inserted;
            for(int i = 0; i < path.Commands.Count; i++)
            {
                var cmd = path.Commands[i];
                if(cmd is EllipseToMetafileCommand ellipse)
                {
                    substitute = ellipse.CreateQuadraticCurves();
                    path.RemoveMetafileCommandAt(i);

                    for(inserted = 0; inserted < substitute.Count; inserted++)
                        path.InsertMetafileCommand(i + inserted, substitute[inserted]);
                    
                    i += inserted - 1;
                }
            }
        }
        public void ReplaceEllipticalArcsByCubicCurves(VectorGraphicPath path)
        {
            List<CubicCurveToMetafileCommand> substitute;
            int inserted;
            for(int i = 0; i < path.Commands.Count; i++)
            {
                var cmd = path.Commands[i];
                if(cmd is EllipseToMetafileCommand ellipse)
                {
                    substitute = ellipse.CreateCubicCurves();
                    path.RemoveMetafileCommandAt(i);

                    for(inserted = 0; inserted < substitute.Count; inserted++)
                        path.InsertMetafileCommand(i + inserted, substitute[inserted]);

                    i += inserted - 1;
                }
            }
        }

        public void ReplaceQuadraticCurvesByLines(VectorGraphicPath path)
        {
            for(int i = 0; i < path.Commands.Count; i++)
            {
                var cmd = path.Commands[i];
                if(cmd is QuadraticCurveToMetafileCommand quad)
                {
                    var res = quad.CreatePolyline(1);
                    path.RemoveMetafileCommandAt(i);
                    path.InsertMetafileCommand(i, res);
                }
            }
        }

        public void ReplaceQuadraticCurvesByPolylines(VectorGraphicPath path, int numberOfPoints = 500, double collinearityDistance = 100)
        {
            for(int i = 0; i < path.Commands.Count; i++)
            {
                var cmd = path.Commands[i];
                if(cmd is QuadraticCurveToMetafileCommand quad)
                {
                    var res = quad.CreatePolyline(numberOfPoints, collinearityDistance);
                    path.RemoveMetafileCommandAt(i);
                    path.InsertMetafileCommand(i, res);
                }
            }
        }

        /// <summary>
        /// Curves for which CreateArc returns null are kept. Each arc replaces one command at the
        /// index recorded with it, so recorded indices stay valid; here the replacement loop runs
        /// inside the scan, once after each command is examined.
        /// </summary>
        public void ReplaceQuadraticCurvesByArcs(VectorGraphicPath path, int numberOfPoints = 500, double collinearityDistance = 100)
        {
            List<Tuple<int,ArcToMetafileCommand>> arcList = new List<Tuple<int,ArcToMetafileCommand>>();
            for(int i = 0; i < path.Commands.Count; i++)
            {
                var cmd = path.Commands[i];
                if(cmd is QuadraticCurveToMetafileCommand quad)
                {
                    var res = quad.CreateArc(-1, numberOfPoints, collinearityDistance);
                    if(res != null)
                        arcList.Add(Tuple.Create(i, res));
                }

                foreach(var pair in arcList)
                {   
                    path.RemoveMetafileCommandAt(pair.Item1);
                    path.InsertMetafileCommand(pair.Item1, pair.Item2);
                }
            }
        }

        /// <summary>
        /// Only the first of the cubic curves returned for each quadratic curve is used.
        /// </summary>
        public void ReplaceQuadraticCurvesByCubicCurves(VectorGraphicPath path)
        {
            for(int i = 0; i < path.Commands.Count; i++)
            {
                var cmd = path.Commands[i];
                if(cmd is QuadraticCurveToMetafileCommand quad)
                {
                    var res = quad.CreateCubicCurves()[0];
                    path.RemoveMetafileCommandAt(i);
                    path.InsertMetafileCommand(i, res);
                }
            }
        }

        public void ReplaceCubicCurvesByLines(VectorGraphicPath path)
        {
            for(int i = 0; i < path.Commands.Count; i++)
            {
                var cmd = path.Commands[i];
                if(cmd is CubicCurveToMetafileCommand cubic)
                {
                    var res = cubic.CreatePolyline(1);
                    path.RemoveMetafileCommandAt(i);
                    path.InsertMetafileCommand(i, res);

                }
            }
        }

        public void ReplaceCubicCurvesByPolylines(VectorGraphicPath path, int numberOfPoints = 500, double collinearityDistance = 100)
        {
            for(int i = 0; i < path.Commands.Count; i++)
            {
                var cmd = path.Commands[i];
                if(cmd is CubicCurveToMetafileCommand cubic)
                {
                    var res = cubic.CreatePolyline(numberOfPoints, collinearityDistance);
                    path.RemoveMetafileCommandAt(i);
                    path.InsertMetafileCommand(i, res);
                }
            }
        }

        /// <summary>
        /// Arcs are collected during the scan and swapped in afterwards; each replaces one command,
        /// so the recorded indices remain valid.
        /// </summary>
        public void ReplaceCubicCurvesByArcs(VectorGraphicPath path, int numberOfPoints = 500, double collinearityDistance = 100)
        {
            List<Tuple<int,ArcToMetafileCommand>> arcList = new List<Tuple<int,ArcToMetafileCommand>>();
            for(int i = 0; i < path.Commands.Count; i++)
            {
                var cmd = path.Commands[i];
                if(cmd is CubicCurveToMetafileCommand cubic)
                {
                    var res = cubic.CreateArc(-1, numberOfPoints, collinearityDistance);
                    if(res != null)
                        arcList.Add(Tuple.Create(i, res));
                }
            }

            foreach(var pair in arcList)
            {   
                path.RemoveMetafileCommandAt(pair.Item1);
                path.InsertMetafileCommand(pair.Item1, pair.Item2);
            }
        }

        /// <summary>
        /// Only the first of the quadratic curves returned for each cubic curve is used.
        /// </summary>
        public void ReplaceCubicCurvesByQuadraticCurves(VectorGraphicPath path)
        {
            for(int i = 0; i < path.Commands.Count; i++)
            {
                var cmd = path.Commands[i];
                if(cmd is CubicCurveToMetafileCommand cubic)
                {
                    var res = cubic.CreateQuadraticCurves()[0];
                    path.RemoveMetafileCommandAt(i);
                    path.InsertMetafileCommand(i, res);
                }
            }
        }

        public void ClosePaths(VectorGraphicLayer layer)
        {
            foreach(var path in layer.Paths)
                path.ClosePath();
        } 

        /// <summary>
        /// First collapses loops inside every path, then removes each later path equal to an
        /// earlier one within locationDistance, keeping the first. The post-decrement keeps the
        /// path that moves into the removed slot from being skipped; the pairwise check costs O(n²)
        /// path comparisons.
        /// </summary>
        public void RemoveDuplicates(VectorGraphicLayer layer, double locationDistance = 500) 
        {
            for(int i = 0; i < layer.Paths.Count; i++)
            {
                var path = layer.Paths[i];
                this.RemoveDuplicates(path, locationDistance);
            }

            for(int i0 = 0; i0 < layer.Paths.Count; i0++)
            {
                var path0= layer.Paths[i0];
                for(int i1 = i0 + 1; i1 < layer.Paths.Count; i1++)
                {
                    var path1 = layer.Paths[i1];
                    if(path0.IsEqual(path1, locationDistance)) layer.RemovePath(i1--, true);
                }
            }
        }

        public void ReplaceStraightCurvesByLines(VectorGraphicLayer layer, double collinearityDistance = 100)
        {
            foreach(var path in layer.Paths) 
                this.ReplaceStraightCurvesByLines(path, collinearityDistance);
        }

        public void RemoveStraightPoints(VectorGraphicLayer layer, double collinearityDistance = 100)
        {
            foreach(var path in layer.Paths)
                this.RemoveStraightPoints(path, collinearityDistance);
        }
        /// <summary>
        /// Joins two paths together if both end points and start points are aligned and overlap.
        /// </summary>
        /// <param name="layer"></param>
        /// <param name="paths">When provided, the paths in this list be joined if and only if both paths are a member of the provided paths.</param>
        public void JoinTouchingPaths(VectorGraphicLayer layer, List<VectorGraphicPath> paths = null, double locationDistance = 500, int defaultPenNumber = 1)
        {
            // Only neighbours in the current order are compared: when path i starts within
            // locationDistance of the end of path i−1, its commands are appended to path i−1 and
            // path i is removed, and stepping back lets the grown path absorb a whole chain. The
            // pen at the end of the previous path comes from its last pen command, else its pen,
            // else the default; path i's pen comes from the path or the default, not the layer.
            for(int i = 1; i < layer.Paths.Count; i++)
            {
                var path0 = layer.Paths[i-1];
                var path1 = layer.Paths[i];
                var found = BaseMetafileCommand.AreVecsEqual(path0.EndPoint, path1.Location, locationDistance);
                if(paths != null) found = found && paths.Contains(path0) && paths.Contains(path1);

                if(found)
                {
                    var penCmd = path0.Commands.LastOrDefault(x => x as SetPenMetafileCommand != null) as SetPenMetafileCommand;
                    var pen0 = penCmd?.PenNumber ?? path0.PenNumber ?? defaultPenNumber;
                    var pen1 = path1.PenNumber ?? defaultPenNumber;
                    if (pen0 != pen1) path0.SetPen(pen1);
                    path0.CopyAndAppendMetafileCommands(path1.Commands);
                    layer.RemovePath(i, true);
                    i--;
                }
            }
        }

        public void JoinPolylines(VectorGraphicLayer layer)
        {
            foreach(var path in layer.Paths)
                this.JoinPolylines(path);
        }

        /// <summary>
        /// After joining within each path, neighbouring paths that each consist of one
        /// single-segment polyline are merged when collinear. No step back follows a removal, so
        /// the merged path is not compared with the path that followed the removed one; that path
        /// is compared with its own successor next.
        /// </summary>
        public void JoinStraightLines(VectorGraphicLayer layer, double collinearityDistance = 100)
        {
            foreach(var path in layer.Paths)
                this.JoinStraightLines(path, collinearityDistance);

            for(int i = 1; i < layer.Paths.Count; i++)
            {
                var path0 = layer.Paths[i-1];
                var path1 = layer.Paths[i];
                var found = this.CheckOnConcatability(path0, path1, collinearityDistance);
                if(found)
                    layer.RemovePath(i, true);
            }
        }

        /// <summary>
        /// Same test and in-place change as CheckLinesOnConcatability, applied to the sole commands
        /// of two paths; on success path1's polyline reaches path2's end and the caller removes
        /// path2.
        /// </summary>
        private bool CheckOnConcatability(VectorGraphicPath path1, VectorGraphicPath path2, double collinearityDistance = 100)
        {
            var found = false;
            
            var path1hasOnePolyline = path1.Commands.Count == 1 && path1.Commands[0] as PolyLineMetafileCommand != null;
            var path2hasOnePolyline = path2.Commands.Count == 1 && path2.Commands[0] as PolyLineMetafileCommand != null;

            if(path1hasOnePolyline && path2hasOnePolyline)
            {
                var cmd1 = (PolyLineMetafileCommand)path1.Commands[0];
                var cmd2 = (PolyLineMetafileCommand)path2.Commands[0];

                var polyLineCount1 = cmd1.Points.Count == 1;
                var polyLineCount2 = cmd2.Points.Count == 1;

                if(polyLineCount1 && polyLineCount2)
                {
                    var startPoint1 = cmd1.SegmentEndPointPair.startPoint;
                    var endPoint1 = cmd1.SegmentEndPointPair.endPoint;
                    var startPoint2 = cmd2.SegmentEndPointPair.startPoint;
                    var endPoint2 = cmd2.SegmentEndPointPair.endPoint;

                    var connected = BaseMetafileCommand.AreVecsEqual(endPoint1, startPoint2, collinearityDistance);
                    if(connected)
                    {
                        var collinear1 = Utils.CheckThreePointsOnLinearityWithDistance(startPoint1, endPoint1, startPoint2, collinearityDistance);
                        var collinear2 = Utils.CheckThreePointsOnLinearityWithDistance(startPoint1, endPoint1, endPoint2, collinearityDistance);
                        found = collinear1 && collinear2;

                        if(found)
                        {
                            cmd1.Points[0] = cmd2.Points[0];
                            cmd1.SegmentEndPointPair = (cmd1.SegmentEndPointPair.startPoint, cmd2.SegmentEndPointPair.endPoint);
                        }
                    }
                }
            }

            return found;
        }

        public void ReplaceArcsByDrills(VectorGraphicLayer layer, double radius, LaserOnMode mode = LaserOnMode.Pulse, int pulses = 1, double time = 100)
        {
            foreach(var path in layer.Paths)
                this.ReplaceArcByDrill(path, radius, mode, pulses, time);
        }

        public void ReplaceDrillsByCircles(VectorGraphicLayer layer, double radius)
        {
            foreach(var path in layer.Paths)
                this.ReplaceDrillByCircle(path, radius);
        }

        public void ReplaceAllCommandsByPolylines(VectorGraphicLayer layer, int numberOfPoints = 500, double collinearityDistance = 100)
        {
            foreach(var path in layer.Paths)
                this.ReplaceAllCommandsByPolylines(path, numberOfPoints, collinearityDistance);
        }

        public void JoinSimilarArcs(VectorGraphicLayer layer, double locationDistance = 500)
        {
            foreach(var path in layer.Paths)
                this.JoinSimilarArcs(path, null, locationDistance);
        }
        
        public void ReplacePolylinesByArcs(VectorGraphicLayer layer)
        {
            foreach(var path in layer.Paths)
                this.ReplacePolylinesByArcs(path);
        }

        public void ReplacePolylineSectionsByArcs(VectorGraphicLayer layer, double collinearityDistance = 100)
        {
            foreach(var path in layer.Paths)
                this.ReplacePolylineSectionsByArcs(path, collinearityDistance);
        }

        public void ReplacePolylinesByQuadraticCurves(VectorGraphicLayer layer)
        {
            foreach(var path in layer.Paths)
                this.ReplacePolylinesByQuadraticCurves(path);
        }

        public void ReplacePolylinesByCubicCurves(VectorGraphicLayer layer)
        {
            foreach(var path in layer.Paths)
                this.ReplacePolylinesByCubicCurves(path);
        }

        public void DoublePointsInPolylines(VectorGraphicLayer layer)
        {
            foreach(var path in layer.Paths)
                this.DoublePointsInPolylines(path);
        }

        public void ReplaceCircularArcsByLines(VectorGraphicLayer layer)
        {
            foreach(var path in layer.Paths)
                this.ReplaceCircularArcsByLines(path);
        }

        public void ReplaceCircularArcsByPolylines(VectorGraphicLayer layer, int numberOfPoints = 500, double collinearityDistance = 100)
        {
            foreach(var path in layer.Paths)
                this.ReplaceCircularArcsByPolylines(path, numberOfPoints, collinearityDistance);
        }

        public void ReplaceCircularArcsByEllipticalArcs(VectorGraphicLayer layer)
        {
            foreach(var path in layer.Paths)
                this.ReplaceCircularArcsByEllipticalArcs(path);
        }
        public void ReplaceCircularArcsByQuadraticCurves(VectorGraphicLayer layer)
        {
            foreach(var path in layer.Paths)
                this.ReplaceCircularArcsByQuadraticCurves(path);
        }
        public void ReplaceCircularArcsByCubicCurves(VectorGraphicLayer layer)
        {
            foreach(var path in layer.Paths)
                this.ReplaceCircularArcsByCubicCurves(path);
        }

        public void ReplaceEllipticalArcsByLines(VectorGraphicLayer layer)
        {
            foreach(var path in layer.Paths)
                this.ReplaceEllipticalArcsByLines(path);
        }

        public void ReplaceEllipticalArcsByPolylines(VectorGraphicLayer layer, int numberOfPoints = 500, double collinearityDistance = 100)
        {
            foreach(var path in layer.Paths)
                this.ReplaceEllipticalArcsByPolylines(path, numberOfPoints, collinearityDistance);
        }

        public void ReplaceEllipticalArcsByCircularArcs(VectorGraphicLayer layer)
        {
            foreach(var path in layer.Paths)
                this.ReplaceEllipticalArcsByCircularArcs(path);
        }

        public void ReplaceEllipticalArcsByQuadraticCurves(VectorGraphicLayer layer)
        {
            foreach(var path in layer.Paths)
                this.ReplaceEllipticalArcsByQuadraticCurves(path);
        }
        public void ReplaceEllipticalArcsByCubicCurves(VectorGraphicLayer layer)
        {
            foreach(var path in layer.Paths)
                this.ReplaceEllipticalArcsByCubicCurves(path);
        }

        public void ReplaceQuadraticCurvesByLines(VectorGraphicLayer layer)
        {
            foreach(var path in layer.Paths)
                this.ReplaceQuadraticCurvesByLines(path);
        }

        public void ReplaceQuadraticCurvesByPolylines(VectorGraphicLayer layer, int numberOfPoints = 500, double collinearityDistance = 100)
        {
            foreach(var path in layer.Paths)
                this.ReplaceQuadraticCurvesByPolylines(path, numberOfPoints, collinearityDistance);
        }

        public void ReplaceQuadraticCurvesByArcs(VectorGraphicLayer layer, int numberOfPoints = 500, double collinearityDistance = 100)
        {
            foreach(var path in layer.Paths)
                ReplaceQuadraticCurvesByArcs(path, numberOfPoints, collinearityDistance);
        }

        public void ReplaceQuadraticCurvesByCubicCurves(VectorGraphicLayer layer)
        {
            foreach(var path in layer.Paths)
                this.ReplaceQuadraticCurvesByCubicCurves(path);
        }

        public void ReplaceCubicCurvesByLines(VectorGraphicLayer layer)
        {
            foreach(var path in layer.Paths)
                this.ReplaceCubicCurvesByLines(path);
        }

        public void ReplaceCubicCurvesByPolylines(VectorGraphicLayer layer, int numberOfPoints = 500, double collinearityDistance = 100)
        {
            foreach(var path in layer.Paths)
                this.ReplaceCubicCurvesByPolylines(path, numberOfPoints, collinearityDistance);
        }

        public void ReplaceCubicCurvesByArcs(VectorGraphicLayer layer, int numberOfPoints = 500, double collinearityDistance = 100)
        {
            foreach(var path in layer.Paths)
                ReplaceCubicCurvesByArcs(path, numberOfPoints, collinearityDistance);
        }

        public void ReplaceCubicCurvesByQuadraticCurves(VectorGraphicLayer layer)
        {
            foreach(var path in layer.Paths)
                this.ReplaceCubicCurvesByQuadraticCurves(path);
        }

        /// <summary>
        /// pathDic maps path indices, ascending, to the indices of commands to move out of that
        /// path. Each selected command becomes its own new path starting at its start point and is
        /// then removed from its old path. Emptied paths are removed only after all indices have
        /// been read, so the keys stay valid; the returned indices are those of the emptied paths
        /// just before their removal.
        /// </summary>
        public List<int> ReplaceCommandsByPaths(VectorGraphicLayer layer, SortedDictionary<int,List<int>> pathDic)
        {
            var pathsToRemove = new List<VectorGraphicPath>();
            var newPaths = new List<int>();
            foreach(int pathIndex in pathDic.Keys)
            {
                VectorGraphicPath currentPath = layer.Paths[pathIndex];
                List<int> commandIndices = pathDic[pathIndex];
                List<BaseMetafileCommand> commands = new List<BaseMetafileCommand>();

                // Commands are collected first because removing them by index would shift the
                // indices still to be read.
                foreach(int commandIndex in commandIndices)
                    commands.Add(currentPath.Commands[commandIndex]);

                AddCommandsAsPaths(layer, commands);
                RemoveCommands(currentPath, commands, pathsToRemove);
            }

            foreach(var path in pathsToRemove)
                newPaths.Add(layer.GetPathIndex(path));
            foreach(var path in pathsToRemove)
                layer.RemovePath(path, true);

            return newPaths;
        }

        private void AddCommandsAsPaths(VectorGraphicLayer layer, List<BaseMetafileCommand> commands)
        {
            foreach(var command in commands)
            {
                var newPath = layer.AddPath(command.SegmentEndPointPair.startPoint, false, false);
                newPath.AddMetafileCommand(command);
            }
        }

        /// <summary>
        /// Endpoints are saved before any removal and written back afterwards, so each moved
        /// command keeps the start and end it had; a path left without commands is queued for
        /// removal by the caller.
        /// </summary>
        private void RemoveCommands(VectorGraphicPath path, List<BaseMetafileCommand> commands, List<VectorGraphicPath> pathsToRemove)
        {
            List<dvec3> startingPoints = new List<dvec3>();
            List<dvec3> endPoints = new List<dvec3>();
            for(int i = 0; i < commands.Count; i++)
            {
                startingPoints.Add(commands[i].SegmentEndPointPair.startPoint);
                endPoints.Add(commands[i].SegmentEndPointPair.endPoint);
            }

            for(int i = 0; i < commands.Count; i++)
            {
                var command = commands[i];
                path.RemoveMetafileCommand(command);
                command.SegmentEndPointPair = (startingPoints[i], endPoints[i]);
            }

            if(path.Commands.Count == 0)
                pathsToRemove.Add(path);
        }

        /// <summary>
        /// pathDic maps original path indices, ascending, to the command index at which each path
        /// is split. A new path starting at that command's start point is inserted right after the
        /// path, receives that command and all following ones, and they are removed from the
        /// original. index counts insertions so far: splitting paths 2 and 5 inserts a path at 3,
        /// so path 5 is found at 6. Returns the original indices of split paths.
        /// </summary>
        public List<int> SplitPaths(VectorGraphicLayer layer, SortedDictionary<int,int> pathDic)
        {
            List<VectorGraphicPath> pathsToRemove = new List<VectorGraphicPath>();
            var pathToSplit = new List<int>();
            var index = 0;
            foreach(var pathIndex in pathDic.Keys)
            {
                var adjustedPathIndex = pathIndex + index;
                var currentPath = layer.Paths[adjustedPathIndex];
                int splitCommandIndex = pathDic[pathIndex];
                // Splitting at 0 would move every command, so it is skipped; nothing is inserted
                // and the offset stays.
                if(splitCommandIndex == 0)
                    continue;

                pathToSplit.Add(pathIndex);

                var cmd = currentPath.Commands[splitCommandIndex];
                var newPath = layer.InsertPath(adjustedPathIndex+1, cmd.SegmentEndPointPair.startPoint, false);
                for(int j = splitCommandIndex; j < currentPath.Commands.Count; j++)
                {
                    var command = currentPath.Commands[j];
                    newPath.AddMetafileCommand(command);
                }

                RemoveCommands(currentPath, newPath.Commands.ToList(), pathsToRemove);
                index++;
            }

            return pathToSplit;
        }

        public void SetZCoordsToZero(VectorGraphicLayer layer)
        {
            foreach(var path in layer.Paths)
                this.SetZCoordsToZero(path);
        }

        public void SplitIntoTwo(VectorGraphicLayer layer)
        {
            foreach(var path in layer.Paths)
                this.SplitIntoTwo(path);
        }

        public void RemoveDrills(VectorGraphicLayer layer)
        {
            foreach(var path in layer.Paths)
                this.RemoveDrills(path);
        }

        /// <summary>
        /// Indices are collected in one scan and the paths removed afterwards by reference, so the
        /// returned indices refer to the layer before any removal.
        /// </summary>
        public List<int> RemoveEmptyPaths(VectorGraphicLayer layer)
        {
            List<VectorGraphicPath> pathsToRemove = new List<VectorGraphicPath>();
            List<int> pathIndicesToRemove = new List<int>();
            for(int i = 0; i < layer.Paths.Count; i++)
            {
                if(layer.Paths[i].Commands.Count == 0)
                {
                    pathsToRemove.Add(layer.Paths[i]);
                    pathIndicesToRemove.Add(i);
                }       
            }
            foreach(var path in pathsToRemove)
                layer.RemovePath(path, true);
            
            return pathIndicesToRemove;
        }

        /// <summary>
        /// Pairs each path with its predecessor, the first path with the last one. An open path
        /// whose own ends lie within locationDistance is closed; otherwise, when it and its
        /// predecessor are both open and the gap between them is under the distance, a line bridges
        /// the gap, its commands are appended to the predecessor and it is removed. Example:
        /// distance 500 and a 300-unit gap give 90000 &lt; 250000, so the paths join.
        /// </summary>
        public void CloseGaps(VectorGraphicLayer layer, double locationDistance = 500)
        {
            double locationDistanceSqr = locationDistance * locationDistance;
            int i;
            VectorGraphicPath path0;
            VectorGraphicPath path1;
            dvec3 path0End;
            dvec3 path1Start;
            var isPath0NotClosed = false;
            var isPath1NotClosed = false;
            for(i = 0; i < layer.Paths.Count; i++)
            {
                // For i = 0 the predecessor is the last path. With a single path both names refer
                // to the same path, and its gap test equals the own-ends test below, so it is
                // closed rather than appended to itself.
                path0 = layer.Paths[i > 0 ? i-1 : layer.Paths.Count - 1];
                path1 = layer.Paths[i];

                path0End = path0.EndPoint;
                path1Start = path1.Location;

                isPath0NotClosed = !path0.IsClosed;
                isPath1NotClosed = !path1.IsClosed;

                var endWithStart = isPath1NotClosed && (path1.EndPoint - path1.Location).LengthSqr < locationDistanceSqr;

                if(endWithStart)
                {
                    path1.ClosePath();
                    continue;
                }

                // Paths is not closed and Gap between the two is smaller than location distance - create connect line
                bool needToCloseGap = isPath0NotClosed & isPath1NotClosed & (path1Start - path0End).LengthSqr < locationDistanceSqr;
                if(needToCloseGap)
                {
                    path0.LineTo(path1Start);
                    path0.CopyAndAppendMetafileCommands(path1.Commands);
                    layer.RemovePath(i, true);
                    // Stepping back re-examines this slot, which now holds the next path, against
                    // the joined one; when i was 0, the first path has been appended to the last.
                    i--;
                    continue;
                }
            }
        }

        /// <summary>
        /// Turns every path into spaced drill points and replaces all layer paths with single
        /// laser-on paths at those points. Each path contributes its start, then its geometric
        /// commands are queued, and whenever a run ends, the run's transformed length is divided
        /// into equal steps close to spacing. With forceCorners, a heading change of more than 20
        /// degrees ends a run, so corners get points, and polylines are cut into sub-polylines at
        /// such corners.
        /// </summary>
        public void ReplaceAllByDrills(VectorGraphicLayer layer, dmat4 transformation, double spacing, bool forceCorners, LaserOnMode mode, int pulses, double time)
        {
            List<dvec3> points = new List<dvec3>();

            // Heading changes up to this angle, 20 degrees in radians, do not count as corners.
            var minCoh = 20 * MathNet.Numerics.Constants.Degree;
            for(int i = 0; i < layer.Paths.Count; i++)
            {
                var path = layer.Paths[i];
                // Length walked since the last point; it carries across commands and runs of the
                // same path and restarts at 0 for each path.
                var lengthLastCommand = 0.0;
                // Heading at the end of the previous segment or command; null until the path has
                // one, so the first segment never counts as a corner.
                double? lastHeading = null;
                var commandsToSegment = new List<(BaseMetafileCommand command, double length, bool isLastCommand)>();
                points.Add(path.Location);

                for(int j = 0; j < path.Commands.Count; j++)
                {
                    var command = path.Commands[j];
                    
                    // Non-geometric commands add neither length nor points.
                    if(!command.IsGeometric)
                    {
                        continue;
                    }

                    // Lengths are measured after transformation, so spacing is in transformed
                    // units.
                    var length = command.GetTransformedLength(transformation).Value;
                    bool isLastCommand = j == path.Commands.Count - 1;

                    if(forceCorners)
                    {
                        if(command is PolyLineMetafileCommand polyLine)
                        {
                            var lineLength = 0.0;
                            int polyLineStart = 0;
                            dvec3 polyLineStartPoint = polyLine.SegmentEndPointPair.startPoint;
                            dvec3 start, end;
                            int p;
                            for(p = 0; p < polyLine.Points.Count; p++)
                            {
                                // Segment p runs from the previous point, or from the command's
                                // start for p = 0, to point p.
                                start = p == 0 ? polyLine.SegmentEndPointPair.startPoint : polyLine.Points[p-1];
                                end = polyLine.Points[p];
                                var l = end - start;
                                var transL = Utils.TransformPoint(l, transformation);
                                var transLength = transL.Length;
                                var transLAngle = transL.xy.Angle;

                                // Start of new polyline or first start
                                var isNewHeadingToo = Handle(transLAngle);
                                // A corner inside the polyline first queues the run so far as a
                                // sub-polyline; in both cases the queued commands are then spaced
                                // out as one run.
                                if (isNewHeadingToo)
                                {
                                    if (p != 0)
                                        HandleNewLine(false);
                                    HandleCalculations();
                                }

                                lastHeading = transLAngle;
                                lineLength += transLength;

                                // End of polyLine - build up the polyLine in case of heading match
                                if(p == polyLine.Points.Count-1)
                                {
                                    // Advancing p makes the last run include the final point; the
                                    // loop's own increment then ends the loop.
                                    p++;
                                    HandleNewLine(true);
                                }
                            }

                            // Queues the points from polyLineStart up to p as one command: the
                            // polyline itself when the run covers all its points, otherwise a new
                            // sub-polyline from the run's start point to start, or to end on the
                            // final run. The next run then begins at start.
                            void HandleNewLine(bool isLastPoint)
                            {
                                int polyLineLength = p - (polyLineStart);
                                if (polyLineLength == polyLine.Points.Count)
                                {
                                    commandsToSegment.Add((polyLine, lineLength, isLastPoint && isLastCommand));
                                }
                                else
                                {
                                    var subline = (PolyLineMetafileCommand)this._metafileCommandFactory(typeof(PolyLineMetafileCommand));
                                    subline.SegmentEndPointPair = (polyLineStartPoint, isLastPoint ? end : start);
                                    subline.AddPoints(polyLine.Points.Skip(polyLineStart).Take(polyLineLength));
                                    commandsToSegment.Add((subline, lineLength, isLastPoint && isLastCommand));
                                }
                                polyLineStart = p;
                                lineLength = 0;
                                polyLineStartPoint = start;
                            }
                        }
                        else
                        {
                            (double? angle, double? heading) = Utils.GetCommandHeading(command, transformation);
                            // For other commands the first value from GetCommandHeading is
                            // compared with the previous heading, and the second becomes the new
                            // previous heading.
                            var isNewHeading = Handle(angle.Value);
                            lastHeading = heading;
                            if(isNewHeading)
                            {                            
                                HandleCalculations();
                            }
                            // The command is queued after any flush, so it begins the new run.
                            commandsToSegment.Add((command, length, isLastCommand));
                        }
                    } 
                    else
                    {
                        // Without forceCorners nothing flushes mid-path, so the whole path is one
                        // run.
                        commandsToSegment.Add((command, length, isLastCommand));
                    }
                }

                // Build up the rest
                HandleCalculations();

                // Normalises the heading difference into −π to π before comparing. Example: from
                // 175 degrees to −175 degrees the raw difference is −350 degrees, which becomes 10
                // degrees and is no corner.
                bool Handle(double angle)
                {
                    if(!lastHeading.HasValue) return false;
                    var lastAngle = lastHeading.Value;
                    var angleBetweenLastAndNew = angle - lastAngle;
                    if (angleBetweenLastAndNew > Math.PI) angleBetweenLastAndNew -= 2 * Math.PI;
                    if (angleBetweenLastAndNew < -Math.PI) angleBetweenLastAndNew += 2 * Math.PI;
                    var isNewHeadingToo = Math.Abs(angleBetweenLastAndNew) > minCoh;
                    return isNewHeadingToo;
                }

                // Adjusts the spacing so a whole number of steps fits the run. Example: a run of
                // 1050 with spacing 100 gives 10.5, which Math.Round rounds to even, 10, so points
                // are 105 apart. A run of positive length no longer than half the spacing rounds
                // to 0 and gets an infinite spacing, so no split points fall inside it.
                void HandleCalculations()
                {
                    if(!commandsToSegment.Any()) return;
                    var lineLengthSum = commandsToSegment.Sum(x => x.length);
                    var modulo = lineLengthSum / spacing;
                    // move point to point between spacing
                    var newSpacing = lineLengthSum / Math.Round(modulo, 0);
                    for(int i1 = 0; i1 < commandsToSegment.Count; i1++)
                    {
                        var tuple  = commandsToSegment[i1];
                        HandleCommand(tuple.command, tuple.length, newSpacing, tuple.isLastCommand, i1 == commandsToSegment.Count - 1);
                    }

                    commandsToSegment.Clear();
                }

                // Splits the command repeatedly at the distance still missing to the next point,
                // adding each split point and continuing with the rest. Example: spacing 105,
                // carry 30 and a 200-long command give points at 75 and 180, leaving 20 as the
                // carry.
                void HandleCommand(BaseMetafileCommand command, double length, double spacing, bool isLastCommand, bool lastInSegment)
                {
                    var pointAdded = false;
                    while(length > spacing - lengthLastCommand)
                    {
                        var result = command.SplitByLength(spacing - lengthLastCommand, transformation);
                        var first = result.Item1;
                        var second = result.Item2;
                        
                        points.Add(first.SegmentEndPointPair.endPoint);
                        
                        command = second;
                        length = command.GetTransformedLength(transformation).Value;
                        lengthLastCommand = 0;
                        pointAdded = true;
                    }

                    // Add points on every endpoint of the current path if forceCorners is true
                    // Exception is the last command of a closed path
                    var notLastCommandOrOpenPath = !isLastCommand || !path.IsClosed;
                    var addPointAtCorners = forceCorners && notLastCommandOrOpenPath;
                    // Only the last command queued in a run forces its end point, which is where
                    // the corner lies.
                    var forceLastPoint = addPointAtCorners && lastInSegment;

                    if(length - spacing >= _delta || forceLastPoint)
                    {
                        points.Add(command.SegmentEndPointPair.endPoint);
                        lengthLastCommand = 0;
                        pointAdded = true;
                    }
                    else
                    {
                        // Without a new point, the unused length adds to the carry; after a split,
                        // the carry is just the remainder behind the last point.
                        lengthLastCommand = pointAdded ? length : lengthLastCommand + length;

                        // An open path always gets a point at its very end.
                        if(!path.IsClosed && isLastCommand) 
                            points.Add(command.SegmentEndPointPair.endPoint);
                    }
                }
            }
            // The layer is cleared and then holds one laser-on path per collected point, in the
            // order collected.
            layer.ClearPaths(true);

            foreach(var point in points)
            {
                var drill = layer.AddPath(point, false, false);
                drill.LaserOn(pulses, time, mode);
            }
        }

        /// <summary>
        /// Combines multiple layers to a single layer. The VectorGraphicElementMarkerProfile.ShouldMark property differentiates layers to marking or contour.
        /// </summary>
        /// <param name="layers">Layers to combine. Will replace given list.</param>
        /// <param name="byName">When true, layers with equal names are combined. Otherwise all marking and contour layers respectively become one.</param>
        public void JoinLayers(IList<VectorGraphicLayer> layers, bool byName = false) => this.JoinLayers(layers, byName, CleanUpLayer);
        /// <summary>
        /// Lists with fewer than two layers are left alone. Index 0 is never merged, because the
        /// first layer is always either the first marking or the first contour layer. Every other
        /// layer is emptied into its target, its paths keeping the layer's pen where they had none,
        /// and then handed to the cleanup delegate.
        /// </summary>
        internal void JoinLayers(IList<VectorGraphicLayer> layers, bool byName, Action<IList<VectorGraphicLayer>, VectorGraphicLayer> cleanUpLayerDelegate)
        {
            if(layers.Count < 2) return;

            var labelMap = new Dictionary<string,VectorGraphicLayer>();
            // The first marking layer and the first contour layer are the targets that the others
            // merge into; either may be missing.
            var marking = layers.FirstOrDefault(x => x.VectorGraphicElementMarkerProfile.ShouldMark);
            var contour = layers.FirstOrDefault(x => !x.VectorGraphicElementMarkerProfile.ShouldMark);
            var name = marking?.Label ?? "Combined layer";
            // Seeds the label map with the marking layer under its label, or under the fallback
            // name when that label is null.
            if(marking != null) labelMap[name] = marking;

            for(int i = 1; i < layers.Count; i++)
            {
                var layer = layers[i];
                if(layer == marking || layer == contour) continue;

                // A target exists here: the layer shares ShouldMark with the first such layer,
                // which is marking or contour.
                var integrate = layer.VectorGraphicElementMarkerProfile.ShouldMark ? marking : contour;
                // With byName, the first layer seen with a label becomes that label's target and
                // stays in the list; later layers with that label merge into it, whatever their
                // ShouldMark.
                if(byName)
                {
                    if (labelMap.ContainsKey(layer.Label))
                    {
                        integrate = labelMap[layer.Label];
                    }
                    else
                    {
                        labelMap[layer.Label] = layer;
                        continue;
                    }
                }

                if(integrate == layer) continue;
                while(layer.Paths.Any())
                {
                    var path = layer.Paths[0];
                    // The layer's pen is copied onto paths without one before they move, since the
                    // target layer may carry a different pen.
                    path.PenNumber ??= layer.PenNumber;
                    // Keep track of Color before dispose
                    integrate.AppendPath(layer.Paths[0]);
                    layer.RemovePath(0, false);
                }
                // The step back relies on the delegate taking the emptied layer out of the list,
                // as CleanUpLayer does, so the next layer moves into slot i.
                i--;

                cleanUpLayerDelegate?.Invoke(layers, layer);
            }
        }

        /// <summary>
        /// Moves every path into a new layer per effective pen, path pen first and layer pen
        /// second, then clears the path's own pen since the new layer carries it. Paths are taken
        /// last to first, so each new layer receives them reversed: A with pen 1, B with pen 2, C
        /// with pen 1 give a pen-1 layer [C, A] and a pen-2 layer [B]. Paths without any pen gather
        /// in a layer whose pen is null.
        /// </summary>
        internal void GroupPathsByPen(IList<VectorGraphicLayer> layers, Action<IList<VectorGraphicLayer>, VectorGraphicLayer> cleanUpLayerDelegate)
        {
            // copy refers to the same list as layers, not to a separate list.
            var copy = layers;
            var newList = new List<VectorGraphicLayer>();

            foreach(var layer in copy)
            {
                for(int i = layer.Paths.Count; --i >= 0;)
                {
                    var path = layer.Paths[i];
                    var penNumber = path.PenNumber ?? layer.PenNumber;
                    // Find or create the vector graphic layer for this pen
                    var newLayer = newList.FirstOrDefault(x => x.PenNumber == penNumber);
                    if(newLayer == null)
                    {
                        newLayer = this._layerFactory();
                        newLayer.PenNumber = penNumber;
                        newList.Add(newLayer);
                    }
                    newLayer.AppendPath(path);
                    layer.RemovePath(i, false);
                    path.PenNumber = null;
                }
            }

            // Runs backwards because CleanUpLayer removes each layer from the very list being
            // indexed.
            for(int i = copy.Count; --i >= 0;)
                cleanUpLayerDelegate?.Invoke(copy, copy[i]);

            layers.AddRange(newList);
        }

        /// <summary>
        /// Removes the layer from the list before disposing it, so the list never holds a disposed
        /// layer.
        /// </summary>
        private void CleanUpLayer(IList<VectorGraphicLayer> layers, VectorGraphicLayer layer)
        {
            layers.Remove(layer);
            layer.Dispose();
        }
    }
}

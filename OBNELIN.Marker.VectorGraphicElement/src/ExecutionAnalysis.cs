/*
 * Estimates how long a marking job takes and counts its jumps, marks, points and commands by
 * walking layer groups, then their layers, then their paths, and adding each jump and mark
 * duration to one ListTypeStatistics instance. It can also pick the path indices at which the
 * command list may be split. GetSequenceListStats drives the walk. ChangePen loads the active
 * pen's speeds, delays and frequency into fields that AppendJump, AppendFirstJump and
 * AppendJumpToCloseOpenPath then read. Nothing is reset between calls: _firstJump, _lastPosition
 * and the statistics persist, so a second call on the same instance adds to the first call's
 * totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;

namespace OBNELIN.Marker.VectorGraphicElement
{
    public class ExecutionAnalysis
    {
        // With doubles comparing to zero is not reasonable. So, 5e-7 delta should be fine.
        private const double Delta = 0.0000005;
        /// <summary>
        /// TimeSpan ticks are 100 ns long, so every duration in microseconds is multiplied by this
        /// before TimeSpan.FromTicks.
        /// </summary>
        private const double TicksPerMicroSecond = 10; // ticks per microsecond for [x.y] us there are x.y * TicksPerMicroSecond ticks
        private readonly ListTypeStatistics _listStats = new ListTypeStatistics();

        /// <summary>
        /// Square of DistanceDelta (0.05² = 0.0025).
        /// </summary>
        public const double DistanceDeltaSqr = 0.0025000000000000005; // length = 0.05 mm
        public const double DistanceDelta = 0.05; // length = 0.05 mm 

        private double _jumpDelay;
        private double _jumpSpeed;
        private double _markSpeed;
        private double _laserFrequency;  // Hz
        /// <summary>
        /// Only the first jump over the whole lifetime of the instance goes through
        /// AppendFirstJump, which clears this flag.
        /// </summary>
        private bool _firstJump = true;
        /// <summary>
        /// Copied from the active pen by ChangePen; when false, the current path's commands add no
        /// time.
        /// </summary>
        private bool _shouldMark = true;
        private MarkerPen _pen;
        /// <summary>
        /// End point of the last timed command, in untransformed coordinates; AppendJump measures
        /// each jump from here.
        /// </summary>
        private dvec3 _lastPosition = dvec3.Zero;

        /// <summary>
        /// Returns the accumulated statistics. A firstListExecutionTime of int.MaxValue turns
        /// splitting off, leaving splitIndices empty; otherwise both execution times are in
        /// milliseconds. If a pen has a zero mark or jump speed, it returns early with the totals
        /// and split indices gathered so far.
        /// </summary>
        internal ListTypeStatistics GetSequenceListStats(IList<VectorGraphicLayersWrapper> layersWrappers, bool? isFilling, dvec3? firstStart,
            PenSet pens, dmat4 transformation, int firstListExecutionTime, int subsequentListExecutionTime, int minListSize,
            int maxListSize, out List<int> splitIndices)
        {
            var indices = new List<int>();
            splitIndices = indices;
            var pointCount = 0;
            var splitIndex = 0;
            var lastPointCount = 0;
            var evaluateSplitIndices = false;

            var segmentStartTime = TimeSpan.Zero;
            var firstTime = TimeSpan.Zero;
            var subsequentTime = TimeSpan.Zero;
            if (firstListExecutionTime != int.MaxValue)
            {
                evaluateSplitIndices = true;
                firstTime = TimeSpan.FromMilliseconds(firstListExecutionTime);
                subsequentTime = TimeSpan.FromMilliseconds(subsequentListExecutionTime);
            }

            dvec3? groupStartPosition = null;

            // Called once per marking path, with splitIndex equal to that path's index. A split is
            // recorded before the path only if its jump moved the head and either the points since
            // the last split reach maxListSize, or the time since the last split exceeds the
            // list's minimum time and the points reach minListSize (&& binds before ||). Example:
            // min 100, max 1000, 50 ms subsequent time, 120 points and 60 ms elapsed gives a
            // split.
            void EvaluateSplitIndices(bool jumpExecuted)
            {
                if (!evaluateSplitIndices)
                    return;

                // The first list is held to firstTime; every later one is held to subsequentTime.
                var minimumTime = indices.Count == 0 ? firstTime : subsequentTime;

                var size = pointCount - lastPointCount;

                if ((size >= maxListSize ||
                    _listStats.ExecutionTime - segmentStartTime > minimumTime && size >= minListSize) &&
                    jumpExecuted)
                {
                    indices.Add(splitIndex);
                    segmentStartTime = _listStats.ExecutionTime;
                    lastPointCount = pointCount;
                }

                splitIndex++;
            }

            // Echte graphic (not selectedGraphic) iteration
            foreach (var layersWrapper in layersWrappers.SelectMany(w => w.LayerWrappers.Select(lw => (w, lw))))
            {
                dvec3? lastStartPosition = null;
                foreach (var pathWrapper in 
                    layersWrapper.lw.PathWrappers.Where(p => isFilling == null || p.IsFilling == isFilling))
                {
                    // Total repetitions of this path, e.g. a path run 2 times in a layer run 3
                    // times in a group run once gives 6.
                    var pathWrapperExecutions = pathWrapper.Executions * layersWrapper.w.Executions * layersWrapper.lw.Executions;

                    _listStats.PathCount += pathWrapperExecutions;

                    pointCount++;

                    // A pen with zero mark or jump speed would make the duration divisions
                    // meaningless, so the walk stops here.
                    if (!ChangePen(pathWrapper.PenNumber, pens))
                        return _listStats;

                    if (_shouldMark)
                    {
                        // For the first path of a layer, the jump is repeated only per group
                        // execution; for later paths, it is repeated per layer times group
                        // execution.
                        var repeat = (lastStartPosition != null ? layersWrapper.lw.Executions : 1) * layersWrapper.w.Executions;
                        bool jumpExecuted = AppendJump(pathWrapper.Path.Location, repeat, firstStart, transformation);
                        AppendJumpToCloseOpenPath(transformation, pathWrapper, pens, pathWrapperExecutions);
                        lastStartPosition ??= pathWrapper.Path.Location;
                        groupStartPosition ??= pathWrapper.Path.Location;

                        EvaluateSplitIndices(jumpExecuted);
                    }
                    else
                        splitIndex++;

                    var firstMarkCommand = true;
                    var separatedFromPreviousPath = false;
                    foreach (var metafileCommand in pathWrapper.Path.Commands)
                    {
                        // Holds the marking state from before a possible pen change in this
                        // command, to detect a switch from a non-marking pen to a marking one.
                        bool shouldMark = _shouldMark;
                        var setPenMetafileCommand = metafileCommand as SetPenMetafileCommand;
                        if (setPenMetafileCommand != null && !ChangePen(setPenMetafileCommand.PenNumber, pens))
                            return _listStats;

                        if (!_shouldMark)
                            continue;

                        if (!shouldMark)
                            separatedFromPreviousPath = true;

                        // After such a switch, the head must first jump from _lastPosition to the
                        // start of the next drawing command.
                        if (separatedFromPreviousPath && setPenMetafileCommand == null)
                        {
                            AppendJump(metafileCommand.SegmentEndPointPair.Item1, pathWrapperExecutions, firstStart, transformation);
                            separatedFromPreviousPath = false;
                        }

                        var microVectorCommand = metafileCommand as MicroVectorMetafileCommand;
                        if (microVectorCommand != null)
                            _listStats.ExecutionTime = _listStats.ExecutionTime.Add(TimeSpan.FromTicks((long)(microVectorCommand.PointCount * 10 * TicksPerMicroSecond * pathWrapperExecutions)));
                        else
                        {
                            var markLength = metafileCommand.GetTransformedLength(transformation);

                            if (markLength != null)
                                _listStats.AddMark(markLength.Value, pathWrapperExecutions);
                            else if (metafileCommand is LaserOnMetafileCommand laserOnMetafileCommand &&
                                     Math.Abs(_laserFrequency) > Delta)
                            {
                                // Laser-on time is either given directly in µs or derived from the
                                // pulse count, e.g. 1000 pulses at 20000 Hz gives 0.05 s = 50000
                                // µs. When the frequency is near zero, neither mode adds time.
                                var time = laserOnMetafileCommand.Mode == LaserOnMode.Time
                                    ? laserOnMetafileCommand.Time
                                    : laserOnMetafileCommand.Pulses / _laserFrequency * 1e6;
                                _listStats.ExecutionTime
                                    = _listStats.ExecutionTime.Add(TimeSpan.FromTicks((long)(time * TicksPerMicroSecond * pathWrapperExecutions)));
                            }

                            //Polyline initial delay
                            var polylineDelay = 0;
                            // A polyline incurs one polygon delay per point, any other drawing
                            // command one, and a pen change none.
                            if (metafileCommand is PolyLineMetafileCommand polyLineMetafileCommand)
                                polylineDelay = polyLineMetafileCommand.PointCount;
                            else if (setPenMetafileCommand == null)
                                polylineDelay = 1;

                            _listStats.PointCount += polylineDelay * pathWrapperExecutions;

                            if (setPenMetafileCommand == null)
                                _listStats.CommandCount += pathWrapperExecutions;

                            var commandDelay = polylineDelay;
                            // The first drawing command of a path has one delay fewer, e.g. a
                            // 5-point polyline opening the path gets 4 polygon delays.
                            if (commandDelay > 0 & firstMarkCommand)
                            {
                                commandDelay--;
                                firstMarkCommand = false;
                            }

                            // Mark time in µs is length / speed + mark delay + polygon delays.
                            // Marks shorter than 1e-12 or marked at zero speed add nothing.
                            if (markLength != null && markLength >= Math.Pow(10, -12) && Math.Abs(_markSpeed) >= 0.000001)
                            {
                                _listStats.ExecutionTime = _listStats.ExecutionTime.Add(TimeSpan.FromTicks((long) 
                                    ((markLength.Value / _pen.MarkSpeed + _pen.MarkDelay + commandDelay * _pen.PolyDelay) * TicksPerMicroSecond * 
                                     pathWrapperExecutions).Value));
                            }
                            if (shouldMark)
                                _lastPosition = metafileCommand.SegmentEndPointPair.Item2;

                            // A pen change counts as 30 points toward the list-size limits used
                            // for splitting.
                            pointCount = pointCount + (metafileCommand is SetPenMetafileCommand ? 30 : metafileCommand.PointCount);
                        }
                    }

                    if (pathWrapper.Path.Commands.Any())
                        _listStats.FinishTrajectory();

                    // Jump to start, outline path:
                    if (pathWrapper == layersWrapper.lw.PathWrappers.LastOrDefault() && layersWrapper.lw.Executions > 1 && lastStartPosition != null)
                    {
                        AppendJump(lastStartPosition.Value, layersWrapper.lw.Executions - 1, firstStart, transformation);
                        lastStartPosition = null;
                    }
                    // Jump to start, layer path, e.g. hatch with contour
                    if (pathWrapper == layersWrapper.lw.PathWrappers.LastOrDefault() && layersWrapper.lw == layersWrapper.w.LayerWrappers.LastOrDefault() &&
                        layersWrapper.w.Executions > 1 && groupStartPosition != null)
                    {
                        dvec3 lastJumpPosition = groupStartPosition.Value;
                        AppendJump(lastJumpPosition, layersWrapper.w.Executions - 1, firstStart, transformation);
                        groupStartPosition = null;
                    }
                }
            }

            // Done
            return _listStats;
        }

        /// <summary>
        /// Unknown pen numbers fall back to the default pen; missing values become 0, and marking
        /// defaults to on. Returns false if the mark or jump speed is effectively zero.
        /// </summary>
        private bool ChangePen(int penNr, PenSet pens)
        {
            _pen = pens.PenMap.ContainsKey(penNr) ? pens[penNr] : pens.DefaultPen;
            _jumpDelay = _pen.JumpDelay ?? 0.0;
            _jumpSpeed = _pen.JumpSpeed ?? 0.0;
            _markSpeed = _pen.MarkSpeed ?? 0.0;
            _laserFrequency = _pen.LaserFrequency ?? 0.0;
            _shouldMark = _pen.ShouldMark ?? true;

            return Math.Abs(_markSpeed) >= Delta && Math.Abs(_jumpSpeed) >= Delta;
        }

        /// <summary>
        /// Adds the jump from _lastPosition to location, repeated executions times, and returns
        /// whether the head actually moves. The length is recorded in the statistics even when it
        /// is shorter than DistanceDelta, but it then adds no time. Example: length 10, speed 2,
        /// delay 100 gives (5 + 100)·10 = 1050 ticks per execution. This method does not move
        /// _lastPosition.
        /// </summary>
        private bool AppendJump(dvec3 location, int executions, dvec3? firstStart, dmat4 transformation)
        {
            if (_firstJump)
                return AppendFirstJump(location, firstStart, transformation);

            // Compute time jump
            var transformedLocation = Utils.TransformPoint(location - _lastPosition, transformation, false);
            var jumpLength = transformedLocation.Length;
            _listStats.AddJump(jumpLength, executions);

            // Are we equal to last position - no jump
            if (jumpLength < DistanceDelta)
                return false;

            var time = TimeSpan.FromTicks((long)((jumpLength / _jumpSpeed + _jumpDelay) * TicksPerMicroSecond) * executions);
            _listStats.ExecutionTime = _listStats.ExecutionTime.Add(time);

            return true;
        }

        /// <summary>
        /// firstStart is compared with the transformed location, so it is expected in transformed
        /// coordinates. Without it, only the jump delay is charged. Unlike AppendJump, this records
        /// the jump only when it reaches DistanceDelta, and only once.
        /// </summary>
        private bool AppendFirstJump(dvec3 location, dvec3? firstStart, dmat4 transformation)
        {
            _firstJump = false;

            // There is no first start location (there is only one execution of a group) - directly use the location
            if (firstStart == null)
            {
                _listStats.ExecutionTime = _listStats.ExecutionTime.Add(TimeSpan.FromTicks((long)((_pen.JumpDelay ?? 0) * TicksPerMicroSecond)));
                return true;
            }

            // Compute jump length
            var transformedLocation = Utils.TransformPoint(location, transformation, true);
            var jumpLength = (transformedLocation - firstStart.Value).Length;

            // Are we equal to last position - no jump
            if (jumpLength < DistanceDelta)
                return false;

            _listStats.AddJump(jumpLength, 1);
            _listStats.ExecutionTime = _listStats.ExecutionTime.Add(TimeSpan.FromTicks((long)((jumpLength / _jumpSpeed + _jumpDelay) * TicksPerMicroSecond)));

            return true;
        }

        /// <summary>
        /// For a path that repeats, adds executions − 1 jumps from its last executed position back
        /// to its start. If no such position exists, the origin is used instead.
        /// </summary>
        private void AppendJumpToCloseOpenPath(dmat4 transformation, VectorGraphicPathWrapper pathWrapper, PenSet pens, int executions)
        {
            // Jump to start
            if (pathWrapper.Executions > 1)
            {
                var lastStartPos = pathWrapper.Path.GetLastExecutedPosition(pathWrapper.PenNumber, pens) ?? dvec3.Zero;
                var jumpLength = Utils.TransformPoint(pathWrapper.Path.Location - lastStartPos, transformation, false).Length;
                if (jumpLength >= DistanceDelta)
                {
                    _listStats.AddJump(jumpLength, executions - 1);
                    _listStats.ExecutionTime = _listStats.ExecutionTime.Add(TimeSpan.FromTicks((long)((jumpLength / _jumpSpeed + _jumpDelay) * TicksPerMicroSecond * (executions - 1))));
                }
            }
        }
    }
}

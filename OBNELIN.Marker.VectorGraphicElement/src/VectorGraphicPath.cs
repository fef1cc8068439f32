/*
 * Builds and edits a contour as an ordered list of metafile commands that starts at Location, and
 * turns it into executable pieces with laser power ramps. Each builder method gets a command from
 * the injected factory, subscribes to its CommandChanged event, appends it and chains its end
 * point from the previous command's end. Edits that shift commands re-chain end points forward
 * from the first affected command. This happens at once, or, while
 * SharedProfile.QueueMetafileCommandsUpdate is set, the commands are queued until
 * FlushMetafileCommandsUpdate. PrepareExecution splits the path by pen and continuity, then
 * PrepareRamp copies each piece and splits commands to insert ramping SetData commands at computed
 * lengths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.VectorGraphicElement.Filling;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.Shared;
using SkiaSharp;

namespace OBNELIN.Marker.VectorGraphicElement;

/// <summary>
/// Represents a drawn contour path of a <see cref="VectorGraphicJob" />.
/// </summary>
public abstract class VectorGraphicPath : BaseVectorGraphicElement
{
    /// <summary>
    /// Tolerance for positions and lengths. Points closer than this count as the same point in
    /// PrepareExecution, and ramp lengths within it count as reached or as matching a command
    /// boundary.
    /// </summary>
    private const double _delta = 5e-07;

    /// <summary>
    /// Upper bound on the points one polyline or micro-vector command may hold. LineTo, PolyLineTo
    /// and MicroVectorTo start a new command once appending would reach it.
    /// </summary>
    private const int _maxDvec3ListSize = 89478482;

    /// <summary>
    /// Backing field of Location. DoReverseOrder writes it directly, so the setter's re-chaining
    /// and change event are not raised while the list is being reordered.
    /// </summary>
    private dvec3 _location;
    
    /// <summary>
    /// Commands whose end points must be recomputed, collected while queued updates are enabled.
    /// The list may hold duplicates or commands already removed; UpdateEndPoints filters both out
    /// when FlushMetafileCommandsUpdate processes it.
    /// </summary>
    private readonly List<BaseMetafileCommand> _queuedCommands = new();

    /// <summary>
    /// End point of the command before the last one, or Location when there is at most one command.
    /// Builder methods read it right after appending or reusing the last command, so it is the
    /// point that command must be chained from.
    /// </summary>
    private dvec3 PreviousEndPoint =>
        InternalCommands.Count > 1 ? InternalCommands[^2].SegmentEndPointPair.Item2 : Location;

    /// <summary>
    /// Creates new paths for PrepareExecution and PrepareRamp. The bool argument is !HasJump for
    /// the first split piece and false everywhere else.
    /// </summary>
    private Func<bool, VectorGraphicPath> _pathFactory;
    
    protected VectorGraphicPath()
    {
        // The list must exist before anything can add commands; InjectDependencies only resolves
        // the two factories.
        InternalCommands = new List<BaseMetafileCommand>();

        InjectDependencies();
    }

    /// <summary>
    /// Maps a command type to a new instance. It is used for every command the path creates, copies
    /// or splits.
    /// </summary>
    protected Func<Type, BaseMetafileCommand> MetafileCommandFactory { get; private set; }

    /// <summary>
    /// Ordered contour commands in drawing order. Each command is chained from the end of the one
    /// before it, or from Location at index 0.
    /// </summary>
    protected List<BaseMetafileCommand> InternalCommands { get; }

    public bool IsMotfResetJump { get; set; }

    /// <summary>
    /// Set for the whole path by SendTrigger from its ignoreTransformation argument.
    /// </summary>
    public bool IgnoreTransformation { get; protected set; } = false;

    /// <summary>
    /// Copied by DoCopyFrom. PrepareExecution passes its negation to the path factory for the first
    /// split piece.
    /// </summary>
    public bool HasJump { get; protected set; } = true;

    /// <summary>
    /// Location or starting point of path graphic
    /// </summary>
    public dvec3 Location
    {
        get => _location;
        // Moving the start re-chains every command, because all derived end points hang off the
        // first command's start. When updates are queued, the commands are only queued here.
        set
        {
            _location = value;

            if (InternalCommands.Any())
                UpdateEndPoints(InternalCommands, SharedProfile.QueueMetafileCommandsUpdate);
            OnVectorGraphicElementChanged(CommandListType.Contour);
        }
    }

    /// <summary>
    /// Internal arcs, splines or polylines of a path graphic
    /// </summary>
    public IReadOnlyList<BaseMetafileCommand> Commands => InternalCommands;

    /// <summary>
    /// Path graphic end point, based on internal contour plus start point
    /// </summary>
    public override dvec3 EndPoint =>
        InternalCommands.Any()
            ? InternalCommands[^1].SegmentEndPointPair.Item2
            : Location;

    /// <summary>
    /// Compares the squared distance between start and end with 1, so the path counts as closed
    /// when its end lies less than one unit from Location. An empty path has EndPoint equal to
    /// Location and therefore counts as closed.
    /// </summary>
    public bool IsClosed => (Location - EndPoint).LengthSqr < 1;

    /// <summary>
    /// Resolves both factories from InstanceResolver. It runs once from the constructor, so later
    /// code can rely on them being set.
    /// </summary>
    private void InjectDependencies()
    {
        MetafileCommandFactory = InstanceResolver.Create<Func<Type, BaseMetafileCommand>>();
        _pathFactory = InstanceResolver.Create<Func<bool, VectorGraphicPath>>();
    }

    /// <summary>
    /// Appends a pen change as its own command. A penNumber below 1 throws ApplicationException
    /// before anything is added. The pen command is chained at the previous end, since it adds no
    /// geometry.
    /// </summary>
    public virtual BaseMetafileCommand SetPen(int penNumber)
    {
        if (penNumber < 1)
            throw new ApplicationException("Pen number must be at least 1.");

        var command = (SetPenMetafileCommand)CreateAndAddMetafileCommand<SetPenMetafileCommand>();
        command.PenNumber = penNumber;
        command.UpdateEndPoint(PreviousEndPoint);

        OnPenNumberChanged();

        OnVectorGraphicElementChanged(CommandListType.Contour);

        return command;
    }

    /// <summary>
    /// Appends one point. Consecutive calls extend the same trailing polyline instead of creating
    /// commands; for example, three LineTo calls after an arc yield one polyline with three points.
    /// A new polyline starts when the last command has another type or the point cap would be
    /// reached.
    /// </summary>
    public virtual BaseMetafileCommand LineTo(dvec3 endPoint)
    {
        PolyLineMetafileCommand command;
        if (InternalCommands.LastOrDefault() is PolyLineMetafileCommand last &&
            last.PointCount + 1 < _maxDvec3ListSize)
            command = last;
        else
            command = (PolyLineMetafileCommand)CreateAndAddMetafileCommand<PolyLineMetafileCommand>();

        command.Points.Add(endPoint);
        // When the last polyline is reused, PreviousEndPoint is the end of the command before it,
        // which is the polyline's own start. Its end is therefore recomputed from there up to the
        // newly added point.
        command.UpdateEndPoint(PreviousEndPoint);

        OnVectorGraphicElementChanged(CommandListType.Contour);

        return command;
    }

    /// <summary>
    /// Adds a polyline to a path graphic
    /// </summary>
    /// <param name="points">Reference points of polyline, separated by commas</param>
    public virtual BaseMetafileCommand PolyLineTo(IEnumerable<dvec3> points)
    {
        // Materialized once, so the count check and AddPoints see the same points.
        var pointsList = points.ToList();

        PolyLineMetafileCommand command;
        // The whole batch must fit below the cap. Otherwise all of it goes into a fresh polyline;
        // it is not split across two commands.
        if (InternalCommands.LastOrDefault() is PolyLineMetafileCommand last &&
            last.PointCount + pointsList.Count < _maxDvec3ListSize)
            command = last;
        else
            command = (PolyLineMetafileCommand)CreateAndAddMetafileCommand<PolyLineMetafileCommand>();

        command.AddPoints(pointsList);
        command.UpdateEndPoint(PreviousEndPoint);

        OnVectorGraphicElementChanged(CommandListType.Contour);

        return command;
    }

    /// <summary>
    /// Works like PolyLineTo, but the trailing micro-vector command is reused only if its
    /// VectorType matches. A different type starts a new command carrying that type.
    /// </summary>
    public virtual BaseMetafileCommand MicroVectorTo(IEnumerable<dvec3> points, MicroVectorType vectorType)
    {
        var pointsList = points.ToList();

        MicroVectorMetafileCommand command;
        if (InternalCommands.LastOrDefault() is MicroVectorMetafileCommand last &&
            last.VectorType == vectorType &&
            last.PointCount + pointsList.Count < _maxDvec3ListSize)
        {
            command = last;
        }
        else
        {
            command = (MicroVectorMetafileCommand)CreateAndAddMetafileCommand<MicroVectorMetafileCommand>();
            command.VectorType = vectorType;
        }

        command.AddPoints(pointsList);
        command.UpdateEndPoint(PreviousEndPoint);

        OnVectorGraphicElementChanged(CommandListType.Contour);

        return command;
    }

    /// <summary>
    /// Adds an arc to a path graphic.
    /// </summary>
    public virtual BaseMetafileCommand ArcTo(double angle, dvec3 centerPoint, bool isHelix = false)
    {
        // Each arc call creates a new command, even right after another arc. Its end point is
        // derived by UpdateEndPoint from the previous end together with the stored angle and
        // centre.
        var command = (ArcToMetafileCommand)CreateAndAddMetafileCommand<ArcToMetafileCommand>();
        command.Angle = angle;
        command.CenterPoint = centerPoint;
        command.IsHelix = isHelix;
        command.UpdateEndPoint(PreviousEndPoint);

        OnVectorGraphicElementChanged(CommandListType.Contour);

        return command;
    }

    /// <summary>
    /// Always creates a new ellipse command; it is chained from the previous end like an arc.
    /// </summary>
    public virtual BaseMetafileCommand EllipseTo(
        double orientationAngle,
        double sweepAngle,
        double axesRatio,
        dvec3 centerPoint,
        bool isHelix = false)
    {
        var command = (EllipseToMetafileCommand)CreateAndAddMetafileCommand<EllipseToMetafileCommand>();
        command.OrientationAngle = orientationAngle;
        command.SweepAngle = sweepAngle;
        command.AxesRatio = axesRatio;
        command.CenterPoint = centerPoint;
        command.IsHelix = isHelix;
        command.UpdateEndPoint(PreviousEndPoint);

        OnVectorGraphicElementChanged(CommandListType.Contour);

        return command;
    }

    /// <summary>
    /// The curve's end point is stored explicitly on the command, then UpdateEndPoint chains it
    /// from the previous end.
    /// </summary>
    public virtual BaseMetafileCommand QuadraticCurveTo(dvec3 controlPoint, dvec3 endPoint)
    {
        var command = (QuadraticCurveToMetafileCommand)CreateAndAddMetafileCommand<QuadraticCurveToMetafileCommand>();
        command.ControlPoint = controlPoint;
        command.EndPoint = endPoint;
        command.UpdateEndPoint(PreviousEndPoint);

        OnVectorGraphicElementChanged(CommandListType.Contour);

        return command;
    }

    public virtual BaseMetafileCommand CubicCurveTo(dvec3 firstControlPoint, dvec3 secondControlPoint, dvec3 endPoint)
    {
        var command = (CubicCurveToMetafileCommand)CreateAndAddMetafileCommand<CubicCurveToMetafileCommand>();
        command.FirstControlPoint = firstControlPoint;
        command.SecondControlPoint = secondControlPoint;
        command.EndPoint = endPoint;
        command.UpdateEndPoint(PreviousEndPoint);

        OnVectorGraphicElementChanged(CommandListType.Contour);

        return command;
    }

    /// <summary>
    /// Placed at the previous end. In Time ramping mode, PrepareRamp treats its duration (Time, or
    /// Pulses over the laser frequency) as a length along the path.
    /// </summary>
    public virtual BaseMetafileCommand LaserOn(
        int pulses, double time = 0,
        LaserOnMode mode = LaserOnMode.Pulse)
    {
        var command = (LaserOnMetafileCommand)CreateAndAddMetafileCommand<LaserOnMetafileCommand>();
        command.Pulses = pulses;
        command.Time = time;
        command.Mode = mode;
        command.UpdateEndPoint(PreviousEndPoint);

        OnVectorGraphicElementChanged(CommandListType.Contour);

        return command;
    }

    public virtual BaseMetafileCommand LaserOff()
    {
        var command = (LaserOffMetafileCommand)CreateAndAddMetafileCommand<LaserOffMetafileCommand>();
        command.UpdateEndPoint(PreviousEndPoint);

        OnVectorGraphicElementChanged(CommandListType.Contour);

        return command;
    }

    /// <summary>
    /// Unlike the other builders, this one chains the command to the endPoint argument rather than
    /// the previous end, and it returns nothing. It also overwrites IgnoreTransformation for the
    /// entire path.
    /// </summary>
    public virtual void SendTrigger(
        dvec3 endPoint,
        int outPin,
        int outPort,
        HardwareTriggerPolarity outPolarity,
        int? inPin = null,
        int? inPort = null,
        HardwareTriggerPolarity? inPolarity = null,
        double duration = 0.01,
        bool ignoreTransformation = false)
    {
        IgnoreTransformation = ignoreTransformation;

        var command = (HardwareTriggerMetafileCommand)CreateAndAddMetafileCommand<HardwareTriggerMetafileCommand>();
        command.OutPin = outPin;
        command.OutPort = outPort;
        command.OutPolarity = outPolarity;
        command.InPin = inPin;
        command.InPort = inPort;
        command.InPolarity = inPolarity;
        command.Duration = duration;
        command.UpdateEndPoint(endPoint);

        OnVectorGraphicElementChanged(CommandListType.Contour);
    }

    public virtual BaseMetafileCommand SetBitmap(SKBitmap bitmap, dvec3 position, dvec3 size)
    {
        var command = (SetBitmapMetafileCommand)CreateAndAddMetafileCommand<SetBitmapMetafileCommand>();
        command.Bitmap = bitmap;
        command.Position = position;
        command.Size = size;
        command.UpdateEndPoint(PreviousEndPoint);

        OnVectorGraphicElementChanged(CommandListType.Contour);

        return command;
    }

    /// <summary>
    /// Data is appended to the command's list only when it is non-null; with null the list stays as
    /// the factory created it.
    /// </summary>
    public virtual BaseMetafileCommand SetData(
        SetDataMetafileCommandCode code,
        string message,
        IList<double>? data = null)
    {
        var command = (SetDataMetafileCommand)CreateAndAddMetafileCommand<SetDataMetafileCommand>();
        command.Code = code;
        command.Message = message;

        if (data != null) command.Data.AddRange(data);
        command.UpdateEndPoint(PreviousEndPoint);

        OnVectorGraphicElementChanged(CommandListType.Contour);

        return command;
    }

    /// <summary>
    /// Copies each source command into a fresh instance of its runtime type and appends it, leaving
    /// the source commands untouched. Each copy is chained from the current EndPoint, which already
    /// includes the copies appended earlier in the loop. One change event is raised after the whole
    /// batch.
    /// </summary>
    public virtual void CopyAndAppendMetafileCommands(IEnumerable<BaseMetafileCommand> commands)
    {
        foreach (var command in commands)
        {
            var newCommand = MetafileCommandFactory(command.GetType());

            newCommand.CopyFrom(command);
            newCommand.UpdateEndPoint(EndPoint);

            AddMetafileCommand(newCommand);
        }

        OnVectorGraphicElementChanged(CommandListType.Contour);
    }

    /// <summary>
    /// index may range from 0 to Count. The command is chained from its predecessor, or from
    /// Location at index 0. If something follows it, the chain is recomputed starting at the next
    /// command.
    /// </summary>
    public virtual void InsertMetafileCommand(int index, BaseMetafileCommand command)
    {
        var previousEndPoint = index > 0 ? InternalCommands[index - 1].SegmentEndPointPair.Item2 : Location;
        command.UpdateEndPoint(previousEndPoint);
        command.CommandChanged += OnCommandChanged;

        InternalCommands.Insert(index, command);
        if (index + 1 < InternalCommands.Count) UpdateEndPoints(InternalCommands[index + 1]);

        OnVectorGraphicElementChanged(CommandListType.Contour);
    }

    /// <summary>
    /// Move a single metafile command within the path or MOTF section.
    /// </summary>
    /// <param name="oldIndex"></param>
    /// <param name="newIndex"></param>
    public virtual void MoveMetafileCommand(int oldIndex, int newIndex)
    {
        MoveMetafileCommandRange(oldIndex, 1, newIndex);
    }

    /// <summary>
    /// Move a range of metafile commands within the path or MOTF section.
    /// </summary>
    /// <param name="startIndex"></param>
    /// <param name="count"></param>
    /// <param name="newIndex"></param>
    public virtual void MoveMetafileCommandRange(int startIndex, int count, int newIndex)
    {
        // The change event is raised only when something actually moved. The flush always runs, so
        // any queued updates, including those queued by the move itself, are applied before the
        // method returns.
        if (DoMoveMetafileCommandRange(startIndex, count, newIndex))
            OnVectorGraphicElementChanged(CommandListType.Contour);

        FlushMetafileCommandsUpdate();
    }

    /// <summary>
    /// IndexOf yields -1 for a command not in this path, and RemoveMetafileCommandRange rejects
    /// that index by returning false.
    /// </summary>
    public virtual bool RemoveMetafileCommand(BaseMetafileCommand command)
    {
        return RemoveMetafileCommandAt(InternalCommands.IndexOf(command));
    }

    public virtual bool RemoveMetafileCommandAt(int index)
    {
        return RemoveMetafileCommandRange(index, 1);
    }

    public virtual bool RemoveMetafileCommandRange(int index, int count)
    {
        // Negative or past-end indices return false. count is clamped to the list end, so a count
        // larger than the remainder removes everything from index onward.
        if (index < 0 || index >= InternalCommands.Count) return false;

        var end = Math.Min(InternalCommands.Count, index + count);
        // Handlers are detached first, so removed commands no longer trigger updates on this path.
        for (var i = index; i < end; i++) InternalCommands[i].CommandChanged -= OnCommandChanged;
        InternalCommands.RemoveRange(index, end - index);

        // The command that moved into index is re-chained from its new predecessor. Nothing is
        // needed when the removed range was at the end.
        if (index < InternalCommands.Count) UpdateEndPoints(InternalCommands[index]);

        OnVectorGraphicElementChanged(CommandListType.Contour);

        return true;
    }

    /// <summary>
    /// Appends a straight line back to Location only when the end is one unit or more away. An
    /// already closed path is left unchanged.
    /// </summary>
    public virtual void ClosePath()
    {
        if (!IsClosed)
            LineTo(Location);
    }

    /// <summary>
    /// Rotates a closed path so it begins at the end of command, or, for a polyline with index
    /// &gt;= 0, at its point index. In that case the polyline is split: points after index move
    /// into a new polyline inserted right after it. Everything from the first command through the
    /// chosen one is then moved behind the rest. For example, with A, B, C, D and B chosen without
    /// a split, range 0..1 moves to index 2, giving C, D, A, B.
    /// </summary>
    public virtual void SetNewStart(BaseMetafileCommand command, int index)
    {
        if (!IsClosed)
            throw new Exception("Start can only be redefined for closed path.");

        if (!InternalCommands.Contains(command))
            throw new ArgumentException("Command not part of path.");

        var commandIndex = InternalCommands.IndexOf(command);

        var newStart = command.SegmentEndPointPair.Item2;

        if (command is PolyLineMetafileCommand polyLineMetafileCommand)
        {
            if (index >= 0)
            {
                newStart = polyLineMetafileCommand.Points[index];

                var newCommand = (PolyLineMetafileCommand)MetafileCommandFactory(typeof(PolyLineMetafileCommand));
                newCommand.Points.AddRange(polyLineMetafileCommand.Points.Skip(index + 1));

                // Trailing points are removed until the polyline ends at point index.
                while (polyLineMetafileCommand.PointCount > index + 1)
                    polyLineMetafileCommand.Points.RemoveAt(polyLineMetafileCommand.PointCount - 1);

                newCommand.CommandChanged += OnCommandChanged;
                InternalCommands.Insert(commandIndex + 1, newCommand);
            }
        }

        // Setting Location re-chains the commands before the rotation. The move afterwards
        // re-chains again from index 0, its lowest touched index.
        Location = newStart;

        // newIndex counts positions after the range is taken out, so Count - commandIndex - 1
        // places the range at the very end.
        MoveMetafileCommandRange(0, commandIndex + 1, InternalCommands.Count - commandIndex - 1);
    }

    /// <summary>
    /// Apply transformation and remove none marked and/or none geometric.
    /// </summary>
    /// <param name="transformation"></param>
    /// <param name="removeNonMarked"></param>
    /// <param name="removeNonGeometric"></param>
    /// <param name="defaultPenNumber"></param>
    /// <returns></returns>
    public virtual IList<VectorGraphicPath> PrepareExecution(PenSet penSet,
        dmat4 transformation,
        bool doRamping, bool removeNonGeometric, bool removeNonMarked,
        int defaultPenNumber, int singleSequencePass)
    {
        // Pen state during the scan. UpdatePen looks the pen up in penSet and treats a missing
        // ShouldMark as marking.
        var penNr = defaultPenNumber;
        MarkerPen pen;
        var shouldMark = true;

        void UpdatePen(int penNumber)
        {
            penNr = penNumber;
            pen = penSet.GetPenOrDefault(penNr);
            shouldMark = pen.ShouldMark ?? true;
        }

        var result = new List<VectorGraphicPath>();

        // Either flag enables the split pass. In that pass, commands under a pen whose ShouldMark
        // is false are dropped whichever flag is set, and removeNonGeometric additionally drops
        // non-geometric commands.
        if (removeNonMarked || removeNonGeometric)
        {
            VectorGraphicPath newPath = null;
            dvec3? lastPosition = null;

            // The path's own pen, or defaultPenNumber when it has none, applies until the first
            // SetPen. If that pen does not mark, no initial piece is created and lastPosition
            // stays null.
            UpdatePen(PenNumber ?? defaultPenNumber);
            if (shouldMark)
            {
                newPath = _pathFactory(!HasJump);
                newPath.PenNumber = penNr;
                newPath.Location = Location;
                lastPosition = Location;
            }

            foreach (var command in InternalCommands)
            {
                bool isZeroLength = false;

                // A pen change is flagged so that, if it also opens a new piece, it is not copied
                // into it; the new piece records the pen through PenNumber instead.
                if (command is SetPenMetafileCommand setPenCommand)
                {
                    UpdatePen(setPenCommand.PenNumber);
                    isZeroLength = true;
                }

                // Commands under a non-marking pen are skipped without updating lastPosition. The
                // first marked command afterwards therefore usually opens a new piece at its own
                // start point.
                if (!shouldMark)
                    continue;

                // A new piece starts when none exists yet, or when this command does not begin
                // within _delta of where the last kept command ended. For example, a line ending
                // at (0,0) followed by one starting at (5,0) gives two pieces.
                if (lastPosition == null || !dvec3.ApproxEqual(lastPosition.Value, command.SegmentEndPointPair.Item1, _delta))
                {
                    if (newPath != null) result.Add(newPath);

                    newPath = _pathFactory(false);
                    newPath.PenNumber = penNr;
                    newPath.Location = command.SegmentEndPointPair.Item1;
                    lastPosition = newPath.Location;

                    if (isZeroLength) continue;
                }

                // Dropped non-geometric commands leave lastPosition unchanged.
                if (removeNonGeometric && !command.IsGeometric) continue;

                // The same command instance is inserted into the piece, which chains it from the
                // piece's own predecessor and subscribes to its changes.
                newPath.InsertMetafileCommand(newPath.Commands.Count, command);
                lastPosition = command.SegmentEndPointPair.Item2;
            }

            // The last open piece is added here, because pieces are otherwise only added when a
            // successor starts.
            if (newPath != null) result.Add(newPath);
        }
        else
        {
            // Without either flag, the path itself is the single result.
            result.Add(this);
        }

        // Ramping runs per piece, and each piece may expand into several ramped paths.
        return doRamping
            ? result.SelectMany(_ => _.PrepareRamp(CommandListType.Contour, penSet, transformation, defaultPenNumber, singleSequencePass)).ToList()
            : result;
    }
    
    /// <summary>
    /// Produces ramped copies of this path for Contour, or of its flattened filling paths for
    /// Filling; any other list type yields an empty list. The outer loop runs twice. Pass 0 ramps
    /// the source paths with the pen's main ramp segments and LaserPower. Pass 1 replaces those
    /// results with re-ramped copies that use the secondary segments and SecondaryPower.
    /// </summary>
    private IList<VectorGraphicPath> PrepareRamp(
        CommandListType commandListType,
        PenSet penSet,
        dmat4 transformation,
        int defaultPenNumber,
        int singleSequencePass)
    {
        var rampedPaths = new List<VectorGraphicPath>();

        var paths = new List<VectorGraphicPath>();

        if (commandListType == CommandListType.Contour)
        {
            paths.Add(this);
        }
        else if (commandListType == CommandListType.Filling)
        {
            for (var fillingLayerIndex = 0;
                 fillingLayerIndex < FillingManager.SequenceFillings.Count;
                 fillingLayerIndex++)
                paths.AddRange(FillingManager.GetFlattenedPaths(
                    fillingLayerIndex));
        }
        else
        {
            return rampedPaths;
        }

        // Pass 1 takes a snapshot of the pass 0 output before clearing rampedPaths, so the final
        // list holds only the re-ramped paths.
        for (var passCount = 0; passCount < 2; passCount++)
        {
            var pathList = passCount == 0 ? paths.ToList() : rampedPaths.ToList();
            if (passCount == 1)
                rampedPaths.Clear();

            foreach (var path in pathList)
            {
                var penNumber = path.PenNumber ?? defaultPenNumber;
                // Pens missing from PenMap fall back to DefaultPen. A missing mark speed defaults
                // to 1 and a missing laser frequency to 0.
                var rampingPen = penSet.PenMap.TryGetValue(penNumber, out var pen)
                    ? pen
                    : penSet.DefaultPen;
                var markSpeed = rampingPen.MarkSpeed ?? 1;
                var laserFrequency = rampingPen.LaserFrequency ?? 0;

                // Only the Length and Time ramping modes allow the output to be split into several
                // passes.
                var isRamping =rampingPen.RampingMode is 
                    RampingMode.Length or RampingMode.Time;

                // Creates numberOfPasses copies of path, each with its own ramp values, and
                // appends them to rampedPaths. The local function's isRamping and path parameters
                // hide the outer variables of the same names.
                void AddRampedPath(bool isRamping, VectorGraphicPath path, bool isMain,
                    double? defaultLaserPower)
                {
                    var rampingStartSet = isMain
                        ? rampingPen.RampingStartSegments
                        : rampingPen.SecondaryRampingStartSegments;
                    var rampingEndSet = isMain
                        ? rampingPen.RampingEndSegments
                        : rampingPen.SecondaryRampingEndSegments;

                    // With ramping and singleSequencePass > 0, the path is emitted once for the
                    // start ramp if present, once for the body and once for the end ramp if
                    // present: 1 to 3 copies, further capped by singleSequencePass. Otherwise a
                    // single copy carries everything.
                    var numberOfPasses = isRamping && singleSequencePass > 0
                        ? 1 +
                          (rampingStartSet.Any() ? 1 : 0) +
                          (rampingEndSet.Any() ? 1 : 0)
                        : 1;

                    if (singleSequencePass > 0)
                        numberOfPasses = Math.Min(numberOfPasses, singleSequencePass);

                    for (var passCount2 = 0; passCount2 < numberOfPasses; passCount2++)
                    {
                        var newPath = _pathFactory(false);

                        // Each pass works on a fresh copy, so inserted SetData commands and splits
                        // never touch the source path.
                        newPath.CopyFrom(path);

                        var rampingStart = rampingStartSet;
                        var rampingEnd = rampingEndSet;

                        var localRampingValues =
                            new List<(double CustomPower, double Power, double StartLength, double Speed)>();
                        var pathLength = 0.0;
                        var totalPathLength = 0.0;

                        // Total length of the source path. In Time mode, LaserOn commands
                        // contribute markSpeed times their duration; every other command
                        // contributes its transformed length.
                        foreach (var metafileCommand in path.Commands)
                        {
                            var metafileCommandLength = CalculateMetafileCommandLength(metafileCommand,
                                rampingPen.RampingMode, laserFrequency,
                                markSpeed, transformation);
                            totalPathLength += metafileCommandLength;
                        }

                        // A ramp's extent is the X of its last breakpoint, or 0 when there is
                        // none. In Time mode X is a time, which is converted to a length by
                        // multiplying by markSpeed.
                        var rampingStartLength = rampingStart.LastOrDefault()?.Item1 ?? 0;
                        var rampingEndLength = rampingEnd.LastOrDefault()?.Item1 ?? 0;

                        var convertedStartLength = rampingPen.RampingMode == RampingMode.Time
                            ? rampingStartLength * markSpeed
                            : rampingStartLength;
                        var convertedEndLength = rampingPen.RampingMode == RampingMode.Time
                            ? rampingEndLength * markSpeed
                            : rampingEndLength;
                        var combinedLength = convertedStartLength + convertedEndLength;

                        // When the start and end ramps together exceed the path, both are scaled
                        // proportionally so they fill it exactly. Example: start 3, end 2 and
                        // total 4 give combined 5, so the start becomes 3/5*4 = 2.4 and the end
                        // 2/5*4 = 1.6.
                        var newRampingStartLength = combinedLength >= totalPathLength + _delta
                            ? convertedStartLength / combinedLength * totalPathLength
                            : convertedStartLength;
                        var newRampingEndLength = combinedLength >= totalPathLength + _delta
                            ? convertedEndLength / combinedLength * totalPathLength
                            : convertedEndLength;

                        // A single breakpoint means a constant power from length 0 with speed 0. A
                        // negative power means defaultLaserPower, or 0 when that is null.
                        if (rampingStart.Count == 1)
                        {
                            var (_, power) = rampingStart[0];
                            var customPower = power < 0 ? defaultLaserPower ?? 0 : power;

                            localRampingValues.Add((customPower, customPower, 0, 0));
                        }
                        else
                        {
                            // Each pair of neighbouring breakpoints becomes one entry: its powers,
                            // where it starts along the path, and the rate of power change per
                            // unit time. Accumulation stops once the scaled start length is
                            // passed. An empty breakpoint list adds nothing.
                            for (var i = 0; i < rampingStart.Count - 1; i++)
                            {
                                var (startX, startPower) = rampingStart[i];
                                var (finalX, finalPower) = rampingStart[i + 1];

                                var (startPower2, finalPower2, length, speed) =
                                    CalculateRampingParametersForSegment(startX, finalX,
                                        startPower, finalPower,
                                        defaultLaserPower,
                                        newRampingStartLength, rampingPen.RampingMode,
                                        markSpeed);

                                localRampingValues.Add((startPower2, finalPower2,
                                    pathLength, speed));

                                pathLength += length;
                                if (pathLength >= newRampingStartLength + _delta)
                                    break;
                            }
                        }

                        pathLength = 0;

                        var reverseCustomValues =
                            new List<(double CustomPower, double Power, double StartLength, double Speed)>();

                        // End breakpoints are measured backwards from the path end. Each entry
                        // starts at totalPathLength minus the accumulated length, and its two
                        // powers are swapped so it reads in drawing direction.
                        if (rampingEnd.Count == 1)
                        {
                            var (_, power) = rampingEnd[0];
                            var customPower = power < 0 ? (defaultLaserPower ?? 0) : power;

                            reverseCustomValues.Add((customPower, customPower, totalPathLength, 0));
                        }
                        else
                        {
                            for (var i = 1; i < rampingEnd.Count; i++)
                            {
                                var (startX, startPower) = rampingEnd[i - 1];
                                var (finalX, finalPower) = rampingEnd[i];

                                var (startPower2, finalPower2, length, speed) =
                                    CalculateRampingParametersForSegment(startX, finalX, startPower,
                                        finalPower,
                                        defaultLaserPower,
                                        newRampingEndLength, rampingPen.RampingMode,
                                        markSpeed);

                                pathLength += length;

                                reverseCustomValues.Add((finalPower2, startPower2, totalPathLength - pathLength, speed));

                                if (pathLength >= newRampingEndLength + _delta)
                                    break;
                            }
                        }

                        // Reversing puts the end entries in ascending order of start length,
                        // matching the start entries.
                        reverseCustomValues.Reverse();

                        if (localRampingValues.Any() && reverseCustomValues.Any())
                        {
                            // Bridges the body between the end of the start ramp and the beginning
                            // of the end ramp.
                            var (lastCustomPower, power, localPathEnd, speed) = localRampingValues.Last();
                            var (finalCustomPower, _, startLength, _) = reverseCustomValues[0];

                            // The time of the last start segment (power change over rate) times
                            // markSpeed gives its length, so localStartLength is where the start
                            // ramp ends. Example: a change from 20 to 50 at rate 300 with
                            // markSpeed 100 gives 30/300*100 = 10.
                            var ySpeed = rampingStart.Count == 1
                                ? 0
                                : Math.Abs(power - lastCustomPower) / speed *
                                  markSpeed;

                            var localStartLength = localPathEnd + ySpeed;
                            var localLength = startLength - localStartLength;
                            var localTime = localLength / markSpeed;

                            // In multi-pass output, only the first pass keeps the start ramp and
                            // only the last pass keeps the end ramp.
                            if (numberOfPasses > 1 && passCount2 > 0)
                                localRampingValues.Clear();
                            if (numberOfPasses > 1 && passCount2 != numberOfPasses - 1)
                                reverseCustomValues.Clear();

                            // The middle of three passes marks the body at the start ramp's final
                            // power, from length 0.
                            if (numberOfPasses == 3 && passCount2 == 1)
                            {
                                localRampingValues.Add((power, power, 0, 0));
                            }
                            else if (localLength >= _delta &&
                                     ((numberOfPasses == 1) ||
                                      (singleSequencePass == 2 && passCount2 == 1) ||
                                      (passCount2 != 0 && passCount2 != numberOfPasses - 1)))
                            {
                                // A linear transition over the body, from the start ramp's final
                                // power to the end ramp's first power. It is added for a single
                                // pass, for pass 1 when singleSequencePass is 2, or for a middle
                                // pass, provided the body is at least _delta long.
                                var ySpeed2 = Math.Abs(finalCustomPower - power) / localTime;
                                localRampingValues.Add((power, finalCustomPower, localStartLength, ySpeed2));
                            }
                        }
                        else if (localRampingValues.Any() && !reverseCustomValues.Any())
                        {
                            // Without an end ramp, passes after the first drop the start ramp
                            // entries.
                            if (numberOfPasses > 1 && passCount2 > 0)
                                localRampingValues.Clear();
                        }
                        else if (reverseCustomValues.Any() && !localRampingValues.Any())
                        {
                            // Without a start ramp, only the last pass keeps the end ramp itself.
                            // A single pass and every pass but the last also get the end ramp's
                            // first power as a constant from length 0.
                            var (customPower, _, _, _) = reverseCustomValues[0];

                            if (numberOfPasses > 1 && passCount2 != numberOfPasses - 1)
                                reverseCustomValues.Clear();

                            if (numberOfPasses == 1 ||
                                passCount2 != numberOfPasses - 1)
                                reverseCustomValues.Insert(0, (customPower, customPower, 0, 0));
                        }

                        localRampingValues.AddRange(reverseCustomValues);

                        // Every entry except the first gets -1 in its first slot. AddRampingValues
                        // therefore adds that slot as a third data value only for the first
                        // SetData command of the path.
                        for (var i = 1; i < localRampingValues.Count; i++)
                        {
                            var (power, finalPower, startLength, speed) =
                                localRampingValues[i];
                            localRampingValues[i] = (-1, finalPower, startLength, speed);
                        }

                        AddRampingValues(newPath, localRampingValues, isMain,
                            rampingPen.RampingMode,
                            laserFrequency, markSpeed, transformation);

                        rampedPaths.Add(newPath);
                    }
                }

                AddRampedPath(isRamping, path, passCount == 0, passCount == 0 ? rampingPen.LaserPower : rampingPen.SecondaryPower);
            }
        }

        return rampedPaths;

        // Inserts one SetData command per ramp entry at the entry's start length. A running table
        // of start and length per command tracks the path as it changes. An entry at a command's
        // start is inserted before that command; an entry inside a command splits it in two with
        // the SetData between the halves.
        void AddRampingValues(
            VectorGraphicPath path,
            IList<(double CustomPower, double Power, double StartLength, double Speed)> localRampingValues,
            bool isMain,
            RampingMode? rampingMode,
            double laserFrequency,
            double markSpeed,
            dmat4 transformation)
        {
            // A path without commands gets no ramp values at all.
            if (!path.Commands.Any()) return;

            var commandLengths = new List<(double StartLength, double Length)>();
            var totalPathLength = 0.0;


            foreach (var metafileCommand in path.Commands)
            {
                var metafileCommandLength = CalculateMetafileCommandLength(metafileCommand, rampingMode, laserFrequency,
                    markSpeed, transformation);

                commandLengths.Add((totalPathLength, metafileCommandLength));
                totalPathLength += metafileCommandLength;
            }

            foreach (var (requestedPenNumber, requestedPower, startLength, speed) in localRampingValues)
            {
                var setDataCommand =
                    (SetDataMetafileCommand)MetafileCommandFactory(typeof(SetDataMetafileCommand));
                setDataCommand.Code =
                    isMain ? SetDataMetafileCommandCode.Ramping : SetDataMetafileCommandCode.SecondaryRamping;
                setDataCommand.Message = isMain ? "Ramping" : "Secondary ramping";
                setDataCommand.Data.Add(requestedPower);
                setDataCommand.Data.Add(speed);
                if (requestedPenNumber >= 0) setDataCommand.Data.Add(requestedPenNumber);

                // A command matches when the start length lies after its start minus _delta and at
                // least _delta before its end. Zero-length rows, including inserted SetData
                // commands, can never match. A start at or near totalPathLength matches nothing,
                // so that entry is dropped by the check below.
                var cmdIndex = commandLengths.FindIndex(_ =>
                    _.StartLength - _delta < startLength && startLength + _delta <= _.StartLength + _.Length);
                if (cmdIndex < 0)
                    continue;

                var cmdStartLength = commandLengths[cmdIndex].StartLength;

                // At a command's start no split is needed. A zero-length row keeps the table
                // aligned with the path.
                if (Math.Abs(cmdStartLength - startLength) < _delta)
                {
                    path.InsertMetafileCommand(cmdIndex, setDataCommand);
                    commandLengths.Insert(cmdIndex, (cmdStartLength, 0));
                }
                else
                {
                    var alteringCommand = path.Commands[cmdIndex];
                    // LaserOn commands are split by time. In Time mode the split time is the
                    // offset's fraction of the command's length times its Time; otherwise it is
                    // the length offset divided by markSpeed. Other commands are split
                    // geometrically at the offset under transformation.
                    var (firstCommand, secondCommand) = alteringCommand is LaserOnMetafileCommand laserOnMetafileCommand
                        ? laserOnMetafileCommand.SplitByTime(
                            laserOnMetafileCommand.Mode == LaserOnMode.Time
                                ? (Math.Abs(startLength - cmdStartLength) / CalculateMetafileCommandLength(
                                      laserOnMetafileCommand, rampingMode, laserFrequency, markSpeed, transformation)) *
                                  laserOnMetafileCommand.Time
                                : Math.Abs(startLength - cmdStartLength) / markSpeed,
                            laserFrequency)
                        : alteringCommand.SplitByLength(startLength - cmdStartLength, transformation);

                    // A missing second half aborts ramping with an exception naming the command.
                    if (secondCommand == null)
                        throw new Exception($"Could not split '{alteringCommand}' for ramping.");

                    // The original is replaced by its halves with the SetData between them; each
                    // insert re-chains the commands that follow.
                    path.RemoveMetafileCommandAt(cmdIndex);
                    path.InsertMetafileCommand(cmdIndex, firstCommand);
                    path.InsertMetafileCommand(cmdIndex + 1, setDataCommand);
                    path.InsertMetafileCommand(cmdIndex + 2, secondCommand);

                    // The table row is replaced by three rows matching the new commands, so later
                    // entries still find correct positions.
                    commandLengths.RemoveAt(cmdIndex);

                    var firstLength = CalculateMetafileCommandLength(firstCommand, rampingMode,
                        laserFrequency, markSpeed,
                        transformation);
                    commandLengths.Insert(cmdIndex, (cmdStartLength, firstLength));
                    commandLengths.Insert(cmdIndex + 1, (cmdStartLength + firstLength, 0));

                    var secondLength = CalculateMetafileCommandLength(secondCommand, rampingMode,
                        laserFrequency, markSpeed,
                        transformation);
                    commandLengths.Insert(cmdIndex + 2, (cmdStartLength + firstLength, secondLength));
                }
            }
        }

        (double StartPower, double FinalPower, double Length, double Speed) CalculateRampingParametersForSegment(
            double startX, double finalX, double startPower, double finalPower, double? defaultPower,
            double maxLength, RampingMode? rampingMode, double markSpeed)
        {
            // Negative breakpoint powers stand for the default power, or 0 when that is null.
            var startPower2 = startPower < 0 ? (defaultPower ?? 0) : startPower;
            var finalPower2 = finalPower < 0 ? (defaultPower ?? 0) : finalPower;

            var finalX2 = finalX;
            double x;
            double length;
            // In Length mode X values are lengths. A segment running past maxLength is cut there
            // and its final power is scaled by the same ratio. Example: X 0 to 10, powers 20 to
            // 60, maxLength 5, markSpeed 100 give final power 60*5/10 = 30, length 5, time 0.05
            // and speed (30-20)/0.05 = 200.
            if (rampingMode == RampingMode.Length)
            {
                if (finalX >= maxLength + _delta)
                {
                    finalX2 = maxLength;
                    finalPower2 *= finalX2 / finalX;
                }

                length = Math.Abs(finalX2 - startX);
                x = length / markSpeed;
            }
            else
            {
                // In Time mode X values are times. They are compared with maxLength after
                // conversion to a length through markSpeed, and the cut point is converted back to
                // a time.
                if (finalX * markSpeed >= maxLength + _delta)
                {
                    finalX2 = maxLength / markSpeed;
                    finalPower2 *= finalX2 / finalX;
                }

                x = Math.Abs(finalX2 - startX);
                length = x * markSpeed;
            }

            var y = Math.Abs(finalPower2 - startPower2);

            // The speed is the power change per unit time over the segment, shortened if it was
            // cut.
            var speed = y / x;
            return (startPower2, finalPower2, length, speed);
        }

        double CalculateMetafileCommandLength(BaseMetafileCommand metafileCommand,
            RampingMode? rampingMode, double laserFrequency, double markSpeed,
            dmat4 transformation)
        {
            double metafileCommandLength;

            // In Time mode a LaserOn command's length is markSpeed times its duration, and in
            // Pulse mode the duration is Pulses over laserFrequency. Example: 100 pulses at 1000
            // with markSpeed 50 give 0.1 * 50 = 5.
            if (metafileCommand is LaserOnMetafileCommand laserOnMetafileCommand &&
                rampingMode == RampingMode.Time)
            {
                var time = laserOnMetafileCommand.Time;
                if (laserOnMetafileCommand.Mode == LaserOnMode.Pulse)
                    time = laserOnMetafileCommand.Pulses / laserFrequency;

                metafileCommandLength = markSpeed * time;
            }
            else
            {
                // Commands with no transformed length count as 0.
                metafileCommandLength =
                    metafileCommand.GetTransformedLength(transformation) ?? 0;
            }

            return metafileCommandLength;
        }
    }

    /// <summary>
    /// With a sequence index, a single filling set serves every index; otherwise the set at that
    /// index is used, and an index past the end yields an empty list. Without an index, a single
    /// set is repeated sequenceCount times and several sets are concatenated in order.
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
                for (var i = 0; i < sequenceCount; i++)
                    result.AddRange(FillingManager.SequenceFillings[0]);
            }
            else
            {
                foreach (var layers in FillingManager.SequenceFillings)
                    result.AddRange(layers);
            }
        }

        return result;
    }

    public override IList<BaseFillingProfile> GetAllFillingProfiles()
    {
        var result = new List<BaseFillingProfile>();

        result.AddRange(FillingManager.FillingProfiles);

        return result;
    }

    /// <summary>
    /// Starts from the resolved sequence pens, whose first entry is taken as the first pen (First
    /// throws if the list is empty), and adds the number of every SetPen command. The last pen is
    /// that of the final SetPen, or the first pen when there is none.
    /// </summary>
    public override (ISet<int> Contour, int penNumber, int lastPenNumber) GetPenNumbers(
        IList<int>? defaultSequencePenNumbers)
    {
        var sequencePenNumbers = ResolveSequencePenNumbers(defaultSequencePenNumbers, false);

        var firstPen = sequencePenNumbers.First();
        var lastPen = firstPen;
        ISet<int> usedPenNumbers = new HashSet<int>();

        foreach (var number in sequencePenNumbers) usedPenNumbers.Add(number);

        foreach (var command in Commands)
        {
            if (command is SetPenMetafileCommand setPenCommand)
            {
                lastPen = setPenCommand.PenNumber;

                usedPenNumbers.Add(lastPen);
            }
        }

        return (usedPenNumbers, firstPen, lastPen);
    }

    public override ISet<int> GetFillingPenNumbers(IList<int>? defaultSequencePenNumbers)
    {
        ISet<int> usedPenNumbers = new HashSet<int>();

        var sequencePenNumbers = ResolveSequencePenNumbers(defaultSequencePenNumbers, true);
        // Filling pens count only when at least one filling profile exists; otherwise the returned
        // set is empty.
        if (FillingManager.FillingProfiles.Any()) usedPenNumbers.UnionWith(sequencePenNumbers);

        return usedPenNumbers;
    }

    public int? GetLastPenNumber()
    {
        int? penNumber = null;

        // Scans backwards, so the result is the last pen change, or null when the path has none.
        for (var i = Commands.Count; --i >= 0;)
        {
            if ((Commands[i] is SetPenMetafileCommand command))
            {
                penNumber = command.PenNumber;
                break;
            }
        }

        return penNumber;
    }

    /// <summary>
    /// Returns where marked drawing first starts. That is Location if the default pen marks (a null
    /// ShouldMark counts as marking); otherwise the start of the first SetPen whose pen marks, or
    /// null.
    /// </summary>
    internal dvec3? GetFirstExecutedPosition(int defaultPenNumber, PenSet penSet)
    {
        if (penSet[defaultPenNumber].ShouldMark != false)
            return Location;

        return InternalCommands.OfType<SetPenMetafileCommand>().FirstOrDefault(_ => penSet[_.PenNumber].ShouldMark != false)?.SegmentEndPointPair.Item1;
    }

    /// <summary>
    /// Walks backwards, keeping the end of the latest command seen since the last pen change. A
    /// marking SetPen returns the kept position, and a non-marking one discards it. Example: for
    /// L1, SetPen(non-marking), L2, L2's end is discarded at the SetPen, and L1's end is returned
    /// if the default pen marks.
    /// </summary>
    public dvec3? GetLastExecutedPosition(int defaultPenNumber, PenSet penSet)
    {
        dvec3? lastPosition = EndPoint;

        for (var i = InternalCommands.Count; --i >= 0;)
        {
            var command = InternalCommands[i];
            if (command is SetPenMetafileCommand setPenCommand)
            {
                if ((penSet[setPenCommand.PenNumber].ShouldMark ?? true) && lastPosition != null)
                    return lastPosition;
                
                lastPosition = null;
            }
            else
            {
                if (lastPosition == null)
                    lastPosition = command.SegmentEndPointPair.Item2;
            }
        }
        
        // Commands before the first SetPen draw with defaultPenNumber, so that pen decides the
        // fallback.
        return penSet[defaultPenNumber].ShouldMark ?? true ? lastPosition : null;
    }

    public override bool IsEmpty()
    {
        return !Commands.Any();
    }

    public override double GetTransformedLength(dmat4 transformation)
    {
        // Commands without a transformed length add 0 to the sum.
        return Commands.Sum(x => x.GetTransformedLength(transformation) ?? 0);
    }

    public override void Dispose()
    {
        DoDispose(false, false);
    }

    /// <summary>
    /// Handlers are detached before clearing, so the commands no longer reach this path after
    /// disposal.
    /// </summary>
    protected internal override void DoDispose(bool preserveSharedProfile, bool preserveFillings)
    {
        foreach (var command in Commands)
            command.CommandChanged -= OnCommandChanged;

        InternalCommands.Clear();

        base.DoDispose(preserveSharedProfile, preserveFillings);
    }

    /// <summary>
    /// Applies all queued end point updates immediately, whatever the queue flag says, then empties
    /// the queue.
    /// </summary>
    internal virtual void FlushMetafileCommandsUpdate()
    {
        UpdateEndPoints(_queuedCommands, false);
        _queuedCommands.Clear();
    }

    /// <summary>
    /// Reverses the drawing direction: the start moves to the old end, each command is inverted,
    /// and the list is reordered so that each pen change still precedes the commands it governs. If
    /// the path has pen changes but does not begin with one, a SetPen with the path's pen is
    /// appended first, so the originally first run keeps its pen. End point updates are queued
    /// during the work and flushed at the end.
    /// </summary>
    protected override void DoReverseOrder(int defaultPenNumber, bool recursive = true)
    {
        if (!Commands.Any()) return;

        var originalQueue = SharedProfile.QueueMetafileCommandsUpdate;
        // Queueing keeps the inversions and moves from re-chaining against an order that is only
        // half built.
        SharedProfile.QueueMetafileCommandsUpdate = true;
        
        // Read before the commands are inverted, since EndPoint is derived from them.
        var ogEndPoint = EndPoint;
        _location = ogEndPoint;
        
        foreach (var metafileCommand in InternalCommands)
            metafileCommand.Invert();
        
        var commandCount = InternalCommands.Count;
        var insertIdx = commandCount - 1;
        var penNrIdx = commandCount - 1;
        var penNumberSet = true;

        if (Commands.Any(x => x is SetPenMetafileCommand))
        {
            if (Commands.First() is SetPenMetafileCommand)
            {
                penNumberSet = false;
                penNrIdx++;
            }
            else
            {
                // SetPen appends after the original commands. commandCount was read before this
                // call, so the loop below never takes the appended command from the front.
                SetPen(PenNumber ?? defaultPenNumber);
                penNrIdx++;
                insertIdx++;
            }
        }

        // Each step takes the front command. Ordinary commands are inserted in reverse order at
        // insertIdx + 1, and a pen command is placed before the run that now follows it. Example:
        // for L1, SetPen2, L2 on pen 1, SetPen1 is appended and the list becomes SetPen2, L2,
        // SetPen1, L1, so L2 draws with pen 2 and L1 with pen 1.
        for (var i = 0; i < commandCount; i++)
        {
            var item = InternalCommands[0];
            InternalCommands.RemoveAt(0);

            insertIdx--;
            penNrIdx--;

            if (penNrIdx == -1)
                penNrIdx = 0;

            if (item is SetPenMetafileCommand)
            {
                if (penNumberSet)
                {
                    InternalCommands.Insert(insertIdx + 1, item);
                    insertIdx++;
                }
                else
                {
                    InternalCommands.Insert(penNrIdx, item);
                    insertIdx = penNrIdx;
                    penNumberSet = true;
                }

                continue;
            }

            InternalCommands.Insert(insertIdx + 1, item);
            if (penNumberSet) penNumberSet = false;
        }

        // The caller's flag is restored before the flush, so the flush re-chains the finished
        // order once.
        SharedProfile.QueueMetafileCommandsUpdate = originalQueue;
        FlushMetafileCommandsUpdate();
        
        OnVectorGraphicElementChanged(CommandListType.Contour);  
    }

    /// <summary>
    /// Transforms the start and every command with updates queued. Re-chaining then happens once,
    /// on the fully transformed list, when the caller's queue setting is restored and the queue is
    /// flushed.
    /// </summary>
    protected override void DoTransform(dmat4 transformation)
    {
        var queue = SharedProfile.QueueMetafileCommandsUpdate;
        SharedProfile.QueueMetafileCommandsUpdate = true;
        
        Location = Utils.TransformPoint(Location, transformation, true);
        
        Utils.TransformInlineMetafileCommands(transformation, InternalCommands);

        SharedProfile.QueueMetafileCommandsUpdate = queue;
        FlushMetafileCommandsUpdate();
    }

    /// <summary>
    /// The source must be a VectorGraphicPath, or the cast throws. Location is set before copying
    /// so the copies chain from the new start, and the commands are copied as new instances rather
    /// than shared.
    /// </summary>
    protected override void DoCopyFrom(BaseVectorGraphicElement source)
    {
        WrapProcess(() =>
        {
            var vectorGraphicPath = (VectorGraphicPath)source;

            Location = vectorGraphicPath.Location;
            HasJump = vectorGraphicPath.HasJump;

            InternalCommands.Clear();
            CopyAndAppendMetafileCommands(vectorGraphicPath.Commands);
        });
    }

    /// <summary>
    /// With queueUpdate the commands are only remembered. Otherwise, commands no longer in the path
    /// are dropped and the rest are processed by position. From each one, the chain is recomputed
    /// forward from its predecessor's end until a command's end point comes out unchanged, because
    /// the next command's start is then unchanged too. Commands already recomputed in this call are
    /// skipped.
    /// </summary>
    protected void UpdateEndPoints(IEnumerable<BaseMetafileCommand> commands, bool queueUpdate)
    {
        if (queueUpdate)
        {
            _queuedCommands.AddRange(commands);
        }
        else
        {
            var updatedCommandsSet = new HashSet<BaseMetafileCommand>();
            var commandsSorted = commands.Where(x => InternalCommands.IndexOf(x) >= 0)
                .Select(x => (Command: x, Index: InternalCommands.IndexOf(x)))
                .OrderBy(x => x.Index);

            foreach (var (command, index) in commandsSorted)
            {
                if (updatedCommandsSet.Contains(command)) continue;

                var previousEndPoint = index == 0 ? Location : InternalCommands[index - 1].SegmentEndPointPair.Item2;

                for (var j = index; j < InternalCommands.Count; j++)
                {
                    var currentCommand = InternalCommands[j];
                    var oldEndPoint = currentCommand.SegmentEndPointPair.Item2;

                    var newEndPoint = currentCommand.UpdateEndPoint(previousEndPoint);

                    // The comparison is exact. For example, if A's end moves but B's recomputed
                    // end is identical, C is not touched.
                    if (newEndPoint == oldEndPoint)
                        break;

                    previousEndPoint = newEndPoint;
                    updatedCommandsSet.Add(currentCommand);
                }
            }
        }
    }

    /// <summary>
    /// Shared by the builder methods: creates a command of type T, subscribes to it and appends it.
    /// The caller casts it, fills its properties and chains it.
    /// </summary>
    private BaseMetafileCommand CreateAndAddMetafileCommand<T>()
        where T : class
    {
        var metafileCommand = MetafileCommandFactory(typeof(T));

        metafileCommand.CommandChanged += OnCommandChanged;

        InternalCommands.Add(metafileCommand);

        return metafileCommand;
    }

    /// <summary>
    /// Appends without chaining or raising a change event; the caller must do both, as
    /// CopyAndAppendMetafileCommands does.
    /// </summary>
    public void AddMetafileCommand(BaseMetafileCommand metafileCommand)
    {
        metafileCommand.CommandChanged += OnCommandChanged;

        InternalCommands.Add(metafileCommand);
    }

    /// <summary>
    /// A change inside one command re-chains from that command, either queued or immediately,
    /// depending on SharedProfile.
    /// </summary>
    private void OnCommandChanged(BaseMetafileCommand command)
    {
        UpdateEndPoints(command);
    }

    private void UpdateEndPoints(BaseMetafileCommand command)
    {
        UpdateEndPoints(new List<BaseMetafileCommand> { command }, SharedProfile.QueueMetafileCommandsUpdate);
    }

    /// <summary>
    /// newIndex is a position in the list after the range has been taken out; for example, moving
    /// range 0..1 of five commands to 3 puts it after the remaining three. Every command from the
    /// lower of the two indices onward is re-chained. An equal index returns false and does
    /// nothing.
    /// </summary>
    private bool DoMoveMetafileCommandRange(int startIndex, int count, int newIndex)
    {
        if (newIndex == startIndex) return false;
        
        var range = InternalCommands.GetRange(startIndex, count);

        InternalCommands.RemoveRange(startIndex, count);
        InternalCommands.InsertRange(newIndex, range);

        var lowestIndex = Math.Min(startIndex, newIndex);

        UpdateEndPoints(InternalCommands.GetRange(lowestIndex, InternalCommands.Count - lowestIndex), SharedProfile.QueueMetafileCommandsUpdate);

        return true;
    }

    public override string ToString()
    {
        return
            $"Location = {Location}. " +
            $"Commands = {Commands.Count}. " +
            $"Fillings = {FillingManager.SequenceFillings.Count}";
    }

    /// <summary>
    /// Requires the same command count and, at every position, the same runtime type and a
    /// command-level IsEqual within delta. A null path is never equal.
    /// </summary>
    public bool IsEqual(VectorGraphicPath path, double delta = 500)
    {
        var equal = true;
        if (path == null || Commands.Count != path.Commands.Count) return false;

        for (var i = 0; i < Commands.Count; ++i)
        {
            equal = equal && Commands[i].GetType() == path.Commands[i].GetType();
            equal = equal && Commands[i].IsEqual(path.Commands[i], delta);
        }

        return equal;
    }

    /// <summary>
    /// Searches by reference identity and returns -1 when the command is not found.
    /// </summary>
    public int GetCommandIndex(BaseMetafileCommand command)
    {
        var commandFound = false;
        var i = 0;
        for (; i < Commands.Count; ++i)
        {
            var curCmd = Commands[i];
            if (ReferenceEquals(curCmd, command))
            {
                commandFound = true;
                break;
            }
        }

        return commandFound ? i : -1;
    }

    /// <summary>
    /// Returns the next command after the given one, skipping commands whose exact runtime type is
    /// typeToIgnore; a closed path wraps from last to first. It returns null if the command is not
    /// in the path, the end of an open path is reached, or the search returns to the first skipped
    /// index. On a closed path L, P, P with P's type ignored, L's successor is L itself.
    /// </summary>
    public BaseMetafileCommand? GetSuccessor(BaseMetafileCommand command, Type typeToIgnore)
    {
        BaseMetafileCommand? successor = null;
        var index = -1;

        var currentIndex = GetCommandIndex(command);
        if (currentIndex >= 0)
        {
            index = GetSuccessorIndex(currentIndex);
            if (index >= 0)
            {
                successor = Commands[index];
                var firstIndex = index;
                while (successor != null && successor.GetType() == typeToIgnore)
                {
                    index = GetSuccessorIndex(index);
                    if (index < 0 || index >= Commands.Count || index == firstIndex)
                    {
                        successor = null;
                        break;
                    }

                    successor = Commands[index];
                }

                if (successor != null && successor.GetType() == typeToIgnore) successor = null;
            }
        }

        return successor;
    }

    /// <summary>
    /// On a closed path the index wraps past the end to 0; on an open path it gives -1 there.
    /// </summary>
    private int GetSuccessorIndex(int idx)
    {
        var successorIndex = -1;
        if (idx >= 0 && idx < Commands.Count)
        {
            successorIndex = idx + 1;
            if (successorIndex >= Commands.Count)
            {
                if (IsClosed)
                    successorIndex = 0;
                else
                    successorIndex = -1;
            }
        }

        return successorIndex;
    }

    /// <summary>
    /// Mirrors GetSuccessor, walking backwards. A closed path wraps from the first command to the
    /// last.
    /// </summary>
    public BaseMetafileCommand? GetPredecessor(BaseMetafileCommand command, Type typeToIgnore)
    {
        BaseMetafileCommand? predecessor = null;
        var index = -1;

        var currentIndex = GetCommandIndex(command);
        if (currentIndex >= 0)
        {
            index = GetPredecessorIndex(currentIndex);
            if (index >= 0)
            {
                predecessor = Commands[index];
                var firstIndex = index;
                while (predecessor != null && predecessor.GetType() == typeToIgnore)
                {
                    index = GetPredecessorIndex(index);
                    if (index < 0 || index >= Commands.Count || index == firstIndex)
                    {
                        predecessor = null;
                        break;
                    }

                    predecessor = Commands[index];
                }

                if (predecessor != null && predecessor.GetType() == typeToIgnore) predecessor = null;
            }
        }

        return predecessor;
    }

    /// <summary>
    /// On a closed path the index wraps from 0 to the last command; on an open path it gives -1.
    /// </summary>
    private int GetPredecessorIndex(int idx)
    {
        var predecessorIndex = -1;
        if (idx >= 0 && idx < Commands.Count)
        {
            predecessorIndex = idx - 1;
            if (predecessorIndex < 0)
            {
                if (IsClosed)
                    predecessorIndex = Commands.Count - 1;
                else
                    predecessorIndex = -1;
            }
        }

        return predecessorIndex;
    }

    public override Cuboid GetBoundingBox(dmat4 transformation)
    {
        return VectorGraphicRenderer.GetBoundingBox(transformation, new List<VectorGraphicPath> {this});
    }

    /// <summary>
    /// The sum is accumulated as a long, starting from 0L.
    /// </summary>
    public override long GetPointCount()
    {
        var count = Commands.Aggregate(0L, (current, metafileCommand) => current + metafileCommand.PointCount);

        return count;
    }

    /// <summary>
    /// Cuts out the part of the path drawn between startTime and endTime. It sets the pen to Time
    /// ramping with zero-power breakpoints at 0, startTime, endTime and the full time (GetLength
    /// over the mark speed, or over 1 when that is missing). PrepareRamp then inserts SetData
    /// commands at those times, and only the commands between the marks are kept. Returns null when
    /// ramping yields no path.
    /// </summary>
    public VectorGraphicPath? GetSegment(double startTime, double endTime, PenSet resolvedPenSet)
    {
        var pen = resolvedPenSet[PenNumber ?? 1];
        pen.RampingMode = RampingMode.Time;
        pen.RampingStartSegments = new List<Tuple<double, double>>(4)
        {
            Tuple.Create<double, double>(0, 0),
            Tuple.Create<double, double>(startTime, 0),
            Tuple.Create<double, double>(endTime, 0),
            Tuple.Create<double, double>(GetLength() / (pen.MarkSpeed ?? 1), 0)
        };

        var ramped = PrepareRamp(CommandListType.Contour, resolvedPenSet, dmat4.Identity, PenNumber ?? 1, 0);
        var newPath = ramped.FirstOrDefault();
        if (newPath == null)
            return null;

        //cleanup segment
        var startIdx = -1;
        var endIdx = -1;
        // The first SetData found only moves startIdx from -1 to -2. The second sets it to the
        // index after itself, and the third sets endIdx to the index before itself. With marks at
        // 0, startTime and endTime, the commands between the second and third marks are kept.
        for (var i = 0; i < newPath.InternalCommands.Count; i++)
        {
            if (newPath.InternalCommands[i] is not SetDataMetafileCommand)
                continue;
            if (startIdx < 0)
            {
                startIdx = startIdx == -1 ? -2 : i + 1;
                continue;
            }

            endIdx = i - 1;
            break;
        }

        // If marks are missing, the whole path is kept.
        if (startIdx < 0) startIdx = 0;
        if (endIdx < 0) endIdx = newPath.InternalCommands.Count - 1;

        // Captured before removal, since indices shift afterwards. The trailing removal's count is
        // clamped to the list end by RemoveMetafileCommandRange, and it removes nothing when
        // endIdx is already the last index.
        var newLocation = newPath.InternalCommands[startIdx].SegmentEndPointPair.Item1;
        //remove everything after endIdx
        newPath.RemoveMetafileCommandRange(endIdx + 1, newPath.InternalCommands.Count - startIdx - 1);
        //remove everything before startIdx
        newPath.RemoveMetafileCommandRange(0, startIdx);
        //set new start
        newPath.Location = newLocation;

        return newPath;
    }
}

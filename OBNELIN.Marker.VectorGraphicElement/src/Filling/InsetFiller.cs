/*
 * Generates a series of contour paths by repeatedly offsetting the input paths with Clipper2 and
 * returns them as one list. For closed end types, the input is first unioned into outer region
 * outlines. Each step offsets those outlines by a growing distance, and the loop stops at the
 * inset count or when an offset comes back empty. For open end types, each path is handled on its
 * own, and every step offsets the contour produced by the previous step. With Butt ends, the
 * offset loop is cut into pieces, and only the pieces on the pitch side of the source are
 * rejoined. Closed contours with positive pitch are clipped to the padded shape mask. The order is
 * reversed when the profile is not inbound.
 */
namespace OBNELIN.Marker.VectorGraphicElement.Filling;

using GlmSharp;
using Clipper2Lib;

/// <summary>
/// This filler produces a pattern of contour paths.
/// 
/// Pitch and the number of repetitions both determine where the filling ends.
/// It must be specified whether the first contour ist located toward the inside
/// (see <see cref="InsetFillingProfile.Inbound"/>) of the shape.
/// Negative pitch creates growing inset.
/// </summary>
internal class InsetFiller : BaseFiller
{
    /// <summary>
    /// Always returns a list holding exactly one inner list of contours. The local functions below
    /// share insetSolution, fillingProfile, endType and hasPadding with this method.
    /// </summary>
    protected override IList<IList<VectorGraphicPath>> DoExecute(IList<VectorGraphicPath> paths, BaseFillingProfile baseFillingProfile, dmat4 transformation, int sequenceCount, int sequenceOffset, Cuboid referenceMask, bool shouldMultiThread)
    {
        if (baseFillingProfile is not InsetFillingProfile fillingProfile)
            throw new ApplicationException($"The filling profile {baseFillingProfile.GetType()} is not suitable for this filler {GetType()}.");

        // Parameter sanity checks
        if (fillingProfile.NumberOfInsets == null && fillingProfile.Pitch < Delta)
            throw new ArgumentException("Pitch must be greater than zero if the number of insets is set to auto.");
        // An open path never runs out of offsets, so the loop would never end without a
        // fixed count.
        if (fillingProfile.NumberOfInsets == null && fillingProfile.EndType is EndType.Butt or EndType.Square or EndType.Round)
            throw new ArgumentException("An open end type must have a specific number of insets.");

        IList<IList<VectorGraphicPath>> resultingPaths = new List<IList<VectorGraphicPath>>();
        EndType endType = fillingProfile.EndType;
        bool isOpenEndType = endType is EndType.Butt or EndType.Square or EndType.Round;
        
        Paths64 originPaths = new();
        Paths64 solidPaths = null;

        if (isOpenEndType)
            originPaths = ToInternalPaths(paths, transformation);
        else
        {
            // The untransformed-union source, solidPaths, is kept because it later builds the
            // clipping mask for positive pitch.
            solidPaths = ToInternalPaths(paths, transformation);
            PolyTree64 unionedPath = new ();
            Clipper64 unioner = new ();
            unioner.AddSubject(solidPaths);
            unioner.Execute(ClipType.Union, FillRule.NonZero, unionedPath);
            // Only the top-level PolyTree children are taken, and their Polygon is the outer
            // contour. Holes nested below them are therefore not used as offset sources.
            for (int childIndex = 0; childIndex < unionedPath.Count; childIndex++)
                originPaths.Add(unionedPath[childIndex].Polygon);

            ClosePaths(originPaths);
        }

        Paths64 insetSolution = new();
        List<VectorGraphicPath> resultingVectorGraphicPaths = new();

        // When padding is set, the first step uses the padding distance with the pitch's sign
        // instead of the pitch itself.
        bool hasPadding = fillingProfile.Padding > Delta;
        
        if (isOpenEndType)
        {
            // Each open path gets its own Execute call, so the chain of "offset the last result"
            // stays within that path's contours.
            foreach (Path64 originPath in originPaths)
            {
                Paths64 localPaths = new Paths64 { originPath };
                Execute(localPaths);
            }
        }
        else
            Execute(originPaths);

        // Only closed end types with non-negative pitch are clipped. The mask is the original
        // shape shrunk by Padding plus NonShiftingPadding, scaled to internal units.
        insetSolution = fillingProfile.Pitch < 0d || isOpenEndType ? insetSolution : Clip(insetSolution, GenerateClippedMaskingSolution(solidPaths, fillingProfile, -(fillingProfile.Padding + fillingProfile.NonShiftingPadding) * ScaleFactor), isOpen: true);

        resultingVectorGraphicPaths.AddRange(FromInternalPaths(insetSolution, transformation));
        
        // With positive pitch, contours are generated from the outside inwards. Reversing makes
        // the innermost one come first.
        if (!fillingProfile.Inbound)
            resultingVectorGraphicPaths.Reverse();

        resultingPaths.Add(resultingVectorGraphicPaths);

        return resultingPaths;

        void Execute(Paths64 localPaths)
        {
            // Null becomes 0, but the counter is only used when a count is set. Otherwise, only an
            // empty offset result ends the loop.
            int numberOfInsets = fillingProfile.NumberOfInsets ?? default;
            // Marks where this call's contours start in the shared insetSolution. Open paths can
            // then chain from their own last contour rather than another path's.
            int firstOwnIndex = insetSolution.Count;
            // Example with Pitch 1000 and Padding 300: closed distances are 300, 1300, 2300 and so
            // on. Without padding they are 1000, 2000, 3000.
            double currentPitch = hasPadding ? Math.Sign(fillingProfile.Pitch) * Math.Abs(fillingProfile.Padding) : fillingProfile.Pitch;

            ClipperOffset offset = null;
            // For closed types, one offsetter holds the original outlines and is executed again at
            // each accumulated distance.
            if (!isOpenEndType)
            {
                offset = new ClipperOffset(fillingProfile.MiterLimit, ScaleFactor * fillingProfile.ArcTolerance);
                offset.AddPaths(localPaths, fillingProfile.JoinType, endType);
            }

            bool teeth = true;
            
            do
            {
                // The first step offsets the input path. Later steps offset the last contour this
                // call produced.
                Path64 sourcePath = insetSolution.Count > firstOwnIndex ? insetSolution.Last() : localPaths.Last();
                if (sourcePath is null)
                    return;
                
                if (isOpenEndType)
                {
                    offset = new ClipperOffset(fillingProfile.MiterLimit, ScaleFactor * fillingProfile.ArcTolerance);
                    offset.AddPaths(new Paths64 { sourcePath }, fillingProfile.JoinType, endType);
                }

                Paths64 resultPaths = new();

                // For closed types, a negative delta shrinks, so a positive pitch insets and a
                // negative pitch grows. Open types drop the sign, and the Butt handling below
                // picks the side instead.
                offset.Execute((isOpenEndType ? Math.Abs(currentPitch) : -currentPitch) * ScaleFactor, resultPaths);
                ClosePaths(resultPaths);

                // Offsetting an open path yields a loop around it. The loop is cut at segments
                // touching the source's start or end point, or where it crosses to the wrong side,
                // and the valid pieces are then chained back together.
                if (endType == EndType.Butt)
                {
                    for (int pathIndex = 0; pathIndex < resultPaths.Count; pathIndex++)
                    {
                        Path64 resultPath = new ();
                        resultPath.AddRange(resultPaths[pathIndex]);

                        Point64 fstStartPoint = sourcePath.First();
                        Point64 lstStartPoint = sourcePath.Last();
                        int nodeIndex = 0;
                        Paths64 outerPaths = new();

                        while (true)
                        {
                            // Find start of a feature boundary
                            Point64 p1 = resultPath[nodeIndex];
                            Point64 p2 = resultPath[nodeIndex + 1];
                            Line line = GetLine(p1, p2);

                            bool isOnCorrectPitchSide = IsOnCorrectPitchSide(sourcePath, p2, fillingProfile.Pitch);
                            bool isFstStartNode = line.HasPoint(fstStartPoint);
                            bool isLstStartNode = line.HasPoint(lstStartPoint);

                            // A split happens at a segment that contains a source endpoint, ends
                            // on the wrong side, or is the final segment of what remains.
                            if ((isFstStartNode || isLstStartNode || isOnCorrectPitchSide == false) || nodeIndex == resultPath.Count - 2)
                            {
                                // At a boundary, the piece ends at p1. At the final segment,
                                // nodeIndex+1 is the last index, so the whole remainder becomes
                                // inside and outside is empty. Example: Count 5, nodeIndex 3 keeps
                                // all 5 points.
                                var (inside, outside) = GetSplittedPath(resultPath, isFstStartNode || isLstStartNode || isOnCorrectPitchSide == false ? nodeIndex : nodeIndex + 1);

                                // Single-point pieces are dropped. A piece is kept only if its
                                // last point lies on the pitch side of the source.
                                if (inside.Count > 1)
                                {
                                    bool isOnCorrectPitchSideAfterSplit = IsOnCorrectPitchSide(sourcePath, inside.Last(), fillingProfile.Pitch);
                                    if (isOnCorrectPitchSideAfterSplit)
                                        outerPaths.Add(inside);
                                }
                                    
                                resultPath = outside;
                                nodeIndex = 0;

                                // Stops once fewer than two points remain, since a segment needs
                                // p1 and p2.
                                if (resultPath.Count < 2)
                                    break;
                            }
                            else
                                nodeIndex++;
                        }

                        // Combine all points
                        if (outerPaths.Any())
                        {
                            Path64 combinedPath = new Path64();
                            // Path64 is a list compared by reference, so this tracks piece
                            // identity, not point content.
                            HashSet<Path64> alreadyProcessedPaths = new();
                            
                            // Crate starting path
                            combinedPath.AddRange(outerPaths.First());
                            alreadyProcessedPaths.Add(outerPaths.First());
                            // The growing path is extended greedily with a piece whose end meets
                            // its start, or whose start meets its end. Pieces that never connect
                            // are left out once no match is found.
                            while (alreadyProcessedPaths.Count != outerPaths.Count)
                            {
                                Point64 firstPoint = combinedPath.First();
                                Point64 lastPoint = combinedPath.Last();
                                bool foundAny = false;
                                
                                foreach (var path in outerPaths)
                                {
                                    if (alreadyProcessedPaths.Contains(path))
                                        continue;

                                    Point64 pathFirstPoint = path.First();
                                    Point64 pathLastPoint = path.Last();

                                    if (pathLastPoint == firstPoint)
                                    {
                                        combinedPath.InsertRange(0, path);
                                        alreadyProcessedPaths.Add(path);
                                        foundAny = true;
                                        break;
                                    }
                                    else if (pathFirstPoint == lastPoint)
                                    {
                                        combinedPath.AddRange(path);
                                        alreadyProcessedPaths.Add(path);
                                        foundAny = true;
                                        break;
                                    }
                                }

                                if (foundAny == false)
                                    break;
                            }

                            // With positive pitch, the rejoined contour's point order is reversed.
                            if (fillingProfile.Pitch > 0d)
                                combinedPath.Reverse();
                        
                            insetSolution.Add(combinedPath);
                        }
                    }
                }
                else
                {
                    // An empty offset means the shape has been fully consumed, so this call ends
                    // here even before a fixed count runs out.
                    if (!resultPaths.Any()) return;

                    insetSolution.AddRange(resultPaths);
                }

                // Closed offsets accumulate distance from the originals. Open offsets step by the
                // pitch from the previous contour. Example: pitch 1000 gives 1000, 2000, 3000 for
                // closed and 1000 each step for open.
                currentPitch = isOpenEndType ? fillingProfile.Pitch : (currentPitch += fillingProfile.Pitch);

                if (fillingProfile.NumberOfInsets.HasValue)
                    numberOfInsets--;

                // The do-while runs at least once. NumberOfInsets 3 gives three steps, while 0 or
                // a negative value gives one.
                teeth = !fillingProfile.NumberOfInsets.HasValue || numberOfInsets > 0;

            } while (teeth);
        }
        
        // Tests the sign of the cross product of each segment direction with the vector to the
        // point, multiplied by the pitch sign. A pitch of zero, or a path with fewer than two
        // points, gives false. The last segment's verdict wins unless an earlier flip stops the
        // loop.
        bool IsOnCorrectPitchSide(Path64 internalPath, Point64 point, double pitch)
        {
            bool isLeftSideCorrect = false;
            bool isRightSideCorrect = false;

            for (int pointIndex = 0; pointIndex < internalPath.Count - 1; pointIndex++)
            {
                Point64 pathNodePoint = internalPath[pointIndex];
                Point64 pathNodeNextPoint = internalPath[pointIndex + 1];
                
                dvec3 direction = new dvec3(ToDvec2(pathNodeNextPoint) - ToDvec2(pathNodePoint), 0d);
                dvec3 pointDirection = new dvec3(ToDvec2(point) - ToDvec2(pathNodePoint), 0d);

                isRightSideCorrect = Math.Sign(pitch) * Math.Sign(dvec3.Cross(direction, pointDirection).z) > 0;

                // Where the side flips between segments, the previous vertex is tested against the
                // current segment. If it lies on the same side as the point, the earlier segment's
                // verdict is kept and the loop stops.
                if (pointIndex > 0 && isRightSideCorrect != isLeftSideCorrect)
                {
                    var previousPathPoint = internalPath[pointIndex - 1];
                    dvec3 previousDirection = new dvec3(ToDvec2(previousPathPoint) - ToDvec2(pathNodePoint), 0d);
                    bool isPreviousSideCorrect = Math.Sign(pitch) * Math.Sign(dvec3.Cross(direction, previousDirection).z) > 0;

                    if (isPreviousSideCorrect == isRightSideCorrect)
                    {
                        isRightSideCorrect = isLeftSideCorrect;
                        break;
                    }
                }

                isLeftSideCorrect = isRightSideCorrect;
            }
            
            return isRightSideCorrect;
        }

        dvec2 ToDvec2(Point64 intPoint)
        {
            return new dvec2(intPoint.X, intPoint.Y);
        }

        Line GetLine(Point64 startPoint, Point64 endPoint)
        {
            // Atan2-based angles lie in (-π, π]. Adding 2π and taking the remainder maps them into
            // [0, 2π).
            double angle = ((ToDvec2(endPoint) - ToDvec2(startPoint)).Angle + 2 * Math.PI) % (2 * Math.PI);
            // For vertical lines the tangent is unusable, so the x coordinate is stored as the
            // constant. Otherwise the constant is the y-intercept, y - tan·x.
            bool isVertical = Math.Abs(angle - Math.PI / 2) < Delta || Math.Abs(angle - 3 * Math.PI / 2) < Delta;
            double constant = isVertical ? startPoint.X : startPoint.Y - Math.Tan(angle) * startPoint.X;

            return new Line { Angle = angle, Constant = constant, StartPoint = startPoint, EndPoint = endPoint };
        }

        // Splits without sharing a point: the first nodeIndex+1 points go to inside and the rest
        // to outside. Example: 6 points at nodeIndex 2 give 3 and 3.
        static (Path64 inside, Path64 outside) GetSplittedPath(Path64 line, int nodeIndex)
        {
            Path64 inside = new();
            inside.AddRange(line.Take(nodeIndex + 1));
            Path64 outside = new();
            outside.AddRange(line.Skip(nodeIndex + 1));

            return (inside, outside);
        }
    }

    public InsetFiller()
    {
    }

    /// <summary>
    /// A line segment between two points, described by its angle and its axis intercept.
    /// </summary>
    private class Line
    {
        private const double _delta = 5e-07;

        public double Angle { get; init; }

        public double Constant { get; init; }

        public Point64 StartPoint { get; init; }

        public Point64 EndPoint { get; init; }

        /// <summary>
        /// Uses a one-unit tolerance in internal integer coordinates. The point must lie within the
        /// segment's span along x (or along y when vertical), at most one unit beyond either end,
        /// and within one unit of the line.
        /// </summary>
        public bool HasPoint(Point64 point)
        {
            if (Math.Abs(Angle - Math.PI / 2) < _delta || Math.Abs(Angle - 3 * Math.PI / 2) < _delta)
                return Math.Abs(EndPoint.Y - StartPoint.Y) - Math.Abs(point.Y - StartPoint.Y) > -1d
                       && Math.Abs(EndPoint.Y - StartPoint.Y) - Math.Abs(EndPoint.Y - point.Y) > -1d
                       && Math.Abs(point.X - Constant) < 1d;

            if (Math.Abs(EndPoint.X - StartPoint.X) - Math.Abs(point.X - StartPoint.X) > -1d
                && Math.Abs(EndPoint.X - StartPoint.X) - Math.Abs(EndPoint.X - point.X) > -1d)
            {
                double y = Math.Tan(Angle) * point.X + Constant;
                return Math.Abs(point.Y - y) < 1d;
            }

            // A point outside the segment's x-span is rejected without evaluating the line
            // equation.
            return false;
        }
    }
}

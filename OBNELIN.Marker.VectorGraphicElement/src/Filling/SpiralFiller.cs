namespace OBNELIN.Marker.VectorGraphicElement.Filling;

using GlmSharp;
using Clipper2Lib;

/// <summary>
/// Constructs a spiral path pattern that fits the bounding box.
/// The spiral is centered at <see cref="SpiralFillingProfile.Offset"/>, or at the center of the bounding box if <see cref="SpiralFillingProfile.ShouldCenter"/> is set.
/// Start angle is <see cref="SpiralFillingProfile.Angle"/> and spirals are spaced by <see cref="SpiralFillingProfile.Pitch"/>.
/// <see cref="SpiralFillingProfile.ChordLength"/> sets the smoothness of the spiral.
/// </summary>
internal class SpiralFiller : BaseFiller
{
    protected override IList<IList<VectorGraphicPath>> DoExecute(IList<VectorGraphicPath> paths, BaseFillingProfile baseFillingProfile, dmat4 transformation, int sequenceCount, int sequenceOffset, Cuboid referenceMask, bool shouldMultiThread)
    {
        if(baseFillingProfile is not SpiralFillingProfile fillingProfile)
            throw new ApplicationException($"The filling profile {baseFillingProfile.GetType()} is not suitable for this filler {GetType()}.");
        
        if(fillingProfile.Pitch <= 0d)
            throw new ArgumentException("Pitch must be greater than zero.");
        if(fillingProfile.Orientation != Orientation.CW)
            throw new NotImplementedException("Counterclockwise spiral filling not yet implemented.");

        IList<IList<VectorGraphicPath>> resultingPaths = new List<IList<VectorGraphicPath>>();
        for (int passIndex = 0; passIndex < sequenceCount; passIndex++)
        {
            var passPath = DoDoExecute(paths, fillingProfile, transformation, passIndex + sequenceOffset, referenceMask, shouldMultiThread);
            resultingPaths.Add(passPath);
        }
        
        return resultingPaths;
    }

    private IList<VectorGraphicPath> DoDoExecute(IList<VectorGraphicPath> paths, SpiralFillingProfile fillingProfile, dmat4 transformation, int sequenceIndex, Cuboid referenceMask, bool shouldMultiThread)
    {
        Paths64 originPaths = ToInternalPaths(paths, transformation);
        // The spiral's centre is shifted by the padding as well as the offset, both scaled to
        // internal units.
        dvec2 offset = (fillingProfile.Padding + fillingProfile.Offset) * ScaleFactor;
        Point64 internalOffset = new((long)offset.x, (long)offset.y);

        // Get the limiting curve.
        Paths64 clippingMaskSolution = GenerateClippedMaskingSolution(originPaths, fillingProfile, -(fillingProfile.Padding + fillingProfile.NonShiftingPadding) * ScaleFactor);
        
        Rect64 bounds = Clipper.GetBounds(originPaths);
        // If filling is to be drawn inverted (outside the shape) we add a boundary clipped area
        // and spiralSolution will be formed outside the shape instead of inside.
        // Then we increase the bounds slightly so that the inverted spiralSolution is outside the object.
        if (fillingProfile.Invert)
        {
            Path64 boundingBox = GetBoundingBox(bounds, fillingProfile);
            
            clippingMaskSolution.Add(boundingBox);
            
            // The inverted spiral must reach beyond the added bounding box, so the bounds grow by
            // the quiet zone on every side.
            int scaledQuietZone = (int)Math.Round(fillingProfile.QuietZone * ScaleFactor);
            bounds = new Rect64(bounds.left - scaledQuietZone, bounds.top - scaledQuietZone, bounds.right + scaledQuietZone, bounds.bottom + scaledQuietZone);
        }
        
        double rotationAngle = fillingProfile.RotationAngleDelta * sequenceIndex;
        
        // A fixed counterclockwise value is passed here, so the profile's clockwise setting only
        // gates the call.
        Orientation orientation = Orientation.CCW; // This was actually supposed to determine whether the final angle went from 0 to 360 degree or vice versa. The current implementation seems off.
        
        Paths64 spiralSolution = SpiralFillPattern(bounds, internalOffset, (long)(fillingProfile.Pitch * ScaleFactor), fillingProfile.ChordLength, fillingProfile.Angle, fillingProfile.RotationAngle + rotationAngle, fillingProfile.ShouldCenter, fillingProfile.Direction == SpiralDirection.Inwards, orientation);
        
        Paths64 clippedSolution = Clip(spiralSolution, clippingMaskSolution, isOpen: true);
        
        IList<VectorGraphicPath> resultingPaths = FromInternalPaths(clippedSolution, transformation);

        return resultingPaths;
    }

    private Paths64 SpiralFillPattern(Rect64 bounds, Point64 internalOffset, long pitch, double chordLength, double startAngle, double rotationAngle, bool doCenter, bool reverse, Orientation orientation)
    {
        lvec2 offset = new(internalOffset.X, internalOffset.Y);

        double dist1sq = (new lvec2(bounds.left, bounds.top) - offset).LengthSqr;
        double dist2sq = (new lvec2(bounds.right, bounds.top) - offset).LengthSqr;
        double dist3sq = (new lvec2(bounds.left, bounds.bottom) - offset).LengthSqr;
        double dist4sq = (new lvec2(bounds.right, bounds.bottom) - offset).LengthSqr;

        long x = doCenter ? bounds.MidPoint().X : internalOffset.X;
        long y = doCenter ? bounds.MidPoint().Y : internalOffset.Y;

        // The farthest corner from the offset sets the spiral's outer radius; one extra turn
        // ensures full coverage.
        double maxDist = Math.Sqrt(Math.Max(Math.Max(Math.Max(dist1sq, dist2sq), dist3sq), dist4sq));
        double numIterations = 1 + maxDist / pitch;
        int newDir = 1;

        if (orientation == Orientation.CW)
        {
            startAngle *= -1;
            newDir = -1;
        }

        if (reverse)
            newDir = -1;

        Paths64 solution = new();
        Path64 path = new();

        double endAngle = startAngle;
        for (double i = 0.5; i <= numIterations; ++i)
        {
            double r = pitch * i;
            
            double circumference = 2 * Math.PI * r;
            // Points per turn grow with the radius but fall by the square root of the turn number,
            // with at least 12 per turn.
            double maxAngle = (circumference / chordLength) / Math.Sqrt(i);
            maxAngle = Math.Max(maxAngle, 12);
            double deltaAngle = (Math.PI * 2) / maxAngle;

            while (endAngle <= startAngle + 2 * Math.PI)
            {
                // The radius grows linearly with the angle, one pitch per full turn, giving an
                // Archimedean spiral.
                double xPos = pitch * (i + endAngle / 2 / Math.PI) * Math.Cos(newDir * (endAngle + rotationAngle));
                double yPos = pitch * (i + endAngle / 2 / Math.PI) * Math.Sin(newDir * (endAngle + rotationAngle));
                
                path.Add(new Point64(x + xPos, y + yPos));

                endAngle += deltaAngle;
            }
            // The leftover angle carries into the next turn so the point spacing stays continuous
            // between turns.
            endAngle -= 2 * Math.PI;
        }

        if (reverse)
            path.Reverse();

        solution.Add(path);

        return solution;
    }
    
    public SpiralFiller()
    {
    }
}

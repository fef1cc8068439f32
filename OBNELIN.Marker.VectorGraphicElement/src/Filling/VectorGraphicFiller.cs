/*
 * Fills a shape with a vector graphic, taken from the profile's embedded paths or imported from a
 * file. DoExecute converts the shape to Clipper integer coordinates and builds a clip mask shrunk
 * by both paddings. When the profile is inverted, it also adds a bounding box to the mask. It then
 * asks VectorFillPattern for the graphic, placed once at the centre of the shape's bounds, clips
 * it as open paths and converts the result back. VectorFillPattern may write to the profile, so an
 * embedded import is reused by later executions.
 */
namespace OBNELIN.Marker.VectorGraphicElement.Filling;

using System.IO;
using System.Windows;
using Clipper2Lib;
using Common;
using GlmSharp;
using Importer;
using MetafileCommand;

/// <summary>
/// This filler repetitively draws a given <see cref="VectorGraphicPath"/> over the shape area.
/// 
/// The pattern is clipped at the borders of the shape.
/// </summary>
internal class VectorGraphicFiller : BaseFiller
{
    protected override IList<IList<VectorGraphicPath>> DoExecute(IList<VectorGraphicPath> paths, BaseFillingProfile baseFillingProfile, dmat4 transformation, int sequenceCount, int sequenceOffset, Cuboid referenceMask, bool shouldMultiThread)
    {
        if(baseFillingProfile is not VectorGraphicFillingProfile fillingProfile)
            throw new ApplicationException($"The filling profile {baseFillingProfile.GetType()} is not suitable for this filler {GetType()}.");
        // The profile needs a non-blank file path or at least one embedded path; otherwise there
        // is nothing to draw.
        if(string.IsNullOrWhiteSpace(fillingProfile.FilePath) && (fillingProfile.FillingPaths == null || fillingProfile.FillingPaths.Count == 0))
            throw new ArgumentException("Path or embedded vectors for vector graphic filling must be set.");
        
        IList<IList<VectorGraphicPath>> resultingPaths = new List<IList<VectorGraphicPath>>();
        
        Paths64 originPaths = ToInternalPaths(paths, transformation);
        
        // The negative delta shrinks the shape inward by the padding plus the non-shifting
        // padding, converted to internal units.
        Paths64 clippingMaskSolution = GenerateClippedMaskingSolution(originPaths, fillingProfile, -(fillingProfile.Padding + fillingProfile.NonShiftingPadding) * ScaleFactor);

        Rect64 bounds = Clipper.GetBounds(originPaths);
        
        if (fillingProfile.Invert)
        {
            Path64 boundingBox = GetBoundingBox(bounds, fillingProfile);
            clippingMaskSolution.Add(boundingBox);
        }
        
        Paths64 vectorFillingSolution = VectorFillPattern(fillingProfile, bounds);

        // The pattern is clipped as open paths, so only the part of each path inside the mask is
        // kept.
        Paths64 filled = Clip(vectorFillingSolution, clippingMaskSolution, isOpen: true);
        
        IList<VectorGraphicPath> resultingVectorGraphicPaths = FromInternalPaths(filled, transformation);
        
        // A single pass is returned, whatever the sequence count.
        resultingPaths.Add(resultingVectorGraphicPaths);
        
        return resultingPaths;
    }

    private Paths64 VectorFillPattern(VectorGraphicFillingProfile fillingProfile, Rect64 bounds)
    {
        // The graphic is anchored at the centre of the shape's bounds, not at the shape's own
        // origin.
        double cx = (bounds.right + bounds.left) / 2;
        double cy = (bounds.bottom + bounds.top) / 2;
        
        // Rotates and scales the pattern into internal units and places it at the bounds' centre
        // plus the scaled offset.
        dmat3 matrix = new (
            Math.Cos(fillingProfile.Rotation) * ScaleFactor, Math.Sin(fillingProfile.Rotation) * ScaleFactor, 0,
            -Math.Sin(fillingProfile.Rotation) * ScaleFactor, Math.Cos(fillingProfile.Rotation) * ScaleFactor, 0,
            fillingProfile.Offset.x * ScaleFactor + cx, fillingProfile.Offset.y * ScaleFactor + cy, 1);
        
        ImportSettings importSettings = new ()
        {
            FilePath = fillingProfile.FilePath, ScaleSize = fillingProfile.ScaleSize,
            UnitScale = fillingProfile.UnitScale, Center = fillingProfile.Center
        };
        
        List<VectorGraphicPath> fillingVectorPaths;
        // Embedded paths are disposed when a file path is set, because the file is imported again
        // and supersedes them.
        if (fillingProfile.FillingPaths != null && !string.IsNullOrWhiteSpace(fillingProfile.FilePath))
            foreach (VectorGraphicPath filling in fillingProfile.FillingPaths)
                filling.Dispose();

        // This copy is made after the disposal above, but whenever a file path is set it is
        // replaced by the import below, so the disposed paths are never drawn.
        fillingVectorPaths = fillingProfile.FillingPaths?.ToList() ?? new List<VectorGraphicPath>();

        if (!string.IsNullOrWhiteSpace(fillingProfile.FilePath))
        {
            // The extension is compared in lower case. Only ".svg" uses the SVG importer; any
            // other extension, or none, goes to the CAD importer.
            IList<VectorGraphicLayer> builtLayers = Path.GetExtension(importSettings.FilePath)?.ToLower() == ".svg" ? new SvgImporter().ImportFile(importSettings, new PenSet()): new CadImporter().ImportFile(importSettings, new PenSet(), out string _);
            fillingVectorPaths = builtLayers.SelectMany(x => x.Paths).ToList();

            // Empty will be populated every filling execution. E.g. every slicing execution or every execution.
            if (fillingProfile.Embed)
            {
                // Storing the imported paths and clearing the file path means the next execution
                // skips the import and uses these paths.
                fillingProfile.FillingPaths = fillingVectorPaths;
                fillingProfile.FilePath = null;
            }
        }

        Paths64 fillingPattern = new ();
        Path64 fillingPath;
            
        foreach (VectorGraphicPath fillingVectorPath in fillingVectorPaths)
        {
            fillingPath = new Path64();

            // Each path starts at its location, then appends the flattened points of its commands
            // in order.
            ProcessPoint(fillingPath, fillingVectorPath.Location, matrix);
            foreach (BaseMetafileCommand command in fillingVectorPath.Commands)
            {
                // Curves are flattened into polylines so every command adds plain points to the
                // integer path.
                var polyline = command as PolyLineMetafileCommand ?? command.CreatePolyline(fillingProfile.NumberOfPoints, fillingProfile.CollinearityDistance);
                foreach (dvec3 p in polyline.Points)
                    ProcessPoint(fillingPath, p, matrix);
            }
            
            fillingPattern.Add(fillingPath);
        }
        
        return fillingPattern;

        static void ProcessPoint(Path64 path, dvec3 point, dmat3 matrix)
        {
            // The point is lifted to (x, y, 1) so the third matrix column acts as a translation.
            // With rotation 0, the point (1, 2) maps to (ScaleFactor + tx, 2·ScaleFactor + ty),
            // where t is the offset plus the centre.
            dvec3 vec = matrix * new dvec3(point.x, point.y, 1);
            path.Add(new Point64(vec.x, vec.y));
        }
    }

    public VectorGraphicFiller()
    {
    }
}

namespace OBNELIN.Marker.VectorGraphicElement.Filling
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;

    using ClipperLib;

    using GlmSharp;


    using Clipper = ClipperLib.Clipper;
    using PlotPaths = System.Collections.Generic.List<System.Collections.Generic.List<ClipperLib.IntPoint>>;
    using RectType = ClipperLib.IntRect;

    internal class PatternFiller : BaseFiller
    {
        protected override IList<IList<VectorGraphicPath>> DoExecute(IList<VectorGraphicPath> paths, BaseFillingProfile baseFillingProfile, dmat4 transformation, int sequenceCount, int sequenceOffset, Cuboid referenceMask)
        {
            PatternFillingProfile profile = baseFillingProfile as PatternFillingProfile;
            if (profile == null)
            {
                throw new ApplicationException(string.Format("PatternFiletring: The filling obtained is with type {0} instead of {1}.", baseFillingProfile.GetType(), GetType()));
            }

            if (profile.HatchPattern == null)
            {
                throw new ArgumentException("The hatch pattern is null.");
            }

            if (profile.Padding < 0)
            {
                throw new ArgumentException("Padding needs to be a positive number. For zero a default value 0.001 is used.");
            }

            if (profile.PatternWidth <= 0 || profile.PatternHeight <= 0)
            {
                throw new ArgumentException("The pattern width and/or height is not valid.");
            }

            IList<IList<VectorGraphicPath>> result = new List<IList<VectorGraphicPath>>();
            dvec2 scale = Utils.GetScaleAbs(transformation);
            dmat4 transform = new dmat4 { Column0 = dvec4.UnitX * scale.x, Column1 = dvec4.UnitY * scale.y, Column2 = dvec4.UnitZ, Column3 = dvec4.UnitW };

            // Convert the input paths to internal paths
            List<List<IntPoint>> sourcePaths;

            if (Math.Abs(profile.Padding) < Delta)
            {
                sourcePaths = ToInternalPaths(paths, transform);
            }
            else
            {
                ClipperOffset co = new ClipperOffset(profile.MiterLimit, ScaleFactor * profile.ArcTolerance);

                // Convert the paths to internal paths
                List<List<IntPoint>> pathsInt = ToInternalPaths(paths, transform);
                co.AddPaths(pathsInt, profile.JoinType, profile.EndType);
                sourcePaths = new List<List<IntPoint>>();
                co.Execute(ref sourcePaths, -profile.Padding * ScaleFactor);
            }

            // Rotate the source contours if the hatch angle is different from 0
            List<List<IntPoint>> rotatedSourcePaths = Math.Abs(profile.Angle) < Delta ? sourcePaths : this.RotatePaths(sourcePaths, -profile.Angle);

            // Retrieve the bounding box of the source paths
            RectType bBox = Clipper.GetBounds(rotatedSourcePaths);

            // Now draw the hatch paths to check against the sourcePath
            Stopwatch watch = new Stopwatch();
            watch.Start();

            PlotPaths hatchPaths = profile.HatchPattern.ToDisplacedPaths(bBox, new dvec2(profile.PatternWidth * ScaleFactor, profile.PatternHeight * ScaleFactor));

            watch.Restart();

            // With cutter polyTree
            Clipper intersectionClipper = new ClipperLib.Clipper();
            PolyTree outputPolyTree = new PolyTree();
            intersectionClipper.AddPaths(rotatedSourcePaths, PolyType.ptClip, true);
            intersectionClipper.AddPaths(hatchPaths, PolyType.ptSubject, false);

            watch.Restart();

            // Points in the Path that are within or on edge will be included in the result set.
            if (!intersectionClipper.Execute(ClipType.ctIntersection, outputPolyTree, profile.FillType))
            {
                return new List<IList<VectorGraphicPath>> { new List<VectorGraphicPath>() };
            }

            // Need to convert tree to paths for this version of clipper
            List<List<IntPoint>> outputTreeAsPaths = ClipperLib.Clipper.PolyTreeToPaths(outputPolyTree);

            // Rotate the result with pattern angle if necessary
            List<List<IntPoint>> rotatedResult = Math.Abs(profile.Angle) < Delta ? outputTreeAsPaths : this.RotatePaths(outputTreeAsPaths, profile.Angle);

            // Convert the internal paths to output paths
            IList<VectorGraphicPath> fillPaths = FromInternalPaths(rotatedResult, transform);

            // Set the return paths
            result.Add(fillPaths);

            return result;
        }
    }
}

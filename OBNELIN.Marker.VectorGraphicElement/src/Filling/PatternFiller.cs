namespace OBNELIN.Marker.VectorGraphicElement.Filling
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;

    using Clipper2Lib;

    using GlmSharp;


    using PlotPaths = Clipper2Lib.Paths64;
    using RectType = Clipper2Lib.Rect64;

    internal class PatternFiller : BaseFiller
    {
        protected override IList<IList<VectorGraphicPath>> DoExecute(IList<VectorGraphicPath> paths, BaseFillingProfile baseFillingProfile, dmat4 transformation, int sequenceCount, int sequenceOffset, Cuboid referenceMask, bool shouldMultiThread)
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
            Paths64 sourcePaths;

            if (Math.Abs(profile.Padding) < Delta)
            {
                sourcePaths = ToInternalPaths(paths, transform);
            }
            else
            {
                ClipperOffset co = new ClipperOffset(profile.MiterLimit, ScaleFactor * profile.ArcTolerance);

                // Convert the paths to internal paths
                Paths64 pathsInt = ToInternalPaths(paths, transform);
                co.AddPaths(pathsInt, profile.JoinType, profile.EndType);
                sourcePaths = new Paths64();
                co.Execute(-profile.Padding * ScaleFactor, sourcePaths);
            }

            // Rotate the source contours if the hatch angle is different from 0
            Paths64 rotatedSourcePaths = Math.Abs(profile.Angle) < Delta ? sourcePaths : this.RotatePaths(sourcePaths, -profile.Angle);

            // Retrieve the bounding box of the source paths
            RectType bBox = Clipper.GetBounds(rotatedSourcePaths);

            // Now draw the hatch paths to check against the sourcePath
            Stopwatch watch = new Stopwatch();
            watch.Start();

            PlotPaths hatchPaths = profile.HatchPattern.ToDisplacedPaths(bBox, new dvec2(profile.PatternWidth * ScaleFactor, profile.PatternHeight * ScaleFactor));

            watch.Restart();

            // With cutter polyTree
            Clipper64 intersectionClipper = new Clipper64();
            Paths64 closedPaths = new Paths64();
            Paths64 outputTreeAsPaths = new Paths64();
            intersectionClipper.AddClip(rotatedSourcePaths);
            intersectionClipper.AddOpenSubject(hatchPaths);

            watch.Restart();

            // Points in the Path that are within or on edge will be included in the result set.
            if (!intersectionClipper.Execute(ClipType.Intersection, profile.FillType, closedPaths, outputTreeAsPaths))
            {
                return new List<IList<VectorGraphicPath>> { new List<VectorGraphicPath>() };
            }

            // Rotate the result with pattern angle if necessary
            Paths64 rotatedResult = Math.Abs(profile.Angle) < Delta ? outputTreeAsPaths : this.RotatePaths(outputTreeAsPaths, profile.Angle);

            // Convert the internal paths to output paths
            IList<VectorGraphicPath> fillPaths = FromInternalPaths(rotatedResult, transform);

            // Set the return paths
            result.Add(fillPaths);

            return result;
        }
    }
}

/*
 * Produces hatch fills for a set of vector paths, with one result list per sequence step.
 * DoExecute calls DoDoExecute once per step. That method stores the profile, the transformation
 * and the step index in properties, converts the paths, builds a shrunk masking region and a
 * bounding box, and turns the box by the profile angle plus the per-step angle delta. DoFill then
 * has subclasses build pattern pieces on parallel tasks, rotates the joined pattern back, clips it
 * to the mask and sorts the lines before passing them to DoDoFill. PostFill runs last. Every step
 * overwrites these shared properties, so calls on one instance must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Clipper2Lib;
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;

namespace OBNELIN.Marker.VectorGraphicElement.Filling
{
    internal abstract class BaseHatchFiller : BaseFiller
    {
        protected BaseHatchFillingProfile FillingProfile { get; private set; }

        protected dmat4 Transformation { get; private set; }

        protected int SequenceIndex { get; private set; }

        protected int Threads { get; private set; }

        protected Path64 BoundingBox { get; private set; }

        protected Paths64 InternalPaths { get; private set; }

        protected Paths64 ClippedMaskingSolution { get; private set; }

        protected abstract Paths64 CreateFillPattern(int index, Rect64 subjectBoundary);

        protected abstract void DoDoFill(Paths64 subject, IList<long> yIntersects, Rect64 subjectBoundary, IList<VectorGraphicPath> results);

        protected abstract void PostFill(Paths64 subject, IList<VectorGraphicPath> results, bool shouldMultiThread);

        protected override IList<IList<VectorGraphicPath>> DoExecute(IList<VectorGraphicPath> paths, BaseFillingProfile baseFillingProfile, dmat4 transformation, int sequenceCount, int sequenceOffset, Cuboid referenceMask, bool shouldMultiThread)
        {
            IList<IList<VectorGraphicPath>> ret = new List<IList<VectorGraphicPath>>();
            // Steps are numbered from sequenceOffset, so an offset of 2 with a count of 3 runs
            // steps 2, 3 and 4, and each step rotates the hatch by its own multiple of AngleDelta.
            for (var n = 0; n < sequenceCount; n++)
            {
                var results = DoDoExecute(paths, baseFillingProfile, transformation, n + sequenceOffset, referenceMask, shouldMultiThread);

                ret.Add(results);
            }

            return ret;
        }

        private IList<VectorGraphicPath> DoDoExecute(IList<VectorGraphicPath> paths, BaseFillingProfile baseFillingProfile, dmat4 transformation, int sequenceIndex, Cuboid referenceMask, bool shouldMultiThread)
        {
            if (baseFillingProfile is not BaseHatchFillingProfile hatchFillingProfile)
            {
                throw new ApplicationException($"The filling profile {baseFillingProfile.GetType()} is not suitable for this filler {GetType()}.");
            }

            // Pitch is compared against Delta rather than zero, so a tiny positive pitch is
            // rejected as well.
            if (hatchFillingProfile.Pitch < Delta)
            {
                throw new ArgumentException("Pitch must be greater than zero.");
            }

            FillingProfile = hatchFillingProfile;
            Transformation = transformation;
            SequenceIndex = sequenceIndex;

            InternalPaths = ToInternalPaths(paths, transformation);

            // The mask is shrunk inward by both paddings, converted to the integer grid by
            // ScaleFactor; for example Padding 0.1 and NonShiftingPadding 0.05 with a ScaleFactor
            // of 100 give an offset of -15.
            ClippedMaskingSolution = GenerateClippedMaskingSolution(InternalPaths, hatchFillingProfile, -(hatchFillingProfile.Padding + hatchFillingProfile.NonShiftingPadding) * ScaleFactor);

            Rect64 boundingBoxBorders = CalculateBoundingBoxBorders(InternalPaths, referenceMask, transformation);

            BoundingBox = GetBoundingBox(boundingBoxBorders, hatchFillingProfile);

            // With Invert, the bounding box joins the mask paths, so this step has to follow
            // GetBoundingBox.
            if (hatchFillingProfile.Invert)
            {
                ClippedMaskingSolution.Add(BoundingBox);
            }

            double angle = hatchFillingProfile.AngleDelta * sequenceIndex;

            var results = new List<VectorGraphicPath>();
            var pathsDouble = new Paths64();
            pathsDouble.Add(BoundingBox);

            // The box is turned by the negative total angle, so the pattern can be built
            // axis-aligned inside it; a total below Delta skips the rotation. For example Angle
            // 0.5 and AngleDelta 0.1 at step 2 rotate the box by -0.7.
            var rotatedPath = Math.Abs(hatchFillingProfile.Angle + angle) < Delta ? 
                pathsDouble : 
                RotatePaths(pathsDouble, -(hatchFillingProfile.Angle + angle));

            DoFill(rotatedPath, hatchFillingProfile.Angle + angle, results, shouldMultiThread);

            PostFill(rotatedPath, results, shouldMultiThread);
            return results;
        }
        

        protected void DoFill(Paths64 subject, double profileAngle, IList<VectorGraphicPath> results, bool shouldMultiThread)
        {
            // The angle is reduced modulo 2π, so 7 becomes about 0.717; a negative angle keeps its
            // sign because the C# remainder follows the dividend.
            double angle = profileAngle % (Math.PI * 2);
            Rect64 subjectBoundary = Clipper.GetBounds(subject);
            // A multi-threaded run uses one task per processor minus one, and at least one task;
            // each task receives its index so CreateFillPattern can build a separate share of the
            // pattern.
            Threads = shouldMultiThread ? Math.Max(Environment.ProcessorCount - 1, 1) : 1;

            var concurrentFillTask = new List<Task<Paths64>>();

            for (int i = Threads - 1; i >= 0; i--)
            {
                int index = i;
                var task = Task.Factory.StartNew(() => CreateFillPattern(index, subjectBoundary));
                concurrentFillTask.Add(task);
            }

            var fillPattern = new Paths64();
            // Results are gathered in list order, which runs from the highest index down because
            // of the descending loop; task.Result blocks until each task finishes and rethrows any
            // failure wrapped in an AggregateException.
            foreach (var task in concurrentFillTask)
            {
                var fillPath = task.Result;
                fillPattern.AddRange(fillPath);
            }

            // Turning the joined pattern by the positive angle undoes the earlier rotation of the
            // box, so the lines end up at the profile angle in the original frame.
            var rotatedFillPattern = Math.Abs(angle) < Delta ?
                fillPattern :
                RotatePaths(fillPattern, angle);

            var clippedFillPattern = Clip(rotatedFillPattern, ClippedMaskingSolution, true);

            // Half the pitch, in scaled units, is the minimum spacing passed to SortHatchLines; a
            // pitch of 1000 with a ScaleFactor of 100 gives 50000.
            long minPitch = (long)(FillingProfile.Pitch / 2 * ScaleFactor);
            var (sorted, yIntersects) = SortHatchLines(clippedFillPattern, rotatedFillPattern, angle, minPitch, FillingProfile.Bidirectional);

            DoDoFill(sorted, yIntersects, subjectBoundary, results);
        }


    }
}

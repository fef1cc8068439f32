/*
 * Checks the mark-on-the-fly settings of a whole job, adding errors in the Motf category; the
 * element and pen hooks do nothing. ValidateJob runs two checks, and only when on-the-fly marking
 * is ON. The first checks that the minimum segment width does not exceed the maximum width used
 * for segment sorting. The second applies to repeating jobs with a repetition trigger. It checks
 * that the job's extent along each scan controller's primary decoder direction fits within the
 * repetition distance, found by projecting the bounding-box corners of every markable element onto
 * that direction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GlmSharp;
using OBNELIN.Marker.Assets;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement;

// ReSharper disable once CheckNamespace
namespace OBNELIN.Marker.Job.Validation
{
    internal class MotfValidator : BaseValidator
    {
        public MotfValidator(ValidationErrors errors) : base(errors)
        {
        }

        public override void ValidateJob(JobDefinition jobDefinition,
            WorkspaceConfiguration workspaceConfiguration, IReadOnlyCollection<JobElementHolderAndProcessData> jehpds)
        {
            ValidateMotf(jobDefinition, workspaceConfiguration, jehpds);
        }

        public override void ValidateJobElement(JobElementHolderAndProcessData jehpd, JobDefinition jobDefinition,
            WorkspaceConfiguration workspaceConfiguration, List<ScanControllerAndProperties> usedScanControllers)
        {
            // no settings
        }

        public override void ValidateControllerPenSettings(ScanControllerAndProperties scp, int penNum,
            MarkerPen fillPen)
        {
            // no settings
        }
        private void ValidateMotf(JobDefinition jobDefinition,
            WorkspaceConfiguration workspaceConfiguration, IReadOnlyCollection<JobElementHolderAndProcessData> filteredJehpds)
        {
            if (jobDefinition.MarkOnTheFlyMode == MarkOnTheFlyMode.ON)
            {
                ValidateJobLengthIsSmallerThanMotfRepeatDistance(jobDefinition, workspaceConfiguration, filteredJehpds);
                ValidateMinSegmentWidthIsSmallerThanSegmentationMaxWidth(jobDefinition);
            }
        }

        private void ValidateMinSegmentWidthIsSmallerThanSegmentationMaxWidth(JobDefinition jobDefinition)
        {
            // The check applies only when segment sorting is enabled; both widths are divided by
            // 1000 for the message.
            if (!jobDefinition.ExecutionOptimization.Sort.Segment) return;

            var minSegmentWidthExceedsSegmentationMaxWidth = jobDefinition.MarkOnTheFlyMinSegmentWidth > jobDefinition.ExecutionOptimization.Sort.MaxWidth;
            if (minSegmentWidthExceedsSegmentationMaxWidth)
            {
                ErrTxt.AddError(
                    string.Format(GUIResources.ValidationMotfMinSegmentWidthExceedsMotfSegmentationMaxWidth,
                    jobDefinition.MarkOnTheFlyMinSegmentWidth / 1000.0,
                    jobDefinition.ExecutionOptimization.Sort.MaxWidth / 1000.0),
                    JobValidatorCategory.Motf);
            }
        }

        private void ValidateJobLengthIsSmallerThanMotfRepeatDistance(JobDefinition jobDefinition,
            WorkspaceConfiguration workspaceConfiguration, IReadOnlyCollection<JobElementHolderAndProcessData> filteredJehpds)
        {
            var usedScanControllers = jobDefinition.GetScanControllers().ToList();
            if (!jobDefinition.Repeat && jobDefinition.Executions == 1)
                return; // No validation needed when the jobDefinition is neither repeating nor executes more than one time

            if (jobDefinition.MarkOnTheFlyTriggerProfile.TriggerCondition != MarkOnTheFlyTriggerProfile.Trigger.Repetition)
                return; // No validation needed when the MOTF trigger condition is not repetition

            // More than one controller combined with any multihead mode other than Off aborts
            // validation with an exception instead of an error entry.
            if (usedScanControllers.Count > 1 && workspaceConfiguration.MultiHeadMode != MultiHeadMode.Off)
                throw new ApplicationException("MOTF with multiple scan controllers in multihead mode is not supported.");

            // Each controller is measured along its own primary decoder azimuth, so the same
            // elements can give a different length per controller; the message names the
            // controller.
            foreach (var scanController in usedScanControllers)
            {
                var jobLength = CalculateJobLengthInDirection(filteredJehpds, scanController.MotfProfile.PrimaryMotfDecoder.Direction.Azimuth);
                if (jobLength > jobDefinition.MarkOnTheFlyRepetitionTriggerProfile.Distance)
                    ErrTxt.AddError(string.Format(Assets.GUIResources.ValidationJobLengthExceedsMotfRepeatDistance,
                                jobLength / 1000.0, jobDefinition.MarkOnTheFlyRepetitionTriggerProfile.Distance / 1000.0, scanController.PluginMetadata.ShortLabel),
                            JobValidatorCategory.Motf);
            }
        }

        /// <summary>
        /// Returns the span between the smallest and largest projection of all markable elements'
        /// bounding-box corners onto the direction at motfAzimuth; 0 when no markable element
        /// exists.
        /// </summary>
        private double CalculateJobLengthInDirection(IReadOnlyCollection<JobElementHolderAndProcessData> filteredJehpds,
            double motfAzimuth)
        {
            IEnumerable<dvec2> BoundingBoxPointsTransformed(JobElementHolderAndProcessData je)
            {
                var boundingBox = je.Jeh.GetBoundingBox(true);
                return Enumerable.Range(0, 4).Select(index => boundingBox[index].xy).ToList();
            }

            // For oblique directions the box is taken in the element's frame with its Z rotation
            // removed, and its four corners are turned back by that rotation, so the outline
            // follows the element's orientation.
            IEnumerable<dvec2> BoundingBoxPointsRotated(JobElementHolderAndProcessData je)
            {
                var rotation = dmat4.RotateZ(-je.Jeh.MarkableConfiguration.Rotation.z) * je.Jeh.MarkableConfiguration.ModelMatrix;
                var bb = ((BaseMarkableJobElement)je.Jeh.JobElement).GetBoundingBox(rotation);
                return Enumerable.Range(0, 4).Select(index =>
                    (dmat4.RotateZ(je.Jeh.MarkableConfiguration.Rotation.z) * new dvec4(bb[index].xyz, 0)).xy).ToList();
            }

            // The direction has unit length, so Distance is the signed position of a point along
            // it.
            var motfDirectionVector = new dvec3(Math.Cos(motfAzimuth), Math.Sin(motfAzimuth), 0);
            double Distance(dvec2 p) => dvec3.Dot(new dvec3(p, 0), motfDirectionVector);
            var r = IsCloseToMultipleOf90(motfAzimuth)
                ? filteredJehpds.Where(jehpd => jehpd.Jeh.JobElement is BaseMarkableJobElement)
                    .SelectMany(BoundingBoxPointsTransformed)
                    .ToList()
                : filteredJehpds.Where(jehpd => jehpd.Jeh.JobElement is BaseMarkableJobElement)
                    .SelectMany(BoundingBoxPointsRotated)
                    .ToList();

            if (!r.Any())
                return 0;

            var firstPointDistance = Distance(r.First());
            // Both bounds start at the first point, so a single point gives 0. Example: azimuth 0
            // and corner x values 10, 40, 25 give max 40, min 10 and length 30.
            var (min, max) = (firstPointDistance, firstPointDistance);
            foreach (var distance in r.Skip(1).Select(Distance))
            {
                if (distance > max)
                    max = distance;
                else if (distance < min)
                    min = distance;
            }
            return max - min;
        }

        /// <summary>
        /// True when the angle lies within 1 degree of a multiple of 90 degrees. The % operator
        /// keeps the angle's sign; e.g. 90.5 degrees leaves 0.5 and 89.5 degrees leaves 89.5, which
        /// is 0.5 from 90, so both count, while 45 does not.
        /// </summary>
        static bool IsCloseToMultipleOf90(double angleInRadians)
        {
            const double deviationAngle = 1;
            const double deviationAngleInRadians = deviationAngle * Math.PI / 180;

            var remainder = angleInRadians % (Math.PI / 2);

            return Math.Abs(remainder) <= deviationAngleInRadians || Math.Abs(remainder - Math.PI / 2) <= deviationAngleInRadians;
        }
    }
}

/*
 * Checks a pen's laser settings against the limits in the laser profile of the scan controller's
 * laser controller, adding errors in the Laser category. The job-level and element-level hooks do
 * nothing, so all the work is in ValidateControllerPenSettings. That method reduces the pen to a
 * minimum and maximum for each power channel, widening them with ramping segment values. It
 * converts them to watts when the profile validates in W, then checks either the channel sum or
 * each channel against the profile range. Frequency and pulse width checks follow, gated by the
 * profile's output mode and width mode.
 */
using System.Collections.Generic;
using System.Linq;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Job.Validation;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Profile.Model;
using BaseMarkableVectorGraphic = OBNELIN.Marker.JobElement.BaseMarkableVectorGraphic;
using ProfileLaserOutputMode = OBNELIN.Marker.Profile.Model.LaserOutputMode;
using PenLaserOutputMode = OBNELIN.Marker.Common.LaserOutputMode;

// ReSharper disable once CheckNamespace
namespace OBNELIN.Marker.Job.Validation
{
    internal class LaserValidator : BaseValidator
    {
        public LaserValidator(ValidationErrors errors) : base(errors)
        {
        }

        public override void ValidateJob(JobDefinition jobDefinition,
            WorkspaceConfiguration workspaceConfiguration, IReadOnlyCollection<JobElementHolderAndProcessData> jehpds)
        {
            // no settings
        }

        public override void ValidateJobElement(JobElementHolderAndProcessData jehpd, JobDefinition jobDefinition,
            WorkspaceConfiguration workspaceConfiguration, List<ScanControllerAndProperties> usedScanControllers)
        {
            // no settings
        }

        public override void ValidateControllerPenSettings(ScanControllerAndProperties scp, int penNumber,
            MarkerPen pen)
        {
            var controller = scp.ScanController;
            var laserController = controller.LaserController;
            var lp = laserController?.LaserProfile;
            var markerPenLabel = Assets.GUIResources.Pen;
            // Unnamed pens are labeled by number and named ones by quoted name; every error for
            // this pen starts with this label plus the controller label.
            var penLabel = string.IsNullOrEmpty(pen.Name) ? $"{markerPenLabel} {penNumber}" : $"{markerPenLabel} '{pen.Name}'";
            var laserProfileLabel = laserController == null ? Assets.GUIResources.ValidationNoLaserConfigured : laserController.PluginMetadata.ShortLabel;
            var label = CreateLabels("", "", "", penLabel,  $"{Assets.GUIResources.ValidationLaserController} '{laserProfileLabel}': ");

            // Without a laser controller there is no profile to check against, so one error
            // carrying only the label is added and nothing else runs; lp is non-null past this
            // point.
            if (laserController == null)
            {
                ErrTxt.AddError(label,
                    JobValidatorCategory.Laser);
                return;
            }

            double maxPower;
            double minPower;
            double maxSecondaryPower;
            double minSecondaryPower;

            // Without ramping, each channel's range collapses to the pen's base power. LaserPower
            // and SecondaryPower must have values here.
            maxPower = minPower = pen.LaserPower!.Value;
            maxSecondaryPower = minSecondaryPower = pen.SecondaryPower!.Value;

            if (pen.RampingMode != RampingMode.Off)
            {
                // When ramping segments exist, the range comes from their power values (Item2)
                // alone; the base power enters only if a segment uses -1. Union drops duplicates,
                // which does not change Min or Max.
                if (pen.RampingStartSegments.Any() || pen.RampingEndSegments.Any())
                {
                    var allValues =
                        (from x in pen.RampingStartSegments select x.Item2).Union(
                            from x in pen.RampingEndSegments select x.Item2).ToList();


                    // Example: start segments 0.2 and -1 with end segment 0.8 and LaserPower 0.5
                    // become {0.2, 0.8, 0.5}, giving min 0.2 and max 0.8.
                    if (allValues.Any(x => x == -1))
                    {
                        // power baseline used in ramping segments
                        allValues = allValues.Where(x => x != -1).Union(new List<double>() { pen.LaserPower!.Value }).ToList();
                    }

                    maxPower = allValues.Max();
                    minPower = allValues.Min();
                }

                // Same reduction for the secondary channel, where -1 stands for SecondaryPower.
                if (pen.SecondaryRampingStartSegments.Any() || pen.SecondaryRampingEndSegments.Any())
                {
                    var allValues =
                        (from x in pen.SecondaryRampingStartSegments select x.Item2).Union(
                            from x in pen.SecondaryRampingEndSegments select x.Item2).ToList();

                    if (allValues.Any(x => x == -1))
                    {
                        // power baseline used in ramping segments
                        allValues = allValues.Where(x => x != -1).Union(new List<double>() { pen.SecondaryPower!.Value }).ToList();
                    }

                    maxSecondaryPower = allValues.Max();
                    minSecondaryPower = allValues.Min();
                }
            }

            // Pen powers are fractions (FormattedPowerValue shows them times 100 as percent), so
            // in W mode each channel is scaled by its own nominal power before comparison; e.g.
            // 0.5 with NominalPower 20 becomes 10 W.
            if (lp.ValidationPowerUnit == PowerUnit.W)
            {
                maxPower *= lp.NominalPower;
                minPower *= lp.NominalPower;
                maxSecondaryPower *= lp.NominalSecondaryPower;
                minSecondaryPower *= lp.NominalSecondaryPower;
            }

            // With a secondary channel and channel-sum validation, the summed minimum and summed
            // maximum of both channels are checked; the underrun test is tried first, so at most
            // one power error is added here.
            if (lp.SecondaryPowerTarget != PowerTarget.None && lp.ValidateMaxPowerChannelSum)
            {
                var minTotalPower = minPower + minSecondaryPower;
                var maxTotalPower = maxPower + maxSecondaryPower;

                if (minTotalPower < lp.MinPower)
                {
                    ErrTxt.AddError(label + string.Format(
                        Assets.GUIResources.ValidatationPenLaserPowerUnderrunsMinLaserPower,
                        FormattedPowerValue(minTotalPower, ref lp), FormattedPowerValue(lp.MinPower, ref lp)), JobValidatorCategory.Laser);
                }
                else if (maxTotalPower > lp.MaxPower)
                {
                    ErrTxt.AddError(label + string.Format(
                        Assets.GUIResources.ValidatationPenLaserPowerExceedsMaxLaserPower,
                        FormattedPowerValue(maxTotalPower, ref lp), FormattedPowerValue(lp.MaxPower, ref lp)), JobValidatorCategory.Laser);
                }
            }
            else
            {
                // Otherwise each channel is checked on its own, again reporting at most one of
                // underrun or exceed per channel.
                if (minPower < lp.MinPower)
                {
                    ErrTxt.AddError(label + string.Format(
                        Assets.GUIResources.ValidatationPenLaserPowerUnderrunsMinLaserPower, FormattedPowerValue(minPower, ref lp),
                        FormattedPowerValue(lp.MinPower, ref lp)), JobValidatorCategory.Laser);
                }
                else if (maxPower > lp.MaxPower)
                {
                    ErrTxt.AddError(label + string.Format(
                        Assets.GUIResources.ValidatationPenLaserPowerExceedsMaxLaserPower,
                        FormattedPowerValue(maxPower, ref lp), FormattedPowerValue(lp.MaxPower, ref lp)), JobValidatorCategory.Laser);
                }

                if (lp.SecondaryPowerTarget != PowerTarget.None)
                {
                    // The secondary channel is compared with the same MinPower and MaxPower limits
                    // as the primary one.
                    if (minSecondaryPower < lp.MinPower)
                    {
                        ErrTxt.AddError(label + string.Format(
                            Assets.GUIResources.ValidatationPenLaserPowerUnderrunsMinLaserPower,
                            FormattedPowerValue(minSecondaryPower, ref lp), FormattedPowerValue(lp.MinPower, ref lp)), JobValidatorCategory.Laser);
                    }
                    else if (maxSecondaryPower > lp.MaxPower)
                    {
                        ErrTxt.AddError(label + string.Format(
                            Assets.GUIResources.ValidatationPenLaserPowerExceedsMaxLaserPower,
                            FormattedPowerValue(maxSecondaryPower, ref lp), FormattedPowerValue(lp.MaxPower, ref lp)), JobValidatorCategory.Laser);
                    }
                }
            }

            // && binds tighter than ||: frequency is checked when the profile has no output mode,
            // or when it is FPGA and the pen itself has no output mode.
            var validateFrequency = laserController.LaserProfile.OutputMode == ProfileLaserOutputMode.None ||
                                    laserController.LaserProfile.OutputMode == ProfileLaserOutputMode.FPGA &&
                                    pen.LaserOutputMode == PenLaserOutputMode.None;

            if (validateFrequency)
            {
                // Unlike the power checks, both frequency errors are independent ifs; the values
                // shown in the messages are scaled by 1000.
                if (pen.LaserFrequency < lp.MinFrequency)
                {
                    ErrTxt.AddError(label + string.Format(
                        Assets.GUIResources.ValidatationPenLaserFreqencyUnderrunsMinLaserFrequency,
                        pen.LaserFrequency * 1000, lp.MinFrequency * 1000), JobValidatorCategory.Laser);
                }
                if (pen.LaserFrequency > lp.MaxFrequency)
                {
                    ErrTxt.AddError(label + string.Format(
                        Assets.GUIResources.ValidatationPenLaserFrequencyExceedsMaxLaserFrequemcy,
                        pen.LaserFrequency * 1000, lp.MaxFrequency * 1000), JobValidatorCategory.Laser);
                }
            }

            // In frequency width mode the pen's width must be at least one period at the profile's
            // maximum frequency; e.g. MaxFrequency 2 gives 0.5, so a pen width of 0.3 is flagged.
            if (laserController.LaserProfile.LmWidthMode == LmWidthDefinition.Frequency && pen.LmWidth < 1 / lp.MaxFrequency)
            {
                ErrTxt.AddError(label + string.Format(Assets.GUIResources.ValidatationLaserPulsWidthExceedsPenPulseWidth_1,
                    lp.MaxFrequency * 1000,
                    1 / lp.MaxFrequency,
                    pen.LmWidth), JobValidatorCategory.Laser);
            }
            // With no width mode, the pen's period 1 / LaserFrequency must not be shorter than the
            // profile's fixed width.
            if (laserController.LaserProfile.LmWidthMode == LmWidthDefinition.None && 1 / pen.LaserFrequency < lp.LmWidth)
            {
                ErrTxt.AddError(label + string.Format(Assets.GUIResources.ValidatationLaserPulsWidthExceedsPenPulseWidth_2,
                    lp.LmWidth, pen.LaserFrequency * 1000, 1 / pen.LaserFrequency), JobValidatorCategory.Laser);
            }
        }

        /// <summary>
        /// Formats a power for messages as percent (fraction times 100, e.g. 0.25 gives "25 %")
        /// unless the profile validates in watts, where the value is shown unchanged.
        /// </summary>
        private static string FormattedPowerValue(double? value, ref LaserProfile lp)
        {
            return lp.ValidationPowerUnit != PowerUnit.W ? $"{value * 100} %" : $"{value} W";
        }
    }
}

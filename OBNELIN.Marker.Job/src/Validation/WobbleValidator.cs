/*
 * Checks, for each pen with wobble enabled, whether the wobble motion would drive a scan head's
 * galvos past the head's current limit. The job and job element hooks are empty, so the work runs
 * per controller and pen. For each head it reads the tracking error of the active galvo tuning and
 * requires a minimum firmware. It then queries a settled distance from the device and passes these
 * with the pen's wobble settings to Wobble. Wobble returns per-axis currents, and the larger one
 * is compared with MaxGalvoCurrent.
 */
using System.Collections.Generic;
using System.Linq;
using GlmSharp;
using OBNELIN.Marker.Assets;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.VectorGraphicElement;

namespace OBNELIN.Marker.Job.Validation
{
    internal class WobbleValidator:BaseValidator

    {
        public WobbleValidator (ValidationErrors errors)
            : base (errors) { }

        public override void ValidateJob(JobDefinition jobDefinition, WorkspaceConfiguration workspaceConfiguration,
            IReadOnlyCollection<JobElementHolderAndProcessData> jehpds)
        {

        }

        public override void ValidateJobElement (JobElementHolderAndProcessData jehpd, JobDefinition jobDefinition,
            WorkspaceConfiguration workspaceConfiguration, List<ScanControllerAndProperties> usedScanControllers)
        {

        }

        /// <summary>
        /// Wobble is checked only when it is enabled. Any head that fails the firmware check or the
        /// parameter query is reported and skipped.
        /// </summary>
        public override void ValidateControllerPenSettings(ScanControllerAndProperties scp, int penNumber, MarkerPen pen)
        {
            BaseScanController scanController = scp.ScanController;
            List<BaseScanHead> scanHeads = scanController.ScanHeads.ToList();
            string penText = GUIResources.Pen;
            string penLabel = !string.IsNullOrEmpty(pen.Name) ? $"{penText} '{pen.Name}'" : $"{penText} {penNumber}";
            // WobbleMode must have a value here, because Value on an empty nullable throws. No
            // head is examined for a pen with wobble off.
            if (pen.WobbleMode.Value != WobbleMode.Off)
            {
                foreach (var scanhead in scanHeads)
                {
                    if (scanhead != null)
                    {
                        string scanheadLabel = scanhead.PluginMetadata.ShortLabel;
                        string label = CreateLabels("", "", "", penLabel, $"Wobble '{scanheadLabel}': ");

                        // Parameters from the scanheads
                        var tuning = scanhead.AxesStateMap.TryGetValue(Axes.Galvo, out var galvoAxisState)
                            ? galvoAxisState.Tunings.FirstOrDefault(x => x.StorageNumber == galvoAxisState.ActiveTuningIndex)
                            : null;
                        
                        // The tracking error falls back to 0 when the head has no galvo axis
                        // entry. It also falls back to 0 when no tuning's StorageNumber matches
                        // the active tuning index. Otherwise it is taken from that tuning's axis
                        // parameters.
                        double trackingError = scanhead.AxesStateMap.ContainsKey(Axes.Galvo)
                            ? tuning?.AxisParameter.TrackingError ?? 0
                            : 0;

                        // The same minimum is inserted into the firmware message, so the user sees
                        // the required version.
                        int firmwareMin = 7097;
                        // The version is read only from the first entry of the information map. An
                        // empty map counts as too old.
                        bool isFirmwareOk = scanhead.ScanHeadInformationMap.Any() && scanhead.ScanHeadInformationMap.First().Value.FirmwareVersion >= firmwareMin;
                        if (!isFirmwareOk)
                        {
                            ErrTxt.AddError($"{label}{string.Format(GUIResources.ValidationWobbleFirmware, firmwareMin)}",
                                JobValidatorCategory.Wobble);
                            continue;
                        }

                        // The device reply is shifted left by 4. A missing delegate or a zero
                        // reply both give 0, which is treated as a failed query.
                        uint galvoControllerSettledDistance = (uint)(scanhead.TransceiveEnhancedDelegate?.Invoke(new uint[] { 0x55C }, Axes.HiddenController, 100)[0] ?? 0) << 4;
                        if (galvoControllerSettledDistance == 0)
                        {
                            ErrTxt.AddError($"{label}Unable to query wobble parameter from deflection unit.",
                                JobValidatorCategory.Wobble);
                            continue;
                        }

                        // MarkSpeed and all four wobble settings must be set, since each is read
                        // through Value. The tracking error found above is passed along with them.
                        Wobble wobble = new (pen.MarkSpeed.Value, pen.WobbleMode.Value, pen.WobbleAmplitude.Value, pen.WobbleFrequency.Value, pen.WobblePhase.Value, trackingError);
                        // The settled distance, after the shift above, goes in together with the
                        // head's field size in x and y. One current per axis comes back.
                        dvec2 maxCurrents = wobble.GetMaxCurrent(galvoControllerSettledDistance, scanhead.FieldSize.xy);
                        // The larger of the two axis currents is compared with the head's limit.
                        double maxCurrent = maxCurrents.Max();
                        // A current exactly equal to the limit passes. Only a larger one adds a
                        // message, and both numbers are shown in it.
                        if (maxCurrent > scanhead.MaxGalvoCurrent)
                        {
                            ErrTxt.AddError($"{label}{string.Format(GUIResources.ValidationWobbleExceeds, maxCurrent, scanhead.MaxGalvoCurrent)}",
                                JobValidatorCategory.Wobble);
                        }
                    }
                }
            }
        }
    }
}

/*
 * Reports pens whose mark or jump speed is above what a scan head on a used controller allows. The
 * job and job element hooks are empty, so all of the work happens once per controller and pen.
 * Each message goes to the shared error list from the base class under the Scanner category. It is
 * prefixed with a label built from the pen, shown by name or by number, and the head's short
 * label.
 */
using System.Collections.Generic;
using System.Linq;
using OBNELIN.Marker.Assets;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;

namespace OBNELIN.Marker.Job.Validation
{
    internal class ScannerValidator:BaseValidator

    {
        public ScannerValidator (ValidationErrors errors)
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
        /// Checks mark and jump speed against each non-null head's MaxSpeed, with one message per
        /// head and limit.
        /// </summary>
        public override void ValidateControllerPenSettings(ScanControllerAndProperties scp, int penNumber, MarkerPen pen)
        {
            BaseScanController scanController = scp.ScanController;
            // The heads are gathered into a list once per pen. Entries may be null and are skipped
            // in the loop.
            List<BaseScanHead> scanHeads = scanController.ScanHeads.ToList();
            string penText = GUIResources.Pen;
            // A named pen is shown quoted, for example Pen 'Cut'. An unnamed pen 3 is shown as Pen
            // 3, since an empty name counts as no name.
            string penLabel = string.IsNullOrEmpty(pen.Name) ? $"{penText} {penNumber}" : $"{penText} '{pen.Name}'";
            foreach (var scanhead in scanHeads)
            {
                if (scanhead != null)
                {
                    string scanheadLabel = scanhead.PluginMetadata.ShortLabel;
                    string label = CreateLabels("", "", "", penLabel, $"{GUIResources.ValidationScanHead} '{scanheadLabel}': ");

                    // A null MarkSpeed or JumpSpeed compares false here, so it produces no
                    // message.
                    if (pen.MarkSpeed > scanhead.MaxSpeed)
                    {
                        ErrTxt.AddError($"{label}{string.Format(GUIResources.ValidationMarkspeedExceedsMaxMarkspeed, pen.MarkSpeed, scanhead.MaxSpeed)}", JobValidatorCategory.Scanner);
                    }

                    // Jump speed is measured against the same MaxSpeed limit as mark speed. Only a
                    // strictly higher speed is reported.
                    if (pen.JumpSpeed > scanhead.MaxSpeed)
                    {
                        ErrTxt.AddError($"{label}{string.Format(GUIResources.ValidationJumpspeedExceedsMaxJumpspeed, pen.JumpSpeed, scanhead.MaxSpeed)}", JobValidatorCategory.Scanner);
                    }
                }
            }
        }

    }
}

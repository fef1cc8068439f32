/*
 * Reports every open path in vector graphic job elements as a separate error in the OpenPaths
 * category; the job and pen hooks do nothing. ValidateJobElement builds the element's label and
 * passes it to the check.
 */
using System.Collections.Generic;
using System.Linq;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Job.Validation;
using OBNELIN.Marker.JobElement;

// ReSharper disable once CheckNamespace

namespace OBNELIN.Marker.Job.Validation
{
    internal class OpenPathValidator : BaseValidator
    {
        public OpenPathValidator(ValidationErrors errors) : base(errors)
        {
        }

        public override void ValidateJob(JobDefinition jobDefinition,
            WorkspaceConfiguration workspaceConfiguration, IReadOnlyCollection<JobElementHolderAndProcessData> jehpds)
        {
            // no settings
        }

        public override void ValidateJobElement(JobElementHolderAndProcessData jehpd, JobDefinition jobDefinition,
            WorkspaceConfiguration workspaceConfiguration,
            List<ScanControllerAndProperties> usedScanControllers)
        {
            var jeLabel = JobELementLabel(jehpd);
            ValidatePathsAreClosed(jehpd, jeLabel);
        }

        public override void ValidateControllerPenSettings(ScanControllerAndProperties scp, int penNum, MarkerPen fillPen)
        {
            // no settings
        }
        
        private void ValidatePathsAreClosed(JobElementHolderAndProcessData jehpd, string jeLabel)
        {
            if (jehpd.Jeh.JobElement is BaseMarkableVectorGraphic mjeVectorGraphic)
            {
                // Each path yields its layer name, 1-based path index and closed flag, and only
                // open paths are kept; a layer without a label is named by its 1-based index, e.g.
                // the third layer becomes "3".
                var openPathsInfo = mjeVectorGraphic.VectorGraphicEngine.Layers.SelectMany((layer,
                        layerIndex) =>
                    layer.Paths.Select((path, pathIndex) => (layer.Label ?? (layerIndex + 1).ToString() ?? "", pathIndex + 1, path.IsClosed))).Where(i => !i.Item3);

                foreach (var openPath in openPathsInfo)
                {
                    // One error is added per open path, so an element with several open paths
                    // gives several entries.
                    ErrTxt.AddError(string.Format(Assets.GUIResources.ValidationJobElementPathOpen, jeLabel, openPath.Item2, openPath.Item1), JobValidatorCategory.OpenPaths);
                }
            }
        }
    }
}

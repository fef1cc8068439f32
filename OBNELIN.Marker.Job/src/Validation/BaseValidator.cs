/*
 * Abstract base for job validators: each keeps the error collector it was constructed with and
 * implements three checks, which JobsValidator calls per controller pen, per element and once per
 * job. Two static helpers format labels for error messages. One names a job element together with
 * its parent, or with its tile position. The other joins layer, path, command and pen labels into
 * a capitalised line that starts with a dash.
 */
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;

namespace OBNELIN.Marker.Job.Validation
{
    /// <summary>
    /// Provides some basic functionality of a validator.
    /// </summary>
    internal abstract class BaseValidator : IJobValidator
    {
        /// <summary>
        /// Subclasses record their findings in this shared collector instead of returning them.
        /// </summary>
        protected readonly ValidationErrors ErrTxt;

        public abstract void ValidateJob(JobDefinition jobDefinition, WorkspaceConfiguration workspaceConfiguration, System.Collections.Generic.IReadOnlyCollection<JobElementHolderAndProcessData> jehpds);

        public abstract void ValidateJobElement(JobElementHolderAndProcessData jehpd, JobDefinition jobDefinition, WorkspaceConfiguration workspaceConfiguration, System.Collections.Generic.List<ScanControllerAndProperties> usedScanControllers);

        /// <summary>
        /// Validates a controller for its usability creating this job.
        /// </summary>
        /// <param name="scp">The <see cref="ScanControllerAndProperties"/> to check.</param>
        /// <param name="penNum">The pen number to check.</param>
        /// <param name="fillPen">The filling <see cref="MarkerPen"/> to check.</param>
        public abstract void ValidateControllerPenSettings(ScanControllerAndProperties scp, int penNum, MarkerPen fillPen);

        protected BaseValidator(ValidationErrors errors) => ErrTxt = errors;

        /// <summary>
        /// Example: an element labelled Text in a tile of parent Array at position (1, 2, 0) gives
        /// 'Text' followed, in parentheses, by the child-of resource text, 'Array' and at
        /// xyz-position 1, 2, 0; an element without a parent gives only the quoted label.
        /// </summary>
        protected static string JobELementLabel(JobElementHolderAndProcessData jehpd)
        {
            var label = "'" + jehpd.MarkableJobElement.PluginMetadata.ShortLabel + "'";
            if (jehpd.Jeh.Parent != null)
            {
                var pareJeLabel = jehpd.Jeh.Parent.JobElement.PluginMetadata.ShortLabel;
                // Non-tile children are identified by their Tag, while tile children are
                // identified by the tile position.
                if (jehpd.TileItem == null)
                {
                    // jeh is child of pareJeLabel
                    label += $" ({Assets.GUIResources.ValidationChildOf}'{pareJeLabel}', ID '{jehpd.Tag}')";
                }
                else
                {
                    // tci is child of pareJeLabel
                    var ti = jehpd.TileItem;
                    var s = $"at xyz-position {ti.Position.x}, {ti.Position.y}, {ti.Position.z}";
                    label += $" ({Assets.GUIResources.ValidationChildOf}'{pareJeLabel}' {s})";
                }
            }

            return label;
        }

        /// <summary>
        /// Builds the line from the end backwards, leaving out empty labels together with their
        /// comma. Example: layer "layer 1", an empty path, command "cmd 3", pen "pen 2" and last
        /// "too fast" give "- Layer 1, cmd 3, pen 2, too fast".
        /// </summary>
        protected static string CreateLabels(string layerLabel, string pathLabel, string cmdLabel, string penLabel, string lastLabel)
        {
            var msgBase = lastLabel;
            if (penLabel != "")
            {
                // A last label of two characters or fewer is appended directly to the pen label,
                // with no separator.
                if (lastLabel.Length > 2) msgBase = ", " + msgBase;
                msgBase = penLabel + msgBase;
            }

            if (cmdLabel != "") msgBase = cmdLabel + ", " + msgBase;
            if (pathLabel != "") msgBase = pathLabel + ", " + msgBase;
            if (layerLabel != "") msgBase = layerLabel + ", " + msgBase;
            // Only the first character is upper-cased; if every label is empty, Substring(0, 1)
            // throws ArgumentOutOfRangeException.
            msgBase = "- " + msgBase.Substring(0, 1).ToUpper() + msgBase.Substring(1);
            return msgBase;
        }
    }
}

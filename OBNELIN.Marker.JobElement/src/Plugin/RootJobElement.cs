/*
 * Flow job element whose execution and child-handling overrides are empty, so these hooks do
 * nothing on their own. Its children stay editable at every iteration, and it has no settings UI.
 */
using System.Windows.Controls;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;

namespace OBNELIN.Marker.JobElement.Plugin
{
    [PluginMetadata("Root JobElement", "Internal wrapper that functions as the master container for the jobElements during an execution.")]
    internal class RootJobElement : BaseFlowJobElement
    {
        public RootJobElement()
        {
            // Sets the metadata short label to "Root" on every instance.
            PluginMetadata.ShortLabel = "Root";
        }

        public override void Initialize() {
        }

        protected override Control DoShowUI(JobElementHolder jobElementHolder, string id) {
            return null;
        }

        protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView) {
        }

        /// <summary>
        /// The body is empty and the base is not called, so no child runs through this override.
        /// </summary>
        protected override void ExecuteJobElements(ProcessingHolder parentProcessingHolder, ProcessingHolder processingHolder, MarkableConfiguration processMarkableConfiguration, System.Guid ownerID, int? maxFlowJobElementExecutions) {
        }

        /// <summary>
        /// The body is empty, so a child that becomes available gets no handling here.
        /// </summary>
        protected override void HandleLocalChildJobElementIsAvailable(ProcessingHolder processingHolder, JobElementHolder childJobElementHolder, MarkableConfiguration processMarkableConfiguration, System.Guid ownerID, int? maxFlowJobElementExecutions) {
        }

        protected override bool IsChildEditable(long currentIteration) {
            return true;
        }
    }
}

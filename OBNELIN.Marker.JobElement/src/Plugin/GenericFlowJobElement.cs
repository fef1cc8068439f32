/*
 * Defines a loop flow job element with no settings UI, because its Initialize and UI callback do
 * nothing and DoShowUI returns no control.
 */
using System.Windows.Controls;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;

namespace OBNELIN.Marker.JobElement.Plugin
{
    [PluginMetadata("Generic Flow JobElement", "Dummy container to wrap all the sub jobElements resulted from a split jobElement.")]
    internal class GenericFlowJobElement : BaseLoopFlow
    {
        /// <summary>
        /// Reads and writes the base InternalIterations directly, with no range check.
        /// </summary>
        public long Iterations { get => InternalIterations; set => InternalIterations = value; }

        public override void Initialize() {
        }

        protected override Control DoShowUI(JobElementHolder jobElementHolder, string id) {
            return null;
        }

        protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView) {
        }
    }
}

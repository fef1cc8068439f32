using System.Windows.Controls;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;

namespace OBNELIN.Marker.InternalPlugin.JobElements
{
    /// <summary>
    /// Groups job elements so they are placed, conditioned and repeated together.
    /// </summary>
    [PluginMetadata("Group", "Group of job elements that are marked together")]
    public class MarkableGroup : BaseLoopFlow
    {
        /// <summary>
        /// How often the group's children are run.
        /// </summary>
        public long Iterations { get => InternalIterations; set => InternalIterations = value; }

        public override void Initialize()
        {
        }

        protected override Control DoShowUI(JobElementHolder jobElementHolder, string id)
        {
            return (new MarkableGroupSettingView());
        }

        protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
        }
    }
}

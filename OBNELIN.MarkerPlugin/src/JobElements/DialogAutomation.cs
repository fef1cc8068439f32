/*
 * Configures a user prompt: DoShowUI copies the title, message, button labels, variable settings
 * and modality into a DialogAutomationSettingView, and DoShowUICallback copies the same set of
 * values back after editing.
 */
using System.Windows.Controls;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;

namespace OBNELIN.MarkerPlugin.JobElements
{
    [PluginMetadata("Dialog", "Prompt a dialog to the user.")]
    public class DialogAutomation : BaseDialogAutomation
    {
        protected override bool Execute(JobElementHolder jobElementHolder)
        { 
            // Returns false in every case, and nothing in this override displays the dialog.
            return false;
        }

        protected override Control DoShowUI(JobElementHolder jobElementHolder, string id)
        {
            // The view starts from the element's current values, so reopening the settings shows
            // what was last saved.
            var settingsView = new DialogAutomationSettingView
            {
                Title = Title,
                Message = Message,
                OkLabel = OkLabel,
                CancelLabel = CancelLabel,
                HasVariable = HasVariable,
                VariableName = VariableName,
                IsModal = IsModal
            };
            return settingsView;
        }

        protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
            // The direct cast throws InvalidCastException if the custom view is another type,
            // unlike the pattern check used in ClusterCopy.
            var customSettingsView = (DialogAutomationSettingView)settingsView.CustomSettingsView;
            Title = customSettingsView.Title;
            Message = customSettingsView.Message;
            OkLabel = customSettingsView.OkLabel;
            CancelLabel = customSettingsView.CancelLabel;
            HasVariable = customSettingsView.HasVariable;
            VariableName = customSettingsView.VariableName;
            IsModal = customSettingsView.IsModal;
        }

        public override void Initialize()
        {
        }
    }
}

/*
 * Base for automation job elements. Every instance carries a ShouldExecute flag, on by default,
 * and a cancellation token that starts as none. The generic subclass adds an Execute step that
 * returns a T. Its settings UI puts a shared automation view, seeded with ShouldExecute, into the
 * base view's shared settings. Its callback copies the edited flag back before handing over to the
 * base callback.
 */
using System.Threading;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.JobElement.GUI;

namespace OBNELIN.Marker.JobElement
{
    public abstract class BaseAutomationJobElement : BaseJobElement
    {
        public bool ShouldExecute { get; set; }

        public CancellationToken CancellationToken { get; set; } = CancellationToken.None;

        protected BaseAutomationJobElement()
        {
            ShouldExecute = true;
        }
    }


    public abstract class BaseAutomationJobElement<T> : BaseAutomationJobElement
    {
        /// <summary>
        /// Runs the automation for the given holder and returns its result, such as the bool of a
        /// dialog automation or the Guid of a hardware one.
        /// </summary>
        protected internal abstract T Execute(JobElementHolder jobElementHolder);

        public override PluginSettingsView ShowUI(JobElementHolder jobElementHolder, string id, PropertyMask dirtyStatusMask)
        {
            PluginSettingsView settingsView = base.ShowUI(jobElementHolder, id, dirtyStatusMask);
            var sharedAutomationJobElementSettingsView = new SharedAutomationJobElementSettingsView
            {
                ShouldExecute = ShouldExecute
            };
            ((SharedJobElementSettingsView)settingsView.SharedSettingsView).SharedSettingsView = sharedAutomationJobElementSettingsView;
            settingsView.UpdateViews();
            return settingsView;
        }

        public override void ShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
            var sharedJobElementSettingsView = settingsView.SharedSettingsView as SharedJobElementSettingsView;
            // The flag is read back only when the shared settings still hold an automation view;
            // otherwise ShouldExecute keeps its value and only the base callback runs.
            if(sharedJobElementSettingsView is not null &&
               sharedJobElementSettingsView.SharedSettingsView is SharedAutomationJobElementSettingsView sharedAutomationJobElementSettingsView)
            {
                ShouldExecute = sharedAutomationJobElementSettingsView.ShouldExecute;
            }
                
            base.ShowUICallback(jobElementHolder, settingsView);
        }
    }
}

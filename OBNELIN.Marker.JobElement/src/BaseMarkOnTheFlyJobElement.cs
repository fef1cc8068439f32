/*
 * Abstract base for mark-on-the-fly job elements that carry a trigger profile and show no settings
 * UI: DoShowUI returns no control and its callback does nothing.
 */
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.Profile.Model;
using System.Windows.Controls;

namespace OBNELIN.Marker.JobElement
{
    [JobElementPluginMetadata(null, null, 0)]
    public abstract class BaseMarkOnTheFlyJobElement : BaseJobElement
    {
        /// <summary>
        /// A plain auto-property, so it is not set through UpdateField like the settings in the
        /// port automations.
        /// </summary>
        public MarkOnTheFlyTriggerProfile MotfTriggerProfile { get; set; }

        #region ShowUI

        protected override Control DoShowUI(JobElementHolder jobElementHolder, string id)
        {
            return null;
        }

        protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
        }

        #endregion ShowUI
    }
}

/*
 * Base for image processing plugins that tracks whether an element's settings still need applying
 * to the loaded image. Each instance gets a new Guid, starts dirty and reads the application data
 * directory from the user-specific configuration while it is constructed. UpdateField marks the
 * element dirty when a field really changes, and the settings UI callback marks it dirty as well.
 * ShowUI builds the base plugin view and adds the element's own control only when no property mask
 * is given.
 */
using System;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.Configuration;


namespace OBNELIN.Marker.JobElement
{
    public abstract class BaseImageProcessingElement : BasePlugin
    {
        /// <summary>
        /// Each Image processing element has an Id so we can identify which image processing element has changed its properties.
        /// </summary>
        public Guid ElementID { get; set; }

        protected string ApplicationDataDirectory { get; private set; }

        /// <summary>
        /// Flag that indicates if the BaseImageProcessingElement is dirty. 
        /// Dirty means the BaseImageProcessingElement is not applied to the loaded image.
        /// </summary>
        public bool IsDirty { get; set; }

        protected object DirtyFlagLocker { get; }

        protected BaseImageProcessingElement()
        {
            ElementID = Guid.NewGuid();
            DirtyFlagLocker = new object();
            IsDirty = true;
            // This runs in the base constructor, so ApplicationDataDirectory is already set when
            // the bodies of derived constructors run.
            LoadApplicationConfiguration();
        }

        /// <summary>
        /// Loads the application configuration.
        /// </summary>
        private void LoadApplicationConfiguration()
        {
            var applicationConfiguration =
                base.ConfigurationManager.LoadApplicationConfiguration(ConfigurationLevel.UserSpecific);

            ApplicationDataDirectory = applicationConfiguration.ApplicationDataDirectory;
        }

        public override PluginSettingsView ShowUI(string id) => ShowUI(id, null);

        public virtual PluginSettingsView ShowUI(string id, PropertyMask dirtyStatusMask)
        {
            PluginSettingsView settingsview = base.ShowUI(id);

            System.Windows.Controls.Control customView = null;

            // The cast to object forces a plain reference null check. When a mask is given, no
            // custom control is added.
            if ((object)dirtyStatusMask == null)
            {
                customView = DoShowUI(id);
            }

            if (customView != null)
            {
                settingsview.CustomSettingsView = customView;
                settingsview.CustomSettingsView.IsEnabled = true;
            }

            settingsview.UpdateViews();
            return settingsview;
        }

        public override void ShowUICallback(PluginSettingsView settingsView)
        {
            DoShowUICallback(settingsView);
            base.ShowUICallback(settingsView);

            // This is set unconditionally, even if the callback changed no setting.
            IsDirty = true;
        }

        public override void DisposeUI(PluginSettingsView settingsView)
        {
            DoDisposeUI(settingsView);
            base.DisposeUI(settingsView);
        }

        public PropertyMask GetUIMask()
        {
            return DoGetUIMask();
        }

        protected virtual PropertyMask DoGetUIMask()
        {
            return new PropertyMask();
        }

        public PropertyMask PropertyMask { get; set; }

        protected void UpdateField<T>(ref T field, T value)
        {
            lock (DirtyFlagLocker)
            {
                // Only a real change sets the dirty flag. Field "a" with value "a", or null with
                // null, leaves both untouched, while null replacing "a" is stored and marks the
                // element dirty.
                if (value != null && !value.Equals(field) || value == null && field != null)
                {
                    field = value;
                    IsDirty = true;
                }
            }
        }
    }
}

using System;
using System.Windows.Controls;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.Plugin.GUI;
using slf4net;

namespace OBNELIN.Marker.Plugin
{
    /// <summary>
    /// Base of every plug-in (job elements, executors, devices, converters): its metadata, a
    /// logger, the configuration manager, and the settings dialog built from the plug-in's own
    /// view.
    /// </summary>
    public abstract class BasePlugin : IDisposable
    {
        protected BasePlugin()
        {
            PluginMetadata = new Metadata();
            Logger = LoggerFactory.GetLogger(GetType().FullName);
            ConfigurationManager = InstanceResolver.Create<IConfigurationManager>();
        }

        /// <summary>
        /// Label, description, type key and icon; PluginFactory fills it from the registration.
        /// </summary>
        public Metadata PluginMetadata { get; set; }

        public ILogger Logger { get; }

        protected IConfigurationManager ConfigurationManager { get; }

        public virtual void Initialize()
        {
        }

        /// <summary>
        /// Builds the frame of the settings dialog, whose shared part edits label and
        /// description. The subclass puts its own view (DoShowUI) in as CustomSettingsView, as it
        /// alone knows the arguments that view needs.
        /// </summary>
        public virtual PluginSettingsView ShowUI(string id)
        {
            var view = new PluginSettingsView();
            view.SharedPluginSettingsView.ShortLabel = PluginMetadata.ShortLabel;
            view.SharedPluginSettingsView.Description = PluginMetadata.Description;
            return view;
        }

        /// <summary>
        /// Takes the label and description edited in the shared part; the subclass applies its
        /// own view (DoShowUICallback) before.
        /// </summary>
        public virtual void ShowUICallback(PluginSettingsView settingsView)
        {
            PluginMetadata.ShortLabel = settingsView.SharedPluginSettingsView.ShortLabel;
            PluginMetadata.Description = settingsView.SharedPluginSettingsView.Description;
        }

        public virtual void ShowUICancelCallback(PluginSettingsView settingsView)
        {
        }

        /// <summary>
        /// Detaches the views from the dialog; the subclass releases its own (DoDisposeUI) before.
        /// </summary>
        public virtual void DisposeUI(PluginSettingsView settingsView)
        {
            settingsView.SharedSettingsView = null;
            settingsView.CustomSettingsView = null;
        }

        protected abstract Control DoShowUI(string id);

        protected abstract void DoShowUICallback(PluginSettingsView settingsView);

        protected virtual void DoDisposeUI(PluginSettingsView settingsView)
        {
        }

        public virtual void Dispose()
        {
        }

        public override string ToString() => PluginMetadata.ShortLabel;
    }
}

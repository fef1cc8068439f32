/*
 * Abstract base for one plugin step of an image processing automation: it holds the owning
 * automation, timeout and save-image settings, and execution flags, and it drives the plugin
 * settings dialog. ShowUI builds the base view, inserts the subclass view when one is returned,
 * refreshes it and grants edit permissions. On confirm, the subclass callback runs before the base
 * one. On cancel, values snapshot by SaveInputData are put back. Execute forwards to the abstract
 * DoExecute.
 */
using Newtonsoft.Json;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Controls;

namespace OBNELIN.Marker.JobElement.ImageProcessing
{
    public abstract class BaseImageProcessingElement : BasePlugin
    {
        /// <summary>
        /// Shared with subclasses for timing; it is not started or stopped here.
        /// </summary>
        protected readonly Stopwatch _stopwatch = new Stopwatch();
        /// <summary>
        /// Snapshot fields written by SaveInputData and read back by RestoreInputData.
        /// </summary>
        private bool _oldIsSaveResultImageEnabled;
        private int _oldTimeoutTime;

        /// <summary>
        /// Set once by the constructor; Create supplies it through Activator, and it is excluded
        /// from JSON.
        /// </summary>
        [JsonIgnore]
        public BaseImageProcessingAutomation ImageProcessingAutomation { get; }

        public int TimeoutTime { get; set; } = 5000;

        [JsonIgnore]
        public object ImageProcessingAutomationView { get; set; }

        [JsonIgnore]
        public bool IsExecutionStartedByOwnGui { get; set; } = false;

        public bool IsSaveResultImage { get; set; } = false;

        public string ElapsedTimeMsg { get; set; } = "";

        [JsonIgnore]
        public bool IsSettingsDialogOpen { get; set; }

        public string NameInGui { get; set; }

        [JsonIgnore]
        public bool IsTimedOut { get; set; }
        
        [JsonIgnore]
        public bool IsAborted { get; set; }

        public bool IsAdvancedMode { get; set; }

        public bool IsAutoTestWhenOpened { get; set; }

        /// <summary>
        /// do not persist, set a flag if this MF was started by the user via the GUI (e.g. clicking 'test settings button')
        /// </summary>
        [JsonIgnore]
        public bool IsExecutionStartedByGui { get; set; }

        protected BaseImageProcessingElement(BaseImageProcessingAutomation imageProcessingAutomation)
        {
            ImageProcessingAutomation = imageProcessingAutomation;
        }

        /// <summary>
        /// Subclasses override and call base so each level snapshots its own settings.
        /// </summary>
        protected virtual void SaveInputData()
        {
            _oldTimeoutTime = TimeoutTime;
            _oldIsSaveResultImageEnabled = IsSaveResultImage;
        }

        /// <summary>
        /// Without a prior SaveInputData the snapshot fields still hold their defaults, so
        /// TimeoutTime becomes 0 and IsSaveResultImage false.
        /// </summary>
        protected virtual void RestoreInputData()
        {
            TimeoutTime = _oldTimeoutTime;
            IsSaveResultImage = _oldIsSaveResultImageEnabled;
        }

        public abstract bool DoExecute(CancellationToken cancellationToken);
        public abstract void ClearSettingView();

        public override PluginSettingsView ShowUI(string id)
        {
            var pluginSettingsView = base.ShowUI(id);

            Debug.WriteLine("BaseImageProcessingElement.PluginSettingsView() invoked.");

            // A null result keeps the base view without a custom part.
            var customSettingsView = DoShowUI(id);
            
            if( customSettingsView != null )
            {
                pluginSettingsView.CustomSettingsView = customSettingsView;
                pluginSettingsView.CustomSettingsView.IsEnabled = true;
            }

            // Called after the custom view is attached so the refresh includes it.
            pluginSettingsView.UpdateViews();

            pluginSettingsView.HasUserEditPermission = true;
            pluginSettingsView.HasUserEditSharedPluginSettingsPermission = true;

            return pluginSettingsView;
        }

        public override void ShowUICallback(PluginSettingsView settingsView)
        {
            // Subclass settings are applied before the base confirm logic runs.
            DoShowUICallback(settingsView);

            base.ShowUICallback(settingsView);
        }

        public override void ShowUICancelCallback(PluginSettingsView settingsView)
        {
            // Values are restored before the base cancel handling.
            RestoreInputData();

            base.ShowUICancelCallback(settingsView);
        }

        public override string ToString()
        {
            // Example: ShortLabel "Blob" with NameInGui "Left" gives "Blob (Left)"; a NameInGui
            // equal to ShortLabel returns just the name, and a null NameInGui gives "Blob ()".
            if (!PluginMetadata.ShortLabel.Equals(NameInGui))
                return $"{PluginMetadata.ShortLabel} ({NameInGui})";
            else
                return NameInGui;
        }

        public override void DisposeUI(PluginSettingsView settingsView)
        {
            // The open flag is cleared before the subclass dispose hook runs.
            IsSettingsDialogOpen = false;

            DoDisposeUI(settingsView);

            base.DisposeUI(settingsView);
        }

        public virtual void GetSettingsFromView(IImageProcessingView view, bool addAllVariationParameters)
        { }

        public virtual void EnDisableTimeout(bool isEnabled) { }
        public virtual bool Execute(CancellationToken cancellationToken) => DoExecute(cancellationToken);

        /// <summary>
        /// Default reports false; subclasses override to clamp their inputs.
        /// </summary>
        public virtual bool LimitInputValues()
        {
            return false;
        }
    }
}

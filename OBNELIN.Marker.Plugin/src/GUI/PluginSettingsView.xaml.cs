using System;
using System.Windows;
using System.Windows.Controls;
using OBNELIN.Shared.GUI;

namespace OBNELIN.Marker.Plugin.GUI
{
    /// <summary>
    /// Settings dialog content of a plug-in: label and description on top, then the settings
    /// shared by a kind of plug-in, then the plug-in's own view.
    /// </summary>
    public partial class PluginSettingsView : BaseBindableView, IDisposable
    {
        private Control _sharedSettingsView;
        private Control _customSettingsView;
        private bool _hasUserEditPermission = true;
        private bool _hasUserEditSharedPluginSettingsPermission = true;
        private bool _customSettingViewHasUserEditJobsPermission = true;

        public PluginSettingsView()
        {
            InitializeComponent();
            SharedPluginSettingsView = new SharedPluginSettingsView();
            SharedPluginSettingsPresenter.Content = SharedPluginSettingsView;
        }

        public SharedPluginSettingsView SharedPluginSettingsView { get; }

        public Control SharedSettingsView
        {
            get => _sharedSettingsView;
            set
            {
                SetProperty(ref _sharedSettingsView, value);
                SharedSettingsPresenter.Content = value;
                UpdateViews();
            }
        }

        public Control CustomSettingsView
        {
            get => _customSettingsView;
            set
            {
                SetProperty(ref _customSettingsView, value);
                CustomSettingsPresenter.Content = value;
                UpdateViews();
            }
        }

        public bool HasUserEditPermission
        {
            get => _hasUserEditPermission;
            set
            {
                SetProperty(ref _hasUserEditPermission, value);
                UpdateViews();
            }
        }

        public bool HasUserEditSharedPluginSettingsPermission
        {
            get => _hasUserEditSharedPluginSettingsPermission;
            set
            {
                SetProperty(ref _hasUserEditSharedPluginSettingsPermission, value);
                UpdateViews();
            }
        }

        public bool CustomSettingViewHasUserEditJobsPermission
        {
            get => _customSettingViewHasUserEditJobsPermission;
            set
            {
                SetProperty(ref _customSettingViewHasUserEditJobsPermission, value);
                UpdateViews();
            }
        }

        /// <summary>Shows or hides the settings shared by all plug-ins (label and description).</summary>
        public Visibility SharedPluginSettingsVis
        {
            get => SharedPluginSettingsPresenter.Visibility;
            set => SharedPluginSettingsPresenter.Visibility = value;
        }

        /// <summary>
        /// Raised before the dialog showing this view closes or applies: whether its values were
        /// accepted, and whether the dialog stays shown.
        /// </summary>
        public event Action<bool, bool> UIShowChanging;

        public void BeforeUIShowChanged(bool accepted, bool stayShown) => UIShowChanging?.Invoke(accepted, stayShown);

        /// <summary>Detaches the shared and custom views from this view, so they can be shown elsewhere.</summary>
        public void Dispose()
        {
            SharedSettingsPresenter.Content = null;
            CustomSettingsPresenter.Content = null;
            UIShowChanging = null;
        }

        /// <summary>
        /// Applies the edit permissions to the three parts.
        /// </summary>
        public void UpdateViews()
        {
            SharedPluginSettingsView.IsEnabled = HasUserEditPermission && HasUserEditSharedPluginSettingsPermission;
            if (SharedSettingsView != null)
                SharedSettingsView.IsEnabled = HasUserEditPermission;
            if (CustomSettingsView != null)
                CustomSettingsView.IsEnabled = HasUserEditPermission && CustomSettingViewHasUserEditJobsPermission;
        }

        /// <summary>
        /// The shared parts belong to the first tab of a tabbed custom view: they are shown only
        /// while that tab is active.
        /// </summary>
        public void UpdateVisibility(int activeTabIndex)
        {
            var visibility = activeTabIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
            SharedPluginSettingsPresenter.Visibility = visibility;
            SharedSettingsPresenter.Visibility = visibility;
        }
    }
}

/*
 * Holds the label and description that a plug-in's settings dialog edits, with itself as
 * DataContext so bindings in its view resolve against these properties; BasePlugin sets them
 * before showing and reads them back in ShowUICallback.
 */
using System.Windows;
using OBNELIN.Shared.GUI;

namespace OBNELIN.Marker.Plugin.GUI
{
    /// <summary>
    /// Label and description of a plug-in, as edited in its settings dialog.
    /// </summary>
    public partial class SharedPluginSettingsView : BaseBindableView
    {
        private string _shortLabel;
        private string _description;
        private bool _shouldShowDescription;

        public SharedPluginSettingsView()
        {
            InitializeComponent();
            DataContext = this;
            ShouldShowDescription = false;
        }

        public string ShortLabel
        {
            get => _shortLabel;
            set => SetProperty(ref _shortLabel, value);
        }

        public string Description
        {
            get => _description;
            set => SetProperty(ref _description, value);
        }

        public bool ShouldShowDescription
        {
            get => _shouldShowDescription;
            // Not routed through SetProperty: every set updates both controls and raises
            // PropertyChanged, even when the value is unchanged, which is why the constructor's
            // false still collapses them.
            set
            {
                _shouldShowDescription = value;
                var visibility = value ? Visibility.Visible : Visibility.Collapsed;
                DescriptionLabel.Visibility = visibility;
                DescriptionBox.Visibility = visibility;
                RaisePropertyChanged();
            }
        }
    }
}

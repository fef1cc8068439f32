/*
 * Settings view that holds nullable Radius and EyeScaleFactor. Reads and writes go through the
 * base class's masked-property helpers, keyed by this view type and the property name.
 */
using System.Windows;
using System.Windows.Controls;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.Plugin.GUI;

namespace MyPlugins2
{
    /// <summary>
    /// Interaction logic for SmileySettingsView.xaml
    /// </summary>
    public partial class SmileySettingsView : BaseSettingsView
    {
        /// <summary>
        /// Null leaves Smiley's current value unchanged.
        /// </summary>
        private double? _radius;
        private double? _eyeScaleFactor;

        public double? Radius
        {
            get { return GetMaskedProperty(_radius, GetType(), nameof(Radius)); }
            set { SetMaskedProperty(ref _radius, value, GetType(), nameof(Radius)); }
        }

        public double? EyeScaleFactor
        {
            get { return GetMaskedProperty(_eyeScaleFactor, GetType(), nameof(EyeScaleFactor)); }
            set { SetMaskedProperty(ref _eyeScaleFactor, value, GetType(), nameof(EyeScaleFactor)); }
        }

        public SmileySettingsView()
        {
            // Set before InitializeComponent so that XAML bindings resolve against this view.
            DataContext = this;
            InitializeComponent();
        }
    }
}

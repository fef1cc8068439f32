/*
 * Settings panel for an ellipse that exposes nullable radius, ratio and orientation angle for its
 * XAML bindings, with every read and write routed through the masked-property helpers keyed by
 * view type and property name.
 */
using System.Windows;
using System.Windows.Controls;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Common;

namespace OBNELIN.MarkerPlugin.JobElements
{
    /// <summary>
    /// Interaction logic for MarkableEllipseSettingView.xaml
    /// </summary>
    public partial class MarkableEllipseSettingView : BaseSettingsView, IHelpView
    {
        private double? _radius;
        /// <summary>
        /// Radius of ellipse
        /// </summary>
        public double? Radius
        {
            // These name strings must match those MarkableEllipse passes to GetPropertyFullName,
            // or its mask lookups will not find the same entries.
            get => GetMaskedProperty(_radius, GetType(), "Radius");
            set => SetMaskedProperty(ref _radius, value, GetType(), "Radius");
        }

        private double? _ratio;
        public double? Ratio
        {
            get => GetMaskedProperty(_ratio, GetType(), "Ratio");
            set => SetMaskedProperty(ref _ratio, value, GetType(), "Ratio");
        }

        private double? _orientationAngle;
        public double? OrientationAngle
        {
            get => GetMaskedProperty(_orientationAngle, GetType(), "OrientationAngle");
            set => SetMaskedProperty(ref _orientationAngle, value, GetType(), "OrientationAngle");
        }

        public MarkableEllipseSettingView()
        {
            // Set before InitializeComponent so bindings declared in XAML resolve against this
            // instance from the start.
            DataContext = this;
            InitializeComponent();
        }

        public string GetHelpID()
        {
            return "nameddest_Chapter_Basic-Marking-Objects";
        }
    }
}

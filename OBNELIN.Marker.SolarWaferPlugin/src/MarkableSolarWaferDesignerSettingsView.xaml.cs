/*
 * Settings view for the wafer designer that holds its values as plain properties. DoShowUI fills
 * them before display and DoShowUICallback reads them back, and the view binds to itself so the
 * XAML edits these properties directly.
 */
using System.Collections.Generic;
using OBNELIN.Shared.GUI;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.SolarWaferPlugin.Resources;

namespace OBNELIN.Marker.SolarWaferPlugin
{
    /// <summary>
    /// Interaction logic for MarkableSolarWaferDesignerSettingsView.xaml
    /// </summary>
    public partial class MarkableSolarWaferDesignerSettingsView : BaseBindableView, IHelpView
    {
        /// <summary>
        /// Returns the help text id that IHelpView asks for.
        /// </summary>
        public string GetHelpID() { return CTextIds.PluginSettingsHelpStr; }

        public double Size { get; set; }
        public int TotalLines { get; set; }
        public BindablePoint BusBarMargin { get; set; }
        public BindablePoint BusBarSize { get; set; }
        /// <summary>
        /// These defaults of 9 are replaced whenever DoShowUI sets the values.
        /// </summary>
        public int BusBarColumns { get; set; } = 9;
        public int BusBarRows { get; set; } = 9;
        public List<double> DashPattern { get; set; }
        public double DashForwardShift { get; set; }
        public double DashBackwardShift { get; set; }
        public double IMax { get; set; }
        /// <summary>
        /// Range limits supplied by the designer for display only.
        /// </summary>
        public double IMaxMax { get; set; }
        public double IMaxMin { get; set; }
        public double JerkMax { get; set; }
        public double JerkMaxMax { get; set; }
        public double JerkMaxMin { get; set; }
        public double ExtensionTime { get; set; }

        public bool ShowJerk { get; set; }

        public bool LimitJerk { get; set; }

        public MarkableSolarWaferDesignerSettingsView()
        {
            InitializeComponent();

            DataContext = this; // enable content to reference the viewmodel "MarkableSolarWaferDesignerSettingsView"
        }
    }
}

/*
 * Code-behind of the drill settings view. It holds the masked pulse, time and mode values, the
 * chosen file path, the unit factor and the single-drill choice, all of which MarkableDrill reads
 * back in its callback. The import button sets a file path and clears SingleDrill, and the
 * single-drill button does the opposite. DataContext is the view itself, so its properties bind
 * directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.WindowsAPICodePack.Dialogs;

using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;

namespace OBNELIN.MarkerPlugin.JobElements
{
    public partial class MarkableDrillSettingView : BaseSettingsView, IHelpView
    {
        #region Properties

        public int? Pulses
        {
            // If the masked value is null, the getter falls back to 1, so it never returns null.
            get { return GetMaskedProperty(_pulses, GetType(), nameof(Pulses)) ?? 1; }
            set { SetMaskedProperty(ref _pulses, value, GetType(), nameof(Pulses)); }
        }
        private int? _pulses;

        public double? Time
        {
            // If the masked value is null, the getter falls back to 1000.
            get { return GetMaskedProperty(_time, GetType(), nameof(Time)) ?? 1000; }
            set { SetMaskedProperty(ref _time, value, GetType(), nameof(Time)); }
        }
        private double? _time;

        public LaserOnMode? Mode
        {
            // No fallback is applied, so the getter can return null. The element's callback then
            // keeps its own Mode.
            get { return GetMaskedProperty(_laserOnMode, GetType(), nameof(Mode)); }
            set {
	            SetMaskedProperty(ref _laserOnMode, value, GetType(), nameof(Mode));
	            RaisePropertyChanged(nameof(Mode));
            }
        }
        private LaserOnMode? _laserOnMode;

        public string FilePath
        {
            get { return _filePath; }
            set { SetProperty(ref _filePath, value, nameof(FilePath)); }
        }
        private string _filePath;

        public bool SingleDrill { get; set; }
        public string DrillPath { get; set; }

        /// <summary>
        /// Each factor converts one unit to µm: "mm" is 1e3 and "in" is 25400, which is 25.4 mm ×
        /// 1000. A value of 2 in inches therefore becomes 50800.
        /// </summary>
        public List<Tuple<string, double>> Units { get; } = new List<Tuple<string, double>>
        {
	        new Tuple<string, double>("µm", 1e0),
			new Tuple<string, double>("mm", 1e3),
	        new Tuple<string, double>("in", 25400)
        };
        /// <summary>
        /// Defaults to the "mm" factor.
        /// </summary>
        public double Unit { get; set; } = 1e3;

        #endregion

        public MarkableDrillSettingView()
        {
            // DataContext is set before InitializeComponent, so the bindings created there resolve
            // against this view.
            DataContext = this;
            InitializeComponent();
        }

        #region IHelpView

        public string GetHelpID()
        {
	        return "nameddest_Chapter_Drill_Extended-Marking-Objects";
        }

        #endregion

        #region Callbacks

        /// <summary>
        /// Opens the dialog in DrillPath if that folder exists. Only the path is stored here; the
        /// file is read later, in the element's callback.
        /// </summary>
        private void BtnImport_Click(object sender, RoutedEventArgs e)
        {
			var initialPath = Directory.Exists(DrillPath) ? DrillPath : string.Empty;
			var fileDialog = new ObrotorOpenFileDialog
			{
				Dialog =
				{
					Title = "Select points file",
					InitialDirectory = initialPath,
				},
				Filter = "Text File|*.txt|CSV File|*.csv|All files|*.*"
			};
			if (fileDialog.ShowDialog())
			{
				FilePath = fileDialog.FileName;
				SingleDrill = false;
				DrillPath = Path.GetDirectoryName(fileDialog.FileName);
			}
        }

        private void BtnSingleDrill_Click(object sender, RoutedEventArgs e)
        {
	        // Clearing FilePath makes the element's callback skip the import, and SingleDrill
	        // makes it empty Points, which leaves one shot at the origin.
	        FilePath = "";
	        SingleDrill = true;
        }

        #endregion
    }
}

/*
 * Code-behind for the export view; it only loads its XAML markup.
 */
using OBNELIN.Shared.GUI;

namespace OBNELIN.Marker.GUI.Main.Views {
	public partial class ExportSettingsView : BaseBindableView {
		public ExportSettingsView() => InitializeComponent();
	}
}

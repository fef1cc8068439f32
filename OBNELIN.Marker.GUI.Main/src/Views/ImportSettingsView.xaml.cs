/*
 * Code-behind for the import view; it only loads its XAML markup.
 */
using OBNELIN.Shared.GUI;

namespace OBNELIN.Marker.GUI.Main.Views {
	public partial class ImportSettingsView : BaseBindableView {
		public ImportSettingsView() => InitializeComponent();
	}
}

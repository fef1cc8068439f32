using System.Windows.Controls;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
	/// <summary>
	/// Interaction logic for GuideLineSettingsView.xaml
	/// </summary>
	public partial class GuideLineSettingsView : UserControl
	{
		/// <summary>
		/// View for editing a guide line's position.
		/// </summary>
		public GuideLineSettingsView()
		{
			InitializeComponent();
		}
	}
}

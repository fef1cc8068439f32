/*
 * Code-behind for the copy-segment dialog view; it only loads its XAML layout.
 */
using System.Windows.Controls;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Shared.GUI;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
	/// <summary>
	/// Interaction logic for CopySegmentView.xaml
	/// </summary>
	public partial class CopySegmentView : BaseBindableView
	{
		public CopySegmentView()
		{
			InitializeComponent();
		}
	}
}

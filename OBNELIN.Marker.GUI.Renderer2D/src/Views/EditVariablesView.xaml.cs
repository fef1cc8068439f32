/*
 * Code-behind for the variable editor. It keeps the list box from ending up with nothing selected.
 */
using System.Windows.Controls;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Shared.GUI;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
	/// <summary>
	/// Interaction logic for EditVariablesView.xaml
	/// </summary>
	public partial class EditVariablesView : BaseBindableView
	{
		public EditVariablesView()
		{
			InitializeComponent();
		}

		private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// A change that only removes items, such as a deselect click, puts the first removed
			// item back as the selection. Changes that add an item pass through.
			if (e.AddedItems.Count <= 0 && e.RemovedItems.Count > 0)
			{
				((ListBox)sender).SelectedItem = e.RemovedItems[0];
				e.RemovedItems.Clear();
			}
		}
	}
}

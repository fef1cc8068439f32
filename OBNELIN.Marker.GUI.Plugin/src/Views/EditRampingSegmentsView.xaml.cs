/*
 * Code-behind for the ramping-segments view. When its data context becomes an
 * EditAllRampingSegmentsViewModel, it hands that view model a callback that rescales the
 * "PowerConverter" resource. It also keeps a list box from being left with no selection.
 */
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Views;
using OBNELIN.Shared.GUI;
using System.Windows;
using System.Windows.Controls;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    /// <summary>
    /// Interaction logic for EditRampingSegmentsView.xaml
    /// </summary>
    public partial class EditRampingSegmentsView : BaseBindableView
    {
        public EditRampingSegmentsView()
        {
            // Subscribing before InitializeComponent lets a DataContext assigned while the XAML
            // loads still reach the handler.
            DataContextChanged += OnDataContextChanged;

            InitializeComponent();
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is EditAllRampingSegmentsViewModel viewModel)
            {
                viewModel.UpdateConverters = UpdatePowerConverters;
            }
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A change that only removes items, such as a deselect, is undone by putting the first
            // removed item back as the selection.
            if (e.AddedItems.Count == 0 && e.RemovedItems.Count > 0)
            {
                ((ListBox)sender).SelectedItem = e.RemovedItems[0];
                e.RemovedItems.Clear();
            }
        }

        private void UpdatePowerConverters(PowerUnit powerUnit, double maxPower)
        {
            if (TryFindResource("PowerConverter") is ScaleConverter converter)
            {
                // With Percent the scale is 100; otherwise it is maxPower, so a maxPower of 20
                // gives 20. If no ScaleConverter is found under that key, nothing changes.
                converter.Scale = powerUnit == PowerUnit.Percent ? 100 : maxPower;
            }
        }
    }
}

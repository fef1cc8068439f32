/*
 * Code-behind for the active devices tree. A right-click selects the device under the pointer, and
 * the view registers itself as the caller of its view model's dialog service.
 */
namespace OBNELIN.Marker.GUI.Plugin.Views
{
    using OBNELIN.Shared.GUI;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;

    /// <summary>
    /// Interaction logic for ActiveDevicesView.xaml
    /// </summary>
    public partial class ActiveDevicesView : BaseBindableView
    {
        public ActiveDevicesView()
        {
            // Subscribing before InitializeComponent means a DataContext assigned while the XAML
            // loads also reaches the handler.
            this.DataContextChanged += OnDataContextChanged;

            InitializeComponent();

             // The handler is attached to this view's tree only, so it applies to the
             // TreeViewItems of this tree and is released together with the view.
             RootTreeViewName.AddHandler(Mouse.MouseDownEvent, new MouseButtonEventHandler(OnTreeViewItemMouseDown), false);
        }

        private void OnTreeViewItemMouseDown(object sender, MouseButtonEventArgs e)
        {
            // OriginalSource is often a nested element inside the item, so the search walks
            // upward. Marking the event handled stops further processing of the right-click. Focus
            // moves to the tree on any mouse button.
            if (e.RightButton == MouseButtonState.Pressed &&
                FindTreeViewItem(e.OriginalSource as DependencyObject)?.DataContext is DeviceControllerViewModel model)
            {
                model.IsSelected = true;
                e.Handled = true;
            }

            RootTreeViewName.Focus();
        }

        private static TreeViewItem FindTreeViewItem(DependencyObject source)
        {
            while (source != null && !(source is TreeViewItem))
            {
                // Visual elements use the visual parent and other elements, such as text content,
                // use the logical parent. The result is null when no ancestor is a TreeViewItem.
                source = source is Visual ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
            }

            return source as TreeViewItem;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.DataContext is ActiveDevicesViewModel viewModel)
                viewModel.DialogService.Caller = this;
        }
    }
}

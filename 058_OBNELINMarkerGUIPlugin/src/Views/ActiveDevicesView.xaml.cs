namespace OBNELIN.Marker.GUI.Plugin.Views
{
    using OBNELIN.Shared.GUI;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// Interaction logic for ActiveDevicesView.xaml
    /// </summary>
    public partial class ActiveDevicesView : BaseBindableView
    {
        public ActiveDevicesView()
        {
            this.DataContextChanged += OnDataContextChanged;

            InitializeComponent();

             // The class handler is registered per constructed view and applies to every
             // TreeViewItem in the application, not just this tree.
             EventManager.RegisterClassHandler(typeof(TreeViewItem), Mouse.MouseDownEvent, new MouseButtonEventHandler(OnTreeViewItemMouseDown), false);
        }

        private void OnTreeViewItemMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A right-click selects the clicked device before its context menu opens; marking it
            // handled stops parent items from reselecting themselves.
            if (e.RightButton == MouseButtonState.Pressed &&
                (sender as FrameworkElement)?.DataContext is DeviceControllerViewModel model)
            {
                model.IsSelected = true;
                e.Handled = true;
            }

            // Focus is returned to the tree on every mouse-down so keyboard navigation follows the
            // click.
            RootTreeViewName.Focus();
        }

        /// <summary>
        /// Throws if the new DataContext is not an ActiveDevicesViewModel, including when it is
        /// cleared to null.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            (this.DataContext as ActiveDevicesViewModel).DialogService.Caller = this;
        }
    }
}

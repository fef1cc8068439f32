/*
 * Code-behind for the shortcuts panel. It keeps its DataContext as a typed
 * MarkingShortcutsViewModel. When loaded, it flags the marking view model as shown as a dialog,
 * focuses the grid and dims the other application windows to half opacity. When the host window
 * starts closing, it clears the flag and restores full opacity. The Closing handler is attached
 * only once the control has loaded and found its window.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GongSolutions.Wpf.DragDrop.Utilities;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.GUI.Common;

namespace OBNELIN.Marker.GUI.Main.Views
{
    public partial class MarkingShortcutsView : UserControl, IHelpView
    {
        private MarkingShortcutsViewModel _markingShortcutsViewModel;
        private Window _window;

        #region Constructor

        public MarkingShortcutsView()
        {
            // Subscribed before InitializeComponent so that a DataContext assigned while the XAML
            // loads is still captured.
            DataContextChanged += OnDataContextChanged;
            InitializeComponent();
            Loaded += HandleUserControlLoaded;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A DataContext of any other type throws here, while null is stored as null.
            _markingShortcutsViewModel = (MarkingShortcutsViewModel)e.NewValue;
        }

        #endregion

        #region Public methods

        public string GetHelpID()
        {
            return "nameddest_Chapter_Execution-with-Enabled-Shortcuts";
        }

        #endregion

        #region Private methods

        private void HandleUserControlLoaded(object sender, RoutedEventArgs e)
        {
            _window = Window.GetWindow(this);
            _window.Closing += HandleWindowClosing;
            
            _markingShortcutsViewModel.MarkingViewModel.IsShownAsDialog = true;

            containingGrid.Focus();
            SetOpacity(0.5);
        }

        private void HandleWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            _markingShortcutsViewModel.MarkingViewModel.IsShownAsDialog = false;
            SetOpacity(1.0);
        }

        private void SetOpacity(double opacity)
        {
            if (_window is not null)
            {
                _window.Opacity = opacity;

                foreach (var window in Application.Current.Windows.OfType<Window>())
                {
                    window.Opacity = opacity;
                }

                // The loop also changes the owning window, because it is in
                // Application.Current.Windows, so it is reset to 1.0 last; with 0.5, only the
                // other windows stay dimmed.
                _window.Opacity = 1.0;
            }
        }

        #endregion Private methods
    }
}

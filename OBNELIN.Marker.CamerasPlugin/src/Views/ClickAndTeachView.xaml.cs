/*
 * Code-behind that caches the ClickAndTeachViewModel from DataContext and feeds it the live-view
 * canvas size. It runs the view model's polling timer only while the view is loaded and lets the
 * mouse wheel step the alignment line. Most of the rest reshapes a RadColorPicker: its main button
 * opens the dropdown, and a colour editor is shown by swapping contents between the picker and its
 * split button. A comparer ordering dvec2 values by x alone sits alongside.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using OBNELIN.Shared.GUI;
using Telerik.Windows.Controls;

namespace OBNELIN.Marker.CamerasPlugin.Views
{
    /// <summary>
    /// Interaction logic for ClickAndTeachView.xaml
    /// </summary>
    public partial class ClickAndTeachView : BaseBindableView
    {
        /// <summary>
        /// Every handler below dereferences this, so they all rely on the DataContext being a
        /// ClickAndTeachViewModel.
        /// </summary>
        private ClickAndTeachViewModel _clickAndTeachViewModel;
        private double _lastLiveViewWidth;
        private double _lastLiveViewHeight;

        public ClickAndTeachView()
        {
            // Subscribed before InitializeComponent so that a DataContext assigned while the XAML
            // loads also reaches the handler.
            DataContextChanged += OnDataContextChanged;
            InitializeComponent();
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            _clickAndTeachViewModel = (ClickAndTeachViewModel)e.NewValue;
        }

        private void LiveViewCanvas_LayoutUpdated(object sender, EventArgs e)
        {
            // LayoutUpdated is raised for layout passes anywhere in the window, so the size is
            // forwarded only when it differs from the last one sent.
            if (LiveViewCanvas.ActualWidth == _lastLiveViewWidth && LiveViewCanvas.ActualHeight == _lastLiveViewHeight) return;

            _clickAndTeachViewModel.LiveViewWidth = _lastLiveViewWidth = LiveViewCanvas.ActualWidth;
            _clickAndTeachViewModel.LiveViewHeight = _lastLiveViewHeight = LiveViewCanvas.ActualHeight;
        }

        private void OnRootLoaded(object sender, RoutedEventArgs e)
        {
            _clickAndTeachViewModel.StartStopPollingTimer(true);
        }

        private void OnRootUnloaded(object sender, RoutedEventArgs e)
        {
            _clickAndTeachViewModel.StartStopPollingTimer(false);
        }

        /// <summary>
        /// Hides the dropdown toggle and flattens the first RadButton so the picker looks like a
        /// plain button, which ColorPickerOnClick then uses to open the dropdown. If no toggle is
        /// found, the picker is left unchanged.
        /// </summary>
        private void ColorPickerOnLoaded(object sender, RoutedEventArgs e)
        {
            var picker = sender as RadColorPicker;
            var dropdownbutton = picker.ChildrenOfType<RadToggleButton>().FirstOrDefault();

            if (dropdownbutton == null)
            {
                return;
            }

            dropdownbutton.Visibility = Visibility.Collapsed;

            var button = picker.ChildrenOfType<RadButton>().First();
            button.Padding = new Thickness(0);
            button.Margin = new Thickness(0);
            button.BorderThickness = new Thickness(0);
            button.Background = new SolidColorBrush(Colors.Transparent);
        }

        private void ColorPickerOnClick(object sender, RoutedEventArgs e)
        {
            var picker = (RadColorPicker)sender;
            picker.IsDropDownOpen = !picker.IsDropDownOpen;
        }

        /// <summary>
        /// The panel and button are looked up before the swap, while AdditionalContent still holds
        /// the StackPanel containing them.
        /// </summary>
        private void OnMoreColorsClick(object sender, RoutedEventArgs e)
        {
            var picker = ((Button)sender).ParentOfType<RadColorPicker>();
            var colorSelectorPanel = ((StackPanel)picker.AdditionalContent).ChildrenOfType<StackPanel>().First();
            var moreColorsButton = ((StackPanel)picker.AdditionalContent).ChildrenOfType<Button>().First();
            SwapColorSelector(picker);

            moreColorsButton.Visibility = Visibility.Collapsed;
            colorSelectorPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Runs after OnMoreColorsClick has swapped, so swapping again returns the StackPanel to
        /// AdditionalContent for the lookups below. The editor's colour becomes the picker's
        /// selection and the dropdown closes.
        /// </summary>
        private void OnColorEditorClick(object sender, RoutedEventArgs e)
        {
            var picker = ((Button)sender).ParentOfType<RadColorPicker>();
            SwapColorSelector(picker);

            var editor = ((StackPanel)picker.AdditionalContent).ChildrenOfType<StackPanel>().First();
            var moreColorsButton = ((StackPanel)picker.AdditionalContent).ChildrenOfType<Button>().First();
            var radColorEditor = editor.ChildrenOfType<RadColorEditor>().First();

            moreColorsButton.Visibility = Visibility.Visible;
            editor.Visibility = Visibility.Collapsed;

            picker.SelectedColor = radColorEditor.SelectedColor;
            picker.IsDropDownOpen = false;
        }

        /// <summary>
        /// Same swap back as the editor handler, but the selected colour is left unchanged.
        /// </summary>
        private void OnCancelColorEditorClick(object sender, RoutedEventArgs e)
        {
            var picker = ((Button)sender).ParentOfType<RadColorPicker>();
            SwapColorSelector(picker);

            var colorSelectorPanel = ((StackPanel)picker.AdditionalContent).ChildrenOfType<StackPanel>().First();
            var moreColorsButton = ((StackPanel)picker.AdditionalContent).ChildrenOfType<Button>().First();

            moreColorsButton.Visibility = Visibility.Visible;
            colorSelectorPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Exchanges the picker's AdditionalContent with the DropDownContent of its first
        /// RadSplitButton; two calls restore the original layout.
        /// </summary>
        private void SwapColorSelector(RadColorPicker colorPicker)
        {
            var dropDownButton = colorPicker.ChildrenOfType<RadSplitButton>().First();

            var tempContent = colorPicker.AdditionalContent;
            var tempDropDownContent = dropDownButton.DropDownContent;

            dropDownButton.DropDownContent = tempContent;
            colorPicker.AdditionalContent = tempDropDownContent;
        }

        /// <summary>
        /// Each wheel event moves the line by exactly one step, whatever the size of Delta, and
        /// keeps it within 0 to 100; at 100, scrolling up does nothing.
        /// </summary>
        private void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Delta < 0 && _clickAndTeachViewModel.AlignmentLinePosition > 0)
            {
                _clickAndTeachViewModel.AlignmentLinePosition--;
            }

            if (e.Delta > 0 && _clickAndTeachViewModel.AlignmentLinePosition < 100)
            {
                _clickAndTeachViewModel.AlignmentLinePosition++;
            }
        }

    }

    internal class Dvec2Comparer : System.Collections.Generic.Comparer<GlmSharp.dvec2>
    {
        /// <summary>
        /// Only x is compared, so (1, 5) and (1, 9) count as equal, and a sort leaves points that
        /// share an x in no set order.
        /// </summary>
        public override int Compare(GlmSharp.dvec2 a, GlmSharp.dvec2 b)
        {
            if (a.x == b.x)
            {
                return 0;
            }

            return a.x > b.x ? 1 : -1;
        }
    }
}

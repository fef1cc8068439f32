/*
 * Code-behind for the live image view; it forwards control events to a ClickAndTeachViewModel
 * taken from the DataContext. Each layout pass that changes the main panel's size pushes that size
 * to the view model and re-attaches the cursor-info and preview-point handlers. Mouse-wheel input
 * either steps an alignment line within 0..100 or moves both gray value thumbs. Thumb drags are
 * clamped through the view model, converted into line endpoints, and followed by a ratio
 * recalculation. The colour picker handlers swap drop-down and additional content to show an extra
 * editor panel.
 */
using System;
using OBNELIN.Shared.GUI;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Input;
using Telerik.Windows.Controls;
using System.Drawing;


namespace OBNELIN.Marker.ClickAndTeachPlugin
{
    public partial class ClickAndTeachView : BaseBindableView
    {
        /// <summary>
        /// Last size sent to the view model; it starts at 0 and lets SP_Main_LayoutUpdated skip
        /// passes where the size is unchanged.
        /// </summary>
        private double _liveViewWidth;
        private double _liveViewHeight;
        /// <summary>
        /// Replaced only when the new DataContext is a ClickAndTeachViewModel. The handlers below
        /// use it without a null check, so it must be set before they fire.
        /// </summary>
        private ClickAndTeachViewModel _clickAndTeachViewModel;

        public ClickAndTeachView()
        {
            // Subscribing before InitializeComponent also catches a DataContext assigned while the
            // XAML loads.
            this.DataContextChanged += ClickAndTeachView_DataContextChanged;
            InitializeComponent();
        }

        private void ClickAndTeachView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var ci = e.NewValue as ClickAndTeachViewModel;
            if (ci != null)
                this._clickAndTeachViewModel = ci;
        }

        /// <summary>
        /// Store current LiveViewSize and hook up the image viewer events.
        /// </summary>
        private void SP_Main_LayoutUpdated(object sender, EventArgs e)
        {
            // LayoutUpdated fires for any layout pass in the tree. With an unchanged size, for
            // example 800x600 twice, the second call returns here.
            if (SP_Main.ActualWidth == this._liveViewWidth &&
                SP_Main.ActualHeight == this._liveViewHeight)
                return;

            this._clickAndTeachViewModel.LiveViewWidth = this._liveViewWidth = SP_Main.ActualWidth; //cannot use LiveViewImage.ActualWidth since binding ensures that this is 2048 till new image is here
            this._clickAndTeachViewModel.LiveViewHeight = this._liveViewHeight = SP_Main.ActualHeight;
            // Removing before adding keeps a single subscription on each object even though this
            // block runs on every size change.
            LiveViewImage.CursorPositionInfo -= LiveViewImage_CursorPositionInfo;
            LiveViewImage.CursorPositionInfo += LiveViewImage_CursorPositionInfo;
            this._clickAndTeachViewModel.PreviewPoint -= LiveViewImage_PreviewPoint;
            this._clickAndTeachViewModel.PreviewPoint += LiveViewImage_PreviewPoint;
        }

        private string LiveViewImage_CursorPositionInfo(object sender, System.Windows.Point location,
            System.Windows.Media.Color? pixelColor)
        {
            // The view model converts the control-space location to world coordinates, and the
            // returned text is whatever GetZoomInfoText builds for that point.
            System.Windows.Point worldPoint = this._clickAndTeachViewModel.ControlImageViewer_ToWorld(sender, location);
            return ImageViewer.ImageViewerControl.GetZoomInfoText(worldPoint);
        }

        private void LiveViewImage_PreviewPoint(System.Windows.Point point)
        {
            // Asks the image viewer to bring the point raised by the view model into view.
            LiveViewImage.EnsureVisible(point);
        }

        private void personal_Checked(object sender, RoutedEventArgs e)
        {
            // Checking starts polling and sets normal mode; unchecking only stops polling and
            // leaves IsNormalMode as it was.
            this._clickAndTeachViewModel.StartStopPollingTimer(true);
            this._clickAndTeachViewModel.IsNormalMode = true;
        }

        private void personal_Unchecked(object sender, RoutedEventArgs e)
        {
            this._clickAndTeachViewModel.StartStopPollingTimer(false);
        }

        private void radColorPicker_Loaded(object sender, RoutedEventArgs e)
        {
            var colorPicker = sender as RadColorPicker;
            // Returns early when the template has no RadToggleButton yet; otherwise it hides it
            // and flattens the first RadButton, which throws if none exists.
            var toggleButton = colorPicker.ChildrenOfType<RadToggleButton>().FirstOrDefault();
            if (toggleButton == null)
                return;

            toggleButton.Visibility = Visibility.Hidden;
            var selectColorButton = colorPicker.ChildrenOfType<RadButton>().First();
            selectColorButton.Padding = new Thickness(0);
            selectColorButton.Margin = new Thickness(0);
            selectColorButton.BorderThickness = new Thickness(0);
            selectColorButton.Background = new SolidColorBrush(Colors.Transparent);
        }

        private void selectButtons_Click(object sender, RoutedEventArgs e)
        {
            var picker = (RadColorPicker)sender;
            picker.IsDropDownOpen = !picker.IsDropDownOpen;
        }

        private void additionalButton1_Click(object sender, RoutedEventArgs e)
        {
            var currentPicker = ((Button)sender).ParentOfType<RadColorPicker>();

            // The lookups happen before the swap, while the panel and button are still in
            // AdditionalContent.
            var panel = currentPicker.AdditionalContent.ChildrenOfType<StackPanel>().First();
            var button = currentPicker.AdditionalContent.ChildrenOfType<Button>().First();

            swapContent(currentPicker);

            button.Visibility = Visibility.Hidden;
            panel.Visibility = Visibility.Visible;
        }

        private void additionalButtonOk_Click(object sender, RoutedEventArgs e)
        {
            var currentPicker = ((Button)sender).ParentOfType<RadColorPicker>();
            // The swap runs first so that AdditionalContent again holds the panel that the lookups
            // search.
            swapContent(currentPicker);

            var panel = currentPicker.AdditionalContent.ChildrenOfType<StackPanel>().First();
            var button = currentPicker.AdditionalContent.ChildrenOfType<Button>().First();
            var editor = panel.ChildrenOfType<RadColorEditor>().First();

            button.Visibility = Visibility.Visible;
            panel.Visibility = Visibility.Hidden;

            currentPicker.SelectedColor = editor.SelectedColor;
            currentPicker.IsDropDownOpen = false;
        }


        private void additionalButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            var currentPicker = ((Button)sender).ParentOfType<RadColorPicker>();
            swapContent(currentPicker);

            var panel = currentPicker.AdditionalContent.ChildrenOfType<StackPanel>().First();
            var button = currentPicker.AdditionalContent.ChildrenOfType<Button>().First();

            button.Visibility = Visibility.Visible;
            panel.Visibility = Visibility.Hidden;
        }

        //The contents of the drop-ddpwn part and of the AdditionalContent hace to be switched, since
        // otherwise colors in the main area and selected extra colors would get lost
        private void swapContent(RadColorPicker radColorPicker)
        {
            // Swaps the first RadSplitButton's DropDownContent with AdditionalContent; two calls
            // restore the original layout.
            var container = radColorPicker.ChildrenOfType<RadSplitButton>().First();

            var tempContent = radColorPicker.AdditionalContent;
            var tempDropDownCOntent = container.DropDownContent;

            container.DropDownContent = tempContent;
            radColorPicker.AdditionalContent = tempDropDownCOntent;
        }

        /// <summary>
        /// Acts only in normal mode, and both blocks may run on one event. The alignment line moves
        /// one step per wheel event whatever the delta size, staying within 0..100; at 100, a
        /// forward turn does nothing.
        /// </summary>
        private void LiveViewImage_OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (this._clickAndTeachViewModel.IsNormalMode == true)
            {
                if (this._clickAndTeachViewModel.IsAlignmentLine == true)
                {
                    if (e.Delta < 0 && this._clickAndTeachViewModel.AlignmentLinePosition > 0)
                    {
                        this._clickAndTeachViewModel.AlignmentLinePosition--;
                    }

                    if (e.Delta > 0 && this._clickAndTeachViewModel.AlignmentLinePosition < 100)
                    {
                        this._clickAndTeachViewModel.AlignmentLinePosition++;
                    }
                }

                // Gray-value nudging runs only when zoom is off and no earlier handler marked the
                // event handled.
                if (this._clickAndTeachViewModel.ZoomEnabled == false &&
                    this._clickAndTeachViewModel.IsGrayValueProgression == true &&
                    e.Handled == false)
                {
                    // Vertical change is -Sign(Delta), so a forward turn (Delta 120) moves both
                    // thumbs up by 1 and a backward turn moves them down by 1.
                    DragDeltaEventArgs e2 = new DragDeltaEventArgs(0, -Math.Sign(e.Delta));
                    Thumb_DragDelta(Start_Thumb, e2);
                    Thumb_DragDelta(End_Thumb, e2);
                }
            }
        }

        private void Settings_Button_Click(object sender, RoutedEventArgs e)
        {
            this._clickAndTeachViewModel.ShowDeviceSettingsUI();
        }

        private void arrow_button_Click(object sender, RoutedEventArgs e)
        {
            this._clickAndTeachViewModel.ShowSettingUI();
        }

        private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            var thumb = (Thumb)sender;
            // The thumb is identified by its XAML name; any thumb not named Start_Thumb is treated
            // as the end thumb.
            bool isStartThumb = thumb.Name == "Start_Thumb";
            // Half the width, truncated, is used on both axes to turn the thumb's top-left
            // position into the line endpoint.
            var thumbOffset = (int)thumb.Width / 2;


            // calculate new position in LiveViewImage

            var position = isStartThumb ? this._clickAndTeachViewModel.StartThumbPos : this._clickAndTeachViewModel.EndThumbPos;
            // The int casts truncate, so drags below one pixel are lost. Example: thumb at
            // (100,50), width 10 gives an offset of 5; a change of (3.7,-2.2) becomes (3,-2), the
            // thumb moves to (103,48), and the endpoint is (108,53).
            var newThumbPosition = new System.Drawing.Point(position.X + (int)e.HorizontalChange, position.Y + (int)e.VerticalChange);
            var newLineEndPoint = new System.Drawing.Point(newThumbPosition.X + thumbOffset, newThumbPosition.Y + thumbOffset);

            // After clamping the endpoint to the image, the thumb position is derived again from
            // it so the two stay exactly one offset apart.
            newLineEndPoint = this._clickAndTeachViewModel.CheckOnInsideLiveViewImage(newLineEndPoint);
            newThumbPosition.X = newLineEndPoint.X - thumbOffset;
            newThumbPosition.Y = newLineEndPoint.Y - thumbOffset;

            if (isStartThumb)
            {
                this._clickAndTeachViewModel.StartThumbPos = newThumbPosition;
                this._clickAndTeachViewModel.GrayValueLineStartPosition = newLineEndPoint;
            }
            else
            {
                this._clickAndTeachViewModel.EndThumbPos = newThumbPosition;
                this._clickAndTeachViewModel.GrayValueLineEndPosition = newLineEndPoint;
            }

            // calculate the ratio values
            this._clickAndTeachViewModel.CalcGrayValueProgressionLineRatio(isStartThumb);
        }
    }
}

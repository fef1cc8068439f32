/*
 * A settings dialog that uses the given ClickAndTeachSettings object as both Model and
 * DataContext, so its bindings work directly on that instance. While at least one DoApply handler
 * is attached, the Apply button is visible, and Apply passes the current Model to every handler.
 * OK only sets DialogResult and closes the window. The remaining handlers restyle RadColorPicker
 * controls. They swap each picker's drop-down content with its AdditionalContent so an extra
 * colour editor panel can be shown, then either committed into SelectedColor or discarded.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using OBNELIN.Marker.GUI.Common.Interactivity.PopupWindows;
using Telerik.Windows.Controls;
using Prism.Mvvm;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OBNELIN.Marker.ClickAndTeachPlugin
{
    public partial class ClickAndTeachSettingsView : BaseDefaultMetroWindow, INotifyPropertyChanged
    {
        #region private typed members
        /// <summary>
        /// Combined delegate of all DoApply subscribers; it is null when none are attached, which
        /// is the case ApplyVisibility tests.
        /// </summary>
        private Action<ClickAndTeachSettings> _applyAction;
        #endregion

        #region public typed members
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke((object) this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region Constructors

        internal ClickAndTeachSettingsView(ClickAndTeachSettings settings)
        {
            InitializeComponent();

            Model = settings;
            DataContext = Model;

            // A model with no tile target gets the first entry of AllTileTargets; FirstOrDefault
            // gives the default value when that list is empty.
            if (string.IsNullOrEmpty(Model.TileTarget.Value))
            {
                Model.TileTarget = Model.AllTileTargets.FirstOrDefault();
            }
        }

        /// <summary>
        /// Custom accessors re-raise ApplyVisibility after each add or remove, so the binding picks
        /// up the new value; plain event syntax would leave the button in its old state.
        /// </summary>
        internal event Action<ClickAndTeachSettings> DoApply
        {
            add
            {
                _applyAction += value;
                RaisePropertyChanged(nameof(ApplyVisibility));
            }
            remove
            {
                _applyAction -= value;
                RaisePropertyChanged(nameof(ApplyVisibility));
            }
        }

        #endregion

        internal ClickAndTeachSettings Model { get; set; }

        /// <summary>
        /// Visible while one or more DoApply handlers are attached, Collapsed otherwise.
        /// </summary>
        public Visibility ApplyVisibility
        {
            get
            {
                if (_applyAction != null)
                    return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }

        public string TitleView => GUI.Common.Properties.GUIResources.ClickAndTeachSettingsDialogTitle;

        /// <summary>
        /// Returns early if the picker's visual tree has no RadToggleButton yet. Otherwise it hides
        /// that button and strips padding, margin, border and background from the first RadButton.
        /// First throws if no RadButton is found.
        /// </summary>
        private void hideSelectButtons(object sender, RoutedEventArgs e)
        {
            var colorPicker = sender as RadColorPicker;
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

        /// <summary>
        /// Toggling rather than setting true lets the same button both open and close the
        /// drop-down.
        /// </summary>
        private void selectButtons_Click(object sender, RoutedEventArgs e)
        {
            var picker = (RadColorPicker) sender;
            picker.IsDropDownOpen = !picker.IsDropDownOpen;
        }

        /// <summary>
        /// The panel and button are looked up before swapContent, while AdditionalContent still
        /// holds them; after the swap they sit in the drop-down and the references stay valid.
        /// </summary>
        private void additionalButton1_Click(object sender, RoutedEventArgs e)
        {
            var currentPicker = ((Button) sender).ParentOfType<RadColorPicker>();

            var panel = currentPicker.AdditionalContent.ChildrenOfType<StackPanel>().First();
            var button = currentPicker.AdditionalContent.ChildrenOfType<Button>().First();

            swapContent(currentPicker);

            button.Visibility = Visibility.Hidden;
            panel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Here the swap comes first, moving the panel back into AdditionalContent so the lookups
        /// below find it; the editor's colour is then copied to the picker and the drop-down
        /// closed.
        /// </summary>
        private void additionalButtonOk_Click(object sender, RoutedEventArgs e)
        {
            var currentPicker = ((Button) sender).ParentOfType<RadColorPicker>();
            swapContent(currentPicker);

            var panel = currentPicker.AdditionalContent.ChildrenOfType<StackPanel>().First();
            var button = currentPicker.AdditionalContent.ChildrenOfType<Button>().First();
            var editor = panel.ChildrenOfType<RadColorEditor>().First();

            button.Visibility = Visibility.Visible;
            panel.Visibility = Visibility.Hidden;

            currentPicker.SelectedColor = editor.SelectedColor;
            currentPicker.IsDropDownOpen = false;
        }


        /// <summary>
        /// Restores the layout just like OK but leaves SelectedColor untouched, so the picker keeps
        /// its earlier colour.
        /// </summary>
        private void additionalButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            var currentPicker = ((Button) sender).ParentOfType<RadColorPicker>();
            swapContent(currentPicker);

            var panel = currentPicker.AdditionalContent.ChildrenOfType<StackPanel>().First();
            var button = currentPicker.AdditionalContent.ChildrenOfType<Button>().First();

            button.Visibility = Visibility.Visible;
            panel.Visibility = Visibility.Hidden;
        }

        //The contents of the drop-ddpwn part and of the AdditionalContent hace to be switched, since otherwise
        // colors in the main area and selected extra colors would get lost
        private void swapContent(RadColorPicker radColorPicker)
        {
            // Exchanges the first RadSplitButton's DropDownContent with the picker's
            // AdditionalContent; calling it twice restores the original arrangement, so open and
            // OK/Cancel must stay paired.
            var container = radColorPicker.ChildrenOfType<RadSplitButton>().First();

            var tempContent = radColorPicker.AdditionalContent;
            var tempDropDownCOntent = container.DropDownContent;

            container.DropDownContent = tempContent;
            radColorPicker.AdditionalContent = tempDropDownCOntent;
        }

        private void OnApplyClick(object sender, RoutedEventArgs e)
        {
            // Hands every subscriber the same Model instance the dialog is bound to; nothing
            // happens when no handler is attached.
            this._applyAction?.Invoke(Model);
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult is only allowed on a window shown with ShowDialog; OK does not
            // invoke the apply handlers.
            this.DialogResult = true;
            Close();
        }
    }
}

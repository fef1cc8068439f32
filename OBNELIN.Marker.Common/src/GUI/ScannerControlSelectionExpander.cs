/*
 * Builds an expander whose content is an ItemsControl of check boxes created in code. Setting
 * Items passes the sequence straight to that list. Each box is bound two-way to its item's
 * IsSelected, so a tick writes back to the item.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace OBNELIN.Marker.Common.GUI
{
    /// <summary>
    /// Expander listing scan controllers with a check box each: an item's IsSelected is ticked,
    /// its ScanController's short label is shown.
    /// </summary>
    public class ScannerControlSelectionExpander : Expander
    {
        /// <summary>
        /// The change callback copies the new value to the list's ItemsSource; a null value empties
        /// the list.
        /// </summary>
        public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register(nameof(Items), typeof(IEnumerable), typeof(ScannerControlSelectionExpander),
            new PropertyMetadata(null, (d, e) => ((ScannerControlSelectionExpander)d)._list.ItemsSource = (IEnumerable)e.NewValue));

        private readonly ItemsControl _list = new ItemsControl();

        public ScannerControlSelectionExpander()
        {
            var checkBox = new FrameworkElementFactory(typeof(CheckBox));
            checkBox.SetBinding(ToggleButtonIsChecked, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
            // The label follows the path ScanController, PluginMetadata, ShortLabel. If any step
            // of that path is null, the binding shows no text.
            checkBox.SetBinding(ContentControl.ContentProperty, new Binding("ScanController.PluginMetadata.ShortLabel"));
            _list.ItemTemplate = new DataTemplate { VisualTree = checkBox };
            Content = _list;
        }

        /// <summary>
        /// CheckBox inherits IsChecked from ToggleButton, so the template binds to this property.
        /// </summary>
        private static DependencyProperty ToggleButtonIsChecked => System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty;

        public IEnumerable Items { get => (IEnumerable)GetValue(ItemsProperty); set => SetValue(ItemsProperty, value); }
    }
}

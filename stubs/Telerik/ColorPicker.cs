// Plain stand-in for Telerik's colour picker and editor (not served by a registry): a split button
// whose main part shows the selected colour and raises Click, whose toggle opens a drop-down with
// a palette and the picker's AdditionalContent; the editor takes a colour as text (#AARRGGBB or a name).
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Telerik.Windows.Controls
{
    public class RadSplitButton : ContentControl
    {
        public static readonly DependencyProperty DropDownContentProperty = DependencyProperty.Register(
            nameof(DropDownContent), typeof(FrameworkElement), typeof(RadSplitButton), new PropertyMetadata(null, (d, e) => ((RadSplitButton)d).DropDownContentChanged?.Invoke()));

        public FrameworkElement DropDownContent
        {
            get => (FrameworkElement)GetValue(DropDownContentProperty);
            set => SetValue(DropDownContentProperty, value);
        }

        internal System.Action DropDownContentChanged;
    }

    public class RadColorPicker : ContentControl
    {
        public static readonly RoutedEvent ClickEvent = EventManager.RegisterRoutedEvent(
            nameof(Click), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(RadColorPicker));

        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(
            nameof(SelectedColor), typeof(Color), typeof(RadColorPicker),
            new FrameworkPropertyMetadata(Colors.Black, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty AdditionalContentProperty = DependencyProperty.Register(
            nameof(AdditionalContent), typeof(FrameworkElement), typeof(RadColorPicker), new PropertyMetadata(null, (d, e) => ((RadColorPicker)d).FillDropDown()));

        public static readonly DependencyProperty IsDropDownOpenProperty = DependencyProperty.Register(
            nameof(IsDropDownOpen), typeof(bool), typeof(RadColorPicker), new PropertyMetadata(false));

        private readonly RadSplitButton _splitButton = new RadSplitButton();
        private readonly StackPanel _dropDownPanel = new StackPanel();

        public RadColorPicker()
        {
            var swatch = new Rectangle { Width = 16, Height = 16 };
            swatch.SetBinding(Shape.FillProperty, new Binding(nameof(SelectedColor)) { Source = this, Converter = new ColorToBrushConverter() });
            var button = new RadButton { Content = swatch };
            button.Click += (s, e) => RaiseEvent(new RoutedEventArgs(ClickEvent, this));
            var toggle = new RadToggleButton { Content = "\u25BE" };
            toggle.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(IsDropDownOpen)) { Source = this, Mode = BindingMode.TwoWay });
            var popup = new Popup { Child = new Border { Background = Brushes.White, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Child = _dropDownPanel }, StaysOpen = false, PlacementTarget = this };
            popup.SetBinding(Popup.IsOpenProperty, new Binding(nameof(IsDropDownOpen)) { Source = this, Mode = BindingMode.TwoWay });
            var parts = new StackPanel { Orientation = Orientation.Horizontal };
            parts.Children.Add(button);
            parts.Children.Add(toggle);
            parts.Children.Add(popup);
            _splitButton.Content = parts;
            _splitButton.DropDownContentChanged = FillDropDown;
            _splitButton.DropDownContent = CreatePalette();
            Content = _splitButton;
        }

        public event RoutedEventHandler Click
        {
            add => AddHandler(ClickEvent, value);
            remove => RemoveHandler(ClickEvent, value);
        }

        public Color SelectedColor
        {
            get => (Color)GetValue(SelectedColorProperty);
            set => SetValue(SelectedColorProperty, value);
        }

        public FrameworkElement AdditionalContent
        {
            get => (FrameworkElement)GetValue(AdditionalContentProperty);
            set => SetValue(AdditionalContentProperty, value);
        }

        public bool IsDropDownOpen
        {
            get => (bool)GetValue(IsDropDownOpenProperty);
            set => SetValue(IsDropDownOpenProperty, value);
        }

        private FrameworkElement CreatePalette()
        {
            // The palette here is a fixed set of sixteen colours in rows of eight (8 × 20 px
            // wide). A swatch click sets SelectedColor and closes the drop-down. Telerik's picker
            // instead offers larger palettes that can be chosen.
            var palette = new WrapPanel { Width = 8 * 20 };
            foreach (var color in new[] { Colors.Black, Colors.White, Colors.Red, Colors.Orange, Colors.Yellow, Colors.Lime, Colors.Green, Colors.Cyan,
                                          Colors.Blue, Colors.Navy, Colors.Magenta, Colors.Purple, Colors.Brown, Colors.Gray, Colors.Silver, Colors.Pink })
            {
                var swatch = new Button { Width = 20, Height = 20, Background = new SolidColorBrush(color) };
                swatch.Click += (s, e) => { SelectedColor = color; IsDropDownOpen = false; };
                palette.Children.Add(swatch);
            }
            return palette;
        }

        /// <summary>The drop-down shows the split button's drop-down content, then the additional content.</summary>
        private void FillDropDown()
        {
            _dropDownPanel.Children.Clear();
            foreach (var element in new[] { _splitButton.DropDownContent, AdditionalContent }.OfType<UIElement>().Distinct())
                _dropDownPanel.Children.Add(element);
        }

        private sealed class ColorToBrushConverter : IValueConverter
        {
            public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
                => new SolidColorBrush((Color)value);

            public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
                => ((SolidColorBrush)value).Color;
        }
    }

    public class RadColorEditor : ContentControl
    {
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(
            nameof(SelectedColor), typeof(Color), typeof(RadColorEditor),
            new FrameworkPropertyMetadata(Colors.Black, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public RadColorEditor()
        {
            // Telerik's editor offers a spectrum and channel inputs, but this stub is only a text
            // box. Its text is set once from the starting colour and is not updated when
            // SelectedColor changes later. Text that raises a FormatException leaves SelectedColor
            // as it was.
            var text = new TextBox { Text = SelectedColor.ToString(), MinWidth = 90 };
            text.TextChanged += (s, e) =>
            {
                try { SelectedColor = (Color)ColorConverter.ConvertFromString(text.Text); }
                catch (System.FormatException) { }
            };
            Content = text;
        }

        public Color SelectedColor
        {
            get => (Color)GetValue(SelectedColorProperty);
            set => SetValue(SelectedColorProperty, value);
        }
    }
}

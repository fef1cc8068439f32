// Plain stand-in for MahApps.Metro (not served by the registry): a window with the Metro title-bar
// settings kept as plain properties, its window commands, the tab control and item, a numeric
// up-down box, TextBoxHelper's select-all-on-focus and TreeHelper's parent lookup; no Metro styling.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// Apart from IsCloseButtonEnabled, the title-bar settings here are plain properties that
    /// change nothing on screen, and nothing draws LeftWindowCommands or RightWindowCommands. In
    /// MahApps they are dependency properties that shape the Metro title bar, so a binding or style
    /// setter on them works there but fails here.
    /// </summary>
    public class MetroWindow : Window
    {
        public static readonly DependencyProperty IsCloseButtonEnabledProperty = DependencyProperty.Register(
            nameof(IsCloseButtonEnabled), typeof(bool), typeof(MetroWindow), new PropertyMetadata(true));

        /// <summary>Kept only: the stand-in's window uses the system title bar.</summary>
        public bool IsCloseButtonEnabled
        {
            get => (bool)GetValue(IsCloseButtonEnabledProperty);
            set => SetValue(IsCloseButtonEnabledProperty, value);
        }

        public CharacterCasing TitleCharacterCasing { get; set; } = CharacterCasing.Upper;

        public Brush WindowTitleBrush { get; set; }

        public bool WindowTransitionsEnabled { get; set; } = true;

        public bool ShowTitleBar { get; set; } = true;

        public bool ShowCloseButton { get; set; } = true;

        public bool ShowMaxRestoreButton { get; set; } = true;

        public bool ShowMinButton { get; set; } = true;

        public WindowCommands LeftWindowCommands { get; set; }

        public WindowCommands RightWindowCommands { get; set; }
    }

    public class WindowCommands : ItemsControl
    {
        public bool ShowLastSeparator { get; set; } = true;
    }

    public class MetroTabControl : TabControl
    {
    }

    public class MetroTabItem : TabItem
    {
    }

    /// <summary>A text box holding a number between Minimum and Maximum; arrow keys step it by Interval.</summary>
    public class NumericUpDown : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(double?), typeof(NumericUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceValue));

        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            nameof(Minimum), typeof(double), typeof(NumericUpDown), new PropertyMetadata(double.MinValue));

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            nameof(Maximum), typeof(double), typeof(NumericUpDown), new PropertyMetadata(double.MaxValue));

        public static readonly DependencyProperty IntervalProperty = DependencyProperty.Register(
            nameof(Interval), typeof(double), typeof(NumericUpDown), new PropertyMetadata(1d));

        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(
            nameof(ValueChanged), RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<double?>), typeof(NumericUpDown));

        public double? Value
        {
            get => (double?)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public double Minimum
        {
            get => (double)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public double Maximum
        {
            get => (double)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public double Interval
        {
            get => (double)GetValue(IntervalProperty);
            set => SetValue(IntervalProperty, value);
        }

        public event RoutedPropertyChangedEventHandler<double?> ValueChanged
        {
            add => AddHandler(ValueChangedEvent, value);
            remove => RemoveHandler(ValueChangedEvent, value);
        }

        private static object CoerceValue(DependencyObject d, object value)
        {
            var box = (NumericUpDown)d;
            return value is double v ? Math.Max(box.Minimum, Math.Min(box.Maximum, v)) : value;
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = (NumericUpDown)d;
            box.Text = ((double?)e.NewValue)?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
            box.RaiseEvent(new RoutedPropertyChangedEventArgs<double?>((double?)e.OldValue, (double?)e.NewValue, ValueChangedEvent));
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            Commit();
        }

        /// <summary>
        /// Only the Up and Down keys step Value in this TextBox-based stub. MahApps's NumericUpDown
        /// also has spin buttons and mouse-wheel stepping.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (e.Key == Key.Enter) Commit();
            else if (e.Key == Key.Up) Value = (Value ?? 0) + Interval;
            else if (e.Key == Key.Down) Value = (Value ?? 0) - Interval;
        }

        private void Commit()
        {
            if (double.TryParse(Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var parsed)) Value = parsed;
            else if (string.IsNullOrWhiteSpace(Text)) Value = null;
            else Text = Value?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
        }
    }

    public static class TextBoxHelper
    {
        public static readonly DependencyProperty SelectAllOnFocusProperty = DependencyProperty.RegisterAttached(
            "SelectAllOnFocus", typeof(bool), typeof(TextBoxHelper), new PropertyMetadata(false, OnSelectAllOnFocusChanged));

        public static bool GetSelectAllOnFocus(DependencyObject obj) => (bool)obj.GetValue(SelectAllOnFocusProperty);

        public static void SetSelectAllOnFocus(DependencyObject obj, bool value) => obj.SetValue(SelectAllOnFocusProperty, value);

        private static void OnSelectAllOnFocusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is TextBox textBox)) return;
            textBox.GotKeyboardFocus -= SelectAll;
            if ((bool)e.NewValue) textBox.GotKeyboardFocus += SelectAll;
        }

        private static void SelectAll(object sender, KeyboardFocusChangedEventArgs e) => ((TextBox)sender).SelectAll();
    }

    public static class TreeHelper
    {
        /// <summary>The element's logical parent, else its visual parent.</summary>
        public static DependencyObject GetParentObject(this DependencyObject child)
        {
            if (child == null) return null;
            if (child is ContentElement contentElement)
                return ContentOperations.GetParent(contentElement) ?? LogicalTreeHelper.GetParent(contentElement);
            return LogicalTreeHelper.GetParent(child) ?? VisualTreeHelper.GetParent(child);
        }
    }
}

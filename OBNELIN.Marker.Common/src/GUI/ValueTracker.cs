/*
 * Number box that turns typed text into a nullable double on Enter or on focus loss, and clamps
 * the result to MinValue and MaxValue. Arrow and page keys step the value and are consumed. Every
 * write of Value, from code, a binding or the box itself, re-renders the text through ShowValue,
 * so the shown text follows the stored number.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace OBNELIN.Marker.Common.GUI
{
    /// <summary>
    /// Number box: the typed value is kept within MinValue and MaxValue; Up/Down change it by
    /// SmallChange, PageUp/PageDown by LargeChange. An empty box means no value when
    /// IsUndefinedAllowed is set.
    /// </summary>
    public class ValueTracker : TextBox
    {
        /// <summary>
        /// The default is null, and the property binds two-way by default. A change re-renders the
        /// text only when the value really differs.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(double?), typeof(ValueTracker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, _) => ((ValueTracker)d).ShowValue()));
        /// <summary>
        /// The defaults span the whole double range, so without limits nothing is clamped. These
        /// properties have no callback, so changing a limit does not re-clamp a value that is
        /// already stored.
        /// </summary>
        public static readonly DependencyProperty MinValueProperty = DependencyProperty.Register(nameof(MinValue), typeof(double), typeof(ValueTracker), new PropertyMetadata(double.MinValue));
        public static readonly DependencyProperty MaxValueProperty = DependencyProperty.Register(nameof(MaxValue), typeof(double), typeof(ValueTracker), new PropertyMetadata(double.MaxValue));
        /// <summary>
        /// With the defaults, a value of 4 goes to 5 on Up and to -6 on PageDown; with MinValue 0,
        /// PageDown gives 0.
        /// </summary>
        public static readonly DependencyProperty SmallChangeProperty = DependencyProperty.Register(nameof(SmallChange), typeof(double), typeof(ValueTracker), new PropertyMetadata(1.0));
        public static readonly DependencyProperty LargeChangeProperty = DependencyProperty.Register(nameof(LargeChange), typeof(double), typeof(ValueTracker), new PropertyMetadata(10.0));
        public static readonly DependencyProperty IsUndefinedAllowedProperty = DependencyProperty.Register(nameof(IsUndefinedAllowed), typeof(bool), typeof(ValueTracker), new PropertyMetadata(false));
        /// <summary>
        /// A new format re-renders the current value at once.
        /// </summary>
        public static readonly DependencyProperty StringFormatProperty = DependencyProperty.Register(nameof(StringFormat), typeof(string), typeof(ValueTracker), new PropertyMetadata(null, (d, _) => ((ValueTracker)d).ShowValue()));

        public double? Value { get => (double?)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
        public double MinValue { get => (double)GetValue(MinValueProperty); set => SetValue(MinValueProperty, value); }
        public double MaxValue { get => (double)GetValue(MaxValueProperty); set => SetValue(MaxValueProperty, value); }
        public double SmallChange { get => (double)GetValue(SmallChangeProperty); set => SetValue(SmallChangeProperty, value); }
        public double LargeChange { get => (double)GetValue(LargeChangeProperty); set => SetValue(LargeChangeProperty, value); }
        public bool IsUndefinedAllowed { get => (bool)GetValue(IsUndefinedAllowedProperty); set => SetValue(IsUndefinedAllowedProperty, value); }
        public string StringFormat { get => (string)GetValue(StringFormatProperty); set => SetValue(StringFormatProperty, value); }

        /// <summary>
        /// Typed text is committed when the box loses focus, not on every keystroke.
        /// </summary>
        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            TakeText();
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Any other key gives a step of 0 and reaches the TextBox unchanged.
            var step = e.Key == Key.Up ? SmallChange : e.Key == Key.Down ? -SmallChange
                : e.Key == Key.PageUp ? LargeChange : e.Key == Key.PageDown ? -LargeChange : 0;
            // Enter commits the text but does not mark the event handled.
            if (e.Key == Key.Enter)
                TakeText();
            else if (step != 0)
            {
                // A missing value counts as 0, so Up in an empty box gives SmallChange, 1 by
                // default. Handled keeps the TextBox from also acting on the key.
                SetClamped((Value ?? 0) + step);
                e.Handled = true;
            }
            base.OnPreviewKeyDown(e);
        }

        private void TakeText()
        {
            // The text is parsed in the current culture, so in a culture with a decimal comma
            // "1,5" reads as 1.5.
            if (double.TryParse(Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var typed))
                SetClamped(typed);
            else if (string.IsNullOrWhiteSpace(Text) && IsUndefinedAllowed)
                Value = null;
            else
                ShowValue();
        }

        private void SetClamped(double value)
        {
            // Min is applied first, then Max, so with MinValue 0 and MaxValue 100 a typed 150
            // becomes 100. If MinValue is above MaxValue, MinValue wins.
            Value = Math.Max(MinValue, Math.Min(MaxValue, value));
            // ShowValue is called explicitly because the property callback does not run when the
            // clamped value equals the stored one. Typing 150 while the value is already 100 would
            // otherwise leave "150" in the box.
            ShowValue();
        }

        /// <summary>
        /// A null value shows as empty text, and a null format falls back to the default number
        /// format.
        /// </summary>
        private void ShowValue() => Text = Value?.ToString(StringFormat, CultureInfo.CurrentCulture) ?? string.Empty;
    }
}

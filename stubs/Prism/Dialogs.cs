// Stand-in for Prism.Services.Dialogs and Prism.Common (Prism is not served by a registry): the
// dialog contracts the project's own dialog service implements, dialog parameters and results,
// the Dialog.WindowStyle attached property and MvvmHelpers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace Prism.Services.Dialogs
{
    public enum ButtonResult
    {
        None = 0,
        OK = 1,
        Cancel = 2,
        Abort = 3,
        Retry = 4,
        Ignore = 5,
        Yes = 6,
        No = 7,
    }

    public interface IDialogParameters
    {
        void Add(string key, object value);

        bool ContainsKey(string key);

        int Count { get; }

        IEnumerable<string> Keys { get; }

        T GetValue<T>(string key);

        bool TryGetValue<T>(string key, out T value);
    }

    /// <summary>
    /// Named values passed to a dialog; a value is converted to the type asked for where it is not
    /// of that type already (enums by name or number, IConvertible values by Convert).
    /// </summary>
    public class DialogParameters : IDialogParameters, IEnumerable<KeyValuePair<string, object>>
    {
        private readonly List<KeyValuePair<string, object>> _entries = new List<KeyValuePair<string, object>>();

        public void Add(string key, object value) => _entries.Add(new KeyValuePair<string, object>(key, value));

        public bool ContainsKey(string key) => _entries.Any(x => x.Key == key);

        public int Count => _entries.Count;

        public IEnumerable<string> Keys => _entries.Select(x => x.Key);

        public object this[string key] => _entries.FirstOrDefault(x => x.Key == key).Value;

        public T GetValue<T>(string key)
        {
            TryGetValue(key, out T value);
            return value;
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            foreach (var entry in _entries)
            {
                if (entry.Key != key) continue;
                value = (T)Convert(entry.Value, typeof(T));
                return true;
            }
            value = default;
            return false;
        }

        private static object Convert(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value)) return value;
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsEnum)
                return value is string text ? Enum.Parse(target, text) : Enum.ToObject(target, value);
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
                return System.Convert.ChangeType(value, target, System.Globalization.CultureInfo.CurrentCulture);
            return TypeDescriptor.GetConverter(target).ConvertFrom(value);
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface IDialogResult
    {
        IDialogParameters Parameters { get; }

        ButtonResult Result { get; }
    }

    public class DialogResult : IDialogResult
    {
        public DialogResult()
        {
        }

        public DialogResult(ButtonResult result)
        {
            Result = result;
        }

        public DialogResult(ButtonResult result, IDialogParameters parameters)
        {
            Result = result;
            Parameters = parameters;
        }

        public IDialogParameters Parameters { get; private set; } = new DialogParameters();

        public ButtonResult Result { get; private set; } = ButtonResult.None;
    }

    public interface IDialogAware
    {
        string Title { get; }

        event Action<IDialogResult> RequestClose;

        bool CanCloseDialog();

        void OnDialogClosed();

        void OnDialogOpened(IDialogParameters parameters);
    }

    /// <summary>
    /// Prism's interface also has Show and ShowDialog overloads that take the name of a registered
    /// dialog window; this stub has only the two without it.
    /// </summary>
    public interface IDialogService
    {
        void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback);

        void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback);
    }

    public interface IDialogWindow
    {
        object Content { get; set; }

        Window Owner { get; set; }

        object DataContext { get; set; }

        Style Style { get; set; }

        IDialogResult Result { get; set; }

        event RoutedEventHandler Loaded;

        event EventHandler Closed;

        event CancelEventHandler Closing;

        void Close();

        void Show();

        bool? ShowDialog();
    }

    /// <summary>
    /// Prism's Dialog also defines a WindowStartupLocation attached property; this stub defines
    /// only WindowStyle.
    /// </summary>
    public class Dialog
    {
        public static readonly DependencyProperty WindowStyleProperty = DependencyProperty.RegisterAttached(
            "WindowStyle", typeof(Style), typeof(Dialog), new PropertyMetadata(null));

        public static Style GetWindowStyle(DependencyObject obj) => (Style)obj.GetValue(WindowStyleProperty);

        public static void SetWindowStyle(DependencyObject obj, Style value) => obj.SetValue(WindowStyleProperty, value);
    }
}

namespace Prism.Common
{
    public static class MvvmHelpers
    {
        /// <summary>
        /// Runs the action on the view when it is a T, and on its DataContext when that is a T.
        /// </summary>
        public static void ViewAndViewModelAction<T>(object view, Action<T> action) where T : class
        {
            if (view is T viewAsT)
                action(viewAsT);
            if (view is FrameworkElement element && element.DataContext is T viewModelAsT)
                action(viewModelAsT);
        }
    }
}

using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;

namespace OBNELIN.SPICE3.Mvvm
{
    /// <summary>
    /// Base of the view models: INotifyPropertyChanged with a Set helper that reports whether the value changed,
    /// and the Dispatcher that raises UI events.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public Dispatcher Dispatcher { get; set; } = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

        /// <summary>Detaches every PropertyChanged handler.</summary>
        public void UnsubscribePropertyChanged()
        {
            PropertyChanged = null;
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}

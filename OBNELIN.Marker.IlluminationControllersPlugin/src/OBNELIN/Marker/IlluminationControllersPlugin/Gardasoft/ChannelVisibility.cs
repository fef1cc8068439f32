/*
 * Holds one WPF Visibility value and raises PropertyChanged on every set, so bindings to
 * Visibility pick up each change.
 */
using System.ComponentModel;
using System.Windows;

namespace OBNELIN.Marker.IlluminationControllersPlugin.Gardasoft
{
    public class ChannelVisibility : INotifyPropertyChanged
    {
        private Visibility _visibility;
        public event PropertyChangedEventHandler PropertyChanged;
        public Visibility Visibility
        {
            get
            {
                return _visibility;
            }
            set
            {
                // The event fires even when the new value equals the old one; with no subscribers
                // the ?. call does nothing.
                _visibility = value;
                NotifyPropertyChanged(nameof(Visibility));
            }
        }
        private void NotifyPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

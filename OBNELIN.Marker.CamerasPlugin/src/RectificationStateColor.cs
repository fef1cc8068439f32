/*
 * Holds a brush for WPF data binding and raises PropertyChanged with the name Value on every
 * assignment, so bound controls pick up the new brush.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace OBNELIN.Marker.CamerasPlugin
{
    /// <summary>
    ///控制定位状态的按钮颜色
    /// </summary>
    public class RectificationStateColor : INotifyPropertyChanged
    {
        

        public event PropertyChangedEventHandler PropertyChanged;

        SolidColorBrush v;

        /// <summary>
        /// Notifies even when the same brush is assigned again, because the setter does no equality
        /// check.
        /// </summary>
        public SolidColorBrush Value { get => v; set { v = value; OnPropertyChanged(nameof(Value)); } }
        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

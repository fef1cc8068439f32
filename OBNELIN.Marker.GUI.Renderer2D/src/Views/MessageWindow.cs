using System.Windows;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    /// <summary>
    /// A modal question over the given window (the main window when there is none), answered
    /// with the buttons asked for.
    /// </summary>
    public static class MessageWindow
    {
        public enum MessageBoxButton { OK = 0, OKCancel = 1, YesNoCancel = 3, YesNo = 4 }

        public enum MessageBoxResult { None = 0, OK = 1, Cancel = 2, Yes = 6, No = 7 }

        public static MessageBoxResult Show(Window owner, string title, string message, MessageBoxButton button)
        {
            owner ??= Application.Current?.MainWindow;
            var result = owner == null
                ? MessageBox.Show(message, title, (System.Windows.MessageBoxButton)button)
                : MessageBox.Show(owner, message, title, (System.Windows.MessageBoxButton)button);
            return (MessageBoxResult)result;
        }
    }
}

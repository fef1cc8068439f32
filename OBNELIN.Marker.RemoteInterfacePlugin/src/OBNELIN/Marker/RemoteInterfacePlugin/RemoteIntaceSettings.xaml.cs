/*
 * Modal settings dialog bound to an RiConfiguration. OK closes it with a true result, and an
 * optional Apply action lets the caller save the current values without closing it.
 */
using System.ComponentModel;
using System.Windows;
using System;
using OBNELIN.Marker.GUI.Common.Interactivity.PopupWindows;
using System.Runtime.CompilerServices;

namespace OBNELIN.Marker.RemoteInterfacePlugin
{
    public partial class RemoteInstanceSetttingsView : BaseDefaultMetroWindow, INotifyPropertyChanged
    {
        private Action<RiConfiguration> _doApplyHandler;
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void RaisePropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Raises ApplyVisibility on every add and remove, so the Apply button is visible only
        /// while a handler is attached.
        /// </summary>
        internal event Action<RiConfiguration> DoApply
        {
            add
            {
                _doApplyHandler += value;
                RaisePropertyChanged(nameof(ApplyVisibility));
            }
            remove
            {
                _doApplyHandler -= value;
                RaisePropertyChanged(nameof(ApplyVisibility));
            }
        }

        internal RiConfiguration Model { get; set; }

        /// <summary>
        /// Visible only while at least one Apply handler is attached.
        /// </summary>
        public Visibility ApplyVisibility => _doApplyHandler != null ? Visibility.Visible : Visibility.Collapsed;

        internal RemoteInstanceSetttingsView() : base()
        {
        }

        internal RemoteInstanceSetttingsView(RiConfiguration settings) : this()
        {
            InitializeComponent();
            Model = settings;
            DataContext = Model;
        }
        private void ButtonClick_Apply(object sender, RoutedEventArgs e)
        {
            _doApplyHandler?.Invoke(Model);
        }
        private void ButtonClick_OK(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
        /// <summary>
        /// Calls SetLightBox with 0.30 before showing the dialog and with 1.0 after it closes. A
        /// dialog closed without OK yields false, including when ShowDialog returns null.
        /// </summary>
        internal bool DoModal()
        {
            SetLightBox(0.30);
            var result = ShowDialog() ?? false;
            SetLightBox(1.0);
            return result;
        }
    }
}

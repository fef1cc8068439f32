/*
 * Shows a modal choice window over the currently active window and records which of four buttons
 * closed it. Each button handler goes through DoClose, which stores the result before closing.
 * SetLightBox is set to 0.3 when the window is built and back to 1 when it closes.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;

using OBNELIN.Shared.GUI;
using OBNELIN.Marker.GUI.Common.Interactivity.PopupWindows;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    public partial class StandAloneManagerWarningView : BaseDefaultMetroWindow
    {
        /// <summary>
        /// Starts as Cancel, so closing the window without a button, for example from the title
        /// bar, reports Cancel.
        /// </summary>
        public StandAloneMagerWarningResult WarnuingResult { get; set; } = StandAloneMagerWarningResult.Cancel;

        public enum StandAloneMagerWarningResult { Cancel = 0, Save, Abort, Restart }

        public StandAloneManagerWarningView()
        {
            // FirstOrDefault yields null when no window is active, which leaves this window
            // without an owner.
            Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);

            SetLightBox(0.3);
            InitializeComponent();
        }

        #region LinkedButtons

        private void OnSave(object sender, RoutedEventArgs e) => DoClose(StandAloneMagerWarningResult.Save);
        private void OnCancel(object sender, RoutedEventArgs e) => DoClose(StandAloneMagerWarningResult.Cancel);
        private void OnAbort(object sender, RoutedEventArgs e) => DoClose(StandAloneMagerWarningResult.Abort);
        private void OnRestart(object sender, RoutedEventArgs e) => DoClose(StandAloneMagerWarningResult.Restart);

        #endregion

        private void DoClose(StandAloneMagerWarningResult result)
        {
            WarnuingResult = result;
            Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);

            SetLightBox(1);
        }
    }
}

/*
 * Dialog code-behind for entering an IP address; the constructor puts keyboard focus on tbIP, and
 * OK sets DialogResult to true.
 */
using OBNELIN.Shared;
using System.Windows;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3
{
    /// <summary>
    /// Interaction logic for SPICE3IPAddressView.xaml
    /// </summary>
    public partial class SPICE3IPAddressView
    {
        public string IPAddress { get; set; }
        public SPICE3IPAddressView()
        {
            InitializeComponent();
            tbIP.Focus();
        }

        /// <summary>
        /// Setting DialogResult closes a window that was opened with ShowDialog.
        /// </summary>
        private void BtnOK_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}

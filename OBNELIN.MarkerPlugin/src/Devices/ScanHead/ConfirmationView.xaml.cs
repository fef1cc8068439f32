/*
 * Code-behind for a confirmation view that carries an IPAddress string; clicking OK sets
 * DialogResult to true.
 */
using System.Windows;

namespace OBNELIN.MarkerPlugin.Devices.ScanHead
{
    /// <summary>
    ///     Interaction logic for ConfirmationView.xaml
    /// </summary>
    public partial class ConfirmationView
    {
        public ConfirmationView()
        {
            InitializeComponent();
        }

        public string IPAddress { get; set; }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}

using System;
using System.Windows;
using OBNELIN.SPICE3.ClientLib;

namespace ScannerConfig
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml: connects a client to the card and hands it to SystemMemory.
    /// </summary>
    public partial class MainWindow : Window
    {
        private ClientAPI _client;

        public MainWindow()
        {
            InitializeComponent();
        }

        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            _client?.Dispose();
            _client = null;
            var client = new ClientAPI(tAddress.Text.Trim());
            _client = client;
            systemMemory.Client = client;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            _client?.Dispose();
        }
    }
}

/*
 * Catches exceptions left unhandled on the UI dispatcher, shows the message of the exception and
 * of each inner exception in one error box, and marks it handled so the application keeps running.
 */
using System;
using System.Windows;

namespace ScannerConfig
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            var text = "The following error has occurred:\n";
            for (Exception ex = e.Exception; ex != null; ex = ex.InnerException)
            {
                text += "\n" + ex.Message;
            }
            MessageBox.Show(text,"ERROR");
            e.Handled = true;
        }
    }
}

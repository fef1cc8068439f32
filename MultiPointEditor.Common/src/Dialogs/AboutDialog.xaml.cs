using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Navigation;
using System.Diagnostics;

namespace MultiPointEditor.Common.Dialogs
{
    /// <summary>
    ///     Interaction logic for AboutDialog.xaml
    /// </summary>
    public partial class AboutDialog : Window
    {
        private readonly string _markerFolder;

        public AboutDialog(string markerFolder)
        {
            var asm = Assembly.GetAssembly(typeof(MainWindow));
            MpeVersion = asm.GetName().Version.ToString();

            var assembly = Assembly.GetEntryAssembly();
            var attribute = assembly.GetCustomAttribute(typeof(AssemblyCopyrightAttribute)) as AssemblyCopyrightAttribute;
            Copyright = attribute != null ? attribute.Copyright : "Unknown";

            BuildDate = GetBuildDateTime(asm).ToShortDateString();

            // The properties are assigned before this point, so the XAML bindings find their
            // values as soon as InitializeComponent runs.
            DataContext = this;
            InitializeComponent();

            SetOpacity(0.3);
            _markerFolder = markerFolder;
        }

        public string MpeVersion { get; }

        public string Copyright { get; }

        public string BuildDate { get; }

        public static DateTime GetBuildDateTime(Assembly assembly)
        {
            // If the file is not found, the default DateTime (year 1) is returned, so the dialog
            // shows that date instead of failing.
            if (File.Exists(assembly.Location))
            {
                return File.GetLastWriteTimeUtc(assembly.Location);
            }
            return default(DateTime);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            SetOpacity(1);
            Close();
        }

        private void SetOpacity(double opacity)
        {
            if (Owner != null)
            {
                Owner.Opacity = opacity;

                foreach (Window w in Application.Current.Windows.OfType<Window>().Where(x => x.Owner == Owner && x != this))
                    w.Opacity = opacity;
            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // For example, marker folder C:\M\Markers and link Help.pdf give
            // C:\M\Markers\..\Help.pdf, which is the marker folder's parent.
            var fileName = Path.Combine(_markerFolder, "..", e.Uri.OriginalString);

            if (!File.Exists(fileName))
                return;

            var process = new ProcessStartInfo
            {
                UseShellExecute = true,
                FileName = fileName
            };
            Process.Start(process);
            e.Handled = true;
        }
    }
}

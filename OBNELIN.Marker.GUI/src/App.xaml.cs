using System.Windows;
using OBNELIN.Marker.GUI.Wrapper;

namespace OBNELIN.Marker.GUI
{
    /// <summary>
    /// Starts the GUI: the wrapper creates the Marker API, loads the modules and shows the shell;
    /// the program's arguments are job files to open.
    /// </summary>
    public partial class App : Application
    {
        private PrismWrapper _wrapper;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            _wrapper = new PrismWrapper { CreateShellDelegate = () => new ShellWindow() };
            foreach (var file in e.Args)
                _wrapper.Files.Add(file);
            _wrapper.OnStartup();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _wrapper?.OnExit();
            base.OnExit(e);
        }
    }
}

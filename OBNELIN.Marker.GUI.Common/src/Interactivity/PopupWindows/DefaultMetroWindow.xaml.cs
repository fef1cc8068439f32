/*
 * Window code-behind that times how long it takes from construction until the dispatcher reaches
 * Loaded-priority work, optionally writing that time to debug output.
 */
using System.Diagnostics;

using MahApps.Metro.Controls;

namespace OBNELIN.Marker.GUI.Common.Interactivity.PopupWindows
{
    /// <summary>
    /// Interaction logic for DefaultMetroWindow.xaml
    /// </summary>
    public partial class DefaultMetroWindow : BaseDefaultMetroWindow
    {
        #region Variables

        /// <summary>
        /// Constant switch for the timing output; while false, nothing is written.
        /// </summary>
        private const bool _isDebug = false;

        #endregion

        #region Construction and Initialization

        public DefaultMetroWindow()
        {
            Stopwatch sw = Stopwatch.StartNew();
            InitializeComponent();
            // Loaded priority runs after the queued layout and render work, so the measured time
            // covers construction and the window's initial load.
            Dispatcher?.BeginInvoke( System.Windows.Threading.DispatcherPriority.Loaded, () =>
            {
                sw.Stop();
                // Output appears only when _isDebug is true and DEBUG is defined.
                Debug.WriteLineIf( _isDebug, $"Window = {sw.ElapsedMilliseconds}" );
            } );
        }

        #endregion
    }
}

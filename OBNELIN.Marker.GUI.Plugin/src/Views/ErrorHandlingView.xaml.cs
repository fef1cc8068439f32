using System.Windows.Controls;
using OBNELIN.Marker.Common.GUI;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
	/// <summary>
	/// Interaction logic for ErrorHandlingView.xaml
	/// </summary>
	public partial class ErrorHandlingView : UserControl, IHelpView
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public ErrorHandlingView()
		{
			// Loads the XAML and assigns the named items cbiIO and cbiSerial, which stay null
			// until then.
			InitializeComponent();
		}

        /// <inheritdoc/>
        public string GetHelpID() => @"nameddest_Chapter_Automated-Error-Handling_Job-Execution";
    }
}

/*
 * Code-behind for a job settings view that returns a help destination string chosen by the
 * selected tab of RootTab, and marks Return key presses as handled in its key-down handler.
 */
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Shared.GUI;
using System.Windows.Input;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    /// <summary>
    /// Interaction logic for JobSettingsView.xaml
    /// </summary>
    public partial class JobSettingsView : BaseBindableView, IHelpView
    {
        public JobSettingsView()
        {
            InitializeComponent();
        }

        public string GetHelpID()
        {
            string helpPath;
            // Index 0, and any index outside 1 to 3 (such as -1 when no tab is selected), falls to
            // the general dialog topic.
            switch (this.RootTab.SelectedIndex)
            {
                case 1:
                    // Optimizations
                    helpPath = "nameddest_Chapter_Optimizations_Job-Settings-Dialog";
                    break;
                case 2:
                    // Statistics
                    helpPath = "nameddest_Chapter_Job-Statistics_Job-Settings-Dialog";
                    break;
                case 3:
                    // Job Variables
                    helpPath = "nameddest_Chapter_Job-Variables_Job-Settings-Dialog";
                    break;
                default:
                    helpPath = "nameddest_Chapter_Job-Settings-Dialog";
                    break;
            }
            return helpPath;
        }

        private void JobDescriptionKeyDown(object sender, KeyEventArgs e)
        {
            // Only Return is marked handled; other keys pass through, and later handlers on the
            // event route skip the handled press.
            if (e.Key == Key.Return)
            {
                e.Handled = true;
            }
        }
    }
}

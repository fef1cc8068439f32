/*
 * Code-behind that supplies the help ID for job presets and prepares QuickConverter before its
 * markup loads.
 */
using QuickConverter;
using OBNELIN.Marker.Profile.Model;
using System.Windows;
using System.Windows.Controls;
using OBNELIN.Marker.Common.GUI;
using MahApps.Metro.Controls;

namespace OBNELIN.Marker.GUI.Main.Views
{
    /// <summary>
    /// Interaction logic for WorkspaceConfigurationView.xaml
    /// </summary>
    public partial class WorkspaceConfigurationView : UserControl, IHelpView
    {
        public WorkspaceConfigurationView()
        {
            // The namespace is registered before InitializeComponent so that converter expressions
            // parsed from the markup can resolve the Trigger type.
            EquationTokenizer.AddNamespace(typeof(MarkOnTheFlyTriggerProfile.Trigger));

            InitializeComponent();
        }

        public string GetHelpID() => "nameddest_Chapter_Job-Presets";
    }
}

/*
 * Code-behind for the confirmation dialog: it enables QuickConverter expressions, builds the view,
 * and on load puts the cursor in the variable text box with its text selected.
 */
#region Usings

using System.Windows;

using MahApps.Metro.Controls;

using QuickConverter;

using OBNELIN.Shared.GUI;

#endregion

namespace OBNELIN.Marker.GUI.Common.Interactivity.PopupWindows
{
    /// <summary>
    /// Interaction logic for ConfirmationView.xaml
    /// </summary>
    public partial class ConfirmationView : BaseBindableView
    {
        public ConfirmationView()
        {
            // Runs before InitializeComponent so QuickConverter expressions in the XAML can
            // resolve types from object's namespace.
            EquationTokenizer.AddNamespace( typeof(object) );

            InitializeComponent();
        }

        private void OnDialogLoaded( object sender, RoutedEventArgs e )
        {
            // select and focus the variable text input
            TextBoxHelper.SetSelectAllOnFocus( VariableTextBox, true );
            // Select-all is enabled before focusing, so this focus already selects the existing
            // text.
            VariableTextBox.Focus();
        }
    }
}

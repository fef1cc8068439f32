using System.Windows;
using System.Windows.Controls;

namespace OBNELIN.Marker.GUI.Main.Views
{
    /// <summary>The login dialog's user and password (a PasswordBox's password is not bindable).</summary>
    public partial class LoginView : UserControl
    {
        public LoginView()
        {
            InitializeComponent();
        }

        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is LoginViewModel viewModel)
                viewModel.Password = ((PasswordBox)sender).Password;
        }
    }
}

using System.Threading.Tasks;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.Permission;

namespace OBNELIN.Marker.GUI.Main.Views
{
    /// <summary>
    /// The login of a local user when the application authenticates (AuthenticationType Obrotor):
    /// OK logs the user in through the permission manager; a wrong name or password keeps the
    /// dialog open.
    /// </summary>
    public class LoginViewModel : BaseDialogAwareViewModel
    {
        private readonly ObrotorPermissionManager _permissionManager;
        private string _username;
        private string _message;

        public LoginViewModel(ObrotorPermissionManager permissionManager)
        {
            _permissionManager = permissionManager;
        }

        public string Username
        {
            get => _username;
            set => SetProperty(ref _username, value);
        }

        public string Password { get; set; }

        public string Message
        {
            get => _message;
            set => SetProperty(ref _message, value);
        }

        protected override Task<bool> DoAction()
        {
            bool isLoggedIn = _permissionManager.Login(Username, Password ?? string.Empty);
            Message = isLoggedIn ? null : "Wrong user or password.";
            return Task.FromResult(isLoggedIn);
        }
    }
}

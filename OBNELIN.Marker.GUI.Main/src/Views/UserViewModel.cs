/*
 * Wraps a User for binding. Each property setter writes through to the wrapped User and raises its
 * own change. Assigning a different User raises changes for Username, Type and IsGroup, so bound
 * views reread all three.
 */
using Prism.Mvvm;
using OBNELIN.Marker.Permission;

namespace OBNELIN.Marker.GUI.Main.Views
{
    public class UserViewModel : BindableBase
    {
        private User _user;

        public User User
        {
            get { return _user; }
            set
            {
                // An equal User raises no notifications.
                if (Equals(value, _user))
                    return;

                _user = value;
                RaisePropertyChanged(nameof(Username));
                RaisePropertyChanged(nameof(Type));
                RaisePropertyChanged(nameof(IsGroup));
            }
        }

        public string Username
        {
            get => User.Username;
            set
            {
                User.Username = value;
                RaisePropertyChanged(nameof(Username));
            }
        }

        public AuthenticationType Type
        {
            get => User.Type;
            set
            {
                User.Type = value;
                RaisePropertyChanged(nameof(Type));
            }
        }

        public bool IsGroup
        {
            get => User.IsGroup;
            set
            {
                User.IsGroup = value;
                RaisePropertyChanged(nameof(IsGroup));
            }
        }

        public UserViewModel()
        {
            // A fresh User is created so the pass-through getters have an object to read from.
            User = new User();
        }

        public override string ToString()
        {
            // String interpolation shows a null User as an empty string.
            return $"{User}";
        }
    }
}

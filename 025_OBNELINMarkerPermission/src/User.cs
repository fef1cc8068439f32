using System;

namespace OBNELIN.Marker.Permission
{
    /// <summary>
    /// A user of the local (non-Windows) log-in; Password holds "salt:hash".
    /// </summary>
    [Serializable]
    public class User
    {
        public string Username { get; set; }

        public string Password { get; set; }

        public User CopyFrom(User source)
        {
            Username = source.Username;
            Password = source.Password;
            return this;
        }

        public override bool Equals(object obj) => obj is User user && user.Username == Username;

        public override int GetHashCode() => Username?.GetHashCode() ?? 0;
    }
}

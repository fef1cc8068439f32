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

        /// <summary>How the user logs in: a local user of the application, or a Windows account or group.</summary>
        public AuthenticationType Type { get; set; }

        /// <summary>A Windows group: every member of it holds the user's roles.</summary>
        public bool IsGroup { get; set; }

        public User CopyFrom(User source)
        {
            Username = source.Username;
            Password = source.Password;
            Type = source.Type;
            IsGroup = source.IsGroup;
            return this;
        }

        public override bool Equals(object obj) => obj is User user && user.Username == Username;

        public override int GetHashCode() => Username?.GetHashCode() ?? 0;
    }
}

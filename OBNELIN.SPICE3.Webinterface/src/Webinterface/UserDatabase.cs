using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Nancy;
using Nancy.Authentication.Forms;
using Nancy.Security;

namespace OBNELIN.SPICE3.Webinterface
{
    /// <summary>
    /// The web interface users and their passwords, one "name:password" line each in the users
    /// file; without that file the one default user spice3 exists. A valid login gets a new
    /// identifier, which the login cookie carries until the program ends.
    /// </summary>
    public class UserDatabase : IUserMapper
    {
        private static readonly string _usersFile = Driver.Utils.HardwarePath("/etc/spice3/webinterface.users");
        private static readonly Dictionary<Guid, string> _sessions = new Dictionary<Guid, string>();

        public IUserIdentity GetUserFromIdentifier(Guid identifier, NancyContext context)
        {
            lock (_sessions)
            {
                return _sessions.TryGetValue(identifier, out var name) ? new UserIdentity { UserName = name, Claims = new string[0] } : null;
            }
        }

        public static Guid? ValidateUser(string username, string password)
        {
            if (username == null || password == null || !ReadUsers().TryGetValue(username, out var stored) || stored != password)
            {
                return null;
            }
            var identifier = Guid.NewGuid();
            lock (_sessions)
            {
                _sessions[identifier] = username;
            }
            return identifier;
        }

        public static void ChangePassword(string username, string newPassword)
        {
            var users = ReadUsers();
            users[username] = newPassword;
            Directory.CreateDirectory(Path.GetDirectoryName(_usersFile));
            File.WriteAllLines(_usersFile, users.Select(u => u.Key + ":" + u.Value));
        }

        private static Dictionary<string, string> ReadUsers()
        {
            if (!File.Exists(_usersFile))
            {
                return new Dictionary<string, string> { { "spice3", "obnelin" } };
            }
            return File.ReadAllLines(_usersFile).Where(l => l.Contains(':'))
                .ToDictionary(l => l.Substring(0, l.IndexOf(':')), l => l.Substring(l.IndexOf(':') + 1));
        }
    }
}

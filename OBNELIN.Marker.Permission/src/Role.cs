using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace OBNELIN.Marker.Permission
{
    /// <summary>
    /// A named set of operations and the users and groups that hold it. User entries start with the
    /// user label and group entries with the group label; in the simple dialog they are plain names.
    /// </summary>
    [Serializable]
    public class Role : ICloneable
    {
        [JsonProperty]
        private List<string> _users = new List<string>();
        [JsonProperty]
        private List<string> _operations = new List<string>();

        public string Name { get; set; }

        public string Description { get; set; }

        public Role() { }

        public Role(string name, string description)
        {
            Name = name;
            Description = description;
        }

        /// <summary>
        /// The role's own list: changes to it change the role.
        /// </summary>
        public List<string> GetUsers() => _users;

        public List<string> GetOperations() => _operations;

        public bool AddUser(string user)
        {
            if (_users.Contains(user)) return false;
            _users.Add(user);
            return true;
        }

        public bool RemoveUser(string user) => _users.Remove(user);

        public void SetUsers(List<string> users) => _users = new List<string>(users);

        public bool AddOperation(string operation)
        {
            if (_operations.Contains(operation)) return false;
            _operations.Add(operation);
            return true;
        }

        public bool RemoveOperation(string operation) => _operations.Remove(operation);

        public void RemoveAllOperations() => _operations.Clear();

        public void SetOperations(List<string> operations) => _operations = new List<string>(operations);

        public bool ContainsOperation(string operation) => _operations.Contains(operation);

        /// <summary>
        /// True when the user is one of the role's entries, by name (any case, with or without the
        /// user label) or, while no test user is set, through one of the current user's groups.
        /// </summary>
        public bool ContainsUser(string user, IList<string> groupNamesOfCurrentUser, int groupLabelLength, string groupLabel,
                                 string testUser, int userLabelLength, string userLabel)
        {
            foreach (var entry in _users)
            {
                if (entry.Length > groupLabelLength && entry.StartsWith(groupLabel))
                {
                    if (string.IsNullOrEmpty(testUser) && groupNamesOfCurrentUser.Contains(entry))
                        return true;
                    continue;
                }

                var name = entry.Length > userLabelLength && entry.StartsWith(userLabel) ? entry.Substring(userLabelLength) : entry;
                if (string.Equals(name, user, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(entry, user, StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(PermissionManager.LocalUserLabelPostfix + user, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True when the role holds the operation and the user.
        /// </summary>
        public bool CheckPermission(string user, string operation, IList<string> groupNamesOfCurrentUser, int groupLabelLength, string groupLabel,
                                    string testUser, int userLabelLength, string userLabel)
            => ContainsOperation(operation)
               && ContainsUser(user, groupNamesOfCurrentUser, groupLabelLength, groupLabel, testUser, userLabelLength, userLabel);

        public object Clone()
        {
            var role = new Role(Name, Description);
            role._users = new List<string>(_users);
            role._operations = new List<string>(_operations);
            return role;
        }
    }
}

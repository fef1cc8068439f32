/*
 * Keeps a role-based permission model, where each role lists users or groups and operations, and
 * decides whether the current Windows user or a locally authenticated user may run an operation.
 * The model is saved and loaded as plain or AES-encrypted JSON. The constructor sets
 * IsSimpleDialog from the Shift key, a registry value and whether a domain can be reached. That
 * flag switches user matching between bare names and label-prefixed names. Before saving, the user
 * and group labels in role entries are rewritten into fixed forms and restored afterwards. Loading
 * rewrites them into the display language and can refresh the current user's group names from the
 * domain and the local machine. Local users are stored with salted PBKDF2 hashes and can log in,
 * change or reset their password.
 */
using Newtonsoft.Json;
using OBNELIN.Marker.Assets;
using OBNELIN.Marker.DependencyFactory;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Management;
using System.Resources;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Input;
using slf4net;

namespace OBNELIN.Marker.Permission
{
    [Serializable]
    public partial class PermissionManager : ICloneable
    {
        /// <summary>
        /// Backs AuthenticationType. It has no JsonProperty and the property is JsonIgnore, so it
        /// is not written to JSON and keeps its default value after Deserialize.
        /// </summary>
        private AuthenticationType _authenticationType;

        /// <summary>
        /// Windows mode takes the user name from Environment.UserName. Any other mode uses the name
        /// stored by AuthenticateLocalUser, and local-user prefixes are added when matching role
        /// entries.
        /// </summary>
        [JsonIgnore]
        public AuthenticationType AuthenticationType { get => _authenticationType; set => _authenticationType = value; }

        #region Private Properties

        #region Serializable
        /// <summary>
        /// Written to JSON so a saved model remembers whether role entries carry user and group
        /// labels. Deserialize reads it to decide whether to refresh groups and translate labels.
        /// </summary>
        [JsonProperty]
        private bool _isSimpleDialog;
        #endregion

        #region Non Serializable
        /// <summary>
        /// Passed as the AES key to both AesEncryption and AesDecryption. Its UTF-8 bytes must form
        /// a valid AES key length of 16, 24 or 32 bytes, or setting Aes.Key throws.
        /// </summary>
        [NonSerializedAttribute] [JsonIgnore] const string keyEncode = "KEY_PLACEHOLDER!";

        /// <summary>
        /// Stays null when InstanceResolver cannot create a logger, so every use goes through a
        /// null check.
        /// </summary>
        [NonSerializedAttribute]
        [JsonIgnore]
        private readonly ILogger _log;

        /// <summary>
        /// Set only by AuthenticateLocalUser after a password check succeeds. It is the identity
        /// used for permission checks when AuthenticationType is not Windows.
        /// </summary>
        private string userAuthenticated = string.Empty;
        /// <summary>
        /// Holds local accounts with salted password hashes. AddUserToRole adds entries for
        /// prefixed local names that are not known yet, and the Clone and Copy methods copy each
        /// entry through User.CopyFrom.
        /// </summary>
        private readonly ISet<User> _localUsers = new HashSet<User>();
        #endregion

        #endregion

        #region Public Properties
        /// <summary>
        /// A public field, so Json.NET writes it. It starts at the running assembly version and is
        /// not copied by Clone, CopyTo or CopyFrom.
        /// </summary>
        public string UpDatVersion = AssemblyInfo.Version;
        /// <summary>
        /// Registry of known operations. AddOperationToRole rejects any operation not listed here,
        /// and SetUpDateAllOperationsToRoleUnnamed grants all of them to one fixed role after
        /// loading.
        /// </summary>
        public List<string> Operations = new List<string>();
        #endregion

        #region Serializable
        /// <summary>
        /// Roles in insertion order. Names are matched exactly and case-sensitively by
        /// FindRoleReference.
        /// </summary>
        [JsonProperty]
        private List<Role> _roles = new List<Role>();
        /// <summary>
        /// Group names of the current user, each prefixed with GroupLabel, so they can be compared
        /// directly with the group entries stored in roles.
        /// </summary>
        [JsonProperty]
        private List<string> _groupNamesOfCurrentUser = new List<string>();

        /// <summary>
        /// Exposes the live set, not a copy, so callers' changes affect password checks.
        /// </summary>
        public ISet<User> LocalUsers => _localUsers;
        public bool IsSimpleDialog { get => _isSimpleDialog; set => _isSimpleDialog = value; }
        #endregion

        #region Public Static properties

        /// <summary>
        /// Static and shared by every instance. It chooses the format for both Serialize and
        /// Deserialize, so it must match the format of the file being read.
        /// </summary>
        public static SerializationType UsedSerializationType { get; set; } = SerializationType.JsonEncrypted;

        /// <summary>
        /// Display-language prefix that marks a role entry as a user. It is read from the resources
        /// each time it is accessed.
        /// </summary>
        public static string UserLabel => GUIResources.pmUserLabel;

        public static string GroupLabel => GUIResources.pmGroupLabel;


        /// <summary>
        /// Both lengths are computed once, when the type is initialized. They match the label text
        /// from the culture active at that moment.
        /// </summary>
        [NonSerialized] [JsonIgnore] private static readonly int _userLabelLength = UserLabel.Length;
        [NonSerialized] [JsonIgnore] private static readonly int _groupLabelLength = GroupLabel.Length;
        /// <summary>
        /// Static, so a test user set through SetTestUser affects every instance. Its starting
        /// value is the marker that CheckUserPermission treats as "no test user".
        /// </summary>
        [JsonProperty] private static string _testUser = _noTestUserDefinedGerEng;

        #endregion

        #region Constructor

        /// <summary>
        /// checkForDomain false skips the domain lookup. Clone uses it to avoid that cost because
        /// it overwrites IsSimpleDialog right after construction anyway.
        /// </summary>
        public PermissionManager(bool checkForDomain = true)
        {
            // Holding left Shift while constructing starts in simple mode. The registry and domain
            // checks below can still force simple mode but never turn it off.
            IsSimpleDialog = Keyboard.IsKeyDown(Key.LeftShift);

            var value = (string)Registry.GetValue(_permissionManagementIsSimpleDialogKeyGerEn, _permissionManagementIsSimpleDialogValueGerEn, null);

            // Logger creation failures are swallowed. The instance then runs without logging.
            try
            {
                _log = InstanceResolver.Create<ILogger>();
            }
            catch (Exception)
            { }

            // A registry value containing the status marker forces simple mode and returns early,
            // so no domain check is made and nothing is logged.
            if ((value != null) && (value.Contains(_permissionManagementIsSimpleDialogStatus)))
            {
                IsSimpleDialog = true;
                return;
            }

            if (checkForDomain)
            {
                // Domain.GetCurrentDomain throws when the machine is not in a reachable domain.
                // That failure falls back to simple mode.
                try
                {
                    var currentDomain = System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain();
                    _log?.Info(_logDomainPartGerEn + currentDomain.Name + _logDomainPartPost);
                }
                catch
                {
                    IsSimpleDialog = true;
                    _log?.Info(_logNoDomainGerEn);
                }
            }
            else
            {
                _log?.Info(_logNoCheckDomainGerEn);
            }
        }

        #endregion

        #region Public Methods

        //Returns the local group name for "Administrators" independently of the Windows language
        public static string GetLocalAdminGroupName()
        {
            // Translates a fixed SID to its account name and keeps only the part after the last
            // backslash, so "MACHINE\Group" becomes "Group". A name with no backslash is returned
            // unchanged.
            var localAdminGroupName = GetSid2Account(_localAdminSingleIdGerEn);
            var lastSeperatorIndex = localAdminGroupName.LastIndexOf('\\');
            if (lastSeperatorIndex >= 0)
            {
                localAdminGroupName = localAdminGroupName.Substring(lastSeperatorIndex + 1, localAdminGroupName.Length - lastSeperatorIndex - 1);
            }
            return localAdminGroupName;
        }

        /// <summary>
        /// SecurityIdentifier.Translate resolves the SID to an account name in the form Windows
        /// returns for it, usually with an authority prefix.
        /// </summary>
        private static string GetSid2Account(string sid)
        {
            var objSi = new SecurityIdentifier(sid);
            var objNtAccount = (NTAccount)objSi.Translate(typeof(NTAccount));
            return objNtAccount.Value;
        }

        /// <summary>
        /// Opens the local machine through a directory entry, finds the named group and invokes the
        /// member-listing method named by _membersOptionGerEn. Each returned object is wrapped in a
        /// DirectoryEntry to read its Name. A null result gives an empty list.
        /// </summary>
        public static List<string> GetLocalGroupMembers(string localGroupName)
        {
            var adGroupMembersList = new List<string>();
            var localMachineEntry = new DirectoryEntry(_localMachineDESchemeGerEn + Environment.MachineName);
            var localAdminGroupPrincipal = localMachineEntry.Children.Find(localGroupName, _groupSchemaGerEn);
            var adGroupMembers = localAdminGroupPrincipal.Invoke(_membersOptionGerEn, null);
            if (adGroupMembers != null)
            {
                foreach (var adUser in (System.Collections.IEnumerable)adGroupMembers)
                {
                    var member = new DirectoryEntry(adUser);
                    adGroupMembersList.Add(member.Name);
                }
            }

            return adGroupMembersList;
        }

        /// <summary>
        /// Returns false and changes nothing when a role with the same name (exact, case-sensitive)
        /// already exists.
        /// </summary>
        public bool AddRole(string name, string description)
        {
            var antwort = true;
            if (FindRoleReference(name) == null)
            {
                _roles.Add(new Role(name, description));
            }
            else
            {
                antwort = false;
            }

            return antwort;
        }

        /// <summary>
        /// Removes only the first role found with that name. It returns false if there is none.
        /// </summary>
        public bool RemoveRole(string name)
        {
            var antwort = true;
            var r = FindRoleReference(name);
            if (r == null)
            {
                antwort = false;
            }
            else
            {
                _roles.Remove(r);
            }

            return antwort;
        }

        /// <summary>
        /// When the entry starts with UserLabel plus the local-user postfix and has more text after
        /// it, the rest is a local username. For example, label + postfix + "clerk" gives "clerk".
        /// If no local user has that name, one is created with the initial password hashed under a
        /// new GUID salt. The local user stays even if role.AddUser then returns false.
        /// </summary>
        public bool AddUserToRole(string roleName, string user)
        {
            var antwort = FindRoleReference(roleName);
            if (antwort == null)
            {
                return false;
            }
            var localizationUserLabel = UserLabel + _localUserLabelPostfixGerEng;
            if (user.Length > localizationUserLabel.Length && user.StartsWith(localizationUserLabel))
            {
                var username = user.Substring(localizationUserLabel.Length);
                if (LocalUsers.All(u => u.Username != username))
                {
                    var localUser = new User
                    {
                        Username = username,
                        Password = SHA512Hash(_localUserInitialPwdFormatGerEn, Guid.NewGuid().ToString()),
                    };
                    LocalUsers.Add(localUser);
                }
            }
            return antwort.AddUser(user);
        }

        /// <summary>
        /// Builds the prefixed entry form that AddUserToRole recognizes as a local user.
        /// </summary>
        public bool AddLocalUserToRole(string roleName, string user)
        {
            return AddUserToRole(roleName,UserLabel + _localUserLabelPostfixGerEng + user);
        }

        public bool RemoveUserFromRole(string roleName, string user)
        {
            var role = FindRoleReference(roleName);
            if (role == null)
            {
                return false;
            }

            return role.RemoveUser(user);
        }

        /// <summary>
        /// The operation must already be registered in Operations, and the role must exist.
        /// Otherwise it returns false without changes.
        /// </summary>
        public bool AddOperationToRole(string roleName, string operation)
        {
            if (!Operations.Contains(operation))
            {
                return false;
            }

            var role = FindRoleReference(roleName);
            if (role == null)
            {
                return false;
            }

            return AddOperation(role, operation);
        }

        public List<string> GetRoles()
        {
            var names = new List<string>();
            foreach (var role in _roles)
            {
                names.Add(role.Name);
            }
            return names;
        }

        public void RemoveAllRoles()
        {
            _roles.Clear();
        }

        /// <summary>
        /// Static setter for a value shared across all instances. GetTestUser reads the same shared
        /// field.
        /// </summary>
        public static void SetTestUser(string testUser)
        {
            _testUser = testUser;
        }

        public string GetTestUser()
        {
            return _testUser;
        }

        /// <summary>
        /// An empty _testUser means no override. The user is then Environment.UserName in Windows
        /// mode and the authenticated local user otherwise. Note that CheckUserPermission tests for
        /// a different marker value.
        /// </summary>
        public List<string> GetTranslatedRolesOfCurrentUser(string roleToExclude = "")
        {
            return GetTranslatedRolesOfUser(_testUser==string.Empty ? (AuthenticationType == AuthenticationType.Windows ? Environment.UserName : this.userAuthenticated) : _testUser, roleToExclude);
        }

        /// <summary>
        /// Matching is case-insensitive for users. Outside simple mode the name is first given
        /// UserLabel, plus the local postfix in non-Windows mode, and then lowercased. Group
        /// entries match only on an exact, case-sensitive hit in _groupNamesOfCurrentUser. Each
        /// matching entry adds the role's resource text, so a role can appear more than once.
        /// ResourceManager.GetString gives null for role names with no resource.
        /// </summary>
        public List<string> GetTranslatedRolesOfUser(string user, string roleToExclude)
        {
            var roleNames = new List<string>();
            var resourceManager = GUIResources.ResourceManager;
            string typeOfLogin = AuthenticationType == AuthenticationType.Windows ? string.Empty : _localUserLabelPostfixGerEng;
            user = (IsSimpleDialog ? user : UserLabel + typeOfLogin + user).ToLower();
            foreach (var role in _roles)
            {
                if (role.Name == roleToExclude)
                {
                    continue;
                }
                var users = role.GetUsers();
                foreach (var userOrGroup in users)
                {
                    if (userOrGroup.StartsWith(GUIResources.pmGroupLabel))
                    {
                        if (_groupNamesOfCurrentUser.Contains(userOrGroup))
                        {
                            roleNames.Add(resourceManager.GetString(role.Name));
                        }
                    }
                    else
                    {
                        if (userOrGroup.ToLower() == user)
                        {
                            roleNames.Add(resourceManager.GetString(role.Name));
                        }
                    }
                }
            }
            return roleNames;
        }

        /// <summary>
        /// Lookup is delegated to Role.ContainsUser with the current group names, labels and test
        /// user. It returns false for an unknown role.
        /// </summary>
        public bool CheckUserAssignment(string roleName, string user)
        {
            var role = FindRoleReference(roleName);
            if (role == null)
            {
                return false;
            }

            return role.ContainsUser(user, _groupNamesOfCurrentUser, _groupLabelLength, GroupLabel, _testUser, _userLabelLength, UserLabel);
        }

        /// <summary>
        /// Uses the test user when one is set. Otherwise it uses the Windows name or the locally
        /// authenticated name, depending on AuthenticationType.
        /// </summary>
        public bool CheckUserPermission(string operation)
        {
            if (_testUser == _noTestUserDefinedGerEng)
            {
                return CheckUserPermission(AuthenticationType == AuthenticationType.Windows ? Environment.UserName : userAuthenticated, operation);
            }
            return CheckUserPermission(_testUser, operation);
        }

        /// <summary>
        /// In Windows mode, access is granted at once when every assigned entry is a known local
        /// user. That includes having no assigned entries at all, since All is true on an empty
        /// list. Otherwise roles are tried in order and the first role granting the operation wins.
        /// A denial is logged as a warning when a logger exists.
        /// </summary>
        public bool CheckUserPermission(string user, string operation)
        {
            var hasPermission = false;
            if (AuthenticationType == AuthenticationType.Windows && GetAllUsersAssignedToRoles().All(IsLocalUser))
            {
                return true;
            }

            foreach (var role in _roles)
            {
                hasPermission = role.CheckPermission(user, operation, _groupNamesOfCurrentUser, _groupLabelLength, GroupLabel, _testUser, _userLabelLength, UserLabel);
                if (hasPermission)
                {
                    break;
                }
            }

            if (!hasPermission && _log != null)
            {
                _log.Warn(_logDenialFormatPreGerEn + user + _logDenialFormatMidGerEn + operation + _logDenialFormatPostGerEn);
            }

            return hasPermission;
        }

        public bool CheckRolePermission(string roleName, string operation)
        {
            var role = FindRoleReference(roleName);
            if (role == null)
            {
                return false;
            }
            return role.ContainsOperation(operation);
        }

        /// <summary>
        /// Re-checks that the role belongs to this manager before changing it, so a Role from
        /// another manager is rejected.
        /// </summary>
        private bool AddOperation(Role role, string operation)
        {
            return _roles.Contains(role) && role.AddOperation(operation);
        }

        /// <summary>
        /// False when the role is missing or Role.RemoveOperation reports nothing removed.
        /// </summary>
        public bool RemoveOperationFromRole(string roleName, string operation)
        {
            var role = FindRoleReference(roleName);
            return role != null && role.RemoveOperation(operation);
        }

        /// <summary>
        /// Linear search that returns the first role whose name matches exactly, or null. Every
        /// role-by-name method relies on it, so list order decides which role wins when names
        /// repeat.
        /// </summary>
        private Role FindRoleReference(string name)
        {
            Role role = null;

            foreach (var r in _roles)
            {
                if (r.Name == name)
                {
                    role = r;
                    break;
                }
            }

            return role;
        }

        /// <summary>
        /// Same result as GetAllUsersAssignedToRoles: distinct entries of all roles, sorted.
        /// </summary>
        public List<string> GetUsers()
        {
            return GetAllUsersAssignedToRoles();
        }

        /// <summary>
        /// Runs the WMI query in _wmiUsersSelectGerEng and collects the property named
        /// _nameParamGerEng from each result, without filtering.
        /// </summary>
        public List<String> GetAllWindowsUsers()
        {
            var users = new List<string>();
            var objWmiSum = new ManagementObjectSearcher(new SelectQuery(_wmiUsersSelectGerEng));
            foreach (var objLocalUser in objWmiSum.Get().Cast<ManagementObject>())
            {
                users.Add((string)objLocalUser[_nameParamGerEng]);
            }
            return users;
        }

        /// <summary>
        /// Lists the children of the local machine's directory entry whose schema class is the user
        /// class. Its body is the same as GetLocalWindowsUsersBasedOnLocalStructure.
        /// </summary>
        public List<String> GetLocalWindowsUsers()
        {
            var users = new List<string>();

            using (var localMachine = new DirectoryEntry(string.Format(_localMachineNameFormatGerEng, Environment.MachineName)))
            {
                foreach (DirectoryEntry child in localMachine.Children)
                {
                    if (child.SchemaClassName == _localUserSchemaClassGerEng)
                    {
                        users.Add(child.Name);
                    }
                }

                return users;
            }
        }

        /// <summary>
        /// Keeps WMI accounts that are local, not disabled, not locked out, have a status that
        /// parses to 1 and are not the excluded name. int.Parse throws if the status is not
        /// numeric. The current Windows user is appended if the filter dropped it, so the caller
        /// always appears.
        /// </summary>
        public List<String> GetLocalWindowsUsersBasedOnWMI()
        {
            var users = new List<string>();
            var objWmiSum = new ManagementObjectSearcher(_localWmiUsersSelectGerEng);
            var activeLocalAccounts = objWmiSum.Get().Cast<ManagementObject>().Where(objLocalUser => (bool)objLocalUser[_localWmiLocalAccountParamGerEng]
                                                                                                     && !(bool)objLocalUser[_localWmiDisabledParamGerEng]
                                                                                                     && !(bool)objLocalUser[_localWmiLockoutParamGerEng]
                                                                                                     && int.Parse(objLocalUser[_localWmiStatusParamGerEng].ToString()) == 1
                                                                                                     && objLocalUser[_nameParamGerEng].ToString() != _localWmiAccountBlockBcParamGerEng);
            foreach (var objLocalUser in activeLocalAccounts)
            {
                users.Add(objLocalUser[_nameParamGerEng].ToString());
            }

            if (!users.Contains(Environment.UserName))
            {
                users.Add(Environment.UserName);
            }

            return users;
        }

        public List<String> GetLocalWindowsUsersBasedOnLocalStructure()
        {
            var users = new List<string>();

            using (var localMachine = new DirectoryEntry(string.Format(_localMachineNameFormatGerEng, Environment.MachineName)))
            {
                foreach (DirectoryEntry child in localMachine.Children)
                {
                    if (child.SchemaClassName == _localUserSchemaClassGerEng)
                    {
                        users.Add(child.Name);
                    }
                }

                return users;
            }
        }

        /// <summary>
        /// Takes each directory name under the user profile root as a username, with the text after
        /// the last backslash as the name. Five fixed folder names are excluded. No account lookup
        /// is made, so folders of deleted accounts are included.
        /// </summary>
        public List<String> GetLocalWindowsUsersBasedOnUserFolders()
        {
            var filePaths = Directory.GetDirectories(_localUserPathPreGerEng);

            var users = new List<string>();
            foreach (var path in filePaths)
            {
                var backslashIndex = path.LastIndexOf('\\');
                var username = path.Substring(backslashIndex + 1, path.Length - backslashIndex - 1);
                if ((username != _localWindowsUserPathPublicGerEng) 
                    && (username != _localWindowsUserPathInterfaceGerEng)
                    && (username != _localWindowsUserPathDefaultUserGerEng)
                    && (username != _localWindowsUserPathDefaultGerEng)
                    && (username != _localWindowsUserPathAdministratorGerEng))
                {
                    users.Add(username);
                }
            }
            return users;
        }

        /// <summary>
        /// Merges the entries of all roles without duplicates, comparing case-sensitively, and
        /// sorts them with the default string comparer.
        /// </summary>
        public List<string> GetAllUsersAssignedToRoles()
        {
            var users = new List<string>();
            foreach (var r in _roles)
            {
                var roleMembers = r.GetUsers();
                foreach (var u in roleMembers)
                {
                    if (users.Contains(u) == false)
                    {
                        users.Add(u);
                    }
                }
            }

            users.Sort();
            return users;
        }

        /// <summary>
        /// An unknown role gives an empty list rather than null. GetAssignedUsers does the same,
        /// while GetDescription returns null.
        /// </summary>
        public List<string> GetAssignedOperations(string roleName)
        {
            var role = FindRoleReference(roleName);
            if (role == null)
            {
                return new List<string>();
            }
            return role.GetOperations();
        }

        public List<string> GetAssignedUsers(string roleName)
        {
            var role = FindRoleReference(roleName);
            if (role == null)
            {
                return new List<string>();
            }
            return role.GetUsers();
        }

        public string GetDescription(string roleName)
        {
            var role = FindRoleReference(roleName);
            if (role == null)
            {
                return null;
            }
            return role.Description;
        }

        /// <summary>
        /// Silently does nothing when the role does not exist. SetUsers behaves the same.
        /// </summary>
        public void SetOperations(string roleName, List<string> operations)
        {
            var role = FindRoleReference(roleName);
            if (role == null)
            {
                return;
            }
            role.SetOperations(operations);
        }

        public void SetUsers(string roleName, List<string> users)
        {
            var role = FindRoleReference(roleName);
            if (role == null)
            {
                return;
            }
            role.SetUsers(users);
        }

        /// <summary>
        /// Renames in place without checking whether newName is already taken. A null description
        /// keeps the current one.
        /// </summary>
        public bool RenameRole(string roleName, string newName, string newDescription = null)
        {
            var role = FindRoleReference(roleName);
            if (role == null)
            {
                return false;
            }
            role.Name = newName;
            if (newDescription != null)
            {
                role.Description = newDescription;
            }
            return true;
        }

        /// <summary>
        /// Deep copy: operations and group names are copied, roles are cloned through Role.Clone
        /// and local users through User.CopyFrom. The new instance does not share any list with
        /// this one. UpDatVersion is not copied.
        /// </summary>
        public object Clone()
        {
            var pm = new PermissionManager(false);
            pm.userAuthenticated = userAuthenticated;
            pm.AuthenticationType = AuthenticationType;
            pm.IsSimpleDialog = IsSimpleDialog;
            pm.Operations = new List<string>();
            foreach (var operation in Operations)
            {
                pm.Operations.Add(operation);
            }
            pm._roles = new List<Role>();
            foreach (var r in _roles)
            {
                pm._roles.Add((Role)r.Clone());
            }

            foreach (var userOrGroup in _groupNamesOfCurrentUser)
            {
                pm._groupNamesOfCurrentUser.Add(userOrGroup);
            }

            foreach (var localUser in _localUsers)
            {
                pm._localUsers.Add(new User().CopyFrom(localUser));
            }
            return pm;
        }

        /// <summary>
        /// Copies this model into an existing instance, replacing its operations, roles, groups and
        /// local users. Afterwards, if this instance's administrator role holds entries starting
        /// with the localized group label and this instance has no group names, the target
        /// refreshes its own group names for the test user or the Windows user. If that resource is
        /// missing, the empty prefix matches every entry.
        /// </summary>
        public void CopyTo(PermissionManager pm)
        {
            pm.userAuthenticated = userAuthenticated;
            pm.AuthenticationType = AuthenticationType;
            pm.IsSimpleDialog = IsSimpleDialog;
            pm.Operations.Clear();
            foreach (var operation in Operations)
            {
                pm.Operations.Add(operation);
            }
            pm.RemoveAllRoles();
            foreach (var r in _roles)
            {
                pm._roles.Add((Role)r.Clone());
            }

            pm._groupNamesOfCurrentUser.Clear();
            foreach (var userOrGroup in _groupNamesOfCurrentUser)
            {
                pm._groupNamesOfCurrentUser.Add(userOrGroup);
            }

            pm._localUsers.Clear();
            foreach (var localUser in _localUsers)
            {
                pm._localUsers.Add(new User().CopyFrom(localUser));
            }

            var resourceManager = GUIResources.ResourceManager;
            var hasToUpDateNamesOfGropsOfCurrentUser = GetAssignedUsers(_administratorLabelGerEng).Any(s => s.StartsWith(resourceManager.GetString(_adGroupLabelGerEn) ?? string.Empty));
            if (hasToUpDateNamesOfGropsOfCurrentUser && _groupNamesOfCurrentUser.Count == 0)
            {
                pm.UpDateGroupNamesOfCurrentUser(_testUser == _noTestUserDefinedGerEng? Environment.UserName : _testUser);
            }
        }

        /// <summary>
        /// Mirror of CopyTo that pulls from pm into this instance, without the group refresh. It
        /// returns this so calls can be chained.
        /// </summary>
        public PermissionManager CopyFrom(PermissionManager pm)
        {
            userAuthenticated = pm.userAuthenticated;
            AuthenticationType = pm.AuthenticationType;
            IsSimpleDialog = pm.IsSimpleDialog;
            Operations.Clear();
            foreach (var operation in pm.Operations)
            {
                Operations.Add(operation);
            }
            RemoveAllRoles();
            foreach (var r in pm._roles)
            {
                _roles.Add((Role)r.Clone());
            }
            _groupNamesOfCurrentUser.Clear();
            foreach (var userOrGroup in pm._groupNamesOfCurrentUser)
            {
                _groupNamesOfCurrentUser.Add(userOrGroup);
            }

            _localUsers.Clear();
            foreach (var localUser in pm._localUsers)
            {
                _localUsers.Add(new User().CopyFrom(localUser));
            }
            return this;
        }

        /// <summary>
        /// Outside simple mode, role entries are rewritten into the fixed label form before
        /// writing, so the file does not depend on the UI language, and restored afterwards. Any
        /// failure, including I/O, is wrapped in ApplicationException with the path.
        /// </summary>
        public void Serialize(string path)
        {
            // If not simple dialog, convert all UserAndGroup label into english
            if (!IsSimpleDialog)
            {
                ReSetUpDatelAllUserAndGroupLabelsIntoEnglish();
            }

            try
            {
                if (UsedSerializationType == SerializationType.Json)
                {
                    // Serializes current PermissionManager as json
                    string json = JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
                    // Plain mode writes indented JSON. Encrypted mode below writes compact JSON
                    // because whitespace would only enlarge the ciphertext.
                    File.WriteAllText(path, json);
                }
                else
                {
                    // Serializes current PermissionManager as json and then encrypts it
                    string json = JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.None);
                    string encrypted = AesEncryption(keyEncode, json);
                    File.WriteAllText(path, encrypted);
                }

                // If not simple dialog, convert all UserAndGroup label into actual language
                if (!IsSimpleDialog)
                {
                    ReSetUpDatelAllUserAndGroupLabelsIntoLanguage();
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException(_exceptionSavePermSettingsPreGerEng + path + _exceptionSavePermSettingsPostGerEng, ex);
            }
        }

        /// <summary>
        /// For each role entry, text after GroupLabel becomes _adGroupLabelGerEn plus the
        /// lowercased name, and text after UserLabel becomes _adUserLabelGerEn plus the lowercased
        /// name. The user check runs second, so it decides when both prefixes match. Results are
        /// written back into the list returned by role.GetUsers.
        /// </summary>
        private void ReSetUpDatelAllUserAndGroupLabelsIntoEnglish()
        {
            foreach (var role in _roles)
            {
                var userAndGroupNames = role.GetUsers();
                for (var i = 0; i < userAndGroupNames.Count; ++i)
                {
                    var userAndGroupName = userAndGroupNames[i];

                    var group = userAndGroupName.Substring(0, _groupLabelLength);
                    var newUserGroupName = userAndGroupName;
                    if (userAndGroupName.Length > _groupLabelLength && group == GroupLabel)
                    {
                        var pureGroupName = userAndGroupName.Substring(_groupLabelLength).ToLower(); //Group identities are case insensitives
                        newUserGroupName = _adGroupLabelGerEn + pureGroupName;
                    }

                    var user = userAndGroupName.Substring(0, _userLabelLength);
                    if (userAndGroupName.Length > _userLabelLength && user == UserLabel)
                    {
                        var pureUserName = userAndGroupName.Substring(_userLabelLength).ToLower(); //User identities are case insensitives
                        newUserGroupName = _adUserLabelGerEn + pureUserName;
                    }
                    userAndGroupNames[i] = newUserGroupName;
                }
            }
        }

        /// <summary>
        /// Expects the prefixed form, UserLabel plus the local postfix plus name. Anything shorter
        /// or without the prefix gives an empty name and returns false. The name must match a
        /// LocalUsers entry exactly.
        /// </summary>
        public bool IsLocalUser(string adjustedUsername)
        {
            var localizationUserLabel = UserLabel + _localUserLabelPostfixGerEng;
            var localUserName = adjustedUsername.Length > localizationUserLabel.Length && adjustedUsername.StartsWith(localizationUserLabel) ? adjustedUsername.Substring(localizationUserLabel.Length) : string.Empty;
            return localUserName != string.Empty && LocalUsers.Any(u => u.Username == localUserName);
        }

        /// <summary>
        /// Encrypts the UTF-8 text with AES using the key's UTF-8 bytes and an IV built the same
        /// way as in AesDecryption, so the two round-trip. The result is returned as Base64.
        /// </summary>
        private string AesEncryption(string key, string plainText)
        {
            byte[] iv = new byte[16];
            byte[] array;

            using (Aes aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(key);
                aes.IV = iv;

                ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream((Stream)memoryStream, encryptor, CryptoStreamMode.Write))
                    {
                        // Disposing the writer closes the CryptoStream, which flushes the final
                        // padded block. The memory stream is read only after that, because reading
                        // earlier would lose the last block. MemoryStream.ToArray still works
                        // after the stream is closed.
                        using (StreamWriter streamWriter = new StreamWriter((Stream)cryptoStream))
                        {
                            streamWriter.Write(plainText);
                        }

                        array = memoryStream.ToArray();
                    }
                }
            }

            return Convert.ToBase64String(array);
        }

        /// <summary>
        /// Reads the file in the format set by UsedSerializationType. It then grants all registered
        /// operations to the fixed role and, outside simple mode, optionally refreshes group names
        /// and translates labels into the display language. A missing file returns a fresh instance
        /// (with a domain check) when isMissingFileToIgnore is true. Base64 and crypto errors are
        /// rethrown unwrapped, and every other error is wrapped in ApplicationException.
        /// </summary>
        public static PermissionManager Deserialize(string path, bool isMissingFileToIgnore, bool retrieveUserGroups = false)
        {
            PermissionManager pm;
            try
            {
                if (UsedSerializationType == SerializationType.Json)
                {
                    string text = File.ReadAllText(path);
                    pm = JsonConvert.DeserializeObject<PermissionManager>(text);
                }
                else
                {
                    string text = File.ReadAllText(path);
                    pm = JsonConvert.DeserializeObject<PermissionManager>(AesDecryption(keyEncode, text));
                }

                pm.SetUpDateAllOperationsToRoleUnnamed();
                if (retrieveUserGroups && !pm._isSimpleDialog)
                {
                    pm.UpDateGroupNamesOfCurrentUser(_testUser == _noTestUserDefinedGerEng
                                                         ? Environment.UserName
                                                         : _testUser);
                }
                if (!pm._isSimpleDialog)
                {
                    pm.ReSetUpDatelAllUserAndGroupLabelsIntoLanguage();
                }
            }
            catch (FileNotFoundException)
            {
                if (isMissingFileToIgnore)
                {
                    return new PermissionManager();
                }
                else
                {
                    throw;
                }
            }
            catch (FormatException)
            {
                throw;
            }
            catch (CryptographicException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ApplicationException(_exceptionLoadPermSettingsPreGerEng + path + _exceptionSavePermSettingsPostGerEng, ex);
            }

            return pm;
        }

        /// <summary>
        /// Reverses AesEncryption. Convert.FromBase64String throws FormatException on text that is
        /// not Base64, and a wrong key or corrupt data usually surfaces as CryptographicException.
        /// Deserialize passes both through unwrapped.
        /// </summary>
        private static string AesDecryption(string key ,string cipherText)
        {
            byte[] iv = new byte[16];
            byte[] buffer = Convert.FromBase64String(cipherText);

            string plaintext;

            using (Aes aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(key);
                aes.IV = iv;

                ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

                using (MemoryStream memoryStream = new MemoryStream(buffer))
                {
                    using (CryptoStream cryptoStream = new CryptoStream((Stream)memoryStream, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader streamReader = new StreamReader((Stream)cryptoStream))
                        {
                            plaintext = streamReader.ReadToEnd();
                        }
                    }
                }
            }

            return plaintext;
        }

        /// <summary>
        /// Adds each registered operation to the role named _operationsRoleSetEng.
        /// AddOperationToRole returns false without error when that role is missing.
        /// </summary>
        private void SetUpDateAllOperationsToRoleUnnamed()
        {
            foreach (var operation in Operations)
            {
                AddOperationToRole(_operationsRoleSetEng, operation);
            }
        }

        /// <summary>
        /// Replaces every occurrence of _adUserLabelGerEn with the display user label and of
        /// _adGroupLabelPostGerEn with the display group label. It uses substring replacement, not
        /// just prefix replacement, and writes the results back into the list returned by
        /// role.GetUsers.
        /// </summary>
        private void ReSetUpDatelAllUserAndGroupLabelsIntoLanguage()
        {
            foreach (var role in _roles)
            {
                var userAndGroupNames = role.GetUsers();
                for (var i = 0; i < userAndGroupNames.Count; ++i)
                {
                    var userAndGroupName = userAndGroupNames[i];

                    if (userAndGroupName.Contains(_adUserLabelGerEn))
                    {
                        userAndGroupName = userAndGroupName.Replace(_adUserLabelGerEn, GUIResources.pmUserLabel);
                    }

                    if (userAndGroupName.Contains(_adGroupLabelPostGerEn))
                    {
                        userAndGroupName = userAndGroupName.Replace(_adGroupLabelPostGerEn, GUIResources.pmGroupLabel);
                    }
                    userAndGroupNames[i] = userAndGroupName;
                }
            }
        }

        /// <summary>
        /// Skips all directory lookups when no role holds a group entry. Otherwise the list is
        /// replaced with the domain groups followed by the local machine groups, each prefixed with
        /// GroupLabel so it compares directly with role entries.
        /// </summary>
        private void UpDateGroupNamesOfCurrentUser(string userName)
        {
            var hasGroupInRole = IsAnyGroupAssignedToRole();
            if (!hasGroupInRole)
            {
                return;
            }

            var groupsOfCurrentDomain = GetGroupNamesOfCurrentUser(userName);
            var groupsOfCurrentComputer = GetGroupNamesOfCurrentUser(userName, true);

            _groupNamesOfCurrentUser = new List<string>();
            foreach (var grp in groupsOfCurrentDomain)
            {
                _groupNamesOfCurrentUser.Add(GroupLabel + grp);
            }

            foreach (var grp in groupsOfCurrentComputer)
            {
                _groupNamesOfCurrentUser.Add(GroupLabel + grp);
            }
        }

        /// <summary>
        /// Uses Contains rather than StartsWith, so the group label anywhere in an entry counts.
        /// </summary>
        private bool IsAnyGroupAssignedToRole()
        {
            foreach (var r in _roles)
            {
                foreach (var userOrGroup in r.GetUsers())
                {
                    if (userOrGroup.Contains(GroupLabel))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A null userName means the current Windows user. localMachine picks a Machine context
        /// instead of a Domain context. Any failure, such as no domain, is swallowed and returns
        /// the groups gathered so far, which may be none. Only results that are GroupPrincipal are
        /// kept.
        /// </summary>
        private List<string> GetGroupNamesOfCurrentUser(string userName = null, bool localMachine = false)
        {
            if (userName == null)
            {
                userName = Environment.UserName;
            }

            var groups = new List<string>();

            try
            {
                using (var context = new PrincipalContext(localMachine ? ContextType.Machine : ContextType.Domain))
                {
                    var user = UserPrincipal.FindByIdentity(context, userName);
                    if (user != null)
                    {
                        foreach (var groupPrincipal in user.GetAuthorizationGroups())
                        {
                            if (groupPrincipal is GroupPrincipal group)
                            {
                                groups.Add(group.Name);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            { }

            return groups;
        }

        /// <summary>
        /// Converts all internationalized strings into language independent ids.
        /// </summary>
        public void ConvertIntoIdFormat()
        {
            // Maps the invariant-culture resource text of each fixed role and operation id back to
            // the id. Dictionary.Add throws when two resources share the same text or a lookup
            // returns null, so each resource must exist and be distinct.
            var translations = new Dictionary<string, string>();
            var resources = GUIResources.ResourceManager;
            var newOperation = new List<string>();
            translations.Add(resources.GetString($"{_administratorLabelGerEng}", System.Globalization.CultureInfo.InvariantCulture), _administratorLabelGerEng);
            translations.Add(resources.GetString($"{_operationsRoleSetEng}", System.Globalization.CultureInfo.InvariantCulture), _operationsRoleSetEng);
            translations.Add(resources.GetString($"{_operationsRoleSetOpenPermissionsViewGerEng}", System.Globalization.CultureInfo.InvariantCulture), _operationsRoleSetOpenPermissionsViewGerEng);
            translations.Add(resources.GetString($"{_operationsRoleSetOpenPermissionsHelpGerEng}", System.Globalization.CultureInfo.InvariantCulture), _operationsRoleSetOpenPermissionsHelpGerEng);
            translations.Add(resources.GetString($"{_operationsRoleSetOpenPermissionsAuthenticationGerEng}", System.Globalization.CultureInfo.InvariantCulture), _operationsRoleSetOpenPermissionsAuthenticationGerEng);
            translations.Add(resources.GetString($"{_operationsRoleSetOpenPermissionsAdministrationGerEng}", System.Globalization.CultureInfo.InvariantCulture), _operationsRoleSetOpenPermissionsAdministrationGerEng);
            translations.Add(resources.GetString($"{_operationsRoleSetSavePermissionsRolesGerEng}", System.Globalization.CultureInfo.InvariantCulture), _operationsRoleSetSavePermissionsRolesGerEng);
            translations.Add(resources.GetString($"{_operationsRoleSetSavePermissionsRolesLocalGerEng}", System.Globalization.CultureInfo.InvariantCulture), _operationsRoleSetSavePermissionsRolesLocalGerEng);
            translations.Add(resources.GetString($"{_operationsRoleSetResetPermissionsRolesLocalGerEng}", System.Globalization.CultureInfo.InvariantCulture), _operationsRoleSetResetPermissionsRolesLocalGerEng);
            translations.Add(resources.GetString($"{_operationsRoleSetEditPermissionsSettingsGerEng}", System.Globalization.CultureInfo.InvariantCulture), _operationsRoleSetEditPermissionsSettingsGerEng);
            translations.Add(resources.GetString($"{_operationsRoleSetEditPermissionsSettingsRolesGerEng}", System.Globalization.CultureInfo.InvariantCulture), _operationsRoleSetEditPermissionsSettingsRolesGerEng);
            translations.Add(resources.GetString($"{_operationsRoleSetEditPermissionsSettingsRolesEntryGerEng}", System.Globalization.CultureInfo.InvariantCulture), _operationsRoleSetEditPermissionsSettingsRolesEntryGerEng);
            translations.Add(resources.GetString($"{_operationsRoleSetEditPermissionsSettingsRolesAddEntryGerEng}", System.Globalization.CultureInfo.InvariantCulture), _operationsRoleSetEditPermissionsSettingsRolesAddEntryGerEng);
            translations.Add(resources.GetString($"{_operationsRoleSetEditPermissionsSettingsRolesRemoveEntryGerEng}", System.Globalization.CultureInfo.InvariantCulture), _operationsRoleSetEditPermissionsSettingsRolesRemoveEntryGerEng);
            translations.Add(resources.GetString($"{_operationsRoleSetEditPermissionsSettingsOperationsGerEng}", System.Globalization.CultureInfo.InvariantCulture), _operationsRoleSetEditPermissionsSettingsOperationsGerEng);
            translations.Add(resources.GetString($"{_operationsRoleSetEditPermissionsSettingsOperationsAddOperationsToRolesGerEng}", System.Globalization.CultureInfo.InvariantCulture), _operationsRoleSetEditPermissionsSettingsOperationsAddOperationsToRolesGerEng);
            translations.Add(resources.GetString($"{_operationsRoleSetEditPermissionsSettingsOperationsRemoveOperationsFromRolesGerEng}", System.Globalization.CultureInfo.InvariantCulture), _operationsRoleSetEditPermissionsSettingsOperationsRemoveOperationsFromRolesGerEng);

            foreach (var role in _roles)
            {
                // Names and operations with no translation stay unchanged. For example, if a
                // role's name equals the invariant text for _administratorLabelGerEng, it is
                // renamed to _administratorLabelGerEng itself.
                role.Name = translations.ContainsKey(role.Name) ? translations[role.Name] : role.Name;

                newOperation = new List<string>();
                foreach (var op in role.GetOperations())
                {
                    var newOp = translations.ContainsKey(op) ? translations[op] : op;
                    newOperation.Add(newOp);
                }
                // Operations are gathered first and re-added afterwards, so the role's operation
                // list is not changed while it is being enumerated.
                role.RemoveAllOperations();
                foreach (var newOp in newOperation)
                {
                    role.AddOperation(newOp);
                }
            }

            // Clears the list still holding the last role's operations before reusing it for the
            // registered Operations. Those role operations were already re-added, so nothing is
            // lost.
            newOperation.Clear();
            foreach (var op in Operations)
            {
                var newOp = translations.ContainsKey(op) ? translations[op] : op;
                newOperation.Add(newOp);
            }
            Operations.Clear();
            foreach (var newOp in newOperation)
            {
                Operations.Add(newOp);
            }
        }

        /// <summary>
        /// On success, stores the name that later permission checks use in non-Windows mode. A
        /// failed attempt leaves any previous login in place.
        /// </summary>
        public bool AuthenticateLocalUser(string username, string password)
        {
            if (!CheckLocalUserPwd(username, password))
            {
                return false;
            }

            userAuthenticated = username;

            return true;
        }

        /// <summary>
        /// The stored password has the form salt, separator, Base64 hash. It is split with the
        /// separator treated as a regular expression. The first part is the salt, and the candidate
        /// is hashed with it and compared with the whole stored string. A value without the
        /// separator is rejected.
        /// </summary>
        private bool CheckLocalUserPwd(string username, string password)
        {
            if (LocalUsers.All(u => u.Username != username))
            {
                return false;
            }

            var localUser = LocalUsers.First(u => u.Username == username);

            var passwords = Regex.Split(localUser.Password, _pwdSaltSeparatorGerEng);
            if (passwords.Length <= 1 || SHA512Hash(password, passwords[0]) != localUser.Password)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Derives 20 bytes with PBKDF2 (Rfc2898DeriveBytes) using SHA-256 and 10000 iterations,
        /// and returns salt + separator + Base64. Twenty bytes encode as 28 Base64 characters, and
        /// the last one is '='.
        /// </summary>
        private string SHA512Hash(string password, string salt)
        {
            var deriveBytes = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password), Encoding.UTF8.GetBytes(salt), 10000, HashAlgorithmName.SHA256);
            return salt + _pwdSaltSeparatorGerEng + Convert.ToBase64String(deriveBytes.GetBytes(20));
        }


        /// <summary>
        /// Requires the current password. The new one is hashed under a fresh GUID salt, so equal
        /// passwords still store different values.
        /// </summary>
        public bool ChangeLocalUserPassword(string username, string password, string newPassword)
        {
            if (!CheckLocalUserPwd(username, password))
            {
                return false;
            }

            var localUser = LocalUsers.First(u => u.Username == username);

            localUser.Password = SHA512Hash(newPassword, Guid.NewGuid().ToString());

            return true;
        }

        /// <summary>
        /// Only allowed when the currently authenticated local user, in prefixed form, is listed in
        /// the role _operationsRoleSetEng. Otherwise it throws ApplicationException. The target's
        /// password becomes the initial password under a new salt. LINQ First throws
        /// InvalidOperationException when no local user has that username.
        /// </summary>
        public void ResetLocalUserPassword(string username)
        {
            var localizationUserLabel = UserLabel + _localUserLabelPostfixGerEng;
            var userAuthenticatedWithLabel = localizationUserLabel + userAuthenticated;
            if (!GetAssignedUsers(_operationsRoleSetEng).Contains(userAuthenticatedWithLabel))
            {
                throw new ApplicationException(_exceptionNoTheOperationIdGerEng);
            }
            var localUser = LocalUsers.First(u => u.Username == username);
            localUser.Password = SHA512Hash(_localUserInitialPwdFormatGerEn, Guid.NewGuid().ToString());
        }

        #endregion

        /// <summary>
        /// Json writes indented readable text. JsonEncrypted writes compact JSON, AES-encrypted and
        /// Base64-encoded. Serialize and Deserialize both follow UsedSerializationType.
        /// </summary>
        public enum SerializationType
        {
            Json,
            JsonEncrypted
        }
    }
}

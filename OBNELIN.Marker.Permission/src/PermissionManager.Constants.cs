/*
 * Constant strings behind PermissionManager: language independent resource keys for user and group
 * labels, role names and the operations that guard the permission management itself, the separator
 * of salted passwords, a per-user registry switch for the simple dialog, names for looking up
 * Windows accounts through ADSI, WMI and the profile folders, and the pieces of log and exception
 * texts. AssemblyInfo beside it gives this assembly's version as text.
 */
namespace OBNELIN.Marker.Permission
{
    public partial class PermissionManager
    {
        /// <summary>
        /// Role.ContainsUser accepts an entry whose name ends with this text followed by the user
        /// name, ignoring case: "Station (local) op1" matches user "op1", while "Station(local)op1"
        /// does not, as both spaces are part of the match.
        /// </summary>
        internal const string LocalUserLabelPostfix = _localUserLabelPostfixGerEng;

        // Test user: none while empty
        private const string _noTestUserDefinedGerEng = "";

        // Labels saved in the file: language independent resource keys, turned into the GUI
        // language when loaded
        private const string _adUserLabelGerEn = "pmUserLabel";
        private const string _adGroupLabelGerEn = "pmGroupLabel";
        private const string _adGroupLabelPostGerEn = "pmGroupLabel";
        private const string _localUserLabelPostfixGerEng = " (local) ";

        // Role ids (resource keys of their names)
        private const string _administratorLabelGerEng = "pmAdministratorRoleName";
        private const string _operationsRoleSetEng = "pmRoleUnnamed";

        // Operation ids of the permission management itself
        private const string _operationsRoleSetOpenPermissionsViewGerEng = "pmOpenPermissionsView";
        /// <summary>
        /// Role.ContainsOperation uses List.Contains, which compares ordinally and case
        /// sensitively, so a role grants one of these only if it lists the exact key.
        /// </summary>
        private const string _operationsRoleSetOpenPermissionsHelpGerEng = "pmOpenPermissionsHelp";
        private const string _operationsRoleSetOpenPermissionsAuthenticationGerEng = "pmOpenPermissionsAuthentication";
        private const string _operationsRoleSetOpenPermissionsAdministrationGerEng = "pmOpenPermissionsAdministration";
        private const string _operationsRoleSetSavePermissionsRolesGerEng = "pmSavePermissionsRoles";
        private const string _operationsRoleSetSavePermissionsRolesLocalGerEng = "pmSavePermissionsRolesLocal";
        private const string _operationsRoleSetResetPermissionsRolesLocalGerEng = "pmResetPermissionsRolesLocal";
        private const string _operationsRoleSetEditPermissionsSettingsGerEng = "pmEditPermissionsSettings";
        private const string _operationsRoleSetEditPermissionsSettingsRolesGerEng = "pmEditPermissionsSettingsRoles";
        private const string _operationsRoleSetEditPermissionsSettingsRolesEntryGerEng = "pmEditPermissionsSettingsRolesEntry";
        private const string _operationsRoleSetEditPermissionsSettingsRolesAddEntryGerEng = "pmEditPermissionsSettingsRolesAddEntry";
        private const string _operationsRoleSetEditPermissionsSettingsRolesRemoveEntryGerEng = "pmEditPermissionsSettingsRolesRemoveEntry";
        private const string _operationsRoleSetEditPermissionsSettingsOperationsGerEng = "pmEditPermissionsSettingsOperations";
        private const string _operationsRoleSetEditPermissionsSettingsOperationsAddOperationsToRolesGerEng = "pmEditPermissionsSettingsOperationsAddOperationsToRoles";
        private const string _operationsRoleSetEditPermissionsSettingsOperationsRemoveOperationsFromRolesGerEng = "pmEditPermissionsSettingsOperationsRemoveOperationsFromRoles";

        // Local users
        private const string _localUserInitialPwdFormatGerEn = "";
        /// <summary>
        /// Splits User.Password, which holds "salt:hash", into salt and hash.
        /// </summary>
        private const string _pwdSaltSeparatorGerEng = ":";

        // Registry switch for the simple dialog
        private const string _permissionManagementIsSimpleDialogKeyGerEn = @"HKEY_CURRENT_USER\Software\OBNELIN\PermissionManagement";
        /// <summary>
        /// The key lies under HKEY_CURRENT_USER, so the switch is kept per Windows user, not per
        /// machine.
        /// </summary>
        private const string _permissionManagementIsSimpleDialogValueGerEn = "IsSimpleDialog";
        private const string _permissionManagementIsSimpleDialogStatus = "True";

        // Windows accounts (ADSI, WMI, profile folders)
        private const string _localAdminSingleIdGerEn = "S-1-5-32-544";
        private const string _localMachineDESchemeGerEn = "WinNT://";
        private const string _localMachineNameFormatGerEng = "WinNT://{0},computer";
        private const string _groupSchemaGerEn = "group";
        private const string _membersOptionGerEn = "Members";
        private const string _localUserSchemaClassGerEng = "User";
        private const string _nameParamGerEng = "Name";
        private const string _wmiUsersSelectGerEng = "Win32_UserAccount";
        /// <summary>
        /// WQL query that returns only the accounts of this machine, not domain accounts.
        /// </summary>
        private const string _localWmiUsersSelectGerEng = "SELECT * FROM Win32_UserAccount WHERE LocalAccount = True";
        /// <summary>
        /// Property names of a Win32_UserAccount row.
        /// </summary>
        private const string _localWmiLocalAccountParamGerEng = "LocalAccount";
        private const string _localWmiDisabledParamGerEng = "Disabled";
        private const string _localWmiLockoutParamGerEng = "Lockout";
        private const string _localWmiStatusParamGerEng = "SIDType";
        private const string _localWmiAccountBlockBcParamGerEng = "DefaultAccount";
        /// <summary>
        /// Root of the Windows profile folders; Public, Default and All Users are shared and
        /// template folders that Windows keeps there beside the user profiles.
        /// </summary>
        private const string _localUserPathPreGerEng = @"C:\Users";
        private const string _localWindowsUserPathPublicGerEng = "Public";
        private const string _localWindowsUserPathInterfaceGerEng = "All Users";
        private const string _localWindowsUserPathDefaultUserGerEng = "Default User";
        private const string _localWindowsUserPathDefaultGerEng = "Default";
        private const string _localWindowsUserPathAdministratorGerEng = "Administrator";

        // Log and exception texts
        private const string _logDomainPartGerEn = "Domain ";
        private const string _logDomainPartPost = " found.";
        private const string _logNoDomainGerEn = "No domain found: the simple permission dialog is used.";
        private const string _logNoCheckDomainGerEn = "Domain not checked.";
        /// <summary>
        /// Joined as pre + user + mid + operation + post, user op1 and operation
        /// pmSavePermissionsRoles give "User op1 is not allowed the operation
        /// pmSavePermissionsRoles.".
        /// </summary>
        private const string _logDenialFormatPreGerEn = "User ";
        private const string _logDenialFormatMidGerEn = " is not allowed the operation ";
        private const string _logDenialFormatPostGerEn = ".";
        private const string _exceptionSavePermSettingsPreGerEng = "The permission settings could not be saved to ";
        private const string _exceptionLoadPermSettingsPreGerEng = "The permission settings could not be loaded from ";
        private const string _exceptionSavePermSettingsPostGerEng = ".";
        private const string _exceptionNoTheOperationIdGerEng = "Only a user of the permission administration role may reset a password.";
    }

    internal static class AssemblyInfo
    {
        public static readonly string Version = typeof(AssemblyInfo).Assembly.GetName().Version.ToString();
    }
}

/*
 * Checks how a Role decides permissions. The Check helper passes the same user and group labels,
 * with their lengths, on every call, so each test only varies the role, user, operation, groups
 * and test user. A user is entered with the user label in front of the name, and a group with the
 * group label in front.
 */
using System.Collections.Generic;
using OBNELIN.Marker.Permission;
using Xunit;

namespace OBNELIN.Marker.Host.Tests
{
    public class PermissionTests
    {
        private const string UserLabel = "pmUserLabel";
        private const string GroupLabel = "pmGroupLabel";

        private static bool Check(Role role, string user, string operation, List<string> groups, string testUser = "")
            => role.CheckPermission(user, operation, groups, GroupLabel.Length, GroupLabel, testUser, UserLabel.Length, UserLabel);

        [Fact]
        public void UserOfARoleIsAllowedItsOperationAndRefusedAnother()
        {
            var role = new Role("pmOperatorRoleName", "Operator");
            role.AddOperation("pmExecuteJobs");
            role.AddUser(UserLabel + "Bob");

            // Bob is added as "pmUserLabelBob" but asked for as "bob", and the check passes, so
            // the expected match ignores case; another operation or another user is refused.
            Assert.True(Check(role, "bob", "pmExecuteJobs", new List<string>()));
            Assert.False(Check(role, "bob", "pmEditPens", new List<string>()));
            Assert.False(Check(role, "alice", "pmExecuteJobs", new List<string>()));
        }

        [Fact]
        public void GroupMembershipCountsOnlyWithoutATestUser()
        {
            var role = new Role("pmAdministratorRoleName", "Administrator");
            role.AddOperation("pmDefineRoles");
            role.AddUser(GroupLabel + "admins");
            var groupsOfCurrentUser = new List<string> { GroupLabel + "admins" };

            Assert.True(Check(role, "carol", "pmDefineRoles", groupsOfCurrentUser));
            // The same groups, with a test user named, no longer grant the operation.
            Assert.False(Check(role, "carol", "pmDefineRoles", groupsOfCurrentUser, testUser: "carol"));
        }
    }
}

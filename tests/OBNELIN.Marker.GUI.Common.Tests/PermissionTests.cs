using OBNELIN.Marker.Permission;
using Xunit;

namespace OBNELIN.Marker.GUI.Common.Tests
{
    public class PermissionTests
    {
        // A role grants an operation only to its users; group entries count only for the current user's groups,
        // and not while a test user is set; a local user's entry carries the local-user label.
        [Fact]
        public void RoleGrantsItsOperationsToItsUsersAndGroupsOnly()
        {
            var groups = new List<string> { "Group: Operators" };
            var role = new Role("Operator", "");
            role.AddOperation("pmExecuteJobs");
            role.AddUser("User: alice");
            role.AddUser("Group: Operators");
            role.AddUser("User (local) bob");

            bool Check(string user, string operation, string testUser = "") =>
                role.CheckPermission(user, operation, groups, "Group: ".Length, "Group: ", testUser, "User: ".Length, "User: ");

            Assert.True(Check("ALICE", "pmExecuteJobs"));
            Assert.True(Check("bob", "pmExecuteJobs"));
            Assert.False(Check("alice", "pmEditJobLayouts"));
            Assert.True(Check("carol", "pmExecuteJobs"));
            Assert.False(Check("carol", "pmExecuteJobs", testUser: "carol"));
            Assert.False(role.CheckPermission("carol", "pmExecuteJobs", new List<string>(), 7, "Group: ", "", 6, "User: "));
        }
    }
}

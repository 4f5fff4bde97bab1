using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Common;
using Common.Modals;
using Common.Security.Authentication.Token;
using Common.Storage;
using Common.Utils;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class UserManagementTests
    {
        static StringContent Json(string json) => new StringContent(json, Encoding.UTF8, "application/json");

        [Fact]
        public async Task UserManagementEndpointsKeepUsersAndAnswerRolesForGlobalAdminOnly()
        {
            // Startup sets up no database in the Matrix mode: the listing creates the missing user table.
            using (var matrix = new ProgramHost(new Dictionary<string, string> { { "CommonProps:AllowAnonymous", "true" }, { "CommonProps:AppName", "Matrix" } }))
            {
                // In Matrix mode a fresh host lists no users, even before any table was created.
                var matrixClient = matrix.CreateClient(await matrix.GetAnonymousTokenAsync());
                Assert.Equal("[]", await matrixClient.GetStringAsync("/UserManagement/GetAllUsersandRoles"));
                // A user needs no tenant or role to be added.
                await matrixClient.PostAsync("/UserManagement/AddUserAndRole", Json("{\"Id\":\"m1\",\"UserId\":\"m1\",\"Name\":\"Mia\"}"));
                Assert.Equal("Mia", JArray.Parse(await matrixClient.GetStringAsync("/UserManagement/GetAllUsersandRoles")).Single()["name"].ToString());
            }

            using var host = new ProgramHost(new Dictionary<string, string> { { "CommonProps:AllowAnonymous", "true" } });
            var token = await host.GetAnonymousTokenAsync();
            var client = host.CreateClient(token);
            var created = await client.PostAsync("/UserManagement/CreateDatabaseAndTable", null);
            Assert.Equal("Db and Table added", await created.Content.ReadAsStringAsync());

            var added = await client.PostAsync("/UserManagement/AddUserAndRole", Json(
                "{\"Id\":\"u1\",\"UserId\":\"u1\",\"TenantId\":\"t1\",\"Name\":\"Ann\",\"UserRole\":\"Auditor\",\"UserPermissions\":[{\"ActionName\":\"GetUserGuid\",\"ClaimName\":\"c\",\"ClaimValue\":\"v\"}]}"));
            // Responses use camelCase property names.
            Assert.Equal("Ann", JObject.Parse(await added.Content.ReadAsStringAsync())["name"].ToString());
            // A second add with the same UserId gives back the stored user unchanged.
            var again = await client.PostAsync("/UserManagement/AddUserAndRole", Json("{\"UserId\":\"u1\",\"Name\":\"Bob\"}"));
            Assert.Equal("Ann", JObject.Parse(await again.Content.ReadAsStringAsync())["name"].ToString());

            // Only the name is patched; the stored permissions stay, as read back below.
            var patched = await client.PatchAsync("/UserManagement/UpdateUser?UserId=u1", Json("{\"Name\":\"Cid\"}"));
            Assert.True(patched.IsSuccessStatusCode);
            var user = JObject.Parse(await client.GetStringAsync("/UserManagement/GetUserAndRole?userId=u1"));
            Assert.Equal("Cid", user["name"].ToString());
            Assert.Equal("GetUserGuid", user["userPermissions"][0]["actionName"].ToString());
            var all = JArray.Parse(await client.GetStringAsync("/UserManagement/GetAllUsersandRoles"));
            Assert.Equal("v", all.Single()["userPermissions"][0]["claimValue"].ToString());

            // GlobalAdmin comes first, followed by the roles of the claim file.
            Assert.Equal(new[] { "GlobalAdmin", "Auditor" }, JArray.Parse(await client.GetStringAsync("/UserManagement/GetRoles")).Select(r => r.ToString()));
            // The role name is matched ignoring case. The answer is a JSON string, hence the
            // trimmed quotes.
            Assert.Equal("GetUserGuid", (await client.GetStringAsync("/UserManagement/GetActionsForRole?role=auditor")).Trim('"'));

            // A stored user with another role gets a custom token that these endpoints refuse.
            var options = host.Server.Services.GetRequiredService<TokenAuthOptions>();
            var settings = host.Server.Services.GetRequiredService<CommonDBSettings>();
            // The token takes the role of the stored user, here Auditor.
            var auditor = TokenManager.GetToken("t1", "u1", DateTime.UtcNow.AddHours(1), options, settings.UserTableName, "Cid", null, settings);
            Assert.Equal("Auditor", auditor.roleName);
            // The token is valid but its role is not GlobalAdmin, so the answer is 403, not 401.
            Assert.Equal(HttpStatusCode.Forbidden, (await host.CreateClient(auditor.token).GetAsync("/UserManagement/GetRoles")).StatusCode);

            await client.DeleteAsync("/UserManagement/RemoveUserAndRole?userId=u1");
            Assert.Equal("[]", await client.GetStringAsync("/UserManagement/GetAllUsersandRoles"));
        }

        [Fact]
        public void RoleManagerReadsActionsRolesAndTheFullAccessRole()
        {
            string file = Path.GetTempFileName();
            RoleManager.claimFilePath = file;
            // Roles map to comma-separated action names; "*" grants every action.
            File.WriteAllText(file, "{\"ActionClaims\":[{\"ActionName\":\"GetUserGuid\",\"Command\":\"c\",\"Arguments\":{\"Name\":\"s\"}},{\"ActionName\":\"Plain\"}]," +
                "\"Roles\":{\"Admin\":\"*\",\"Auditor\":\"GetUserGuid,,Plain\"}}");
            try
            {
                // Action names are matched ignoring case.
                Assert.Equal("c", RoleManager.GetActionClaim("getuserguid").Command);
                Assert.Equal("Action is invalid", Assert.Throws<InvalidOperationException>(() => RoleManager.GetActionClaim("Nope")).Message);
                Assert.Equal(2, RoleManager.GetStoredActions().Count);
                // An empty entry between two commas is kept as an empty action name.
                Assert.Equal(new[] { "GetUserGuid", "", "Plain" }, RoleManager.GetActionsForRole("Auditor"));
                Assert.Throws<KeyNotFoundException>(() => RoleManager.GetActionsForRole("Nobody"));
                var infos = RoleManager.GetRoleInfos();
                // A "*" role lists a single action named "*".
                Assert.Equal("*", infos[0].Actions.Single().ActionName);
                // Args are the keys of Arguments; an action without Arguments has none.
                Assert.Equal(new[] { "Name" }, infos[1].Actions[0].Args);
                Assert.Empty(infos[1].Actions[1].Args);
                // The full-access role is the one whose value is "*".
                Assert.Equal(new[] { "Admin" }, RoleManager.GetFullAccessRole());

                // The file is read again on each call, so the rewritten content takes effect at
                // once.
                File.WriteAllText(file, "{\"ActionClaims\":[],\"Roles\":{\"Auditor\":\"Missing\"}}");
                // With no "*" role there is no full-access role; a role naming an unknown action
                // fails the whole listing.
                Assert.Throws<InvalidOperationException>(() => RoleManager.GetFullAccessRole());
                Assert.Equal("Action is invalid", Assert.Throws<InvalidOperationException>(() => RoleManager.GetRoleInfos()).Message);
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void UserManagementKeepsUsersInTheUserTable()
        {
            // Each run gets its own directory and SQLite file.
            string dir = Directory.CreateTempSubdirectory("users").FullName;
            var settings = new CommonDBSettings { DatabaseName = "u.sqlite", UserTableName = "Users", ScheduleTableName = "Schedules", DBPath = Path.Combine(dir, "u.sqlite") };
            DBManagerV2.init(settings, new NodeConfig { ConfigFilePath = Path.Combine(ProgramHost.RepoRoot, "DravaRex", "Resources", "ColumnConfig.json") });
            DBManagerV2.InitDbSetting();
            try
            {
                // An empty user table means no authorization has been added yet.
                Assert.False(UserManagement.IsAuthorizationAdded());
                var perms = new List<Permission> { new Permission("A", "n", "v") };
                UserManagement.CreateUser("Ann", "u1", "t1", "Auditor", perms);
                UserManagement.CreateUser("Bob", "u2", "t1", "Auditor", null);
                // The duplicate check ignores the case of UserId and TenantId.
                Assert.Equal("User already registered", Assert.Throws<Exception>(() => UserManagement.CreateUser("Ann", "U1", "T1", "x", null)).Message);
                Assert.True(UserManagement.IsAuthorizationAdded());
                // Permissions are looked up by UserId ignoring case; an unknown user throws.
                Assert.Equal("v", UserManagement.GetUserPermissions("U1").Single().ClaimValue);
                Assert.Throws<Exception>(() => UserManagement.GetUserPermissions("none"));

                // UpdateUser replaces name, tenant, role and permissions. The role and permission
                // calls that follow overwrite those again.
                UserManagement.UpdateUser("u1", new User { Name = "Ann2", TenantId = "t2", UserRole = "R", UserPermissions = perms });
                UserManagement.UpdateRole("u1", "GlobalAdmin");
                UserManagement.UpdatePermission("u1", new List<Permission> { new Permission("B", "n", "w") });
                Assert.Throws<Exception>(() => UserManagement.UpdateRole("none", "R"));
                var stored = DBManagerV2.GetAllDataFromUserTableDB("Users").Single(u => u.UserId == "u1");
                Assert.Equal(("Ann2", "t2", "GlobalAdmin", "B"), (stored.Name, stored.TenantId, stored.UserRole, stored.UserPermissions.Single().ActionName));
                Assert.Equal("Ann2", UserManagement.GetUser("T2", "u1").Name);
                // GetUser checks the tenant ignoring case; the user's former tenant is refused.
                Assert.Throws<UnauthorizedAccessException>(() => UserManagement.GetUser("t1", "u1"));

                UserManagement.DeleteUser("u2");
                // Deleting a user that is gone throws.
                Assert.Throws<Exception>(() => UserManagement.DeleteUser("u2"));
                Assert.Equal("u1", UserManagement.GetAllUsers().Single().Id);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void HelpersKeepTheirStatedRules()
        {
            // Null and whitespace count as equal.
            Assert.True(((string)null).EqualsIgnoreCase(" "));
            Assert.True("ABC".EqualsIgnoreCase("abc"));
            Assert.False("".EqualsIgnoreCase("a"));
            Assert.True(((List<int>)null).IsCountZero());
            Assert.False(((List<int>)null).IsCountNotZero());
            // A missing key gives the type's default, 0 for int.
            Assert.Equal(0, new Dictionary<string, int>().GetOrDefault("x"));
            var left = new Dictionary<string, int> { { "a", 1 }, { "b", 1 } };
            // MergeLeft gives a new dictionary where later values win and the left one stays
            // unchanged. A null argument is accepted.
            var merged = left.MergeLeft(new Dictionary<string, int> { { "b", 2 } }, null);
            Assert.Equal((1, 2, 1), (merged["a"], merged["b"], left["b"]));
            // An empty string throws ArgumentNullException, the same as null.
            Assert.Throws<ArgumentNullException>(() => "".ArgumentNotNullOrEmpty("x"));
            Assert.Equal("Access is denied", StringResolver.GetErrorMessageFromWin32ErrorCode(5));
            // A code without a message of its own comes back as its number.
            Assert.Equal("2", StringResolver.GetErrorMessageFromWin32ErrorCode(2));
        }
    }
}

using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// AD sign-in, user lookup by name and powerShell schedules through the program, answered by
    /// the AD auditor stand-in (stubs/AdAuditor) from its directory file.
    /// </summary>
    public class AuditorTests
    {
        /// <summary>
        /// The asserts expect the directory to report this id for alice, both from sign-in and from
        /// the schedule run.
        /// </summary>
        private const string AliceId = "826b1f69-d4d2-4b4d-a744-1791673099be";

        private static async Task<HttpClient> AdminClient(ProgramHost host)
        {
            return host.CreateClient(await host.GetAnonymousTokenAsync());
        }

        private static Task<HttpResponseMessage> Post(HttpClient client, string url, object body)
        {
            return client.PostAsync(url, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
        }

        /// <summary>
        /// Every test here runs with anonymous access on, and AdminClient takes its token from
        /// GetAnonymousTokenAsync.
        /// </summary>
        private static ProgramHost Host()
        {
            return new ProgramHost(new Dictionary<string, string> { { "CommonProps:AllowAnonymous", "true" } });
        }

        [Fact]
        public async Task AdSignInGivesTokenForStoredUserAndAuditorMessageForWrongPassword()
        {
            using var host = Host();
            var admin = await AdminClient(host);
            (await Post(admin, "/UserManagement/AddUserAndRole", new { Id = AliceId, UserId = AliceId, Name = "alice", UserRole = "GlobalAdmin" })).EnsureSuccessStatusCode();
            var client = host.CreateClient();

            var accepted = await Post(client, "/api/AdAuth", new { userName = "alice", password = "alice-test-pass", server = "dc1.corp.example.test" });
            var answer = JObject.Parse(await accepted.Content.ReadAsStringAsync());
            Assert.True((bool)answer["isAuthenticated"]);
            Assert.Equal(AliceId, (string)answer["userId"]);
            Assert.Equal("alice", (string)answer["userName"]);
            Assert.Equal("GlobalAdmin", (string)answer["roleName"]);
            Assert.NotNull((string)answer["expiryDate"]);
            // The issued token must work as a bearer token on an authorized endpoint, not merely
            // be present.
            var roles = await host.CreateClient((string)answer["token"]).GetAsync("/UserManagement/GetRoles");
            Assert.Equal(HttpStatusCode.OK, roles.StatusCode);

            var refused = await Post(client, "/api/AdAuth", new { userName = "alice", password = "wrong", server = "dc1.corp.example.test" });
            // A refused sign-in answers with the auditor's message as plain text, not as a JSON
            // object.
            Assert.Equal("The user name or password is incorrect.", await refused.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task AddUserByNameStoresDirectoryIdAndTenantAndUnknownNameGivesNothing()
        {
            using var host = Host();
            var admin = await AdminClient(host);

            var found = JObject.Parse(await (await Post(admin, "/UserManagement/AddUserAndRole", new { Name = "bob" })).Content.ReadAsStringAsync());
            Assert.Equal("14cb97c3-803e-4e77-a1c3-90401055456e", (string)found["userId"]);
            Assert.Equal("corp.example.test", (string)found["tenantId"]);
            Assert.Equal("bob", DBManager.GetUser("14cb97c3-803e-4e77-a1c3-90401055456e").Name);

            var unknown = await Post(admin, "/UserManagement/AddUserAndRole", new { Name = "carol" });
            Assert.True(unknown.IsSuccessStatusCode);
            // An unknown name still succeeds but with an empty body, so a caller must check the
            // body rather than the status.
            Assert.Equal("", await unknown.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task PowerShellScheduleRunWritesAuditorResultIntoLastRunStatus()
        {
            using var host = Host();
            var client = host.CreateClient();
            // The cron 0 0 1 1 * fires only at midnight on 1 January, so the run comes from
            // RunSchedule, not the timer.
            var added = JObject.Parse(await (await Post(client, "/Scheduler/AddScheduleAnonymous", new { Title = "guid", Schedule = "0 0 1 1 *", ActionName = "AdAudit_GetUserGuid", Input = "alice", Type = "powerShell", Key = "adguid" })).Content.ReadAsStringAsync());

            var run = await client.PostAsync("/Scheduler/RunSchedule?key=adguid", null);
            Assert.Equal("Scheduler run successfully", await run.Content.ReadAsStringAsync());

            // LastRunStatus holds the auditor's answer as JSON text, hence the parse.
            var status = JObject.Parse(DBManagerV2.GetSchedule((string)added["scheduleId"]).LastRunStatus);
            Assert.Equal(AliceId, (string)status["userId"]);
            Assert.Equal("corp.example.test", (string)status["tenantId"]);
        }
    }
}

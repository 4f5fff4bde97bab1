using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Common;
using Common.Modals;
using NCrontab;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class SchedulerTests
    {
        /// <summary>
        /// This lets GetCustomToken hand out an anonymous token and lets AddScheduleAnonymous store
        /// schedules.
        /// </summary>
        private static readonly Dictionary<string, string> Anonymous = new() { { "CommonProps:AllowAnonymous", "true" } };

        private static StringContent Json(object body) => new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

        [Fact]
        public async Task ScheduleEndpointsStoreChangeRunAndRemoveSchedules()
        {
            using var host = new ProgramHost(Anonymous);
            // admin carries the anonymous bearer token; anonymous carries no token at all.
            var admin = host.CreateClient(await host.GetAnonymousTokenAsync());
            var anonymous = host.CreateClient();

            // The schedule table must exist before AddSchedule can store anything.
            Assert.Equal("Db and Table added", await (await admin.PostAsync("/Scheduler/CreateDatabaseAndTable", null)).Content.ReadAsStringAsync());
            var added = JObject.Parse(await (await admin.PostAsync("/Scheduler/AddSchedule", Json(new { Title = "Sum", Schedule = "*/5 * * * *", ActionName = "sum", Input = "[1,2,3]", Key = "sum-key" }))).Content.ReadAsStringAsync());
            string id = (string)added["scheduleId"];
            Assert.False(string.IsNullOrEmpty(id));
            var unauthorized = await anonymous.PostAsync("/Scheduler/AddSchedule", Json(new { Title = "No token", Schedule = "* * * * *" }));
            Assert.Equal(401, (int)unauthorized.StatusCode);
            // The anonymous endpoint keeps the caller's ScheduleId "other", which must still be
            // there after "sum" is removed.
            var anonymousAdd = await anonymous.PostAsync("/Scheduler/AddScheduleAnonymous", Json(new { ScheduleId = "other", Title = "Other", Schedule = "0 0 * * *", ActionName = "sum", Input = "[1]" }));
            anonymousAdd.EnsureSuccessStatusCode();

            // The next run is the next cron slot after now.
            var stored = JObject.Parse(await admin.GetStringAsync("/Scheduler/GetSchedule?ScheduleId=" + id));
            DateTime nextRun = DateTime.Parse((string)stored["nextRunTime"]).ToUniversalTime();
            Assert.Equal(CrontabSchedule.Parse("*/5 * * * *").GetNextOccurrence(DateTime.UtcNow), nextRun);

            (await admin.PatchAsync("/Scheduler/UpdateSchedule?ScheduleId=" + id, Json(new { Title = "Renamed" }))).EnsureSuccessStatusCode();
            Assert.Equal("Renamed", (string)JObject.Parse(await admin.GetStringAsync("/Scheduler/GetSchedule?ScheduleId=" + id))["title"]);

            // RunSchedule finds the schedule by its Key, not its id, and needs no token. The sum
            // of [1,2,3] is 6, which becomes lastRunStatus.
            Assert.Equal("Scheduler run successfully", await (await anonymous.PostAsync("/Scheduler/RunSchedule?key=sum-key", null)).Content.ReadAsStringAsync());
            Assert.Equal("6", (string)JObject.Parse(await admin.GetStringAsync("/Scheduler/GetSchedule?ScheduleId=" + id))["lastRunStatus"]);

            // The two schedules are "sum" and "other".
            Assert.Equal(2, JArray.Parse(await admin.GetStringAsync("/Scheduler/GetAllScheduels")).Count);
            (await admin.DeleteAsync("/Scheduler/RemoveSchedule?ScheduleId=" + id)).EnsureSuccessStatusCode();
            var left = JArray.Parse(await admin.GetStringAsync("/Scheduler/GetAllScheduels"));
            Assert.Equal("other", (string)Assert.Single(left)["scheduleId"]);
        }

        [Fact]
        public async Task AnonymousAddIsRefusedUnlessAnonymousAccessIsAllowed()
        {
            // With the shipped settings, anonymous adds are refused with "unauthorized" and
            // nothing is stored.
            using var host = new ProgramHost();
            var refused = await host.CreateClient().PostAsync("/Scheduler/AddScheduleAnonymous", Json(new { ScheduleId = "anon", Schedule = "* * * * *", ActionName = "sum", Input = "[1]" }));
            Assert.False(refused.IsSuccessStatusCode);
            Assert.Equal("unauthorized", (string)JObject.Parse(await refused.Content.ReadAsStringAsync())["message"]);
            Assert.Empty(DBManagerV2.GetAllSchedules());
        }

        [Fact]
        public async Task DueNodeSchedulesRunWithoutRequestAndWriteTheirResult()
        {
            // The schedules are due two minutes ago, written as UTC with a trailing Z.
            string due = string.Format("{0:yyyy-MM-ddTHH:mm:ss.FFFZ}", DateTime.UtcNow.AddMinutes(-2));
            using var host = new ProgramHost(prepare: () =>
            {
                // This runs in the content copy before the program starts, so the schedules
                // already exist in the copy's database when the scheduler first looks.
                var settings = new CommonDBSettings { DatabaseName = "DravaRex.sqlite", UserTableName = "Users", ScheduleTableName = "Schedules", DBPath = Path.GetFullPath("Data/DravaRex.sqlite") };
                DBManagerV2.init(settings, new NodeConfig { ConfigFilePath = "./Resources/ColumnConfig.json" });
                DBManagerV2.CreateDatabaseAndTable(settings.DBPath, settings.ScheduleTableName);
                // "good" sums 4 + 5 = 9. "bad" holds a non-number, so its status must carry the
                // error text.
                DBManagerV2.AddSchedule(new ScheduleWrapper { ScheduleId = "good", Schedule = "* * * * *", ActionName = "sum", Input = "[4,5]", NextRunTime = due });
                DBManagerV2.AddSchedule(new ScheduleWrapper { ScheduleId = "bad", Schedule = "* * * * *", ActionName = "sum", Input = "[1,\"x\"]", NextRunTime = due });
            });

            ScheduleWrapper good = null, bad = null;
            // The test polls up to 100 × 200 ms, about 20 s, until "good" has run and "bad" has a
            // status.
            for (int i = 0; i < 100 && (string.IsNullOrEmpty(good?.LastRunTime) || string.IsNullOrEmpty(bad?.LastRunStatus)); i++)
            {
                await Task.Delay(200);
                good = DBManagerV2.GetSchedule("good");
                bad = DBManagerV2.GetSchedule("bad");
            }

            Assert.Equal("9", good.LastRunStatus);
            Assert.Contains("Input must be a JSON array of numbers", bad.LastRunStatus);
            // The run moved the schedule to its next slot, so the same slot does not run twice.
            DateTime lastRun = DateTime.Parse(good.LastRunTime).ToUniversalTime();
            DateTime nextRun = DateTime.Parse(good.NextRunTime).ToUniversalTime();
            // A one-second slack allows for the time taken by the check itself.
            Assert.True(nextRun > DateTime.UtcNow.AddSeconds(-1));
            Assert.Equal(CrontabSchedule.Parse("* * * * *").GetNextOccurrence(lastRun), nextRun);
        }
    }
}

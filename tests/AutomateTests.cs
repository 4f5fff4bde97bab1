using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Common.CSharpTimer;
using Common.Modals;
using Jering.Javascript.NodeJS;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static Common.Modals.PowerBiSyncModel;

namespace Tests
{
    /// <summary>
    /// Drives scheduled node syncs through the program's HTTP endpoints and ticks the queue timer
    /// by hand. The queue and the timer are static, so each test resets them first.
    /// </summary>
    public class AutomateTests
    {
        private static ProgramHost Start()
        {
            // NodeQueuedCall is static, so calls queued by an earlier test would otherwise be
            // started or counted here.
            NodeService.NodeQueuedCall.Clear();
            // Cleared so the Change below stops the timer this host made. If the program made
            // none, Change throws rather than touching an old timer.
            CSharpTimer.stateTimer = null;
            // The program's own timer gets no slots, so its first tick (a second after start)
            // cannot race the ticks the tests make; it is stopped once the program has started it.
            var host = new ProgramHost(new Dictionary<string, string>
            {
                { "CommonProps:AppName", "JalviMexAutomate" },
                { "CommonProps:AllowAnonymous", "true" },
                { "JalviMexAutomate:SchdeuleAllowed", "0" },
                { "JalviMexAutomate:ServiceHost", "http://127.0.0.1:5000" },
                { "JalviMexAutomate:LicenseInfo:VelsatoBoardsProLicenseId", "boards-1" },
                { "JalviMexAutomate:DBSettings:ScheduleInfoTableName", "ScheduleInfo" }
            });
            CSharpTimer.stateTimer.Change(Timeout.Infinite, Timeout.Infinite);
            return host;
        }

        // Stores a node schedule with its schedule-info row, runs it through RunSchedule and
        // gives the schedule back as stored afterwards.
        private static async Task<ScheduleWrapper> RunSync(ProgramHost host, string id, string action = "runSyncTask", string lib = "PlannerSync", string file = "nodeSync.js")
        {
            var client = host.CreateClient();
            // "0 0 1 1 *" fires only at midnight on the first of January, so the schedule runs
            // only when RunSchedule is called. Input carries the key so a queued call can be
            // matched to its test by its input text.
            var body = JsonConvert.SerializeObject(new { Key = id, Schedule = "0 0 1 1 *", Type = "node", ActionName = action, LibraryKey = lib, IndexFileName = file, Input = "{\"ScheduleId\":\"" + id + "\"}" });
            var added = await client.PostAsync("/Scheduler/AddScheduleAnonymous", new StringContent(body, Encoding.UTF8, "application/json"));
            string scheduleId = (string)JObject.Parse(await added.Content.ReadAsStringAsync())["scheduleId"];
            // The run writes its status into this row (the first test reads Queued back), so the
            // row must exist before the run.
            DBManagerV2.AddDataInTable("ScheduleInfo", typeof(ScheduleInfo).GetProperties(), new ScheduleInfo { ScheduleId = scheduleId, value = "{\"Status\":\"Idle\"}" });
            return await RunAgain(host, id, scheduleId);
        }

        private static async Task<ScheduleWrapper> RunAgain(ProgramHost host, string key, string scheduleId)
        {
            // The query takes the schedule's Key, not the ScheduleId the store generated.
            var run = await host.CreateClient().PostAsync("/Scheduler/RunSchedule?key=" + key, null);
            Assert.Equal("Scheduler run successfully", await run.Content.ReadAsStringAsync());
            return DBManagerV2.GetSchedule(scheduleId);
        }

        // One minute's tick of a timer made as Startup makes it with the given slots, awaited to
        // its end.
        private static Task Tick(ProgramHost host, int allowed, NodeConfig nodeConfig = null)
        {
            var services = host.Server.Services;
            var config = services.GetRequiredService<IConfiguration>();
            var timer = new CSharpTimer(services.GetRequiredService<INodeJSService>(), nodeConfig ?? services.GetRequiredService<NodeConfig>(), config["CommonProps:AppName"], config["JalviMexAutomate:VelsatoSyncEnabled"], allowed);
            // GetScheduleStatus is async void, so only AsyncVoid can tell when it has ended.
            return AsyncVoid.Run(() => timer.GetScheduleStatus(null));
        }

        private static async Task<JObject> Running(ProgramHost host, string lib = "PlannerSync", string file = "nodeSync.js")
        {
            var services = host.Server.Services;
            // LibraryPath is a format string: {0} is the library key and {1} the index file.
            string path = System.IO.Path.GetFullPath(string.Format(services.GetRequiredService<NodeConfig>().LibraryPath, lib, file));
            // Asks the library itself which syncs it is running. The answer is a JSON object keyed
            // by schedule Key, and it is empty when none run.
            return JObject.Parse((string)await new NodeService("GetScheduleStatus", services.GetRequiredService<INodeJSService>(), path).DoExecute());
        }

        [Fact]
        public async Task QueuedSyncIsStartedByTheTimerWithTheModeSettings()
        {
            using var host = Start();
            var schedule = await RunSync(host, "s1");
            Assert.Equal("Queued", schedule.LastRunStatus);
            Assert.Equal("Queued", (string)JObject.Parse((await DBManagerV2.GetScheduleInfo(schedule.ScheduleId)).value)["Status"]);
            Assert.Empty(await Running(host));

            await Tick(host, 5);

            Assert.Empty(NodeService.NodeQueuedCall);
            var run = (await Running(host))["s1"];
            Assert.Equal("runSyncTask", (string)run["command"]);
            Assert.Equal("http://127.0.0.1:5000", (string)run["serviceHost"]);
            Assert.Equal("boards-1", (string)run["licenseInfo"]["Item3"]);
        }

        [Fact]
        public async Task AllowedCountHoldsBackTheRestCountingBothLibraries()
        {
            using var host = Start();
            await RunSync(host, "s1");
            // Ticks with two slots so s1 is already running when s2 and s3 are queued.
            await Tick(host, 2);
            await RunSync(host, "s2", "velsatoonedriveSync", "PowerBiSyncLib", "index.js");
            await RunSync(host, "s3");
            Assert.Equal(2, NodeService.NodeQueuedCall.Count);

            // s1 runs, so one slot is left: s2 starts and s3 waits.
            await Tick(host, 2);
            Assert.NotNull((await Running(host))["s1"]);
            Assert.NotNull((await Running(host, "PowerBiSyncLib", "index.js"))["s2"]);
            Assert.Contains("s3", Assert.Single(NodeService.NodeQueuedCall).input);

            // A sync in each library fills both slots, so the next tick starts nothing.
            await Tick(host, 2);
            Assert.Single(NodeService.NodeQueuedCall);
            Assert.Null((await Running(host))["s3"]);
        }

        [Fact]
        public async Task SyncQueuedOrInProgressIsNotQueuedTwice()
        {
            using var host = Start();
            var schedule = await RunSync(host, "s1");
            // A second run while the schedule is queued keeps Queued and adds no call.
            Assert.Equal("Queued", (await RunAgain(host, "s1", schedule.ScheduleId)).LastRunStatus);
            Assert.Single(NodeService.NodeQueuedCall);

            await Tick(host, 5);
            Assert.Equal("In Progress", (await RunAgain(host, "s1", schedule.ScheduleId)).LastRunStatus);
            Assert.Empty(NodeService.NodeQueuedCall);
        }

        [Fact]
        public async Task FailuresInATickAreLoggedAndTheJobsBehindAFailedOneStillStart()
        {
            using var host = Start();
            // A tick whose libraries cannot be asked ends without throwing out of the timer.
            await Tick(host, 5, new NodeConfig { LibraryPath = "/missing/{0}/{1}" });

            // Put ahead of s1 with a library file that is not there, so its start fails. It stays
            // queued while s1 behind it starts.
            NodeService.NodeQueuedCall.Enqueue(new NodeFunctionCallInfo { Command = "runSyncTask", libraryPath = "/missing/nodeSync.js", input = "{\"ScheduleId\":\"broken\"}" });
            await RunSync(host, "s1");
            await Tick(host, 5);

            Assert.NotNull((await Running(host))["s1"]);
            Assert.Contains("broken", Assert.Single(NodeService.NodeQueuedCall).input);
        }

        // Lets a test await an async void method: the method's continuations run on this
        // context, which is told when the method ends.
        private sealed class AsyncVoid : SynchronizationContext
        {
            /// <summary>
            /// Completed by OperationCompleted, which the async void machinery calls on the
            /// captured context when the method returns or throws.
            /// </summary>
            private readonly TaskCompletionSource done = new TaskCompletionSource();

            public override void OperationCompleted() => done.TrySetResult();

            /// <summary>
            /// Each continuation runs again under this same context. Later awaits therefore keep
            /// posting here, and the final OperationCompleted reaches this instance.
            /// </summary>
            public override void Post(SendOrPostCallback callback, object state) => ThreadPool.QueueUserWorkItem(_ => Run(() => callback(state), this));

            public static Task Run(Action action, AsyncVoid context = null)
            {
                context ??= new AsyncVoid();
                var previous = Current;
                SetSynchronizationContext(context);
                // An exception escaping an async void method is rethrown through Post, so it lands
                // in this catch and faults the task.
                try { action(); }
                catch (Exception e) { context.done.TrySetException(e); }
                finally { SetSynchronizationContext(previous); }
                // A tick that never ends fails with a TimeoutException after 30 seconds instead of
                // hanging the run.
                return context.done.Task.WaitAsync(TimeSpan.FromSeconds(30));
            }
        }
    }
}

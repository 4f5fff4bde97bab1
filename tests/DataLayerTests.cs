using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Common.Modals;
using Common.Scheduler;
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
    /// DBManager and DBManagerV2 on a fresh SQLite file with the shipped column config and the
    /// table names of the shipped appsettings.json.
    /// </summary>
    public sealed class DataLayerTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own directory and SQLite
        /// file.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("datalayer").FullName;
        private readonly string _db;
        private readonly CommonDBSettings _common;
        private readonly NodeConfig _node;
        private readonly JalviMexAutomateDBSettings _auto;
        private readonly SharepointMigrationSettings _sp;
        private readonly DBManager _v1;
        private readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(DataLayerTests));

        public DataLayerTests()
        {
            string content = Path.Combine(ProgramHost.RepoRoot, "DravaRex");
            JObject settings = JObject.Parse(File.ReadAllText(Path.Combine(content, "appsettings.json")));
            _db = Path.Combine(_dir, "data.sqlite");
            _common = settings["CommonProps"]["DBSettings"].ToObject<CommonDBSettings>();
            // Points the shipped settings at the temporary file so the configured database is
            // never touched.
            _common.DBPath = _db;
            // Library paths land under the temporary directory: {0} is the library key and {1} the
            // index file.
            _node = new NodeConfig { ConfigFilePath = Path.Combine(content, "Resources", "ColumnConfig.json"), LibraryPath = Path.Combine(_dir, "{0}", "{1}") };
            _auto = settings["JalviMexAutomate"]["DBSettings"].ToObject<JalviMexAutomateDBSettings>();
            _sp = settings["SharepointMigration"].ToObject<SharepointMigrationSettings>();
            _v1 = new DBManager(_common, _node, _auto, null, _sp);
            // DBManagerV2 is static, so every constructor re-initialises it with this test's
            // settings.
            DBManagerV2.init(_common, _node, _auto, null, _sp);
            DBManagerV2.InitDbSetting();
            // The first three names in TableNames are left to InitDbSetting and the loop makes the
            // rest. The first test checks that all of them exist.
            foreach (string table in TableNames.Skip(3))
                _v1.CreateDatabaseAndTable(_db, table);
        }

        /// <summary>
        /// Order matters because the constructor's loop skips the first three.
        /// </summary>
        private string[] TableNames => new[] { _common.UserTableName, _common.ScheduleTableName, _auto.ScheduleInfoTableName, _auto.HistoryTableName,
            _auto.VelsatoAccountTableName, _auto.OneDriveAccountTableName, _auto.PowerBiAccountTableName, _auto.PlannerAccountTableName,
            _sp.SpFileManifestTableName, _sp.SpListMigrationTableName, _sp.SpDocumentMigrationTableName };

        public void Dispose()
        {
            // A directory that cannot be deleted is left behind rather than failing the test.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        /// <summary>
        /// Columns come from the row's public properties. An anonymous object therefore works as
        /// long as each property names a column.
        /// </summary>
        private static void Add(string table, object row) => DBManagerV2.AddDataInTable(table, row.GetType().GetProperties(), row);

        private string AddSchedule(string title, string cron = "*/5 * * * *") =>
            DBManagerV2.AddSchedule(new ScheduleWrapper { Title = title, Schedule = cron, LibraryKey = "lib", IndexFileName = "index.js", ActionName = "run", Type = "node" }).ScheduleId;

        [Fact]
        public void TablesComeFromTheColumnConfigAndAnUnknownNameIsRefused()
        {
            // SQLite's own tables, whose names begin with sqlite_, are left out of the comparison.
            var tables = DBManagerV2.GetAllDataFromDB("sqlite_master").Cast<DataRow>().Select(r => (string)r["name"]).Where(n => !n.StartsWith("sqlite_"));
            Assert.Equal(TableNames.OrderBy(n => n), tables.OrderBy(n => n));
            var history = DBManager.GetAllDataFromDB("pragma_table_info('" + _auto.HistoryTableName + "')").Cast<DataRow>().Select(r => (string)r["name"]);
            Assert.Equal(new[] { "ScheduleId", "value", "CreatedDateTime" }, history);

            // An unknown table name throws SQLiteException on each path instead of giving an empty
            // result.
            Assert.Throws<SQLiteException>(() => DBManagerV2.CreateTables("NoSuchTable"));
            Assert.Throws<SQLiteException>(() => _v1.CreateDatabaseAndTable(_db, "NoSuchTable"));
            Assert.Throws<SQLiteException>(() => DBManager.GetAllDataFromDB("NoSuchTable"));
        }

        [Fact]
        public async Task ScheduleInfosAreReadFilteredByAuthorAndUpdated()
        {
            string mine = AddSchedule("mine"), theirs = AddSchedule("theirs");
            Add(_auto.ScheduleInfoTableName, new ScheduleInfo { ScheduleId = mine, value = JsonConvert.SerializeObject(new BackupSettingsWrapper { AuthorId = "a1", JobType = "backup" }) });
            Add(_auto.ScheduleInfoTableName, new ScheduleInfo { ScheduleId = theirs, value = JsonConvert.SerializeObject(new BackupSettingsWrapper { AuthorId = "a2" }) });

            Assert.Equal("backup", JsonConvert.DeserializeObject<BackupSettingsWrapper>((await DBManager.GetScheduleInfo(mine)).value).JobType);
            Assert.Null(await DBManagerV2.GetScheduleInfo("missing"));
            // Filtering is on AuthorId inside the JSON value column.
            ScheduleDetails only = Assert.Single(DBManager.GetAllScheduleInfos("a1"));
            Assert.Equal(("mine", mine), (only.Schedule.Title, only.ScheduleInfo.ScheduleId));
            Assert.Equal(2, DBManagerV2.GetAllScheduleInfos().Count);

            await DBManagerV2.UpdateDataInTable("ScheduleId", mine, new ScheduleInfo { ScheduleId = mine, value = "{\"AuthorId\":\"a3\"}" }, _auto.ScheduleInfoTableName);
            Assert.Equal("{\"AuthorId\":\"a3\"}", (await DBManagerV2.GetScheduleInfo(mine)).value);
            Assert.Single(DBManager.GetAllScheduleInfos("a3"));

            // An info row whose schedule is gone ends the whole listing.
            _v1.RemoveSchedule(theirs);
            Assert.Contains("not found", Assert.Throws<Exception>(() => DBManagerV2.GetAllScheduleInfos()).Message);
        }

        [Fact]
        public async Task TaskSchedulingMarksTheScheduleInfoQueued()
        {
            Directory.CreateDirectory(Path.Combine(_dir, "lib"));
            // The action hands its input straight back, so ExecuteAsync returns the schedule's
            // Input.
            File.WriteAllText(Path.Combine(_dir, "lib", "index.js"), "module.exports = { run: (callback, input) => callback(null, input) };");
            string id = DBManagerV2.AddSchedule(new ScheduleWrapper { Schedule = "* * * * *", LibraryKey = "lib", IndexFileName = "index.js", ActionName = "run", Type = "node", Input = "Queued" }).ScheduleId;
            Add(_auto.ScheduleInfoTableName, new ScheduleInfo { ScheduleId = id, value = JsonConvert.SerializeObject(new BackupSettingsWrapper { AuthorId = "a1" }) });
            // Configuration carries just the schedule-info table name.
            IConfiguration configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> {
                { "JalviMexAutomate:DBSettings:ScheduleInfoTableName", _auto.ScheduleInfoTableName } }).Build();
            using ServiceProvider services = new ServiceCollection().AddNodeJS().BuildServiceProvider();

            var task = new TaskScheduling(services.GetRequiredService<INodeJSService>(), _node, id, configuration, _log, _common);
            Assert.Equal("Queued", await task.ExecuteAsync(id, DateTime.UtcNow, null));

            Assert.Equal("Queued", DBManagerV2.GetSchedule(id).LastRunStatus);
            BackupSettingsWrapper marked = JsonConvert.DeserializeObject<BackupSettingsWrapper>((await DBManagerV2.GetScheduleInfo(id)).value);
            // The status is written into the stored JSON while AuthorId is kept.
            Assert.Equal(("Queued", "a1"), (marked.Status, marked.AuthorId));
        }

        [Fact]
        public void AccountsGiveTheTokenAndTheAuthorsAccounts()
        {
            string table = _auto.PlannerAccountTableName;
            Add(table, new AccountWrapper { userId = "u1", value = JsonConvert.SerializeObject(new DeviceCodeResTokenWrapper { userId = "u1", upn = "u1@x", AuthorId = "a1", isInvalidGrant = true, refreshToken = "r1" }) });
            Add(table, new AccountWrapper { userId = "u2", value = JsonConvert.SerializeObject(new DeviceCodeResTokenWrapper { userId = "u2", upn = "u2@x", AuthorId = "a2" }) });

            Assert.Equal("r1", JsonConvert.DeserializeObject<DeviceCodeResTokenWrapper>(DBManagerV2.GetTokenValue("u1", table).value).refreshToken);
            Assert.Equal("u2", DBManager.GetTokenValue("u2", table).userId);
            Assert.Null(DBManagerV2.GetTokenValue("u9", table));
            // An unknown table gives null here, while GetAccounts on one throws.
            Assert.Null(DBManager.GetTokenValue("u1", "NoSuchTable"));

            AccountInfo account = Assert.Single(DBManager.GetAccounts(table, "a1"));
            // The account's type is the name of the table it came from.
            Assert.Equal(("u1", "u1@x", table, true), (account.userId, account.upn, account.type, account.isInvalidGrant));
            Assert.Equal(new[] { "u1", "u2" }, DBManagerV2.GetAccounts(table).Select(a => a.userId).OrderBy(u => u));
            Assert.Empty(DBManagerV2.GetAccounts(_auto.VelsatoAccountTableName));
            Assert.Throws<SQLiteException>(() => DBManagerV2.GetAccounts("NoSuchTable"));
        }

        [Fact]
        public async Task HistoryPagesAreNewestFirstBetweenTwoTimes()
        {
            for (int day = 1; day <= 4; day++)
            {
                // ISO-8601 text sorts in time order, which the range and the ordering rely on. The
                // day has one digit, so this works only for days 1 to 9.
                string at = $"2024-01-0{day}T10:00:00Z";
                Add(_auto.HistoryTableName, new { ScheduleId = "s1", value = JsonConvert.SerializeObject(new HistoryData { ScheduleId = "s1", Message = "m" + day }), CreatedDateTime = at });
            }
            Add(_auto.HistoryTableName, new { ScheduleId = "s2", value = "{\"Message\":\"other\"}", CreatedDateTime = "2024-01-02T12:00:00Z" });

            Func<List<HistoryData>, string> messages = page => string.Join(",", page.Select(h => h.Message));
            // Both ends of the range count, so m1, m2 and m3 fall inside, newest first. The third
            // argument is the page size and the fourth skips rows, not pages. Skipping 0 gives
            // m3,m2 and skipping 1 gives m2,m1. The s2 row never appears.
            Assert.Equal("m3,m2", messages(await _v1.GetHistoryLog("s1", "2024-01-01T10:00:00Z", "2024-01-03T10:00:00Z", 2, 0)));
            Assert.Equal("m2,m1", messages(await DBManagerV2.GetHistoryLog("s1", "2024-01-01T10:00:00Z", "2024-01-03T10:00:00Z", 2, 1)));
            Assert.Empty(await DBManagerV2.GetHistoryLog("s9", "2024-01-01", "2024-12-31", 10, 0));

            Assert.Equal("m1,m2,m3,m4", messages((await DBManagerV2.GetHistoryLogWithLimit("s1", 10, 0)).OrderBy(h => h.Message).ToList()));
            // Four rows with one skipped leaves three.
            Assert.Equal(3, (await _v1.GetHistoryLogWithLimit("s1", 10, 1)).Count);
        }

        [Fact]
        public void MigrationLookupsFindTheKeyOrGiveNull()
        {
            Add(_sp.SpListMigrationTableName, new { Key = "list1", Value = "done" });
            Add(_sp.SpDocumentMigrationTableName, new { Key = "doc1", Status = "failed" });
            foreach (string key in new[] { "site/a", "site/b", "other" })
                Add(_sp.SpFileManifestTableName, new { Key = key, Value = "v-" + key });

            Assert.Equal("{\"Key\":\"list1\",\"Value\":\"done\"}", JsonConvert.SerializeObject(DBManagerV2.GetSpListMigrationInfo("list1", _db)));
            Assert.Equal("{\"Key\":\"doc1\",\"Status\":\"failed\"}", JsonConvert.SerializeObject(_v1.GetSpDocumentMigrationInfo("doc1", _db)));
            Assert.Equal("{\"Key\":\"site/a\",\"Value\":\"v-site/a\"}", JsonConvert.SerializeObject(_v1.GetFileManifestInfofromKey("site/a", _db)));
            // A prefix lookup: of site/a and site/b it returns site/b. The exact-key lookup below
            // gives null for "site/".
            Assert.Equal("{\"Key\":\"site/b\",\"Value\":\"v-site/b\"}", JsonConvert.SerializeObject(_v1.GetFileManifestDetail("site/", _db)));

            Assert.Null(_v1.GetSpListMigrationInfo("list9", _db));
            Assert.Null(DBManagerV2.GetSpDocumentMigrationInfo("doc9", _db));
            Assert.Null(_v1.GetFileManifestInfofromKey("site/", _db));
            Assert.Null(_v1.GetFileManifestDetail("none", _db));
        }

        private class ScheduleWithUnknownColumn : ScheduleWrapper
        {
            /// <summary>
            /// No column has this name, so the database refuses a write of the whole object.
            /// </summary>
            public string NoSuchColumn { get; set; }
        }

        [Fact]
        public async Task SchedulesAreAddedUpdatedAndRemovedWithTheRunningScheduler()
        {
            // Started with no tasks so adds and updates have a running scheduler to register with.
            var scheduler = new SchedulerHostedService(new List<IScheduledTask>(), _log);
            await scheduler.StartAsync(CancellationToken.None);
            try
            {
                ScheduleWrapper added = await _v1.AddScheduleInDB(new ScheduleWrapper { Title = "t1", Schedule = "*/5 * * * *", Type = "node" }, scheduler, null, null, _log);
                Assert.False(string.IsNullOrEmpty(DBManager.GetSchedule(added.ScheduleId).NextRunTime));

                added.Title = "t2";
                await DBManagerV2.UpdateScheduleInDB(added, scheduler, null, null, _log);
                ScheduleWrapper stored = DBManagerV2.GetSchedule(added.ScheduleId);
                Assert.Equal("t2", stored.Title);
                // NextRunTime is stored as text and compared in UTC after parsing.
                Assert.True(DateTime.Parse(stored.NextRunTime).ToUniversalTime() > DateTime.UtcNow);
                string other = (await DBManagerV2.AddScheduleInDB(new ScheduleWrapper { Title = "t3", Schedule = "0 0 * * *" }, scheduler, null, null, _log)).ScheduleId;

                Assert.Null(await _v1.UpdateScheduleInDB(new ScheduleWrapper { ScheduleId = "missing", Schedule = "* * * * *" }, scheduler, null, null, _log));
                // An update the database refuses gives null from both managers.
                var refused = new ScheduleWithUnknownColumn { ScheduleId = added.ScheduleId, Title = "t4", Schedule = "* * * * *" };
                Assert.Null(await _v1.UpdateScheduleInDB(refused, scheduler, null, null, _log, true));
                Assert.Null(await DBManagerV2.UpdateScheduleInDB(refused, scheduler, null, null, _log, true));
                Assert.Equal("t2", DBManagerV2.GetSchedule(added.ScheduleId).Title);
                // The refused update left both rows and the old title.
                Assert.Equal(2, DBManager.GetAllDataFromDB(_common.ScheduleTableName).Count);

                new DBManagerV2().RemoveSchedule(added.ScheduleId);
                Assert.Throws<Exception>(() => DBManagerV2.GetSchedule(added.ScheduleId));
                // An unknown column removes nothing and does not throw.
                _v1.RemoveDataFromDB(_common.ScheduleTableName, "NoSuchColumn", other);
                Assert.Single(DBManagerV2.GetAllDataFromDB(_common.ScheduleTableName));
                DBManagerV2.RemoveDataFromDB(_common.ScheduleTableName, "ScheduleId", other);
                Assert.Empty(DBManagerV2.GetAllDataFromDB(_common.ScheduleTableName));
            }
            finally
            {
                // Stopped in finally so a failing assertion does not leave the scheduler running.
                await scheduler.StopAsync(CancellationToken.None);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Common.Modals;
using GroupMailMigration;
using GroupMailMigration.Common;
using Microsoft.Exchange.WebServices.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs group mail migration against mailboxes kept as folders of .eml files under a temporary
    /// root. Its status rows go to a SQLite file in the same root.
    /// </summary>
    public sealed class GroupMailMigrationTests : IDisposable
    {
        private const string Source = "team@old.example", Target = "team@new.example";
        private readonly string _work = Directory.CreateTempSubdirectory("groupmail").FullName;
        private readonly MailBoxMigrationSettings _settings;
        private readonly PSRunSpace _runSpace = new PSRunSpace();

        public GroupMailMigrationTests()
        {
            // MailboxRoot is static, so each test points it at its own directory.
            ExchangeService.MailboxRoot = Path.Combine(_work, "Mailboxes");
            Directory.CreateDirectory(Inbox(Source));
            Directory.CreateDirectory(Inbox(Target));
            _settings = new MailBoxMigrationSettings { GroupMailMigrationDBPath = _work, GroupMailMigrationDBName = "mail.sqlite", GroupMailMigrationTableName = "GroupMail" };
            // Re-initialises the static DBManagerV2 so migration rows go to this test's
            // mail.sqlite, which Rows reads.
            DBManagerV2.init(new CommonDBSettings { UserTableName = "Users", ScheduleTableName = "Schedules" },
                new NodeConfig { ConfigFilePath = Path.Combine(ProgramHost.RepoRoot, "DravaRex", "Resources", "ColumnConfig.json") }, null, _settings);
        }

        public void Dispose() => Directory.Delete(_work, true);

        private static string Inbox(string mailbox) => Path.Combine(ExchangeService.MailboxRoot, mailbox, "Inbox");

        private static string Mail(string subject, DateTime received)
        {
            string path = Path.Combine(Inbox(Source), subject + ".eml");
            // The link names the source site, and migration must rewrite it to the target site.
            File.WriteAllText(path, "Subject: " + subject + "\r\n\r\nhttps://old.sharepoint.com/sites/team/" + subject + "\r\n");
            // The write time stands as the time the mail was received. A Rerun window is compared
            // against it.
            File.SetLastWriteTimeUtc(path, received);
            return Source + "/Inbox/" + subject + ".eml_" + Target;
        }

        private JObject Input(string action, object extra = null)
        {
            var input = JObject.FromObject(new
            {
                sourceUserToken = "s", targetUserToken = "t", sourceGroupAddress = Source, targetGroupAddress = Target,
                sourceSiteUrl = "https://old.sharepoint.com/sites/team", targetSiteUrl = "https://new.sharepoint.com/sites/team",
                action, MailBoxMigrationSettings = _settings
            });
            if (extra != null)
                input.Merge(JObject.FromObject(extra));
            return input;
        }

        private async Task<List<MigrationStatus>> Run(JObject input)
        {
            // statusMessage is static. A fresh view keeps the last run's Completed from ending the
            // wait at once.
            PSRunSpace.statusMessage = new MigrationView();
            Assert.Equal("InProgress", (await _runSpace.GroupMailMigration(input)).Message);
            // Waits up to 1000 × 10 ms, about ten seconds, for the background run.
            for (int i = 0; i < 1000 && _runSpace.GetStatus().Status != "Completed"; i++)
                Thread.Sleep(10);
            Assert.Equal("Migration Completed", _runSpace.GetStatus().Message);
            return (List<MigrationStatus>)_runSpace.GetStatus().Results;
        }

        private static List<string> TargetMails() =>
            Directory.GetFiles(Inbox(Target), "*.eml").Select(File.ReadAllText).OrderBy(t => t).ToList();

        private Dictionary<string, string> Rows(string setFailed = null)
        {
            using var connection = DBManagerV2.GetDBConnection(Path.Combine(_work, "mail.sqlite"));
            if (setFailed != null)
            {
                // StatusCode '2' marks an item as failed, and '0' marks success.
                var update = new SQLiteCommand("UPDATE GroupMail SET StatusCode = '2' WHERE SourceMailKey = @key", connection);
                update.Parameters.AddWithValue("@key", setFailed);
                update.ExecuteNonQuery();
            }
            using var reader = new SQLiteCommand("SELECT SourceMailKey, StatusCode FROM GroupMail", connection).ExecuteReader();
            var rows = new Dictionary<string, string>();
            while (reader.Read())
                rows[reader.GetString(0)] = reader.GetString(1);
            return rows;
        }

        [Fact]
        public async Task MigrateCopiesEveryInboxItemWithTargetSiteUrlsAndRecordsSuccess()
        {
            string a = Mail("a", DateTime.UtcNow.AddDays(-3)), b = Mail("b", DateTime.UtcNow.AddMinutes(-1));

            List<MigrationStatus> results = await Run(Input("Migrate"));

            Assert.Equal(new[] { "Subject: a\r\n\r\nhttps://new.sharepoint.com/sites/team/a\r\n", "Subject: b\r\n\r\nhttps://new.sharepoint.com/sites/team/b\r\n" }, TargetMails());
            Assert.Equal(new Dictionary<string, string> { { a, "0" }, { b, "0" } }, Rows());
            Assert.Equal(new[] { a, b }, results.Select(r => r.SourceMailKey).OrderBy(k => k));
        }

        [Fact]
        public async Task MigrateAgainSkipsSucceededItemsAndCopiesFailedAndNewOnes()
        {
            string a = Mail("a", DateTime.UtcNow.AddHours(-2)), b = Mail("b", DateTime.UtcNow.AddHours(-2));
            await Run(Input("Migrate"));
            Rows(setFailed: b);
            string c = Mail("c", DateTime.UtcNow.AddMinutes(-1));

            List<MigrationStatus> results = await Run(Input("Migrate"));

            // "Subject: " is nine characters, so character 9 is the mail's one-letter name. b
            // appears twice because it was copied once, then copied again after being marked
            // failed.
            Assert.Equal(new[] { "a", "b", "b", "c" }, TargetMails().Select(t => t.Substring(9, 1)));
            Assert.Equal(new Dictionary<string, string> { { a, "0" }, { b, "0" }, { c, "0" } }, Rows());
            Assert.Equal(new[] { a, b, c }, results.Select(r => r.SourceMailKey).OrderBy(k => k));
            Assert.All(results, r => Assert.Equal("Success", r.Status));
        }

        [Fact]
        public async Task RerunCopiesOnlyMailReceivedSinceTheLastRun()
        {
            Mail("old", DateTime.UtcNow.AddDays(-3));
            string fresh = Mail("new", DateTime.UtcNow.AddMinutes(-1));

            // On a machine eight hours behind UTC the window still starts at the last run.
            string zone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "America/Los_Angeles");
            // TimeZoneInfo caches the local zone, so the cache is cleared for TZ to take effect.
            // It is cleared again after TZ is restored.
            TimeZoneInfo.ClearCachedData();
            try
            {
                await Run(Input("Rerun", new { migrationResult = new { ActionLastRunTime = DateTime.UtcNow.AddHours(-1).ToString("o") } }));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }

            Assert.Equal(new[] { "Subject: new\r\n\r\nhttps://new.sharepoint.com/sites/team/new\r\n" }, TargetMails());
            Assert.Equal(new Dictionary<string, string> { { fresh, "0" } }, Rows());
        }

        [Fact]
        public async Task OtherActionRetriesOnlyTheGivenResultsThatHadNotSucceeded()
        {
            string a = Mail("a", DateTime.UtcNow.AddHours(-1)), b = Mail("b", DateTime.UtcNow.AddHours(-1));
            await Run(Input("Migrate"));
            List<MigrationStatus> first = await Run(Input("Migrate")); // results read back from the stored rows
            Rows(setFailed: b);
            // The row and the passed result are both marked failed, because Retry works from the
            // results it is given.
            first.Single(r => r.SourceMailKey == b).StatusCode = "2";

            List<MigrationStatus> results = await Run(Input("Retry", new { results = first }));

            Assert.Equal(new[] { "a", "b", "b" }, TargetMails().Select(t => t.Substring(9, 1)));
            Assert.Equal(new Dictionary<string, string> { { a, "0" }, { b, "0" } }, Rows());
            Assert.All(results, r => Assert.Equal("0", r.StatusCode));
            Assert.Equal(2, results.Count);
        }

        [Fact]
        public async Task EightBitMailIsCopiedByteForByte()
        {
            // Written as UTF-8 bytes with non-ASCII characters, so any re-encoding would change
            // the copy.
            File.WriteAllBytes(Path.Combine(Inbox(Source), "utf8.eml"), System.Text.Encoding.UTF8.GetBytes("Subject: Caf\u00e9\r\n\r\nGr\u00fc\u00dfe https://old.sharepoint.com/sites/team/x\r\n"));

            await Run(Input("Migrate"));

            Assert.Equal("Subject: Caf\u00e9\r\n\r\nGr\u00fc\u00dfe https://new.sharepoint.com/sites/team/x\r\n", Assert.Single(TargetMails()));
        }

        [Fact]
        public async Task RunThatFailsInTheBackgroundIsReportedAsFailed()
        {
            PSRunSpace.statusMessage = new MigrationView();
            // The call answers InProgress before the unreadable time is parsed in the background.
            Assert.Equal("InProgress", (await _runSpace.GroupMailMigration(Input("Rerun", new { migrationResult = new { ActionLastRunTime = "not a time" } }))).Message);
            for (int i = 0; i < 1000 && _runSpace.GetStatus().Status != "Failed"; i++)
                Thread.Sleep(10);
            Assert.Equal("Failed", _runSpace.GetStatus().Status);
            Assert.StartsWith("Failed-", _runSpace.GetStatus().Message);
        }

        [Fact]
        public async Task StopMigrationStopsBeforeTheNextItem()
        {
            Mail("a", DateTime.UtcNow.AddHours(-1));
            var info = JsonConvert.DeserializeObject<ExportImportInfo>(Input("Migrate").ToString());
            ExchangeServiceResponse source = _runSpace.GetSourceService(info), target = _runSpace.GetTargetService(info);

            // Stop is asked before Migrate starts, so no item is copied, yet the status still ends
            // as Completed.
            _runSpace.stopMigration();
            await _runSpace.Migrate(info, source.ExchangeService, source.Inbox, target.ExchangeService, target.Inbox);

            Assert.Empty(TargetMails());
            Assert.Equal("Completed", _runSpace.GetStatus().Status);
            Assert.Empty((List<MigrationStatus>)_runSpace.GetStatus().Results);
        }
    }
}

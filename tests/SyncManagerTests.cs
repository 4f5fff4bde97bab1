using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Common;
using Common.Modals;
using Common.Service;
using Newtonsoft.Json.Linq;
using Stubs.Outlook;
using Xunit;

namespace Tests
{
    /// <summary>
    /// SyncManager against the Outlook / SharePoint stand-in (in-process) and the Cosmos DB stand-in.
    /// </summary>
    public class SyncManagerTests : IAsyncLifetime
    {
        /// <summary>
        /// The folder name holds single quotes, the same character that wraps the folder id in the
        /// resource path checked below.
        /// </summary>
        const string Folder = "Sync 'Tasks'";
        OutlookServer server;
        SubscriptionService store;
        SyncManager sync;
        /// <summary>
        /// Each test instance gets its own directory, so the token and subscription files of one
        /// test never reach another.
        /// </summary>
        string dir = Path.Combine(Path.GetTempPath(), "sync" + Guid.NewGuid().ToString("N"));

        public async Task InitializeAsync()
        {
            server = await OutlookServer.StartAsync();
            store = (await CosmosStore.CreateAsync()).Service;
            Directory.CreateDirectory(dir);
            // The notification URLs are never called here; the tests only compare them with what
            // the server recorded.
            sync = new SyncManager(new ConfigPath { TokenJSONPath = Path.Combine(dir, "tokens.json"), SubscriptionInfoPath = Path.Combine(dir, "subs.json") },
                new SharepointSyncInfo { OutlookUrl = server.Url, OutlookFolderName = Folder, notificationUrlForTodo = "http://127.0.0.1:9/todo", notificationUrlForList = "http://127.0.0.1:9/list" }, store);
        }

        public async Task DisposeAsync()
        {
            await server.DisposeAsync();
            Directory.Delete(dir, true);
        }

        [Fact]
        public async Task ConfigureTodoWebhookCreatesAndSubscribesANewFolderOnlyOnce()
        {
            var first = await sync.ConfigureTodoWebhook("token-a", "A@x.com");
            var sub = Assert.Single(server.Subscriptions);
            Assert.Equal("http://127.0.0.1:9/todo", (string)sub["NotificationURL"]);
            Assert.EndsWith($"/taskfolders('{first.TaskFolder.Id}')/tasks", (string)sub["Resource"]);
            // The expiry is about three days ahead in local time. The 2.9 to 3 day window allows
            // for the time the call took.
            Assert.InRange(DateTime.Parse((string)sub["SubscriptionExpirationDateTime"]), DateTime.Now.AddDays(2.9), DateTime.Now.AddDays(3));
            Assert.Equal((string)sub["Id"], (string)first.TaskFolderSettings[first.TaskFolder.Id]["SubscriptionId"]);
            var record = await store.GetToDoSubscriptionByTaskFolderId(first.TaskFolder.Id);
            Assert.Equal(("a@x.com", (string)sub["Id"], (string)sub["SubscriptionExpirationDateTime"]), (record.UserName, record.SubscriptionId, record.SubscriptionExpirationDateTime));
            Assert.NotNull(await store.GetHistoryLogForUser("a@x.com"));

            // A second call for a folder that already exists gives empty settings and adds no
            // subscription.
            var again = await sync.ConfigureTodoWebhook("token-a", "A@x.com");
            Assert.Equal(first.TaskFolder.Id, again.TaskFolder.Id);
            Assert.Empty(again.TaskFolderSettings);
            Assert.Single(server.Subscriptions);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task RenewalResubscribesTheFolderAndWritesSettingsThatAreReadBack(bool recordKept)
        {
            // A user with no folder yet gets a result whose Id is null.
            Assert.Null((await sync.ConfigureTodoWebhookForResolvingRenewalError("token-b", "b@x.com", null)).Id);
            var folder = (await sync.ConfigureTodoWebhook("token-a", "a@x.com")).TaskFolder;
            var record = await store.GetToDoSubscriptionByTaskFolderId(folder.Id);
            // Without a stored record, the renewal must write a new record as well as subscribe
            // again.
            if (!recordKept)
            {
                await (Task)store.DeleteToDoSubscriptionInfo(folder.Id, record._self);
            }
            var renewed = await sync.ConfigureTodoWebhookForResolvingRenewalError("token-a", "a@x.com", recordKept ? record : null);
            // Renewal adds a second server subscription, and the stored record follows the newer
            // one.
            Assert.Equal(2, server.Subscriptions.Count);
            Assert.Equal((string)server.Subscriptions[1]["Id"], renewed.Id);
            Assert.Equal(renewed.Id, (await store.GetToDoSubscriptionByTaskFolderId(folder.Id)).SubscriptionId);
            var existing = await sync.ConfigureTodoWebhook("token-a", "a@x.com");
            Assert.Equal(renewed.Id, (string)existing.TaskFolderSettings[folder.Id]["SubscriptionId"]);
            // One history entry comes from the first setup and one from the renewal.
            Assert.Equal(2, ((System.Collections.IList)await store.GetHistoryLogForUser("a@x.com")).Count);
        }

        [Fact]
        public async Task ConfigureSpWebhookSubscribesANewListThenAddsUsers()
        {
            string site = server.Url + "/sites/team";
            string list = server.AddList(site, "Team Site", "Tasks");
            var settings = await sync.ConfigureSpWebhook("token-a", "A@x.com", site, list, "map1", new JObject());
            // The settings key the subscription by list id. The stored record keeps the server's
            // own subscription id.
            Assert.Equal(list, (string)settings[list]["SubscriptionId"]);
            var record = await store.GetSPSubscriptionByListId(list);
            var sub = Assert.Single(server.Subscriptions);
            Assert.Equal((list, (string)sub["id"], "Team Site", "Tasks", "map1", site), (record.id, record.SubscriptionId, record.SiteTitle, record.ListTitle, record.Mapping, record.SiteUrl));
            // Both times are compared in UTC because the stored string and the server's string may
            // carry different offsets.
            Assert.Equal(DateTime.Parse((string)sub["expirationDateTime"]).ToUniversalTime(), DateTime.Parse(record.SubscriptionExpirationDateTime).ToUniversalTime());
            Assert.Equal("http://127.0.0.1:9/list", (string)sub["notificationUrl"]);

            var unchanged = await sync.ConfigureSpWebhook("token-b", "B@x.com", site, list, "map1", new JObject());
            // The same user again in lower case is not added twice.
            await sync.ConfigureSpWebhook("token-b", "b@x.com", site, list, "map1", new JObject());
            Assert.Empty(unchanged);
            Assert.Single(server.Subscriptions);
            Assert.Equal(new[] { "a@x.com", "b@x.com" }, (await store.GetSPSubscriptionByListId(list)).Users.Select(u => u.UserId));
            // The history entry of an added user names the users already subscribed.
            Assert.Equal(2, ((System.Collections.IList)await store.GetHistoryLogForUser("a@x.com")).Count);
            // Adding b writes its history entry under the user already subscribed, so b has none.
            Assert.Null(await store.GetHistoryLogForUser("b@x.com"));
        }

        [Fact]
        public void SettingsFilesAreReadAndUpdated()
        {
            sync.PutUserDataInJson("{\"a@x.com\":\"t1\"}", Path.Combine(dir, "tokens.json"));
            sync.UpdateUserSyncSettings("b@x.com", "t2");
            // A later update for the same user replaces its token and leaves other users as they
            // are.
            sync.UpdateUserSyncSettings("a@x.com", "t3");
            var tokens = sync.ReadUserSyncSettings();
            Assert.Equal(("t3", "t2"), ((string)tokens["a@x.com"], (string)tokens["b@x.com"]));

            File.WriteAllText(Path.Combine(dir, "subs.json"), "{\"L1\":{}}");
            sync.UpdateSubscriptionInfoInJSON("L1", "2024-01-01T10:00:00Z", "Sharepoint");
            sync.UpdateSubscriptionInfoInJSON("L1", "2024-01-02T10:00:00Z", "Todo");
            Assert.Equal("{\"L1\":{\"SpNotifiedTime\":\"2024-01-01T10:00:00Z\",\"TodoNotifiedTime\":\"2024-01-02T10:00:00Z\"}}", File.ReadAllText(Path.Combine(dir, "subs.json")).Trim());
        }
    }
}

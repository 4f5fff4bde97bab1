using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common.Modals;
using Common.Service;
using Microsoft.Azure.Documents.Client;
using Xunit;

namespace Tests
{
    /// <summary>
    /// SubscriptionService on the Cosmos DB stand-in; each test has its own database. The read-feed
    /// lookups run with another key's document stored first.
    /// </summary>
    public class SubscriptionServiceTests
    {
        /// <summary>
        /// Builds a user list holding the one given id.
        /// </summary>
        static List<UserData> Users(string id) => new List<UserData> { new UserData { UserId = id } };

        [Fact]
        public async Task UserInfoIsCreatedReadUpdatedAndDeleted()
        {
            // Each call gives the settings, the service and the document client for a fresh
            // database.
            var (_, svc, _) = await CosmosStore.CreateAsync();
            // Another user is stored first, so the lookup by name cannot simply take the first
            // document.
            await svc.CreateUserCollectionData(new UserCollection { id = "b@x.com", UserName = "b@x.com", RefreshToken = "b" });
            var user = await svc.CreateUserCollectionData(new UserCollection { id = "a@x.com", UserName = "a@x.com", RefreshToken = "r1" });
            // The _self link is what the delete call needs later.
            Assert.NotNull(user._self);
            var read = await svc.GetUserInfobyUserName("a@x.com");
            read.RefreshToken = "r2";
            await svc.UpdateUserInfo(read);
            Assert.Equal("r2", (await svc.GetUserInfobyUserName("a@x.com")).RefreshToken);
            await (Task)svc.DeleteUserInfo("a@x.com", user._self);
            Assert.Null(await svc.GetUserInfobyUserName("a@x.com"));
        }

        [Fact]
        public async Task SpSubscriptionsAreFoundByEachKey()
        {
            var (_, svc, _) = await CosmosStore.CreateAsync();
            var a = await svc.CreateSpSubscriptionData(new SPSubscription { id = "L1", ListId = "L1", SubscriptionId = "S1", Mapping = "m1", TenantId = "t1", SubscriptionOwner = "o1", Users = Users("a@x.com"),
                InvitationSent = new List<InvitationInfo> { new InvitationInfo { From = "a@x.com", To = "b@x.com" } } });
            var b = await svc.CreateSpSubscriptionData(new SPSubscription { id = "L2", ListId = "L2", SubscriptionId = "S2", Mapping = "m2", TenantId = "t2", SubscriptionOwner = "o2", Users = Users("b@x.com") });
            Assert.Equal("S2", (await svc.GetSPSubscriptionByListId("L2")).SubscriptionId);
            Assert.Equal("L2", (await svc.GetSpSubscriptionBySubscriptionId("S2")).ListId);
            Assert.Equal("L1", Assert.Single(await svc.GetAllSpSubscriptionByMapping("m1")).id);
            Assert.Equal("L2", Assert.Single(await svc.GetAllSpSubscriptionByTenantId("t2")).id);
            Assert.Equal("L1", Assert.Single(await svc.GetAllSpSubscriptionBySubscriptionOwner("o1")).id);
            // The user lookup searches Users; the invitation lookup searches InvitationSent
            // recipients.
            Assert.Equal("L2", Assert.Single(svc.GetAllSpSubscriptionforUser("b@x.com")).id);
            Assert.Equal("L1", Assert.Single(svc.GetInvitedListsForUser("b@x.com")).id);
            // No match: null from the mapping, tenant and owner lookups, an empty list from the user lookup.
            Assert.Null(await svc.GetAllSpSubscriptionByMapping("none"));
            Assert.Empty(svc.GetAllSpSubscriptionforUser("none@x.com"));
            // A user added through an update must be found by the user lookup.
            b.Users.Add(new UserData { UserId = "c@x.com" });
            await svc.UpdateSpSubscription(b);
            Assert.Equal("L2", Assert.Single(svc.GetAllSpSubscriptionforUser("c@x.com")).id);
            // Deleting takes both the id and the _self link.
            await (Task)svc.DeleteSpSubscriptionInfo("L1", a._self);
            Assert.Equal("L2", Assert.Single(svc.GetAllSpSubscription()).id);
        }

        [Fact]
        public async Task ToDoSubscriptionsAreFoundByFolderUserAndSubscription()
        {
            var (_, svc, _) = await CosmosStore.CreateAsync();
            var f1 = await svc.CreateToDoSubscriptionData(new ToDoSubscription { id = "F1", TaskFolderId = "F1", UserName = "a@x.com", SubscriptionId = "S1" });
            var f2 = await svc.CreateToDoSubscriptionData(new ToDoSubscription { id = "F2", TaskFolderId = "F2", UserName = "b@x.com", SubscriptionId = "S2" });
            Assert.Equal("S2", (await svc.GetToDoSubscriptionByTaskFolderId("F2")).SubscriptionId);
            // This lookup matches on UserName.
            Assert.Equal("F2", (await svc.GetToDoSubscriptionByUserId("b@x.com")).TaskFolderId);
            f1.SubscriptionId = "S3";
            await svc.UpdateToDoSubscription(f1);
            Assert.Equal("F1", (await svc.GetToDoSubscriptionBySubscriptionId("S3")).TaskFolderId);
            // After the update, the old subscription id matches nothing.
            Assert.Null(await svc.GetToDoSubscriptionBySubscriptionId("S1"));
            await (Task)svc.DeleteToDoSubscriptionInfo("F2", f2._self);
            Assert.Equal("F1", Assert.Single(svc.GetAllToDoSubscription()).id);
        }

        [Fact]
        public async Task HistoryLogsComeNewestFirstForTheirUsers()
        {
            var (_, svc, _) = await CosmosStore.CreateAsync();
            var ids = new List<string>();
            foreach (var time in new[] { "2024-01-01T10:00:00Z", "2024-01-02T10:00:00Z" })
            {
                // Each new id is put first, so ids ends up newest first, the order the service
                // must return.
                ids.Insert(0, (await svc.CreateHistoryLog(new HistoryLog { Users = new List<string> { "a@x.com", "b@x.com" }, ListOrFolderId = "L1", LastRunTime = time })).id);
            }
            Assert.Equal(ids, ((IEnumerable<dynamic>)await svc.GetHistoryLogForUser("b@x.com")).Select(d => (string)d.id));
            // A user with no logs gets null rather than an empty list.
            Assert.Null(await svc.GetHistoryLogForUser("c@x.com"));
        }

        /// <summary>
        /// The cases are: no document, Completed, Running one minute ago (refused), Running 61
        /// minutes ago, and Running with no update time. Whenever a run starts, the key ends up
        /// Running.
        /// </summary>
        [Theory]
        [InlineData(null, 0, true, "Running")]
        [InlineData("Completed", 0, true, "Running")]
        [InlineData("Running", 1, false, "Running")]
        [InlineData("Running", 61, true, "Running")]
        [InlineData("Running", -1, true, "Running")]
        public async Task CheckRunStatusForkeyLetsARunStartUnlessAnotherRanLessThanAnHourAgo(string status, int minutesAgo, bool mayRun, string after)
        {
            var (s, svc, client) = await CosmosStore.CreateAsync();
            // Key "j" is Running, which shows that the check looks only at its own key.
            await svc.CreateRunningKeyStatus(new RunningKeyStatus { Key = "j", Type = "t", Status = "Running" });
            if (status != null)
            {
                // LastUpdatedTime is UTC with a trailing Z, and it is null for the negative case.
                await client.CreateDocumentAsync(UriFactory.CreateDocumentCollectionUri(s.DatabaseId, s.RunningQueueCollectionID), new RunningKeyStatus { id = "k", Key = "k", Type = "t", Status = status,
                    LastUpdatedTime = minutesAgo < 0 ? null : $"{DateTime.UtcNow.AddMinutes(-minutesAgo):yyyy-MM-ddTHH:mm:ss.FFFZ}" });
            }
            Assert.Equal(mayRun, await svc.CheckRunStatusForkey("k", "t"));
            var key = await svc.GetRunningKeyStatus("k");
            Assert.Equal(after, key.Status);
            await (Task)svc.DeleteRunningKey("k", key._self);
            Assert.Null(await svc.GetRunningKeyStatus("k"));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("Completed")]
        public async Task OfTwoCallersCheckingAtOnceOnlyOneMayRun(string status)
        {
            var (s, svc, client) = await CosmosStore.CreateAsync();
            if (status != null)
                await client.CreateDocumentAsync(UriFactory.CreateDocumentCollectionUri(s.DatabaseId, s.RunningQueueCollectionID), new RunningKeyStatus { id = "k", Key = "k", Type = "t", Status = status });
            // Exactly one of two concurrent checks may answer true, whether the key is absent or
            // Completed beforehand.
            Assert.Single(await Task.WhenAll(svc.CheckRunStatusForkey("k", "t"), svc.CheckRunStatusForkey("k", "t")), mayRun => mayRun);

            // A replace from a copy read before another caller's replace is refused.
            var stale = await svc.GetRunningKeyStatus("k");
            // A replace from a fresh copy succeeds and leaves stale behind the stored document.
            Assert.NotNull(await svc.UpdateRunningKeyStatus(await svc.GetRunningKeyStatus("k")));
            Assert.Null(await svc.UpdateRunningKeyStatus(stale));
        }

        [Fact]
        public async Task FailingCallsAnswerNull()
        {
            var (s, svc, client) = await CosmosStore.CreateAsync();
            Assert.NotNull(await svc.CreateRunningKeyStatus(new RunningKeyStatus { Key = "k", Status = "Running" }));
            // A second document for the same key answers null rather than throwing.
            Assert.Null(await svc.CreateRunningKeyStatus(new RunningKeyStatus { Key = "k", Status = "Running" }));
            // Creating a collection in a database that does not exist answers null.
            Assert.Null(await svc.CreateCollection(client, "missing", "c", "id"));
            // This service points at a database that does not exist. Every call answers null,
            // including the synchronous GetAllSpSubscription.
            var missing = new SubscriptionService(new cosmosDb { EndPointUrl = s.EndPointUrl, PrimaryKey = s.PrimaryKey, DatabaseId = "missing", SPCollectionID = "c", UserCollectionID = "u" }, null);
            Assert.Null(await missing.CreateUserCollectionData(new UserCollection { id = "a", UserName = "a" }));
            Assert.Null(await missing.GetSPSubscriptionByListId("L1"));
            Assert.Null(missing.GetAllSpSubscription());
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common.Modals;
using Common.Service;
using Common.Storage;
using Microsoft.WindowsAzure.Storage.Table;
using Xunit;
using static Common.Models.TableStorage;

namespace Tests
{
    public enum Shade { Red, Green }

    /// <summary>
    /// Item carries one property of each attribute kind GingerTable handles.
    /// </summary>
    public class Item : GingerTable
    {
        /// <summary>
        /// Every Item lands in "items" unless PartitionKey is set afterwards.
        /// </summary>
        public Item() { PartitionKey = "items"; }
        public string Name { get; set; }
        public int Count { get; set; }
        [Enum] public Shade? Shade { get; set; }
        [ComplexData] public List<string> Tags { get; set; }
        [BlobData] public string Big { get; set; }
        [DynamicProperties] public Dictionary<string, object> Extra { get; set; }
    }

    /// <summary>Needs Azurite on 127.0.0.1:10000-10002 (stubs/azurite/start.sh).</summary>
    public class StorageTests
    {
        private const string Dev = "UseDevelopmentStorage=true";

        public StorageTests()
        {
            // The connection string is static, so every CloudStorage call in these tests goes to
            // development storage.
            CloudStorage.ConnectionString = Dev;
        }

        /// <summary>
        /// The leading letter is needed because table names must begin with one; the "N" format
        /// adds 32 hex digits and no dashes.
        /// </summary>
        private static string NewName() => "t" + Guid.NewGuid().ToString("N");

        [Fact]
        public async Task GingerTableEntityIsKeptReadMergedQueriedAndDeleted()
        {
            var t = NewName();
            var kept = await new Item { Name = "a", Count = 1, Shade = Shade.Green, Tags = new List<string> { "x", "y" }, Big = "blob", Extra = new Dictionary<string, object> { { "Zed", 5 } } }.Insert(t);
            // Insert assigns a RowKey when none was given.
            Assert.NotNull(kept.RowKey);

            var read = await GingerTable.Get<Item>(t, "items", kept.RowKey);
            Assert.Equal(("a", 1, Shade.Green), (read.Name, read.Count, read.Shade));
            Assert.Equal(new[] { "x", "y" }, read.Tags);
            // The BlobData property does not come back through Get.
            Assert.Null(read.Big);
            // Properties not declared on Item come back through the DynamicProperties dictionary.
            Assert.Equal(5, read.Extra["Zed"]);

            await new Item { RowKey = kept.RowKey, Count = 7 }.Merge(t);
            // The first InsertOrMerge creates row "b"; the second merges Count into it and keeps
            // Name.
            await new Item { RowKey = "b", Name = "b" }.InsertOrMerge(t);
            await new Item { RowKey = "b", Count = 3 }.InsertOrMerge(t);
            var merged = await GingerTable.Get<Item>(t, "items", kept.RowKey);
            // Merge kept Name "a", so the merging Item's null Name was not written.
            Assert.Equal(("a", 7), (merged.Name, merged.Count));
            Assert.Equal(("b", 3), ((await GingerTable.Get<Item>(t, "items", "b")).Name, (await GingerTable.Get<Item>(t, "items", "b")).Count));

            Assert.Equal(new[] { "a", "b" }, (await GingerTable.GetAll<Item>(t)).Select(i => i.Name).OrderBy(n => n));
            // The filter is a table query string compared against stored properties.
            Assert.Equal(new[] { "a" }, (await GingerTable.GetAll<Item>(t, "Count eq 7")).Select(i => i.Name));
            Assert.Equal(new[] { "b" }, (await GingerTable.GetAllForQuery<Item>(t, "items", "Count eq 3")).Select(i => i.Name));
            // With a limit of 1, only one of the two stored entities comes back.
            Assert.Single(await GingerTable.GetAll<Item>(t, null, null, 1));

            await GingerTable.Delete<Item>(t, "items", "b");
            Assert.False(await GingerTable.IsExists<Item>(t, "items", "b"));
            // Deleting a row that is already gone throws instead of passing silently.
            await Assert.ThrowsAsync<InvalidOperationException>(() => GingerTable.Delete<Item>(t, "items", "b"));

            await new Item { PartitionKey = "other", RowKey = "o", Name = "o" }.Insert(t);
            // Only the named partition is emptied; "other" keeps its row.
            await GingerTable.DeleteAllForPartition(t, "items");
            Assert.Empty(await GingerTable.GetAllFromPartition<Item>(t, "items"));
            Assert.Single(await GingerTable.GetAllFromPartition<Item>(t, "other"));
        }

        [Fact]
        public async Task TablesOfManyRowsAreReadWholeAndDeletedInBatchesOfAHundred()
        {
            var t = NewName();
            // 1001 rows in "items" (more than one segment), 150 in "small" (more than one batch).
            var rows = Enumerable.Range(0, 1151).Select(i => new DynamicTableEntity(i <= 1000 ? "items" : "small", i.ToString("D4")));
            // A table batch must share one partition and hold at most 100 operations, so rows are
            // grouped by partition and then chunked.
            foreach (var batch in rows.GroupBy(r => r.PartitionKey).SelectMany(p => p.Chunk(100)))
            {
                var insert = new TableBatchOperation();
                foreach (var row in batch)
                    insert.Insert(row);
                await CloudStorage.GetCloudTable(t).ExecuteBatchAsync(insert);
            }
            // All 1001 rows come back, so reading continues past the first segment.
            Assert.Equal(1001, (await GingerTable.GetAllFromPartition<Item>(t, "items")).Count);

            await GingerTable.DeleteAllForPartition(t, "small");
            Assert.Empty(await GingerTable.GetAllFromPartition<Item>(t, "small"));
        }

        [Fact]
        public async Task TablesAndQueuesAreCreatedAndDeletedBeforeTheCallReturns()
        {
            var table = CloudStorage.CreateCloudTable(NewName());
            Assert.True(await table.ExistsAsync());
            // DeleteTable is not awaited, yet the table is gone when it returns.
            CloudStorage.DeleteTable(table.Name);
            Assert.False(await table.ExistsAsync());
            var queue = CloudStorage.GetCloudQueue(NewName());
            Assert.True(await queue.ExistsAsync());
            CloudStorage.DeleteQueue(queue.Name);
            Assert.False(await queue.ExistsAsync());
        }

        [Fact]
        public async Task BlobIsWrittenAndRead()
        {
            var container = await CloudStorage.GetCloudBlob("C" + Guid.NewGuid().ToString("N"));
            container.Upload("dir/file.txt", "hello blob");
            Assert.Equal("hello blob", await container.Download("dir/file.txt"));
            await CloudStorage.DeleteBlob(container.Name);
        }

        [Fact]
        public async Task TableStorageServiceKeepsUserTokenEntity()
        {
            var service = new TableStorageService(NewName());
            var first = await service.CreateOrUpdateUserInfoInTableStorage(new UserTokenEntity { UPN = "Ann@Example.com", UserName = "Ann", ObjectId = "o1", TenantId = "t1", RefreshToken = "r1" });
            // PartitionKey is the fixed suffix, RowKey is the UPN in lower case, and UserName is
            // stored in lower case.
            Assert.Equal((UserTokenEntity.PartitionKeySuffix, "ann@example.com", "ann"), (first.PartitionKey, first.RowKey, first.UserName));

            // A differently cased UPN reaches the same row. The earlier RefreshToken is kept, and
            // the new W365AccessToken is added.
            var second = await service.CreateOrUpdateUserInfoInTableStorage(new UserTokenEntity { UPN = "ANN@example.com", UserName = "Ann", ObjectId = "o1", TenantId = "t1", W365AccessToken = "w1" });
            Assert.Equal(("ann@example.com", "r1", "w1"), (second.RowKey, second.RefreshToken, second.W365AccessToken));
        }

        [Fact]
        public void QueueServiceCreatesQueuesAndPostsToTheNamedOne()
        {
            var service = new QueueService(Dev, null);
            service.init();
            var queues = new[] { Constant.CheckOutQueue, Constant.CheckInQueue, Constant.RenewalQueue }.Select(n => service.queueClient.GetQueueReference(n)).ToArray();
            // Queues in development storage outlive a run, so they are emptied first.
            foreach (var queue in queues)
                queue.Clear();

            service.AddQueueMessage("to-checkin", Constant.CheckInQueue);
            // A name that is not one of the known queues ends up in the renewal queue.
            service.AddQueueMessage("to-other", "other");

            Assert.Null(queues[0].PeekMessage());
            Assert.Equal("to-checkin", queues[1].PeekMessage().AsString);
            Assert.Equal("to-other", queues[2].PeekMessage().AsString);
        }

        /// <summary>
        /// Checked out one day ago gives no sync time. Checked out 62 days ago, never, or with
        /// empty times gives a sync time two days back.
        /// </summary>
        [Theory]
        [InlineData(1, false)]
        [InlineData(62, true)]
        [InlineData(null, true)]
        [InlineData(-1, true)] // both times empty strings
        public void CheckoutMessageSyncsFromTwoDaysBackUnlessCheckedOutRecently(int? daysAgo, bool fromTwoDaysBack)
        {
            // A null daysAgo means no checkout time. A negative daysAgo means both times are empty
            // strings.
            var subscription = new SPSubscription { ListId = "L1", lastCheckOutTime = daysAgo == null ? null : daysAgo < 0 ? "" : DateTime.UtcNow.AddDays(-daysAgo.Value).ToString(), SpNotifiedTime = daysAgo < 0 ? "" : DateTime.UtcNow.ToString() };

            var message = new QueueService(Dev, null).CheckoutQueueCheck(subscription, "webhook");

            Assert.Equal(("L1", "webhook"), (message.listId, message.triggeredFrom));
            if (fromTwoDaysBack)
                Assert.InRange(DateTime.Parse(message.syncTime), DateTime.UtcNow.AddDays(-2).AddMinutes(-1), DateTime.UtcNow.AddDays(-2));
            else
                Assert.Null(message.syncTime);
        }
    }
}

using System;
using System.Net.Http;
using System.Threading.Tasks;
using Common.Modals;
using Common.Service;
using Microsoft.Azure.Documents.Client;

namespace Tests
{
    /// <summary>
    /// A fresh database on the Cosmos DB stand-in (stubs/cosmos/start.sh, COSMOS_ENDPOINT) with all
    /// five collections, so each test sees only its own documents.
    /// </summary>
    public static class CosmosStore
    {
        /// <summary>
        /// Each call names a new database, so documents from other tests are never read.
        /// </summary>
        public static async Task<(cosmosDb Settings, SubscriptionService Service, DocumentClient Client)> CreateAsync()
        {
            var settings = new cosmosDb
            {
                EndPointUrl = Environment.GetEnvironmentVariable("COSMOS_ENDPOINT") ?? "https://localhost:8081",
                PrimaryKey = Convert.ToBase64String(Guid.NewGuid().ToByteArray()),
                DatabaseId = "db" + Guid.NewGuid().ToString("N"),
                UserCollectionID = "users", UserPartitionKey = "UserName",
                SPCollectionID = "lists", SPPartitionKey = "ListId",
                ToDoCollectionID = "folders", ToDoPartitionKey = "TaskFolderId",
                HistoryCollectionID = "history", HistoryPartitionKey = "ListOrFolderId",
                RunningQueueCollectionID = "running", RunningQueuePartitionKey = "Key"
            };
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
            {
                // Any HTTP answer is enough. Only a failed connection, or one slower than 5
                // seconds, stops setup, with a message saying what to start.
                try { await http.GetAsync(settings.EndPointUrl); }
                catch (Exception e) { throw new InvalidOperationException("No Cosmos DB stand-in at " + settings.EndPointUrl + " (stubs/cosmos/start.sh, SSL_CERT_FILE): " + e.Message); }
            }
            var service = new SubscriptionService(settings, null);
            var client = new DocumentClient(new Uri(settings.EndPointUrl), settings.PrimaryKey);
            // The database has to exist before collections can be made in it.
            await service.CreateConfigDatabase();
            await service.CreateCollection(client, settings.DatabaseId, settings.UserCollectionID, settings.UserPartitionKey);
            await service.CreateCollection(client, settings.DatabaseId, settings.RunningQueueCollectionID, settings.RunningQueuePartitionKey);
            return (settings, service, client);
        }
    }
}

using Common.Utils;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Queue;
using Microsoft.WindowsAzure.Storage.Table;
using System.Threading.Tasks;

namespace Common.Storage
{
    /// <summary>
    /// ConnectionString must be set before any call; every method parses it anew.
    /// </summary>
    public static class CloudStorage
    {
        public static string ConnectionString { get; set; }

        public static CloudTable GetCloudTable(string tableName)
        {
            tableName.ArgumentNotNullOrEmpty(nameof(tableName));
            var table = GetTableReference(tableName);
            table.CreateIfNotExistsAsync().GetAwaiter().GetResult();
            return table;
        }

        public static CloudTable CreateCloudTable(string tableName)
        {
            var table = GetTableReference(tableName);
            table.CreateIfNotExistsAsync().GetAwaiter().GetResult();
            return table;
        }

        public static CloudTable DeleteTable(string tableName, bool ifExistcheck=false)
        {
            var table = GetTableReference(tableName);
            table.DeleteIfExistsAsync().GetAwaiter().GetResult();
            return table;
        }

        public static CloudTable GetTableReference(string tableName)
        {
            CloudStorageAccount storageAccount = CloudStorageAccount.Parse(ConnectionString);
            CloudTableClient tableClient = storageAccount.CreateCloudTableClient();
            return tableClient.GetTableReference(tableName);
        }

        public async static Task<CloudBlobContainer> GetCloudBlob(string containerName)
        {
            CloudStorageAccount storageAccount = CloudStorageAccount.Parse(ConnectionString);
            CloudBlobClient cloudBlobClient = storageAccount.CreateCloudBlobClient();

            //Blob containers names must be in lowercase. Container names are case-sensitive and must be treated as such.
            var container = cloudBlobClient.GetContainerReference(containerName.ToLowerInvariant());
            await container.CreateIfNotExistsAsync();

            return container;
        }

        public static void Upload(this CloudBlobContainer blobContainer, string filePath, string fileContent)
        {
            var blob = blobContainer.GetBlockBlobReference(filePath);            
            blob.UploadTextAsync(fileContent).GetAwaiter().GetResult();
        }

        public static Task<string> Download(this CloudBlobContainer blobContainer, string filePath)
        {
            var blob = blobContainer.GetBlockBlobReference(filePath);
            return blob.DownloadTextAsync();
        }

        public static CloudQueue GetCloudQueue(string queueName)
        {
            var queue = GetQueueReference(queueName);
            queue.CreateIfNotExistsAsync().GetAwaiter().GetResult();
            return queue;
        }
        
        /// <summary>
        /// Despite the name, this deletes a whole container named blobName, after first creating it
        /// if it was missing.
        /// </summary>
        public async static Task DeleteBlob(string blobName)
        {
            var container = await GetCloudBlob(blobName);
            await container.DeleteAsync();
        }

        public static void DeleteQueue(string queueName)
        {
            var queue = GetQueueReference(queueName);
            queue.DeleteIfExistsAsync().GetAwaiter().GetResult();
        }

        static CloudQueue GetQueueReference(string queueName)
        {
            CloudStorageAccount storageAccount = CloudStorageAccount.Parse(ConnectionString);
            CloudQueueClient queueClient = storageAccount.CreateCloudQueueClient();
            // Queue names must be lowercase too, so they are lowercased here as well.
            return queueClient.GetQueueReference(queueName.ToLowerInvariant());
        }
    }
}

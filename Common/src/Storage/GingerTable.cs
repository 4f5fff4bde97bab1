using Common.Utils;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Common.Storage
{
    /// <summary>
    /// Base for table entities. Subclasses need a public parameterless constructor, since Activator
    /// creates them.
    /// </summary>
    public abstract class GingerTable : TableEntity
    {
        public static T GetInstance<T>(string partitionKey, string rowKey) where T : GingerTable
        {
            T instanceObject = Activator.CreateInstance<T>();
            instanceObject.PartitionKey = partitionKey;
            instanceObject.RowKey = rowKey;
            return instanceObject;
        }       

        /// <summary>
        /// Loads the row before deleting it, so a missing row throws InvalidOperationException
        /// rather than a storage 404.
        /// </summary>
        public static async Task Delete<T>(string tableName, string partitionKey, string rowKey) where T : GingerTable
        {
            T gingerTable = (T)(await GetInstance<T>(partitionKey, rowKey).Get(tableName));            
            if (ObjectExtentions.IsNull(gingerTable))
                throw new InvalidOperationException(rowKey + " not found");
            await gingerTable.Delete(tableName);
        }

        public static async Task<bool> IsExists<T>(string tableName, string partitionKey, string rowKey) where T : GingerTable
        {
            var entity = await GetInstance<T>(partitionKey, rowKey).GetSingle(tableName);
            return ObjectExtentions.IsNotNull(entity);
        }

        public static async Task<T> Get<T>(string tableName, string partitionKey, string rowKey) where T : GingerTable
        {
            return (T)(await GetInstance<T>(partitionKey, rowKey).Get(tableName));
        }

        public virtual void SetRowKey()
        {
            RowKey = GetNewId();
        }

        #region Statics

        /// <summary>
        /// Reverse-tick prefix makes newer ids sort first lexically; d19 pads to 19 digits so
        /// string order matches numeric order, and the 8 GUID hex chars separate ids created in the
        /// same tick.
        /// </summary>
        public static string GetNewId()
        {
            return (DateTime.MaxValue.Ticks - DateTime.UtcNow.Ticks).ToString("d19") + "_" + Guid.NewGuid().ToString().Substring(0, 8);
        }

        public static async Task<IEnumerable<T>> GetAll<T>(string tableName) where T : GingerTable
        {
            T instanceObject = Activator.CreateInstance(typeof(T)) as T;
            // Filters on the PartitionKey the subclass constructor sets; the value is placed into
            // the filter unescaped.
            var queryTableResults = await instanceObject.GetAllForQuery(tableName, $"PartitionKey eq '{instanceObject.PartitionKey}'");
            return queryTableResults.Cast<T>();
        }

        public static async Task<List<T>> GetAllFromPartition<T>(string tableName, string partitionKey) where T : GingerTable
        {
            T instanceObject = Activator.CreateInstance(typeof(T)) as T;
            var queryTableResults = await instanceObject.GetAllForQuery(tableName, TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, partitionKey));
            return queryTableResults.Cast<T>().ToList();
        }

        public static async Task DeleteAllForPartition(string tableName, string partitionKey)
        {
            await DeleteAllForQuery(tableName, TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, partitionKey));
        }

        /// <summary>
        /// Deletes only the first result segment, at most 1000 rows, in batches of at most 100
        /// operations, as a batch allows. A batch holds one partition, so mixed-partition results
        /// make the batch call fail.
        /// </summary>
        public static async Task DeleteAllForQuery(string tableName, string query)
        {
            var tableQuerySegment = await CloudStorage.GetCloudTable(tableName).ExecuteQuerySegmentedAsync(new TableQuery<DynamicTableEntity>().Where(query), null);

            TableBatchOperation batchOperation = new TableBatchOperation();

            foreach (var item in tableQuerySegment)
            {
                batchOperation.Add(TableOperation.Delete(item));
                if (batchOperation.Count == 100)
                {
                    await CloudStorage.GetCloudTable(tableName).ExecuteBatchAsync(batchOperation);
                    batchOperation = new TableBatchOperation();
                }
            }

            if (batchOperation.Count > 0)
                await CloudStorage.GetCloudTable(tableName).ExecuteBatchAsync(batchOperation);
        }

        public static async Task<List<T>> GetAll<T>(string tableName, string query) where T : GingerTable
        {
            T instanceObject = Activator.CreateInstance(typeof(T)) as T;
            var queryTableResults = await instanceObject.GetAllForQuery(tableName, query);
            return queryTableResults.Cast<T>().ToList();
        }

        public static async Task<IEnumerable<T>> GetAll<T>(string tableName, string nextPartitionKey, string nextRowKey, int top) where T : GingerTable
        {
            T instanceObject = Activator.CreateInstance(typeof(T)) as T;
            var queryTableResults = await instanceObject.GetAllForQuery(tableName, $"PartitionKey eq '{instanceObject.PartitionKey}'", nextPartitionKey, nextRowKey, top);
            return queryTableResults.Cast<T>();
        }

        public static async Task<IEnumerable<T>> GetAllForQuery<T>(string tableName, string query, string nextPartitionKey, string nextRowKey, int top) where T : GingerTable
        {
            T instanceObject = Activator.CreateInstance(typeof(T)) as T;
            var queryTableResults = await instanceObject.GetAllForQuery(tableName, query, nextPartitionKey, nextRowKey, top);
            return queryTableResults.Cast<T>();
        }

        public static async Task<IEnumerable<T>> GetAllForQuery<T>(string tableName, string partitionKey, string query) where T : GingerTable
        {
            T instanceObject = Activator.CreateInstance(typeof(T)) as T;
            // The caller's query is joined with "and" in parentheses, so an "or" inside it stays
            // within the partition.
            var queryTableResults = await instanceObject.GetAllForQuery(tableName, $"{TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, partitionKey)} and ({query})");
            return queryTableResults.Cast<T>();
        }
        #endregion
    }
}

using Common.Modals;
using Microsoft.Azure.Documents;
using Microsoft.Azure.Documents.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Common.Service
{
    /// <summary>
    /// Keeps no client between calls; its only state is the settings object, so instances can be
    /// created freely and share nothing but that object.
    /// </summary>
    public class SubscriptionService
    {
        /// <summary>
        /// Source of the endpoint, key, database id, collection ids and partition key names that
        /// every method reads; set once by the constructor.
        /// </summary>
        cosmosDb cosmosDBSettings;
        /// <summary>
        /// Keeps a reference to the settings object passed in, so later changes to that object are
        /// seen by every method.
        /// </summary>
        public SubscriptionService(cosmosDb cosmosDBSettings, log4net.ILog log)
        {
            this.cosmosDBSettings = cosmosDBSettings;
        }

        #region SP Subscription Details

        public async Task<object> CreateConfigDatabase()
        {
            using DocumentClient documentClient = new DocumentClient(new Uri(cosmosDBSettings.EndPointUrl), cosmosDBSettings.PrimaryKey);

            // Returns the existing database when one with this id is already present, so repeated
            // calls are harmless.
            var database = await documentClient.CreateDatabaseIfNotExistsAsync(new Database { Id = cosmosDBSettings.DatabaseId });

            // Runs after the database step because each collection is created under the database
            // URI built from DatabaseId.
            var dbfv = await CreateCollection(documentClient, cosmosDBSettings.DatabaseId, cosmosDBSettings.SPCollectionID, cosmosDBSettings.SPPartitionKey);
            var dbfv1 = await CreateCollection(documentClient, cosmosDBSettings.DatabaseId, cosmosDBSettings.ToDoCollectionID, cosmosDBSettings.ToDoPartitionKey);
            var dbfv2 = await CreateCollection(documentClient, cosmosDBSettings.DatabaseId, cosmosDBSettings.HistoryCollectionID, cosmosDBSettings.HistoryPartitionKey);

            // The anonymous object's member names come from the local variables, so callers
            // reading it see database, dbfv, dbfv1 and dbfv2.
            return new { database, dbfv, dbfv1, dbfv2 };
        }

        /// <summary>
        /// Creates one partitioned collection if it does not exist, at a fixed 400 request units of
        /// throughput, and returns the collection or null on any exception. The partition key path
        /// is a slash plus the name given, so a partition key named x becomes the path /x, which
        /// must match a top-level property of the documents stored there.
        /// </summary>
        public async Task<object> CreateCollection(DocumentClient client, string databaseId, string collectionId, string partitionKey)
        {
            try
            {
                DocumentCollection myCollection = new DocumentCollection();
                myCollection.Id = collectionId;
                myCollection.PartitionKey.Paths.Add("/" + partitionKey);
                var response = await client.CreateDocumentCollectionIfNotExistsAsync(
                    UriFactory.CreateDatabaseUri(databaseId), myCollection, new Microsoft.Azure.Documents.Client.RequestOptions { OfferThroughput = 400 });

                // The cast uses the SDK's conversion from the response to its resource, so the
                // caller gets the DocumentCollection rather than the response wrapper.
                myCollection = (DocumentCollection)response;
                return myCollection;
            }
            catch (Exception)
            {
                return null;
            }

        }

        /// <summary>
        /// Inserts the user document and copies the server-assigned self link into _self, which
        /// UpdateUserInfo needs later. Any failure, including a conflict on an existing id, returns
        /// null.
        /// </summary>
        public async Task<UserCollection> CreateUserCollectionData(UserCollection userInfo)
        {
            try
            {
                using DocumentClient documentClient = new DocumentClient(new Uri(cosmosDBSettings.EndPointUrl), cosmosDBSettings.PrimaryKey);

                ResourceResponse<Document> createdDocument = await documentClient.CreateDocumentAsync(UriFactory.CreateDocumentCollectionUri(cosmosDBSettings.DatabaseId, cosmosDBSettings.UserCollectionID), userInfo);
                userInfo._self = createdDocument.Resource.SelfLink;
                return userInfo;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Finds a user by reading the partition whose key value equals userName and taking its
        /// first document, so the user collection's partition key must hold the user name for a
        /// match; an empty partition or any error gives null.
        /// </summary>
        public async Task<UserCollection> GetUserInfobyUserName(string userName)
        {
            try
            {
                using DocumentClient documentClient = new DocumentClient(new Uri(cosmosDBSettings.EndPointUrl), cosmosDBSettings.PrimaryKey);
                // ReadDocumentFeedAsync returns one page of the partition's documents; only the
                // first entry is used below.
                var dataResults = (await documentClient.ReadDocumentFeedAsync(UriFactory.CreateDocumentCollectionUri(cosmosDBSettings.DatabaseId, cosmosDBSettings.UserCollectionID), new FeedOptions { PartitionKey = new PartitionKey(userName) }))
                   .ToList();
                if (dataResults.Count == 0)
                {
                    return null;
                }
                // Serializing the Document and deserializing it as UserCollection maps its JSON
                // properties onto the model, including system fields such as _self when the model
                // declares them.
                return JsonConvert.DeserializeObject<UserCollection>((string)JsonConvert.SerializeObject(dataResults[0]));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Replaces the stored document found by data._self with data, with no etag condition, so
        /// the last writer's version is kept. It returns the object passed in, not the server's
        /// response, so server-updated fields on it are not refreshed.
        /// </summary>
        public async Task<UserCollection> UpdateUserInfo(UserCollection data)
        {
            try
            {
                using DocumentClient documentClient = new DocumentClient(new Uri(cosmosDBSettings.EndPointUrl), cosmosDBSettings.PrimaryKey);

                await documentClient.ReplaceDocumentAsync(data._self, data);

                return data;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Starts a delete of the document at documentLink, with upn as its partition key value,
        /// and returns the pending Task typed as object; the caller must await it to learn whether
        /// the delete succeeded.
        /// </summary>
        public object DeleteUserInfo(string upn, string documentLink)
        {
            DocumentClient documentClient = new DocumentClient(new Uri(cosmosDBSettings.EndPointUrl), cosmosDBSettings.PrimaryKey);
            return documentClient.DeleteDocumentAsync(documentLink, new Microsoft.Azure.Documents.Client.RequestOptions { PartitionKey = new PartitionKey(upn) });
        }

        /// <summary>
        /// Same partition-read pattern as the user lookup, for the SP collection with listId as the
        /// partition key value; returns the first document or null.
        /// </summary>
        public async Task<SPSubscription> GetSPSubscriptionByListId(string listId)
        {
            try
            {
                using DocumentClient documentClient = new DocumentClient(new Uri(cosmosDBSettings.EndPointUrl), cosmosDBSettings.PrimaryKey);

                var dataResults = (await documentClient.ReadDocumentFeedAsync(UriFactory.CreateDocumentCollectionUri(cosmosDBSettings.DatabaseId, cosmosDBSettings.SPCollectionID), new FeedOptions { PartitionKey = new PartitionKey(listId) })).ToList();
                if (dataResults.Count == 0)
                {
                    return null;
                }
                return JsonConvert.DeserializeObject<SPSubscription>((string)JsonConvert.SerializeObject(dataResults[0]));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Inserts an SP subscription and fills its _self from the created document so
        /// UpdateSpSubscription can replace it later; null on any failure.
        /// </summary>
        public async Task<SPSubscription> CreateSpSubscriptionData(SPSubscription spSubscriptionData)
        {
            try
            {
                using DocumentClient documentClient = new DocumentClient(new Uri(cosmosDBSettings.EndPointUrl), cosmosDBSettings.PrimaryKey);

                ResourceResponse<Document> createdDocument = await documentClient.CreateDocumentAsync(UriFactory.CreateDocumentCollectionUri(cosmosDBSettings.DatabaseId, cosmosDBSettings.SPCollectionID), spSubscriptionData);
                spSubscriptionData._self = createdDocument.Resource.SelfLink;
                return spSubscriptionData;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Replaces the SP subscription at data._self without an etag check and returns the object
        /// passed in, or null on failure.
        /// </summary>
        public async Task<object> UpdateSpSubscription(SPSubscription data)
        {
            try
            {
                using DocumentClient documentClient = new DocumentClient(new Uri(cosmosDBSettings.EndPointUrl), cosmosDBSettings.PrimaryKey);

                await documentClient.ReplaceDocumentAsync(data._self, data);

                return data;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns every SP subscription across all partitions. ToList on the query pulls all
        /// result pages synchronously, and an empty collection gives an empty list, not null; null
        /// is returned only on an error.
        /// </summary>
        public List<SPSubscription> GetAllSpSubscription()
        {
            try
            {
                using DocumentClient documentClient = new DocumentClient(new Uri(cosmosDBSettings.EndPointUrl), cosmosDBSettings.PrimaryKey);
                // The collection id is used as the alias in FROM; Cosmos DB accepts any identifier
                // there, so the query does not depend on its value.
                var query = "SELECT * FROM " + cosmosDBSettings.SPCollectionID;
                var queryOptions = new FeedOptions { EnableCrossPartitionQuery = true };
                // Cross-partition querying is enabled because no partition key value is supplied.
                var filterQuery = documentClient.CreateDocumentQuery(UriFactory.CreateDocumentCollectionUri(cosmosDBSettings.DatabaseId, cosmosDBSettings.SPCollectionID), query, queryOptions).ToList();
                return JsonConvert.DeserializeObject<List<SPSubscription>>(JsonConvert.SerializeObject(filterQuery));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Finds an SP subscription by its SubscriptionId property with a parameterized query
        /// across all partitions. If several documents match, only the first returned is used; none
        /// gives null.
        /// </summary>
        public async Task<SPSubscription> GetSpSubscriptionBySubscriptionId(string subscriptionId)
        {
            try
            {
                using DocumentClient documentClient = new DocumentClient(new Uri(cosmosDBSettings.EndPointUrl), cosmosDBSettings.PrimaryKey);

                // The value is passed as a parameter, so subscriptionId is never spliced into the
                // query text; only the configured collection id is.
                var query = new SqlQuerySpec("SELECT * FROM " + cosmosDBSettings.SPCollectionID + " c WHERE c.SubscriptionId = @subscriptionId",
                    new SqlParameterCollection { new SqlParameter("@subscriptionId", subscriptionId) });
                var queryOptions = new FeedOptions { EnableCrossPartitionQuery = true };
                var dataResults = documentClient.CreateDocumentQuery(UriFactory.CreateDocumentCollectionUri(cosmosDBSettings.DatabaseId, cosmosDBSettings.SPCollectionID), query, queryOptions).ToList();
 
                if (dataResults.Count == 0)
                {
                    return null;
                }
                return JsonConvert.DeserializeObject<SPSubscription>(JsonConvert.SerializeObject(dataResults[0]));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns all SP subscriptions whose Mapping equals the argument. Unlike
        /// GetAllSpSubscription, no match returns null rather than an empty list, so callers must
        /// check for null.
        /// </summary>
        public async Task<List<SPSubscription>> GetAllSpSubscriptionByMapping(string Mapping)
        {
            try
            {
                using DocumentClient documentClient = new DocumentClient(new Uri(cosmosDBSettings.EndPointUrl), cosmosDBSettings.PrimaryKey);

                var query = new SqlQuerySpec("SELECT * FROM " + cosmosDBSettings.SPCollectionID + " c WHERE c.Mapping = @mapping",
                    new SqlParameterCollection { new SqlParameter("@mapping", Mapping) });
                var queryOptions = new FeedOptions { EnableCrossPartitionQuery = true };
                var dataResults = documentClient.CreateDocumentQuery(UriFactory.CreateDocumentCollectionUri(cosmosDBSettings.DatabaseId, cosmosDBSettings.SPCollectionID), query, queryOptions).ToList();

                if (dataResults.Count == 0)
                {
                    return null;
                }
                // Converts the whole result list, not just its first element, into typed
                // subscriptions.
                return JsonConvert.DeserializeObject<List<SPSubscription>>(JsonConvert.SerializeObject(dataResults));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Same as the Mapping lookup but filtered on TenantId; null when nothing matches or on
        /// error.
        /// </summary>
        public async Task<List<SPSubscription>> GetAllSpSubscriptionByTenantId(string tenantId)
        {
            try
            {
                using DocumentClient documentClient = new DocumentClient(new Uri(cosmosDBSettings.EndPointUrl), cosmosDBSettings.PrimaryKey);

                var query = new SqlQuerySpec("SELECT * FROM " + cosmosDBSettings.SPCollectionID + " c WHERE c.TenantId = @tenantId",
                    new SqlParameterCollection { new SqlParameter("@tenantId", tenantId) });
                var queryOptions = new FeedOptions { EnableCrossPartitionQuery = true };
                var dataResults = documentClient.CreateDocumentQuery(UriFactory.CreateDocumentCollectionUri(cosmosDBSettings.DatabaseId, cosmosDBSettings.SPCollectionID), query, queryOptions).ToList();

                if (dataResults.Count == 0)
                {
                    return null;
                }
                return JsonConvert.DeserializeObject<List<SPSubscription>>(JsonConvert.SerializeObject(dataResults));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Same pattern filtered on SubscriptionOwner; null when nothing matches or on error.
        /// </summary>
        public async Task<List<SPSubscription>> GetAllSpSubscriptionBySubscriptionOwner(string subOwner)
        {
            try
            {
                using DocumentClient documentClient = new DocumentClient(new Uri(cosmosDBSettings.EndPointUrl), cosmosDBSettings.PrimaryKey);

                var query = new SqlQuerySpec("SELECT * FROM " + cosmosDBSettings.SPCollectionID + " c WHERE c.SubscriptionOwner = @subOwner",
                    new SqlParameterCollection { new SqlParameter("@subOwner", subOwner) });
                var queryOptions = new FeedOptions { EnableCrossPartitionQuery = true };
                var dataResults = documentClient.CreateDocumentQuery(UriFactory.CreateDocumentCollectionUri(cosmosDBSettings.DatabaseId, cosmosDBSettings.SPCollectionID), query, queryOptions).ToList();

                if (dataResults.Count == 0)
                {
                    return null;
                }
                return JsonConvert.DeserializeObject<List<SPSubscription>>(JsonConvert.SerializeObject(dataResults));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns SP subscriptions whose Users array holds an element with a matching UserId. The
        /// true third argument of ARRAY_CONTAINS makes it a partial match, so an element such as
        /// {UserId: "a", Role: "x"} matches userID "a" despite the extra field. No match gives an
        /// empty list.
        /// </summary>
        public List<SPSubscription> GetAllSpSubscriptionforUser(string userID)
        {
            try
            {
                using DocumentClient documentClient = new DocumentClient(new Uri(cosmosDBSettings.EndPointUrl), cosmosDBSettings.PrimaryKey);
                var query = new SqlQuerySpec("SELECT * FROM " + cosmosDBSettings.SPCollectionID + " WHERE ARRAY_CONTAINS(" + cosmosDBSettings.SPCollectionID + ".Users , {UserId:@userId},true)",
                    new SqlParameterCollection { new SqlParameter("@userId", userID) });
                var queryOptions = new FeedOptions { EnableCrossPartitionQuery = true };
                var filterQuery = documentClient.CreateDocumentQuery(UriFactory.CreateDocumentCollectionUri(cosmosDBSettings.DatabaseId, cosmosDBSettings.SPCollectionID), query, queryOptions).ToList();
                return JsonConvert.DeserializeObject<List<SPSubscription>>(JsonConvert.SerializeObject(filterQuery));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Same partial-match query as GetAllSpSubscriptionforUser, but on the InvitationSent array
        /// and its To field; an empty list when no invitation names the user.
        /// </summary>
        public List<SPSubscription> GetInvitedListsForUser(string userID)
        {
            try
            {
                using DocumentClient documentClient = new DocumentClient(new Uri(cosmosDBSettings.EndPointUrl), cosmosDBSettings.PrimaryKey);
                var query = new SqlQuerySpec("SELECT * FROM " + cosmosDBSettings.SPCollectionID + " WHERE ARRAY_CONTAINS(" + cosmosDBSettings.SPCollectionID + ".InvitationSent , {To:@userId},true)",
                    new SqlParameterCollection { new SqlParameter("@userId", userID) });
                var queryOptions = new FeedOptions { EnableCrossPartitionQuery = true };
                var filterQuery = documentClient.CreateDocumentQuery(UriFactory.CreateDocumentCollectionUri(cosmosDBSettings.DatabaseId, cosmosDBSettings.SPCollectionID), query, queryOptions).ToList();
                return JsonConvert.DeserializeObject<List<SPSubscription>>(JsonConvert.SerializeObject(filterQuery));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Starts a delete of the SP document at documentLink with listId as its partition key
        /// value and returns the pending Task as object. The try only covers building the client
        /// and starting the call; a delete rejected by the server is reported through the returned
        /// Task.
        /// </summary>
        public object DeleteSpSubscriptionInfo(string listId, string documentLink)
        {
            try
            {
                DocumentClient documentClient = new DocumentClient(new Uri(cosmosDBSettings.EndPointUrl), cosmosDBSettings.PrimaryKey);
                return documentClient.DeleteDocumentAsync(documentLink, new Microsoft.Azure.Documents.Client.RequestOptions { PartitionKey = new PartitionKey(listId) });
            }
            catch (Exception)
            {
                return null;
            }

        }

        #endregion

        #region ToDo Subscription Details

        public async Task<ToDoSubscription> GetToDoSubscriptionByTaskFolderId(string TaskFolderId)
        {
            try
            {
                using DocumentClient documentClient = new DocumentClient(new Uri(cosmosDBSettings.EndPointUrl), cosmosDBSettings.PrimaryKey);

                var dataResults = (await documentClient.ReadDocumentFeedAsync(UriFactory.CreateDocumentCollectionUri(cosmosDBSettings.DatabaseId, cosmosDBSettings.ToDoCollectionID), new FeedOptions { PartitionKey = new PartitionKey(TaskFolderId) })).ToList();
                if (dataResults.Count == 0)
                {
                    return null;
                }
                return JsonConvert.DeserializeObject<ToDoSubscription>((string)JsonConvert.SerializeObject(dataResults[0]));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Matches the stored UserName property against the userId argument across all partitions
        /// and returns only the first match.
        /// </summary>
        public async Task<ToDoSubscription> GetToDoSubscriptionByUserId(string userId)
        {
            try
            {
                using DocumentClient documentClient = new DocumentClient(new Uri(cosmosDBSettings.EndPointUrl), cosmosDBSettings.PrimaryKey);

                var query = new SqlQuerySpec("SELECT * FROM " + cosmosDBSettings.ToDoCollectionID + " c WHERE c.UserName = @userId",
                    new SqlParameterCollection { new SqlParameter("@userId", userId) });

                var queryOptions = new FeedOptions { EnableCrossPartitionQuery = true };
                var dataResults = documentClient.CreateDocumentQuery(UriFactory.CreateDocumentCollectionUri(cosmosDBSettings.DatabaseId, cosmosDBSettings.ToDoCollectionID), query, queryOptions).ToList();
                if (dataResults.Count == 0)
                {
                    return null;
                }
                return JsonConvert.DeserializeObject<ToDoSubscription>(JsonConvert.SerializeObject(dataResults[0]));
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task<ToDoSubscription> GetToDoSubscriptionBySubscriptionId(string subscriptionId)
        {
            try
            {
                using DocumentClient documentClient = new DocumentClient(new Uri(cosmosDBSettings.EndPointUrl), cosmosDBSettings.PrimaryKey);

                var query = new SqlQuerySpec("SELECT * FROM " + cosmosDBSettings.ToDoCollectionID + " c WHERE c.SubscriptionId = @subscriptionId",
                    new SqlParameterCollection { new SqlParameter("@subscriptionId", subscriptionId) });

                var queryOptions = new FeedOptions { EnableCrossPartitionQuery = true };
                var dataResults = documentClient.CreateDocumentQuery(UriFactory.CreateDocumentCollectionUri(cosmosDBSettings.DatabaseId, cosmosDBSettings.ToDoCollectionID), query, queryOptions).ToList();
                if (dataResults.Count == 0)
                {
                    return null;
                }
                return JsonConvert.DeserializeObject<ToDoSubscription>(JsonConvert.SerializeObject(dataResults[0]));
            }
            catch (Exception)
            {
                return null;
            }

        }

        public List<ToDoSubscription> GetAllToDoSubscription()
        {
            try
            {
                using DocumentClient documentClient = new DocumentClient(new Uri(cosmosDBSettings.EndPointUrl), cosmosDBSettings.PrimaryKey);
                var query = "SELECT * FROM " + cosmosDBSettings.ToDoCollectionID;
                var queryOptions = new FeedOptions { EnableCrossPartitionQuery = true };
                var filterQuery = documentClient.CreateDocumentQuery(UriFactory.CreateDocumentCollectionUri(cosmosDBSettings.DatabaseId, cosmosDBSettings.ToDoCollectionID), query, queryOptions).ToList();
                return JsonConvert.DeserializeObject<List<ToDoSubscription>>(JsonConvert.SerializeObject(filterQuery));
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task<ToDoSubscription> CreateToDoSubscriptionData(ToDoSubscription toDoSubscriptionData)
        {
            try
            {
                using DocumentClient documentClient = new DocumentClient(new Uri(cosmosDBSettings.EndPointUrl), cosmosDBSettings.PrimaryKey);

                ResourceResponse<Document> createdDocument = await documentClient.CreateDocumentAsync(UriFactory.CreateDocumentCollectionUri(cosmosDBSettings.DatabaseId, cosmosDBSettings.ToDoCollectionID), toDoSubscriptionData);
                toDoSubscriptionData._self = createdDocument.Resource.SelfLink;
                return toDoSubscriptionData;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task<object> UpdateToDoSubscription(ToDoSubscription data)
        {
            try
            {
                using DocumentClient documentClient = new DocumentClient(new Uri(cosmosDBSettings.EndPointUrl), cosmosDBSettings.PrimaryKey);

                await documentClient.ReplaceDocumentAsync(data._self, data);

                return data;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Starts the delete with taskFolderId as the partition key value and returns the pending
        /// Task as object; server-side failures surface only through that Task.
        /// </summary>
        public object DeleteToDoSubscriptionInfo(string taskFolderId, string documentLink)
        {
            try
            {
                DocumentClient documentClient = new DocumentClient(new Uri(cosmosDBSettings.EndPointUrl), cosmosDBSettings.PrimaryKey);
                return documentClient.DeleteDocumentAsync(documentLink, new Microsoft.Azure.Documents.Client.RequestOptions { PartitionKey = new PartitionKey(taskFolderId) });
            }
            catch (Exception)
            {
                return null;
            }
        }

        #endregion




        /// <summary>
        /// Stores one history entry and returns it with _self filled, or null on failure.
        /// </summary>
        public async Task<HistoryLog> CreateHistoryLog(HistoryLog HistoryLog)
        {
            try
            {
                using DocumentClient documentClient = new DocumentClient(new Uri(cosmosDBSettings.EndPointUrl), cosmosDBSettings.PrimaryKey);
                // A fresh GUID replaces any id the caller set, so each call inserts a new document
                // and never conflicts with an earlier entry.
                HistoryLog.id = Guid.NewGuid().ToString();
                ResourceResponse<Document> createdDocument = await documentClient.CreateDocumentAsync(UriFactory.CreateDocumentCollectionUri(cosmosDBSettings.DatabaseId, cosmosDBSettings.HistoryCollectionID), HistoryLog);
                HistoryLog._self = createdDocument.Resource.SelfLink;
                return HistoryLog;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns up to 50 history documents whose Users array contains userId, newest LastRunTime
        /// first. Results are the raw query items, not deserialized HistoryLog objects, and no
        /// match gives null.
        /// </summary>
        public async Task<object> GetHistoryLogForUser(string userId)
        {
            try
            {
                using DocumentClient documentClient = new DocumentClient(new Uri(cosmosDBSettings.EndPointUrl), cosmosDBSettings.PrimaryKey);
                // OFFSET 0 LIMIT 50 after the ORDER BY keeps only the 50 most recent entries;
                // older ones are not reachable through this method.
                var query = new SqlQuerySpec("SELECT * FROM " + cosmosDBSettings.HistoryCollectionID + " WHERE ARRAY_CONTAINS(" + cosmosDBSettings.HistoryCollectionID + ".Users, @userId,true)  " +
                    "ORDER BY " + cosmosDBSettings.HistoryCollectionID + ".LastRunTime DESC OFFSET 0 LIMIT 50 ",
                    new SqlParameterCollection { new SqlParameter("@userId", userId) });
                var queryOptions = new FeedOptions { EnableCrossPartitionQuery = true };
                var filterQuery = documentClient.CreateDocumentQuery(UriFactory.CreateDocumentCollectionUri(cosmosDBSettings.DatabaseId, cosmosDBSettings.HistoryCollectionID), query, queryOptions).ToList();
                if (filterQuery.Count == 0)
                {
                    return null;
                }
                return filterQuery;
            }
            catch (Exception)
            {
                return null;
            }
        }



        #region Running Key Status

        /// <summary>
        /// Inserts a running-key record stamped with the current UTC time. Because id is set to the
        /// key, a second create for the same key in the same partition is rejected, and this method
        /// returns null, which CheckRunStatusForkey relies on.
        /// </summary>
        public async Task<RunningKeyStatus> CreateRunningKeyStatus(RunningKeyStatus data)
        {
            try
            {
                using DocumentClient documentClient = new DocumentClient(new Uri(cosmosDBSettings.EndPointUrl), cosmosDBSettings.PrimaryKey);
                // Ties the document id to the key so at most one record per key can be created in
                // a partition.
                data.id = data.Key;
                // T and Z are copied literally, giving an ISO-style UTC string; FFF drops trailing
                // zeros, so 120 milliseconds is written as .12.
                data.LastUpdatedTime = string.Format("{0:yyyy-MM-ddTHH:mm:ss.FFFZ}", DateTime.UtcNow);
                ResourceResponse<Document> createdDocument = await documentClient.CreateDocumentAsync(UriFactory.CreateDocumentCollectionUri(cosmosDBSettings.DatabaseId, cosmosDBSettings.RunningQueueCollectionID), data);
                data._self = createdDocument.Resource.SelfLink;
                return data;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the partition whose key value is key and returns its first document as
        /// RunningKeyStatus, so records must be partitioned by their key; an empty partition or an
        /// error gives null.
        /// </summary>
        public async Task<RunningKeyStatus> GetRunningKeyStatus(string key)
        {
            try
            {
                using DocumentClient documentClient = new DocumentClient(new Uri(cosmosDBSettings.EndPointUrl), cosmosDBSettings.PrimaryKey);
                var dataResults = (await documentClient.ReadDocumentFeedAsync(UriFactory.CreateDocumentCollectionUri(cosmosDBSettings.DatabaseId, cosmosDBSettings.RunningQueueCollectionID), new FeedOptions { PartitionKey = new PartitionKey(key) }))
                    .ToList();
                if (dataResults.Count == 0)
                {
                    return null;
                }
                return JsonConvert.DeserializeObject<RunningKeyStatus>((string)JsonConvert.SerializeObject(dataResults[0]));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Refreshes LastUpdatedTime and conditionally replaces the record. The returned object
        /// still carries the _etag that was read, not the new one, so it cannot be passed to this
        /// method again; re-read the record first. A failed condition, like any error, returns
        /// null.
        /// </summary>
        public async Task<object> UpdateRunningKeyStatus(RunningKeyStatus data)
        {
            try
            {
                // Set before the replace so the stored record carries the new time that
                // CheckRunStatusForkey ages from.
                data.LastUpdatedTime = string.Format("{0:yyyy-MM-ddTHH:mm:ss.FFFZ}", DateTime.UtcNow);
                using DocumentClient documentClient = new DocumentClient(new Uri(cosmosDBSettings.EndPointUrl), cosmosDBSettings.PrimaryKey);

                // The replace targets data._self, so data must come from a create or read on this
                // service that filled _self. It succeeds only while the stored _etag is the one
                // read, so of two callers that read the same version only the first replaces it.
                await documentClient.ReplaceDocumentAsync(data._self, data, new Microsoft.Azure.Documents.Client.RequestOptions { AccessCondition = new AccessCondition { Type = AccessConditionType.IfMatch, Condition = data._etag } });

                return data;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Starts the delete of a running-key record with key as its partition key value and
        /// returns the pending Task as object; server failures show up only in that Task.
        /// </summary>
        public object DeleteRunningKey(string key, string documentLink)
        {
            try
            {
                DocumentClient documentClient = new DocumentClient(new Uri(cosmosDBSettings.EndPointUrl), cosmosDBSettings.PrimaryKey);
                return documentClient.DeleteDocumentAsync(documentLink, new Microsoft.Azure.Documents.Client.RequestOptions { PartitionKey = new PartitionKey(key) });
            }
            catch (Exception)
            {
                return null;
            }

        }

        /// <summary>
        /// Decides whether the job for this key may start now. It returns true when the caller may
        /// run and false when another run holds the key. A missing key, a status other than
        /// Running, a Running record with no timestamp, and a Running record last touched 60 or
        /// more minutes ago all return true, once the caller has stored the key as Running. A
        /// Running record touched under 60 minutes ago, or a store that fails because another
        /// caller stored the key first, returns false.
        /// </summary>
        public async Task<bool> CheckRunStatusForkey(string key, string type)
        {
            //Get Key from Running Key Status
            var RunKeyStatus = await GetRunningKeyStatus(key);

            // A failed read also returns null, so a read error is handled like a missing key and a
            // create is attempted.
            if (RunKeyStatus == null)
            {
                //CreateRunningKeyStatus
                var model = new RunningKeyStatus
                {
                    Key = key,
                    Status = Constant.RunStatus,
                    Type = type
                };
                // A create that came back null (another caller created the key first) gives false.
                var result = await CreateRunningKeyStatus(model);
                // True only when the create succeeded, meaning this caller now holds the key as
                // Running.
                return result != null;
            }
            else if (!RunKeyStatus.Status.ToString().Equals(Constant.RunStatus))
            {
                //Update Status To Running
                RunKeyStatus.Status = Constant.RunStatus;
                // The update is conditional on the etag read above, so if another caller changed
                // the record in between, the result is null and this caller gets false.
                var result = await UpdateRunningKeyStatus(RunKeyStatus);
                // True means this caller switched the record to Running and now holds the key.
                return result != null;
            }
            else if (RunKeyStatus.Status.ToString().Equals(Constant.RunStatus))
            {
                // A Running record with no timestamp cannot be aged, so the caller takes it over:
                // it stays Running with a fresh timestamp.
                if (RunKeyStatus.LastUpdatedTime == null)
                {
                    var result = await UpdateRunningKeyStatus(RunKeyStatus);
                    return result != null;
                }
                else
                {
                    // The stored string ends in Z, so DateTime.Parse reads it as UTC and converts
                    // it to local time, which makes it comparable with DateTime.Now below.
                    var LastDateTime = DateTime.Parse(RunKeyStatus.LastUpdatedTime);
                    var CurrentDateTime = DateTime.Now;
                    // For example, a record last touched 59 minutes ago gives 59 and returns
                    // false, while one touched 60 minutes ago gives 60 and is taken over.
                    TimeSpan diffResult = (CurrentDateTime - LastDateTime);
                    // A Running record this old is treated as abandoned. The caller takes it over:
                    // it stays Running with a fresh timestamp, so the next check waits again.
                    if (diffResult.TotalMinutes >= 60)
                    {
                        // The takeover uses the same etag check, so when two callers find the same
                        // stale record, only the first update succeeds and the other gets false.
                        var result = await UpdateRunningKeyStatus(RunKeyStatus);
                        return result != null;
                    }
                    else
                    {
                        // The current holder is treated as still running, so this caller must not
                        // start.
                        return false;
                    }
                }
            }
            return false;
        }



        #endregion
    }

}

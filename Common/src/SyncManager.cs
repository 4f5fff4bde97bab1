/*
 * Sets up and renews change-notification subscriptions for an Outlook task folder and for
 * SharePoint lists, and keeps small JSON files of per-user tokens and notification times. Local
 * JSON state is read whole, changed in memory and rewritten whole through PutUserDataInJson.
 * Subscription records and history entries go through the injected SubscriptionService.
 * ConfigureTodoWebhook returns a task-folder settings object, and ConfigureSpWebhook adds one
 * entry to it for each newly subscribed list. SetTaskFolderSettings builds each settings entry,
 * and AddHistoryLog records each create or update.
 */
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Common.Modals;
using Common.Service;
using Webhook.Common.Models;

namespace Common
{
    public class SyncManager
    {
        /// <summary>
        /// Supplies the token file path and the subscription-info file path; both are resolved
        /// against the current directory when read.
        /// </summary>
        private ConfigPath _configPath;
        private readonly SubscriptionService _subscriptionService;
        /// <summary>
        /// Supplies the Outlook endpoint, the task folder name and the notification URLs passed
        /// when subscriptions are created.
        /// </summary>
        private SharepointSyncInfo _sharepointSyncInfo;
        public SyncManager(ConfigPath configPath, SharepointSyncInfo sharepointSyncInfo, SubscriptionService subscriptionservice)
        {
            _configPath = configPath;
            _sharepointSyncInfo = sharepointSyncInfo;
            _subscriptionService = subscriptionservice;
        }
        /// <summary>
        /// Parses the whole token file into a dynamic JSON value and rethrows any read or parse
        /// error unchanged in type.
        /// </summary>
        public dynamic ReadUserSyncSettings()
        {
            try
            {
                return JsonConvert.DeserializeObject(File.ReadAllText(Path.GetFullPath(_configPath.TokenJSONPath)));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Rewrites the whole token file with one key set. For example, a file holding {"a":"t1"}
        /// after UpdateUserSyncSettings("b","t2") holds {"a":"t1","b":"t2"}. An existing key is
        /// overwritten. The file must hold a JSON object.
        /// </summary>
        public void UpdateUserSyncSettings(string userId, string Token)
        {
            try
            {
                dynamic fileResult = JsonConvert.DeserializeObject(File.ReadAllText(Path.GetFullPath(_configPath.TokenJSONPath)));
                fileResult[userId] = Token;
                PutUserDataInJson(JsonConvert.SerializeObject(fileResult), _configPath.TokenJSONPath);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void UpdateSubscriptionInfoInJSON(string Id, dynamic NotifiedTime, string from)
        {
            try
            {
                dynamic fileResult = JsonConvert.DeserializeObject(File.ReadAllText(Path.GetFullPath(_configPath.SubscriptionInfoPath)));
                if (from == "Sharepoint")
                {
                    fileResult[Id]["SpNotifiedTime"] = NotifiedTime;
                }
                else
                {
                    fileResult[Id]["TodoNotifiedTime"] = NotifiedTime;
                }
                PutUserDataInJson(JsonConvert.SerializeObject(fileResult), _configPath.SubscriptionInfoPath);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Truncates and overwrites the file at Path, because append is false, and writes a
        /// trailing newline. Inside this method the parameter hides System.IO.Path. Callers pass an
        /// already serialised string, so ToString returns it as is.
        /// </summary>
        public void PutUserDataInJson(dynamic JSONresult, string Path)
        {
            try
            {
                using (StreamWriter writer = new StreamWriter(Path, false))
                {
                    writer.WriteLine(JSONresult.ToString());
                    writer.Close();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Finds the configured task folder by name, together with its settings extended property.
        /// When no folder matches, it creates the folder, subscribes to it, adds a settings entry
        /// keyed by the folder id, stores the subscription record and logs it. When a folder
        /// matches, it loads the existing settings instead. The settings are returned, not written
        /// back to the folder here.
        /// </summary>
        public async Task<TodoWebhookConfigResponse> ConfigureTodoWebhook(string token, string upn)
        {
            try
            {
                WebhookManager webhookManager = new WebhookManager();
                // Single quotes are doubled to form an OData string literal, so a folder named
                // Bob's is filtered as 'Bob''s'. A null folder name becomes ''.
                string Filter = "$filter=name eq '" + (_sharepointSyncInfo.OutlookFolderName ?? string.Empty).Replace("'", "''") + "' & $expand = SingleValueExtendedProperties($filter = PropertyId eq 'String {66f5a359-4659-4830-9070-00047ec6ac6e} Name Setting')";
                List<TaskFolder> taskFoldersFiltered = await webhookManager.GetOutlookTaskFolders(token, _sharepointSyncInfo.OutlookUrl, Filter);
                JObject taskFolderSettings = new JObject();

                TaskFolder taskFolder;
                if (taskFoldersFiltered == null || (taskFoldersFiltered != null && taskFoldersFiltered.Count == 0))
                {
                    taskFolder = await webhookManager.CreateOutlookTaskFolder(token, _sharepointSyncInfo.OutlookUrl, _sharepointSyncInfo.OutlookFolderName);
                    TodoSubscriptionModel TodoSub = await webhookManager.AddTaskFolderWebHookAsync(_sharepointSyncInfo.OutlookUrl, taskFolder.Id, _sharepointSyncInfo.notificationUrlForTodo, token, 3);
                    // The new entry's SubscriptionId is the Outlook subscription id, so later
                    // notifications can be matched to this folder entry.
                    taskFolderSettings = SetTaskFolderSettings(taskFolder.Id, TodoSub.Id, taskFolderSettings);
                    // Both id and TaskFolderId are the folder id, which gives one stored record
                    // per folder. The user name is lowercased to match the other lookups.
                    ToDoSubscription todoSubModel = new ToDoSubscription
                    {
                        id = taskFolder.Id,
                        UserName = upn.ToLower(),
                        TaskFolderId = taskFolder.Id,
                        SubscriptionId = TodoSub.Id,
                        SubscriptionExpirationDateTime = TodoSub.SubscriptionExpirationDateTime
                    };
                    await _subscriptionService.CreateToDoSubscriptionData(todoSubModel);

                    await AddHistoryLog(TodoSub.Id, taskFolder.Id, $"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss.FFFZ}", new List<string>() { upn.ToLower() }, "Success", "Todo Subscription created");
                }
                else
                {
                    // Only the first matching folder is used when several share the name.
                    taskFolder = taskFoldersFiltered[0];
                    if (taskFolder != null
                        && taskFolder.SingleValueExtendedProperties != null
                        && taskFolder.SingleValueExtendedProperties[0] != null)
                    {
                        // Parses the first extended property's Value as the settings JSON. When no
                        // property is returned, the empty JObject from above is kept.
                        taskFolderSettings = JsonConvert.DeserializeObject(taskFolder.SingleValueExtendedProperties[0].Value);
                    }

                }
                return new TodoWebhookConfigResponse()
                {
                    TaskFolderSettings = taskFolderSettings,
                    TaskFolder = taskFolder
                };

            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        public async Task<TodoSubscriptionModel> ConfigureTodoWebhookForResolvingRenewalError(string token, string upn, ToDoSubscription todoSubscription)
        {
            WebhookManager webhookManager = new WebhookManager();
            string Filter = "$filter=name eq '" + (_sharepointSyncInfo.OutlookFolderName ?? string.Empty).Replace("'", "''") + "' & $expand = SingleValueExtendedProperties($filter = PropertyId eq 'String {66f5a359-4659-4830-9070-00047ec6ac6e} Name Setting')";
            List<TaskFolder> taskFoldersFiltered = await webhookManager.GetOutlookTaskFolders(token, _sharepointSyncInfo.OutlookUrl, Filter);

            TodoSubscriptionModel TodoSub = new TodoSubscriptionModel();
            JObject taskFolderSettings = new JObject();

            TaskFolder taskFolder;
            if (taskFoldersFiltered != null && taskFoldersFiltered.Count > 0)
            {
                taskFolder = taskFoldersFiltered[0];
                TodoSub = await webhookManager.AddTaskFolderWebHookAsync(_sharepointSyncInfo.OutlookUrl, taskFolder.Id, _sharepointSyncInfo.notificationUrlForTodo, token, 3);
                if (taskFolder != null
                        && taskFolder.SingleValueExtendedProperties != null
                        && taskFolder.SingleValueExtendedProperties[0] != null)
                {
                    taskFolderSettings = JsonConvert.DeserializeObject(taskFolder.SingleValueExtendedProperties[0].Value);
                }
                // Replaces only the folder's own entry, which resets its LastSyncTime to null and
                // its ItemIds to empty. Entries for lists under other keys are kept.
                taskFolderSettings = SetTaskFolderSettings(taskFolder.Id, TodoSub.Id, taskFolderSettings);
                // An existing record keeps its id and user and only gets the new subscription id
                // and expiry. Without one, a record is created keyed by the folder id.
                if (todoSubscription != null)
                {
                    todoSubscription.SubscriptionExpirationDateTime = TodoSub.SubscriptionExpirationDateTime;
                    todoSubscription.SubscriptionId = TodoSub.Id;
                    await _subscriptionService.UpdateToDoSubscription(todoSubscription);
                }
                else
                {
                    ToDoSubscription todoSubModel = new ToDoSubscription
                    {
                        id = taskFolder.Id,
                        UserName = upn.ToLower(),
                        TaskFolderId = taskFolder.Id,
                        SubscriptionId = TodoSub.Id,
                        SubscriptionExpirationDateTime = TodoSub.SubscriptionExpirationDateTime
                    };
                    await _subscriptionService.CreateToDoSubscriptionData(todoSubModel);
                }
                // The PATCH body carries the full settings JSON under the same property id used in
                // the lookup filter, so the next lookup reads these settings back.
                var settingsPatch = new { SingleValueExtendedProperties = new List<Webhook.Common.Models.ExtendedProperty>() { } };
                settingsPatch.SingleValueExtendedProperties.Add(new Webhook.Common.Models.ExtendedProperty()
                {
                    PropertyId = "String {66f5a359-4659-4830-9070-00047ec6ac6e} Name Setting",
                    Value = JsonConvert.SerializeObject(taskFolderSettings)
                });
                await webhookManager.UpdateOutlookTaskFolderSettings(token, _sharepointSyncInfo.OutlookUrl, taskFolder.Id, settingsPatch);
                await AddHistoryLog(TodoSub.Id, taskFolder.Id, $"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss.FFFZ}", new List<string>() { upn.ToLower() }, "Success", "Todo Subscription created");
            }
            return TodoSub;
        }
        /// <summary>
        /// Keeps one SharePoint subscription per list, stored under the list id and shared by every
        /// user who configures that list. For an existing subscription, the user is added only if
        /// absent, and the settings come back unchanged. For a new list, a webhook is created and
        /// recorded, and a settings entry keyed by the list id is added and returned.
        /// </summary>
        public async Task<dynamic> ConfigureSpWebhook(string token, string upn, string siteUrl, string listId, string mapping, dynamic TaskFolderSettings)
        {
            try
            {
                WebhookManager webhookManager = new WebhookManager();
                dynamic ListResult = await webhookManager.GetSharepointList(siteUrl, listId, token);

                SPSubscription subscriptionForList = await _subscriptionService.GetSPSubscriptionByListId(listId);


                UserData user = new UserData
                {
                    UserId = upn.ToLower(),
                    ConfiguredTime = $"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss.FFFZ}",
                };

                List<string> userIds = new List<string>();

                if (subscriptionForList != null)
                {
                    // UserId comparison is exact, so it relies on stored ids being lowercased as
                    // they are here.
                    var indexOfUpn = subscriptionForList.Users.FindIndex((m) => { return m.UserId == upn.ToLower(); });

                    userIds = new List<string>();
                    // The ids are collected before the new user is added. With Users [a] and upn
                    // b, the history entry lists only [a].
                    foreach (var subUser in subscriptionForList.Users)
                    {
                        userIds.Add(subUser.UserId);
                    }

                    // An already-present user causes no update and no history entry.
                    if (indexOfUpn == -1)
                    {
                        subscriptionForList.Users.Add(user);
                        await _subscriptionService.UpdateSpSubscription(subscriptionForList);
                        await AddHistoryLog(subscriptionForList.id, listId, $"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss.FFFZ}", userIds, "Success", "Sharepoint list Subscription updated(Subscription already exist)");
                    }
                }
                else
                {
                    SubscriptionModel Sub = await webhookManager.AddListWebHookAsync(siteUrl, listId, _sharepointSyncInfo.notificationUrlForList, token, 3);
                    string subscriptionId = Sub.Id;
                    List<UserData> users = new List<UserData>();
                    users.Add(user);
                    SPSubscription listSubModel = new SPSubscription
                    {
                        id = listId,
                        ListId = listId,
                        SubscriptionId = subscriptionId,
                        SiteTitle = ListResult["SiteTitle"],
                        ListTitle = ListResult["Title"],
                        SubscriptionExpirationDateTime = $"{Sub.ExpirationDateTime:yyyy-MM-ddTHH:mm:ss.FFFZ}",
                        Users = users,
                        Mapping = mapping,
                        SiteUrl = siteUrl
                    };
                    userIds = new List<string>();
                    foreach (var subUser in users)
                    {
                        userIds.Add(subUser.UserId);
                    }
                    // The entry's SubscriptionId is listSubModel.id, which is the list id. The
                    // SharePoint subscription id is kept only in the stored record.
                    TaskFolderSettings = SetTaskFolderSettings(listId, listSubModel.id, TaskFolderSettings);
                    await _subscriptionService.CreateSpSubscriptionData(listSubModel);

                    await AddHistoryLog(subscriptionId, listId, $"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss.FFFZ}", userIds, "Success", "Sharepoint list Subscription created");
                }
                return TaskFolderSettings;

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Sets key id to a fresh entry with a null LastSyncTime, the given subscription id and an
        /// empty ItemIds list, replacing any existing entry. It changes the passed object and
        /// returns that same object. The argument must support a string indexer, such as a JObject.
        /// </summary>
        public dynamic SetTaskFolderSettings(string id, string subId, dynamic TaskFolderSettings)
        {
            TaskFolderSettings[id] = JObject.FromObject(new Settings()
            {
                LastSyncTime = null,
                SubscriptionId = subId,
                ItemIds = new List<string>()
            });
            return TaskFolderSettings;
        }
        /// <summary>
        /// Builds a history entry with an empty id and returns whatever the service's
        /// CreateHistoryLog gives back. Callers pass the current UTC time, formatted as above, as
        /// runtime.
        /// </summary>
        public async Task<HistoryLog> AddHistoryLog(string subId, string ListOrFolderId, string runtime, List<string> users, string status, string action)
        {
            HistoryLog historyLog = new HistoryLog
            {
                id = string.Empty,
                SubscriptionId = subId,
                ListOrFolderId = ListOrFolderId,
                LastRunTime = runtime,
                Users = users,
                Status = status,
                Action = action
            };
            return await _subscriptionService.CreateHistoryLog(historyLog);
        }
    }
}

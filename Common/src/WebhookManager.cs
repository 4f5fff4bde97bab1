using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Webhook.Common.Models;

namespace Common
{
    /// <summary>
    /// REST client of the Outlook task-folder API (base address outlookUrl) and the SharePoint list
    /// API (base address siteUrl) with a bearer token. A failing status throws
    /// HttpRequestException.
    /// </summary>
    public class WebhookManager
    {
        /// <summary>
        /// One client for all instances. Auth and accept headers are set per request instead of on
        /// DefaultRequestHeaders because each call carries its own token.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();

        /// <summary>
        /// filter is the query string after "?", for example "$filter=name eq 'Sync'".
        /// </summary>
        public async Task<List<TaskFolder>> GetOutlookTaskFolders(string token, string outlookUrl, string filter)
        {
            string result = await Send(HttpMethod.Get, OutlookApi(outlookUrl) + "/taskfolders?" + filter, token, null);
            // A response without value gives null rather than an exception.
            return JObject.Parse(result)["value"]?.ToObject<List<TaskFolder>>();
        }

        public async Task<TaskFolder> CreateOutlookTaskFolder(string token, string outlookUrl, string name)
        {
            return JsonConvert.DeserializeObject<TaskFolder>(await Send(HttpMethod.Post, OutlookApi(outlookUrl) + "/taskfolders", token, new { Name = name }));
        }

        /// <summary>
        /// Subscribes notificationUrl to the created, updated and deleted tasks of the folder; the
        /// subscription expires expirationDays days from now.
        /// </summary>
        public async Task<TodoSubscriptionModel> AddTaskFolderWebHookAsync(string outlookUrl, string taskFolderId, string notificationUrl, string token, int expirationDays)
        {
            // A dictionary because "@odata.type" is not a valid member name for an anonymous type.
            // With FFF, trailing zero milliseconds are dropped together with the dot, so whole
            // seconds give "...T12:00:00Z" and 500 ms gives "...T12:00:00.5Z".
            var body = new Dictionary<string, object>
            {
                { "@odata.type", "#Microsoft.OutlookServices.PushSubscription" },
                { "Resource", OutlookApi(outlookUrl) + "/taskfolders('" + taskFolderId + "')/tasks" },
                { "NotificationURL", notificationUrl },
                { "ChangeType", "Created, Updated, Deleted" },
                { "SubscriptionExpirationDateTime", $"{DateTime.UtcNow.AddDays(expirationDays):yyyy-MM-ddTHH:mm:ss.FFFZ}" }
            };
            return JsonConvert.DeserializeObject<TodoSubscriptionModel>(await Send(HttpMethod.Post, OutlookApi(outlookUrl) + "/subscriptions", token, body));
        }

        public async Task<TaskFolder> UpdateOutlookTaskFolderSettings(string token, string outlookUrl, string taskFolderId, object body)
        {
            return JsonConvert.DeserializeObject<TaskFolder>(await Send(HttpMethod.Patch, OutlookApi(outlookUrl) + "/taskfolders('" + taskFolderId + "')", token, body));
        }

        /// <summary>
        /// The list's properties with its web's title added as SiteTitle.
        /// </summary>
        public async Task<JObject> GetSharepointList(string siteUrl, string listId, string token)
        {
            JObject list = JObject.Parse(await Send(HttpMethod.Get, ListApi(siteUrl, listId), token, null));
            JObject web = JObject.Parse(await Send(HttpMethod.Get, siteUrl.TrimEnd('/') + "/_api/web?$select=Title", token, null));
            // Overwrites any SiteTitle property the list already had.
            list["SiteTitle"] = web["Title"];
            return list;
        }

        /// <summary>
        /// Subscribes notificationUrl to the list; the subscription expires expirationDays days
        /// from now.
        /// </summary>
        public async Task<SubscriptionModel> AddListWebHookAsync(string siteUrl, string listId, string notificationUrl, string token, int expirationDays)
        {
            string listApi = ListApi(siteUrl, listId);
            // Member names are serialised as written, so their lower-case spelling is what the
            // service receives.
            var body = new
            {
                resource = listApi,
                notificationUrl = notificationUrl,
                expirationDateTime = $"{DateTime.UtcNow.AddDays(expirationDays):yyyy-MM-ddTHH:mm:ss.FFFZ}"
            };
            return JsonConvert.DeserializeObject<SubscriptionModel>(await Send(HttpMethod.Post, listApi + "/subscriptions", token, body));
        }

        private static string OutlookApi(string outlookUrl)
        {
            return outlookUrl.TrimEnd('/') + "/api/v2.0/me";
        }

        private static string ListApi(string siteUrl, string listId)
        {
            return siteUrl.TrimEnd('/') + "/_api/web/lists(guid'" + listId + "')";
        }

        private static async Task<string> Send(HttpMethod method, string url, string token, object body)
        {
            // A new message on every call, since an HttpRequestMessage cannot be sent twice.
            var request = new HttpRequestMessage(method, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }
            using (var response = await httpClient.SendAsync(request))
            {
                // The body is read before the status check so the exception message carries the
                // server's error text.
                string content = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException(method + " " + url + " answered " + (int)response.StatusCode + ": " + content);
                }
                return content;
            }
        }
    }
}

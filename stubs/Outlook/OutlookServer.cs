// Stand-in for the Outlook REST task-folder API (<base>/api/v2.0/me/taskfolders, .../subscriptions)
// and the SharePoint list REST API (<site>/_api/web, .../lists(guid'<id>'), .../subscriptions),
// which these machines cannot reach. A Kestrel server on 127.0.0.1 with a free port, started
// in-process. Every call needs a bearer token; each token has its own mailbox of task folders.
// Folders, their single-value extended properties, SharePoint webs and lists, and the push/webhook
// subscriptions are kept in memory, so every answer follows from the earlier requests.
// Webs and lists are added with AddList (the callers only read them).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Stubs.Outlook
{
    public sealed class OutlookServer : IAsyncDisposable
    {
        private readonly WebApplication _app;
        private readonly object _gate = new object();
        private readonly Dictionary<string, List<JsonObject>> _mailboxes = new Dictionary<string, List<JsonObject>>();
        private readonly Dictionary<string, JsonObject> _webs = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Base address, for example http://127.0.0.1:40123.</summary>
        public string Url { get; private set; }

        /// <summary>Every subscription made, Outlook and SharePoint, in order.</summary>
        public List<JsonObject> Subscriptions { get; } = new List<JsonObject>();

        private OutlookServer()
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Logging.ClearProviders();
            _app = builder.Build();
            _app.Run(Handle);
        }

        public static async Task<OutlookServer> StartAsync()
        {
            var server = new OutlookServer();
            await server._app.StartAsync();
            server.Url = server._app.Urls.First();
            return server;
        }

        /// <summary>
        /// Adds a list (and its web, titled siteTitle, if new) under siteUrl on this server and
        /// gives the list id.
        /// </summary>
        public string AddList(string siteUrl, string siteTitle, string listTitle)
        {
            string id = Guid.NewGuid().ToString();
            lock (_gate)
            {
                string site = new Uri(siteUrl).AbsolutePath.TrimEnd('/');
                if (!_webs.TryGetValue(site, out var web))
                {
                    _webs[site] = web = new JsonObject { ["Title"] = siteTitle, ["Lists"] = new JsonObject() };
                }
                web["Lists"][id] = new JsonObject { ["Id"] = id, ["Title"] = listTitle };
            }
            return id;
        }

        public async ValueTask DisposeAsync()
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }

        private async Task Handle(HttpContext context)
        {
            string auth = context.Request.Headers.Authorization.ToString();
            string token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : "";
            string text = await new StreamReader(context.Request.Body).ReadToEndAsync();
            (int status, JsonNode answer) result;
            // Any non-empty token is accepted and gets its own mailbox on first use, in Route. The
            // real services answer 401 to a token they did not issue.
            if (token.Length == 0)
            {
                result = Error(401, "InvalidAuthenticationToken", "Bearer token is empty.");
            }
            else
            {
                var query = (context.Request.QueryString.Value ?? "").TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
                    .Select(part => part.Split('=', 2))
                    .ToDictionary(pair => Uri.UnescapeDataString(pair[0]).Trim(), pair => pair.Length > 1 ? Uri.UnescapeDataString(pair[1]).Trim() : "");
                JsonObject body = text.Length > 0 ? JsonNode.Parse(text) as JsonObject : null;
                lock (_gate)
                {
                    result = Route(context.Request.Method, context.Request.Path.Value, query, body, token);
                }
            }
            context.Response.StatusCode = result.status;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(result.answer.ToJsonString());
        }

        private (int, JsonNode) Route(string method, string path, Dictionary<string, string> query, JsonObject body, string token)
        {
            if (!_mailboxes.TryGetValue(token, out var folders))
            {
                _mailboxes[token] = folders = new List<JsonObject>();
            }
            Match match;
            if (path.Equals("/api/v2.0/me/taskfolders", StringComparison.OrdinalIgnoreCase))
            {
                if (method == "GET")
                {
                    return ListFolders(folders, query);
                }
                if (method == "POST")
                {
                    string name = (string)body?["Name"];
                    if (string.IsNullOrEmpty(name))
                    {
                        return Error(400, "ErrorInvalidRequest", "Name is required.");
                    }
                    if (folders.Any(f => string.Equals((string)f["Name"], name, StringComparison.OrdinalIgnoreCase)))
                    {
                        return Error(409, "ErrorFolderExists", "A folder with the specified name already exists.");
                    }
                    var folder = new JsonObject { ["Id"] = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Replace('+', '-').Replace('/', '_'), ["Name"] = name, ["Properties"] = new JsonArray() };
                    folders.Add(folder);
                    return (201, Shown(folder, null));
                }
            }
            else if ((match = Regex.Match(path, @"^/api/v2\.0/me/taskfolders\('([^']+)'\)$", RegexOptions.IgnoreCase)).Success && method == "PATCH")
            {
                var folder = folders.FirstOrDefault(f => (string)f["Id"] == match.Groups[1].Value);
                if (folder == null)
                {
                    return Error(404, "ErrorItemNotFound", "The specified object was not found in the store.");
                }
                if (body?["Name"] != null)
                {
                    folder["Name"] = (string)body["Name"];
                }
                var properties = folder["Properties"].AsArray();
                foreach (var property in body?["SingleValueExtendedProperties"]?.AsArray() ?? new JsonArray())
                {
                    var old = properties.FirstOrDefault(p => string.Equals((string)p["PropertyId"], (string)property["PropertyId"], StringComparison.OrdinalIgnoreCase));
                    properties.Remove(old);
                    properties.Add(new JsonObject { ["PropertyId"] = (string)property["PropertyId"], ["Value"] = (string)property["Value"] });
                }
                return (200, Shown(folder, null));
            }
            else if (path.Equals("/api/v2.0/me/subscriptions", StringComparison.OrdinalIgnoreCase) && method == "POST")
            {
                match = Regex.Match((string)body?["Resource"] ?? "", @"/api/v2\.0/me/taskfolders\('([^']+)'\)/tasks$", RegexOptions.IgnoreCase);
                if (!match.Success || !folders.Any(f => (string)f["Id"] == match.Groups[1].Value))
                {
                    return Error(404, "ErrorItemNotFound", "The resource to subscribe to was not found.");
                }
                return Subscribe(body, "NotificationURL", "SubscriptionExpirationDateTime", new JsonObject
                {
                    ["@odata.type"] = "#Microsoft.OutlookServices.PushSubscription",
                    ["Id"] = Guid.NewGuid().ToString(),
                    ["Resource"] = (string)body["Resource"],
                    ["ChangeType"] = (string)body["ChangeType"],
                });
            }
            else if ((match = Regex.Match(path, @"^(.*?)/_api/web(/lists\(guid'([0-9a-fA-F-]+)'\))?(/subscriptions)?$", RegexOptions.IgnoreCase)).Success)
            {
                if (!_webs.TryGetValue(match.Groups[1].Value.TrimEnd('/'), out var web))
                {
                    return Error(404, "System.IO.FileNotFoundException", "The web was not found.");
                }
                if (!match.Groups[2].Success && method == "GET")
                {
                    return (200, new JsonObject { ["Title"] = (string)web["Title"] });
                }
                var list = match.Groups[2].Success ? web["Lists"][match.Groups[3].Value.ToLowerInvariant()] : null;
                if (list == null)
                {
                    return Error(404, "System.ArgumentException", "List does not exist.");
                }
                if (!match.Groups[4].Success && method == "GET")
                {
                    return (200, list.DeepClone());
                }
                if (match.Groups[4].Success && method == "POST")
                {
                    return Subscribe(body, "notificationUrl", "expirationDateTime", new JsonObject
                    {
                        ["id"] = Guid.NewGuid().ToString(),
                        ["resource"] = (string)list["Id"],
                    });
                }
            }
            return Error(404, "NotFound", method + " " + path + " is not served.");
        }

        private (int, JsonNode) ListFolders(List<JsonObject> folders, Dictionary<string, string> query)
        {
            IEnumerable<JsonObject> found = folders;
            if (query.TryGetValue("$filter", out var filter))
            {
                // Only the filter name eq '...' is understood, with '' standing for a quote. Any
                // other OData filter gives 400 here, although the real service accepts it.
                var name = Regex.Match(filter, @"^name\s+eq\s+'((?:[^']|'')*)'$", RegexOptions.IgnoreCase);
                if (!name.Success)
                {
                    return Error(400, "ErrorInvalidUrlQueryFilter", "The filter is not supported: " + filter);
                }
                found = found.Where(f => string.Equals((string)f["Name"], name.Groups[1].Value.Replace("''", "'"), StringComparison.OrdinalIgnoreCase));
            }
            string propertyId = null;
            if (query.TryGetValue("$expand", out var expand))
            {
                // Likewise, only an expand of SingleValueExtendedProperties filtered by one
                // PropertyId is understood, and other expand forms give 400.
                var property = Regex.Match(expand, @"^SingleValueExtendedProperties\s*\(\s*\$filter\s*=\s*PropertyId\s+eq\s+'([^']*)'\s*\)$", RegexOptions.IgnoreCase);
                if (!property.Success)
                {
                    return Error(400, "ErrorInvalidUrlQuery", "The expand is not supported: " + expand);
                }
                propertyId = property.Groups[1].Value;
            }
            return (200, new JsonObject { ["value"] = new JsonArray(found.Select(f => (JsonNode)Shown(f, propertyId)).ToArray()) });
        }

        /// <summary>
        /// The folder as Outlook shows it: the expanded extended property only when asked for and
        /// set.
        /// </summary>
        private static JsonObject Shown(JsonObject folder, string propertyId)
        {
            var shown = new JsonObject { ["Id"] = (string)folder["Id"], ["Name"] = (string)folder["Name"] };
            var properties = folder["Properties"].AsArray().Where(p => string.Equals((string)p["PropertyId"], propertyId, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (properties.Length > 0)
            {
                shown["SingleValueExtendedProperties"] = new JsonArray(properties.Select(p => p.DeepClone()).ToArray());
            }
            return shown;
        }

        private (int, JsonNode) Subscribe(JsonObject body, string urlName, string expiryName, JsonObject subscription)
        {
            string url = (string)body?[urlName];
            // No validation request is sent to the notification URL, and no notification is ever
            // sent. Outlook and SharePoint instead call that URL and require the validation token
            // to be echoed back before they create the subscription.
            if (!Uri.TryCreate(url, UriKind.Absolute, out _) || !DateTime.TryParse((string)body[expiryName], out var expiry) || expiry < DateTime.Now)
            {
                return Error(400, "InvalidRequest", urlName + " and a future " + expiryName + " are required.");
            }
            subscription[urlName] = url;
            subscription[expiryName] = (string)body[expiryName];
            Subscriptions.Add(subscription);
            return (201, subscription.DeepClone());
        }

        private static (int, JsonNode) Error(int status, string code, string message)
        {
            return (status, new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } });
        }
    }
}

using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Webhook.Common.Models
{
    /// <summary>
    /// An Outlook task folder; SingleValueExtendedProperties is present only when expanded.
    /// </summary>
    public class TaskFolder
    {
        public string Id { get; set; }
        public List<ExtendedProperty> SingleValueExtendedProperties { get; set; }
    }

    /// <summary>
    /// A single-value extended property; Value holds the text Outlook keeps (here JSON settings).
    /// </summary>
    public class ExtendedProperty
    {
        public string PropertyId { get; set; }
        public dynamic Value { get; set; }
    }

    /// <summary>
    /// An Outlook push subscription on a task folder's tasks.
    /// </summary>
    public class TodoSubscriptionModel
    {
        public string Id { get; set; }
        public string SubscriptionExpirationDateTime { get; set; }
    }

    /// <summary>
    /// A SharePoint list webhook subscription.
    /// </summary>
    public class SubscriptionModel
    {
        public string Id { get; set; }
        public DateTime ExpirationDateTime { get; set; }
    }

    public class TodoWebhookConfigResponse
    {
        public JObject TaskFolderSettings { get; set; }
        public TaskFolder TaskFolder { get; set; }
    }
}

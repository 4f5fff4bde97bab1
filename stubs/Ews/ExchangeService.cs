// Stand-in for the Exchange Web Services Managed API (Microsoft.Exchange.WebServices, which NuGet
// does not serve) talking to Exchange Online: the service, credentials, folder ids, folders,
// views, property sets and search filters. Nothing is dialled; the Url a caller sets is only kept.
// The mailboxes live in a local folder, ExchangeService.MailboxRoot: the environment variable
// EWS_MAILBOX_ROOT, else "Mailboxes" under the working directory (a caller may set it). Each
// mailbox is the sub-folder named by its address, which is its MsgFolderRoot; its Inbox is the
// "Inbox" folder inside; any sub-folder is a mail folder whose display name is the folder name.
// A well-known folder bound without a mailbox is taken directly under the root. Folder and item
// ids are paths relative to the root. Items are in Items.cs. The credentials are not checked.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2013_SP1 }
    public enum WellKnownFolderName { MsgFolderRoot, Inbox }
    public enum FolderTraversal { Shallow, Deep }
    public enum BasePropertySet { IdOnly, FirstClassProperties }
    public enum LogicalOperator { And, Or }

    public abstract class ExchangeCredentials
    {
    }

    public sealed class OAuthCredentials : ExchangeCredentials
    {
        public OAuthCredentials(string token)
        {
            Token = token;
        }

        internal string Token { get; }
    }

    public class ExchangeService
    {
        public static string MailboxRoot { get; set; } = Environment.GetEnvironmentVariable("EWS_MAILBOX_ROOT") ?? "Mailboxes";

        public ExchangeService() : this(ExchangeVersion.Exchange2013_SP1)
        {
        }

        public ExchangeService(ExchangeVersion requestedServerVersion)
        {
            RequestedServerVersion = requestedServerVersion;
        }

        public ExchangeVersion RequestedServerVersion { get; }
        public ExchangeCredentials Credentials { get; set; }
        public Uri Url { get; set; }

        public FindFoldersResults FindFolders(FolderId parentFolderId, SearchFilter searchFilter, FolderView view)
        {
            var option = view.Traversal == FolderTraversal.Deep ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            List<Folder> matches = Directory.GetDirectories(FolderPath(parentFolderId), "*", option)
                .OrderBy(p => p, StringComparer.Ordinal)
                .Select(p => new Folder(p))
                .Where(f => searchFilter == null || searchFilter.Matches(f))
                .ToList();
            return new FindFoldersResults(matches.Count, matches.Skip(view.Offset).Take(view.PageSize).ToList());
        }

        public FindItemsResults<Item> FindItems(FolderId parentFolderId, ItemView view)
        {
            return FindItems(parentFolderId, null, view);
        }

        /// <summary>
        /// Newest received first, like a mail folder; a page starts at view.Offset.
        /// </summary>
        public FindItemsResults<Item> FindItems(FolderId parentFolderId, SearchFilter searchFilter, ItemView view)
        {
            List<Item> matches = Directory.GetFiles(FolderPath(parentFolderId))
                .Where(p => p.EndsWith(".eml", StringComparison.OrdinalIgnoreCase))
                .Select(p => (Item)new EmailMessage(this, p, false))
                .Where(i => searchFilter == null || searchFilter.Matches(i))
                .OrderByDescending(i => i.DateTimeReceived)
                .ThenBy(i => i.Id.UniqueId, StringComparer.Ordinal)
                .ToList();
            List<Item> page = matches.Skip(view.Offset).Take(view.PageSize).ToList();
            return new FindItemsResults<Item>(matches.Count, view.Offset + page.Count < matches.Count, page);
        }

        internal static string Root => Path.GetFullPath(MailboxRoot);

        /// <summary>
        /// The full path of a path relative to the root, or null when it leads outside the root.
        /// </summary>
        internal static string InStore(string relativePath)
        {
            string root = Root;
            string full = Path.GetFullPath(Path.Combine(root, relativePath));
            return full == root || full.StartsWith(root + Path.DirectorySeparatorChar) ? full : null;
        }

        internal static string RelativeId(string fullPath)
        {
            return Path.GetRelativePath(Root, fullPath).Replace(Path.DirectorySeparatorChar, '/');
        }

        internal static string FolderPath(FolderId id)
        {
            string relative = id.UniqueId
                ?? Path.Combine(id.Mailbox ?? string.Empty, id.FolderName == WellKnownFolderName.Inbox ? "Inbox" : string.Empty);
            string path = InStore(relative);
            if (path == null || !Directory.Exists(path))
            {
                throw new InvalidOperationException("The specified folder could not be found in the store.");
            }
            return path;
        }
    }

    public sealed class FolderId
    {
        public FolderId(string uniqueId)
        {
            UniqueId = uniqueId;
        }

        public FolderId(WellKnownFolderName folderName) : this(folderName, null)
        {
        }

        public FolderId(WellKnownFolderName folderName, string mailbox)
        {
            FolderName = folderName;
            Mailbox = mailbox;
        }

        public string UniqueId { get; }
        public WellKnownFolderName? FolderName { get; }
        public string Mailbox { get; }
    }

    /// <summary>
    /// What a filter can read from a folder or an item.
    /// </summary>
    public abstract class ServiceObject
    {
        internal abstract object GetValue(PropertyDefinitionBase property);
    }

    public class Folder : ServiceObject
    {
        internal Folder(string path)
        {
            Id = new FolderId(ExchangeService.RelativeId(path));
            DisplayName = Path.GetFileName(path);
        }

        public FolderId Id { get; }
        public string DisplayName { get; }

        public static Folder Bind(ExchangeService service, WellKnownFolderName name)
        {
            return Bind(service, new FolderId(name));
        }

        public static Folder Bind(ExchangeService service, FolderId id)
        {
            return new Folder(ExchangeService.FolderPath(id));
        }

        internal override object GetValue(PropertyDefinitionBase property)
        {
            if (property == FolderSchema.DisplayName)
            {
                return DisplayName;
            }
            throw new NotSupportedException("A folder filter can only use " + FolderSchema.DisplayName.Name + ".");
        }
    }

    public abstract class PropertyDefinitionBase
    {
    }

    public sealed class PropertyDefinition : PropertyDefinitionBase
    {
        internal PropertyDefinition(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public static class FolderSchema
    {
        public static readonly PropertyDefinition DisplayName = new PropertyDefinition("DisplayName");
    }

    public static class ItemSchema
    {
        public static readonly PropertyDefinition DateTimeReceived = new PropertyDefinition("DateTimeReceived");
        public static readonly PropertyDefinition MimeContent = new PropertyDefinition("MimeContent");
    }

    public sealed class PropertySet
    {
        private readonly List<PropertyDefinitionBase> _properties = new List<PropertyDefinitionBase>();

        public PropertySet(params PropertyDefinitionBase[] additionalProperties) : this(BasePropertySet.IdOnly, additionalProperties)
        {
        }

        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinitionBase[] additionalProperties)
        {
            BasePropertySet = basePropertySet;
            _properties.AddRange(additionalProperties);
        }

        public BasePropertySet BasePropertySet { get; }

        public void Add(PropertyDefinitionBase property)
        {
            _properties.Add(property);
        }

        internal bool Contains(PropertyDefinitionBase property)
        {
            return _properties.Contains(property);
        }
    }

    public abstract class PagedView
    {
        protected PagedView(int pageSize)
        {
            PageSize = pageSize;
        }

        public int PageSize { get; set; }
        public int Offset { get; set; }
    }

    public sealed class ItemView : PagedView
    {
        public ItemView(int pageSize) : base(pageSize)
        {
        }
    }

    public sealed class FolderView : PagedView
    {
        public FolderView(int pageSize) : base(pageSize)
        {
        }

        public PropertySet PropertySet { get; set; }
        public FolderTraversal Traversal { get; set; }
    }

    public sealed class FindItemsResults<TItem> where TItem : Item
    {
        internal FindItemsResults(int totalCount, bool moreAvailable, IList<TItem> items)
        {
            TotalCount = totalCount;
            MoreAvailable = moreAvailable;
            Items = new Collection<TItem>(items);
        }

        public int TotalCount { get; }
        public bool MoreAvailable { get; }
        public Collection<TItem> Items { get; }
    }

    public sealed class FindFoldersResults
    {
        internal FindFoldersResults(int totalCount, IList<Folder> folders)
        {
            TotalCount = totalCount;
            Folders = new Collection<Folder>(folders);
        }

        public int TotalCount { get; }
        public Collection<Folder> Folders { get; }
    }

    public abstract class SearchFilter
    {
        internal abstract bool Matches(ServiceObject serviceObject);

        /// <summary>
        /// Compares a property with a value: strings ignore case, dates compare in UTC (a date
        /// without a kind is taken as local time, the service's time zone).
        /// </summary>
        public abstract class RelationalFilter : SearchFilter
        {
            private readonly PropertyDefinitionBase _property;
            private readonly object _value;

            protected RelationalFilter(PropertyDefinitionBase propertyDefinition, object value)
            {
                _property = propertyDefinition;
                _value = value;
            }

            internal int Compare(ServiceObject serviceObject)
            {
                object actual = serviceObject.GetValue(_property);
                if (actual is DateTime actualTime && _value is DateTime wantedTime)
                {
                    return actualTime.ToUniversalTime().CompareTo(wantedTime.ToUniversalTime());
                }
                if (actual is string actualText && _value is string wantedText)
                {
                    return string.Compare(actualText, wantedText, StringComparison.OrdinalIgnoreCase);
                }
                return Comparer.Default.Compare(actual, _value);
            }
        }

        public sealed class IsEqualTo : RelationalFilter
        {
            public IsEqualTo(PropertyDefinitionBase propertyDefinition, object value) : base(propertyDefinition, value)
            {
            }

            internal override bool Matches(ServiceObject serviceObject) => Compare(serviceObject) == 0;
        }

        public sealed class IsGreaterThanOrEqualTo : RelationalFilter
        {
            public IsGreaterThanOrEqualTo(PropertyDefinitionBase propertyDefinition, object value) : base(propertyDefinition, value)
            {
            }

            internal override bool Matches(ServiceObject serviceObject) => Compare(serviceObject) >= 0;
        }

        public sealed class IsLessThan : RelationalFilter
        {
            public IsLessThan(PropertyDefinitionBase propertyDefinition, object value) : base(propertyDefinition, value)
            {
            }

            internal override bool Matches(ServiceObject serviceObject) => Compare(serviceObject) < 0;
        }

        public sealed class SearchFilterCollection : SearchFilter
        {
            private readonly LogicalOperator _logicalOperator;
            private readonly SearchFilter[] _searchFilters;

            public SearchFilterCollection(LogicalOperator logicalOperator, params SearchFilter[] searchFilters)
            {
                _logicalOperator = logicalOperator;
                _searchFilters = searchFilters;
            }

            internal override bool Matches(ServiceObject serviceObject)
            {
                return _logicalOperator == LogicalOperator.And
                    ? _searchFilters.All(f => f.Matches(serviceObject))
                    : _searchFilters.Any(f => f.Matches(serviceObject));
            }
        }
    }
}

// Stand-in for the items of the Exchange Web Services Managed API (Microsoft.Exchange.WebServices,
// which NuGet does not serve): items, e-mail messages, MIME content and extended properties, kept
// in the local mailbox folders described in ExchangeService.cs. Each item is one MIME message in a
// "<name>.eml" file of its folder; its UniqueId is that file's path under the mailbox root, its
// DateTimeReceived the file's last write time (UTC), its Subject the MIME Subject header and its
// ItemClass "IPM.Note". Saving a new message writes its MIME content to a new file, and its
// extended properties to "<name>.props" beside it, one "tag type value" line each (tag in hex).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum MapiPropertyType { Integer }

    public sealed class ItemId
    {
        public ItemId(string uniqueId)
        {
            UniqueId = uniqueId;
        }

        public string UniqueId { get; }
    }

    public sealed class MimeContent
    {
        public MimeContent(string characterSet, byte[] content)
        {
            CharacterSet = characterSet;
            Content = content;
        }

        public string CharacterSet { get; set; }
        public byte[] Content { get; set; }
    }

    public sealed class ExtendedPropertyDefinition : PropertyDefinitionBase
    {
        public ExtendedPropertyDefinition(int tag, MapiPropertyType mapiType)
        {
            Tag = tag;
            MapiType = mapiType;
        }

        public int Tag { get; }
        public MapiPropertyType MapiType { get; }
    }

    public class Item : ServiceObject
    {
        private readonly Dictionary<ExtendedPropertyDefinition, object> _extendedProperties = new Dictionary<ExtendedPropertyDefinition, object>();

        internal Item(ExchangeService service)
        {
        }

        /// <summary>
        /// An item of the store, read from its file; the MIME content is kept only when asked for.
        /// </summary>
        internal Item(ExchangeService service, string path, bool loadMimeContent) : this(service)
        {
            byte[] content = File.ReadAllBytes(path);
            Id = new ItemId(ExchangeService.RelativeId(path));
            DateTimeReceived = File.GetLastWriteTimeUtc(path);
            Subject = Header(content, "Subject");
            if (loadMimeContent)
            {
                MimeContent = new MimeContent("us-ascii", content);
            }
        }

        public ItemId Id { get; private set; }
        public string ItemClass { get; } = "IPM.Note";
        public string Subject { get; }
        public DateTime DateTimeReceived { get; }
        public MimeContent MimeContent { get; set; }

        /// <summary>
        /// The value is converted to the property's MAPI type, so "1" for an Integer is 1.
        /// </summary>
        public void SetExtendedProperty(ExtendedPropertyDefinition extendedPropertyDefinition, object value)
        {
            _extendedProperties[extendedPropertyDefinition] = Convert.ToInt32(value);
        }

        public void Save(FolderId parentFolderId)
        {
            if (Id != null)
            {
                throw new InvalidOperationException("This operation can't be performed because this service object already has an ID.");
            }
            string path = Path.Combine(ExchangeService.FolderPath(parentFolderId), Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(path + ".eml", MimeContent?.Content ?? new byte[0]);
            if (_extendedProperties.Count > 0)
            {
                File.WriteAllLines(path + ".props", _extendedProperties.Select(p => p.Key.Tag.ToString("X4") + " " + p.Key.MapiType + " " + p.Value));
            }
            Id = new ItemId(ExchangeService.RelativeId(path + ".eml"));
        }

        internal override object GetValue(PropertyDefinitionBase property)
        {
            if (property == ItemSchema.DateTimeReceived)
            {
                return DateTimeReceived;
            }
            throw new NotSupportedException("An item filter can only use " + ItemSchema.DateTimeReceived.Name + ".");
        }

        /// <summary>
        /// The value of a header of the MIME header block, folded lines joined.
        /// </summary>
        private static string Header(byte[] content, string name)
        {
            using (var reader = new StringReader(Encoding.UTF8.GetString(content)))
            {
                string line;
                string value = null;
                while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                {
                    if (value != null)
                    {
                        if (line[0] != ' ' && line[0] != '\t')
                        {
                            break;
                        }
                        value += " " + line.Trim();
                    }
                    else if (line.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))
                    {
                        value = line.Substring(name.Length + 1).Trim();
                    }
                }
                return value;
            }
        }
    }

    public class EmailMessage : Item
    {
        public EmailMessage(ExchangeService service) : base(service)
        {
        }

        internal EmailMessage(ExchangeService service, string path, bool loadMimeContent) : base(service, path, loadMimeContent)
        {
        }

        public static EmailMessage Bind(ExchangeService service, ItemId id, PropertySet propertySet)
        {
            string path = ExchangeService.InStore(id.UniqueId);
            if (path == null || !path.EndsWith(".eml", StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
            {
                throw new InvalidOperationException("The specified object was not found in the store.");
            }
            return new EmailMessage(service, path, propertySet.Contains(ItemSchema.MimeContent));
        }
    }
}

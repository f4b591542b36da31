// Stands in for SharePoint (Microsoft.SharePoint.SPListItem and its collection): an item of a list
// in the in-memory farm with its field values (read and written by display, internal or static
// name or by field id), and the items a query returns, a page at a time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Taxonomy;

namespace Microsoft.SharePoint
{
    public class SPListItem : SPSecurableObject
    {
        internal readonly SPList List;
        internal int ItemId;
        private Guid uniqueId = Guid.NewGuid();
        /// <summary>Whether the code set Modified since the last save: the save keeps that value, as SharePoint does.</summary>
        private bool modifiedSet;
        internal readonly SPFolder FolderOf;
        internal readonly SPFile FileOf;
        internal SPFolder Container;
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Values the item computes from where it stands; they are neither stored nor copied.</summary>
        internal static readonly HashSet<string> Computed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ID", "FileRef", "FileLeafRef", "FileDirRef", "EncodedAbsUrl", "ContentType", "CheckoutUser", "_UIVersionString", "UniqueId", "FSObjType", "ServerUrl"
        };

        internal SPListItem(SPList list, SPFolder folder, SPFile file, int id)
        {
            List = list;
            FolderOf = folder;
            FileOf = file;
            ItemId = id;
            Container = folder != null ? folder.ParentFolderImpl : null;
        }

        internal override SPSecurableObject SecurableParent => List;

        internal override SPSite SecuritySite => List.Web.SiteImpl;

        private SPFolder Holder => Container ?? List.RootFolder;

        /// <summary>The field a name stands for: its internal, display or static name.</summary>
        internal SPField FieldOf(string name)
        {
            return List.FieldList.FirstOrDefault(f => f.InternalName == name)
                ?? List.FieldList.FirstOrDefault(f => f.Title == name)
                ?? List.FieldList.FirstOrDefault(f => f.StaticName == name)
                ?? List.FieldList.FirstOrDefault(f => string.Equals(f.InternalName, name, StringComparison.OrdinalIgnoreCase));
        }

        public object this[string fieldName]
        {
            get
            {
                var field = FieldOf(fieldName);
                return Get(field == null ? fieldName : field.InternalName, field);
            }
            set
            {
                var field = FieldOf(fieldName);
                Values[field == null ? fieldName : field.InternalName] = Store(value);
                modifiedSet |= string.Equals(fieldName, "Modified", StringComparison.OrdinalIgnoreCase);
            }
        }

        public object this[Guid fieldId]
        {
            get
            {
                var field = FieldById(fieldId);
                return Get(field == null ? SPBuiltInFieldId.NameOf(fieldId) : field.InternalName, field);
            }
            set
            {
                var field = FieldById(fieldId);
                Values[field == null ? SPBuiltInFieldId.NameOf(fieldId) : field.InternalName] = Store(value);
            }
        }

        private SPField FieldById(Guid id)
        {
            var field = List.FieldList.FirstOrDefault(f => f.Id == id);
            if (field == null && SPBuiltInFieldId.NameOf(id) == null)
            {
                throw new ArgumentException("Value does not fall within the expected range (no field " + id + ").");
            }
            return field;
        }

        private object Get(string key, SPField field)
        {
            object stored;
            bool has = Values.TryGetValue(key, out stored);
            switch (key)
            {
                case "ID": return ItemId;
                case "UniqueId": return uniqueId;
                case "FileRef": return ServerRelativeUrl;
                case "FileLeafRef": return FileOf != null ? FileOf.Name : FolderOf != null ? FolderOf.Name : ItemId + "_.000";
                case "FileDirRef": return Holder.ServerRelativeUrl;
                case "FSObjType": return FolderOf != null ? 1 : 0;
                case "EncodedAbsUrl": return new Uri(new Uri(List.Web.Url), Uri.EscapeUriString(ServerRelativeUrl)).AbsoluteUri;
                case "ServerUrl": return ServerRelativeUrl;
                case "ContentType": return ContentTypeOf()?.Name;
                case "ContentTypeId": return has ? new SPContentTypeId(Convert.ToString(stored)) : (object)ContentTypeOf()?.Id;
                case "_ModerationStatus": return has ? Convert.ToInt32(stored, CultureInfo.InvariantCulture) : 0;
                case "_UIVersionString": return FileOf != null ? FileOf.Version : "1.0";
                case "CheckoutUser":
                    var user = FileOf?.CheckedOutByUser;
                    return user == null ? null : user.ID + ";#" + user.Name;
            }
            if (!has) return null;
            return field == null ? stored : field.FromStored(stored, this);
        }

        /// <summary>What the item keeps of a value: value objects are kept in their text form.</summary>
        private static object Store(object value)
        {
            if (value is SPFieldUrlValue || value is SPFieldMultiChoiceValue || value is SPFieldUserValue
                || value is SPFieldUserValueCollection || value is SPContentTypeId || value is TaxonomyFieldValue || value is TaxonomyFieldValueCollection)
            {
                return value.ToString();
            }
            return value;
        }

        private SPContentType ContentTypeOf()
        {
            object stored;
            if (Values.TryGetValue("ContentTypeId", out stored) && stored != null)
            {
                var ct = List.ContentTypeList.FirstOrDefault(c => c.Id.ToString() == Convert.ToString(stored));
                if (ct != null) return ct;
            }
            return List.ContentTypeList.FirstOrDefault(c => c.Id.ToString().StartsWith("0x0120") == (FolderOf != null));
        }

        private string ServerRelativeUrl => FileOf != null ? FileOf.ServerRelativeUrl : FolderOf != null ? FolderOf.ServerRelativeUrl : Urls.Join(Holder.ServerRelativeUrl, ItemId + "_.000");

        public int ID => ItemId;

        public string Title => Convert.ToString(this["Title"]) is string t && t.Length > 0 ? t : FileOf != null ? FileOf.Name : FolderOf?.Name;

        /// <summary>The URL relative to the web.</summary>
        public string Url => Urls.Below(ServerRelativeUrl, List.Web.ServerRelativeUrl);

        public Guid UniqueId => uniqueId;

        public SPFile File => FileOf;

        public SPFolder Folder => FolderOf;

        public SPList ParentList => List;

        public SPWeb Web => List.Web;

        /// <summary>Sets who changed the item and when (and who made it, for a new one).</summary>
        internal void Stamp(bool created)
        {
            var user = List.Web.SiteImpl.CurrentUser;
            string who = user.ID + ";#" + user.Name;
            Values["Modified"] = DateTime.Now;
            Values["Editor"] = who;
            if (created)
            {
                Values["Created"] = DateTime.Now;
                Values["Author"] = who;
            }
        }

        private void Commit(bool stamp)
        {
            Values.TryGetValue("Modified", out object modified);
            if (stamp) Stamp(ItemId == 0);
            if (modifiedSet) Values["Modified"] = modified;
            modifiedSet = false;
            foreach (var field in List.FieldList.OfType<TaxonomyField>()) field.ResolveWssIds(this);
            if (ItemId == 0) List.AddItem(this);
            FarmFile.Commit();
        }

        public void Update()
        {
            if (FileOf != null && List.ForceCheckout && FileOf.Level != SPFileLevel.Checkout)
            {
                throw new InvalidOperationException("The file \"" + FileOf.ServerRelativeUrl + "\" is not checked out. You must first check out this document before making changes.");
            }
            Commit(true);
        }

        public void SystemUpdate() => Commit(false);

        public void SystemUpdate(bool incrementListItemVersion) => Commit(false);

        public void UpdateOverwriteVersion() => Commit(true);

        /// <summary>Removes the item (with its file or folder) from the list.</summary>
        public Guid Recycle()
        {
            Remove();
            FarmFile.Commit();
            return Guid.NewGuid();
        }

        internal void Remove()
        {
            if (FolderOf != null) FolderOf.Remove();
            else if (FileOf != null) FileOf.Remove();
            else lock (FarmFile.Sync) List.ItemList.Remove(this);
        }

        internal void Read(XElement e)
        {
            ItemId = FarmFile.Int(e, "ID", ItemId);
            uniqueId = FarmFile.Id(e, "UniqueId");
            foreach (var v in e.Elements("Value")) Values[FarmFile.Attr(v, "Name")] = v.Value;
            ReadSecurity(e, false);
        }

        internal XElement Write(XElement e)
        {
            e.SetAttributeValue("ID", ItemId);
            e.SetAttributeValue("UniqueId", uniqueId);
            foreach (var v in Values.Where(v => v.Value != null))
            {
                e.Add(new XElement("Value", new XAttribute("Name", v.Key), Text(v.Value)));
            }
            WriteSecurity(e, false);
            return e;
        }

        internal static string Text(object value)
        {
            if (value is DateTime d) return d.ToString("s", CultureInfo.InvariantCulture);
            if (value is bool b) return b ? "1" : "0";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public class SPListItemCollection : IEnumerable
    {
        private readonly SPList list;
        private readonly SPListItem[] items;
        private readonly SPListItemCollectionPosition next;

        internal SPListItemCollection(SPList list, SPListItem[] items, SPListItemCollectionPosition next)
        {
            this.list = list;
            this.items = items;
            this.next = next;
        }

        public int Count => items.Length;

        public SPListItem this[int index] => items[index];

        /// <summary>Where the next page starts; null after the last page.</summary>
        public SPListItemCollectionPosition ListItemCollectionPosition => next;

        public SPListItem GetItemById(int id) => list.GetItemById(id);

        public void DeleteItemById(int id)
        {
            list.GetItemById(id).Remove();
            FarmFile.Commit();
        }

        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class SPListItemCollectionPosition
    {
        internal readonly int Start;

        internal SPListItemCollectionPosition(int start) { Start = start; }
    }

    public class SPListItemVersion
    {
        private readonly Dictionary<string, object> values;

        internal SPListItemVersion(Dictionary<string, object> values) { this.values = values; }

        public object this[string fieldName] => values.TryGetValue(fieldName, out var v) ? v : null;
    }
}

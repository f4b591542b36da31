// Stands in for SharePoint (Microsoft.SharePoint.SPField, its subclasses and SPFieldCollection):
// fields of webs, lists and content types in the in-memory farm, each kept as its CAML schema
// (<Field ID= Name= DisplayName= Type= .../>). A collection gives back the same subclass that was
// added or created (lookup, user, multi-choice, taxonomy).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Taxonomy;

namespace Microsoft.SharePoint
{
    public class SPField
    {
        internal XElement Schema;
        internal SPFieldCollection Collection;
        internal SPWeb OwnerWeb;
        internal SPList OwnerList;
        internal bool BuiltIn;

        public SPField(SPFieldCollection fields, string fieldTypeName, string displayName)
            : this(new XElement("Field", new XAttribute("ID", Guid.NewGuid().ToString("B")), new XAttribute("Type", fieldTypeName),
                new XAttribute("Name", NameFor(displayName)), new XAttribute("StaticName", NameFor(displayName)), new XAttribute("DisplayName", displayName)))
        {
            Collection = fields;
        }

        internal SPField(XElement schema) { Schema = schema; }

        private static string NameFor(string displayName)
        {
            string name = Urls.Encode(displayName);
            return name.Length > 32 ? name.Substring(0, 32) : name;
        }

        internal string Attr(string name) => FarmFile.Attr(Schema, name);

        internal void SetAttr(string name, object value) => Schema.SetAttributeValue(name, value);

        public Guid Id => new Guid(Attr("ID"));

        public string InternalName => Attr("Name");

        public string Title
        {
            get => Attr("DisplayName") ?? InternalName;
            set => SetAttr("DisplayName", value);
        }

        public string StaticName
        {
            get => Attr("StaticName") ?? InternalName;
            set => SetAttr("StaticName", value);
        }

        /// <summary>Whether only SharePoint sets the field's values (ReadOnly="TRUE" in its schema).</summary>
        public bool ReadOnlyField => FarmFile.Bool(Schema, "ReadOnly");

        public string Group
        {
            get => Attr("Group");
            set => SetAttr("Group", value);
        }

        internal string TypeAsString => Attr("Type") ?? "Text";

        public Type FieldValueType
        {
            get
            {
                switch (TypeAsString)
                {
                    case "URL": return typeof(SPFieldUrlValue);
                    case "DateTime": return typeof(DateTime);
                    case "Number":
                    case "Currency": return typeof(double);
                    case "Integer":
                    case "Counter": return typeof(int);
                    case "Boolean": return typeof(bool);
                    case "User":
                    case "UserMulti": return typeof(SPFieldUserValue);
                    case "MultiChoice": return typeof(SPFieldMultiChoiceValue);
                    case "TaxonomyFieldType": return typeof(TaxonomyFieldValue);
                    case "TaxonomyFieldTypeMulti": return typeof(TaxonomyFieldValueCollection);
                    default: return typeof(string);
                }
            }
        }

        public SPList ParentList => OwnerList;

        public string SchemaXml
        {
            get => Schema.ToString(SaveOptions.DisableFormatting);
            set
            {
                var schema = XElement.Parse(value);
                if (schema.Attribute("ID") == null) schema.SetAttributeValue("ID", Id.ToString("B"));
                Schema = schema;
            }
        }

        public void Update() => Update(false);

        /// <summary>Saves the field; a site column's change goes to the lists' copies when asked.</summary>
        public void Update(bool pushChangesToLists)
        {
            if (pushChangesToLists && OwnerList == null && OwnerWeb != null)
            {
                foreach (var web in OwnerWeb.SiteImpl.Impl.Webs(OwnerWeb))
                {
                    foreach (var copy in web.ListList.SelectMany(l => l.FieldList).Where(f => f.Id == Id && f != this))
                    {
                        copy.Schema = new XElement(Schema);
                    }
                }
            }
            FarmFile.Commit();
        }

        /// <summary>A stored value in the type this field gives back.</summary>
        internal virtual object FromStored(object stored, SPListItem item)
        {
            var s = stored as string;
            if (s == null) return stored;
            switch (TypeAsString)
            {
                case "Number":
                case "Currency":
                    double d;
                    return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : stored;
                case "Integer":
                case "Counter":
                    int i;
                    return int.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out i) ? i : stored;
                case "DateTime":
                    DateTime t;
                    return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out t) ? t : stored;
                case "Boolean":
                    return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
                default:
                    return stored;
            }
        }

        /// <summary>The field of the class its schema's Type names.</summary>
        internal static SPField FromSchema(XElement schema, SPWeb web, SPList list)
        {
            schema = new XElement(schema);
            if (schema.Attribute("ID") == null) schema.SetAttributeValue("ID", Guid.NewGuid().ToString("B"));
            if (schema.Attribute("Name") == null) schema.SetAttributeValue("Name", NameFor(FarmFile.Attr(schema, "DisplayName") ?? FarmFile.Attr(schema, "StaticName")));
            SPField field;
            switch (FarmFile.Attr(schema, "Type"))
            {
                case "Lookup":
                case "LookupMulti": field = new SPFieldLookup(schema); break;
                case "User":
                case "UserMulti": field = new SPFieldUser(schema); break;
                case "MultiChoice": field = new SPFieldMultiChoice(schema); break;
                case "TaxonomyFieldType":
                case "TaxonomyFieldTypeMulti": field = new TaxonomyField(schema); break;
                default: field = new SPField(schema); break;
            }
            field.OwnerWeb = web;
            field.OwnerList = list;
            return field;
        }

        /// <summary>A copy of this field (same id and class) for another web, list or content type.</summary>
        internal SPField CopyTo(SPList list, SPWeb web, bool builtIn)
        {
            var copy = FromSchema(Schema, web ?? list.Web, list);
            copy.BuiltIn = builtIn;
            return copy;
        }

        /// <summary>The site columns every root web has.</summary>
        internal static void AddBuiltIns(SPWeb root)
        {
            foreach (var f in new[] { "Title:Text:Title", "FileLeafRef:File:Name", "Created:DateTime:Created", "Modified:DateTime:Modified", "Author:User:Created By", "Editor:User:Modified By" })
            {
                var p = f.Split(':');
                var schema = new XElement("Field", new XAttribute("ID", SPBuiltInFieldId.IdOf(p[0]).ToString("B")), new XAttribute("Name", p[0]),
                    new XAttribute("StaticName", p[0]), new XAttribute("DisplayName", p[2]), new XAttribute("Type", p[1]), new XAttribute("Group", "_Hidden"));
                // Who made or changed an item and when are set by SharePoint only.
                if (p[1] == "DateTime" || p[1] == "User") schema.SetAttributeValue("ReadOnly", "TRUE");
                var field = FromSchema(schema, root, null);
                field.BuiltIn = true;
                root.FieldList.Add(field);
            }
        }
    }

    public class SPFieldLookup : SPField
    {
        internal SPFieldLookup(XElement schema) : base(schema) { }

        public string LookupList
        {
            get => Attr("List");
            set => SetAttr("List", value);
        }

        public Guid LookupWebId
        {
            get => string.IsNullOrEmpty(Attr("WebId")) ? Guid.Empty : new Guid(Attr("WebId"));
            set => SetAttr("WebId", value.ToString("B"));
        }
    }

    public class SPFieldUser : SPFieldLookup
    {
        internal SPFieldUser(XElement schema) : base(schema) { }
    }

    public class SPFieldMultiChoice : SPField
    {
        internal SPFieldMultiChoice(XElement schema) : base(schema) { }
    }

    public class SPFieldLink
    {
        private readonly Guid id;

        internal SPFieldLink(Guid id) { this.id = id; }

        public Guid Id => id;
    }

    /// <summary>The fields of a web (with those of the webs above for AvailableFields), of a list or of a content type.</summary>
    public class SPFieldCollection : IEnumerable
    {
        private readonly SPWeb web;
        private readonly SPList list;
        private readonly List<SPField> own;
        private readonly SPFieldCollection more;

        internal SPFieldCollection(SPWeb web, List<SPField> own, SPFieldCollection more)
        {
            this.web = web;
            this.own = own;
            this.more = more;
        }

        internal SPFieldCollection(SPList list, List<SPField> own, SPFieldCollection more) : this(list.Web, own, more)
        {
            this.list = list;
        }

        internal SPWeb Web => web;

        private IEnumerable<SPField> All => more == null ? own.ToArray() : own.ToArray().Concat(more.All);

        private SPField Find(string name)
        {
            var all = All.ToArray();
            return all.FirstOrDefault(f => f.InternalName == name) ?? all.FirstOrDefault(f => f.Title == name)
                ?? all.FirstOrDefault(f => f.StaticName == name);
        }

        private static ArgumentException Missing(object name) => new ArgumentException("Field '" + name + "' does not exist. It may have been deleted by another user.");

        public SPField this[Guid id] => All.FirstOrDefault(f => f.Id == id) ?? throw Missing(id);

        public SPField this[string displayName] => All.FirstOrDefault(f => f.Title == displayName) ?? Find(displayName) ?? throw Missing(displayName);

        public SPField GetField(string name) => Find(name) ?? throw Missing(name);

        public SPField GetFieldByInternalName(string internalName) => All.FirstOrDefault(f => f.InternalName == internalName) ?? throw Missing(internalName);

        public SPField GetFieldByStaticName(string staticName) => All.FirstOrDefault(f => f.StaticName == staticName);

        public bool Contains(Guid id) => All.Any(f => f.Id == id);

        public bool ContainsField(string name) => Find(name) != null;

        public bool ContainsFieldWithStaticName(string staticName) => All.Any(f => f.StaticName == staticName);

        /// <summary>Adds the field (a copy of it when it belongs elsewhere) and gives back its internal name.</summary>
        public string Add(SPField field)
        {
            if (own.Any(f => f.Id == field.Id))
            {
                throw new ArgumentException("A duplicate field name \"" + field.InternalName + "\" was found.");
            }
            var added = field.Collection != null && ReferenceEquals(field.Collection.own, own) ? field : field.CopyTo(list, web, false);
            if (ReferenceEquals(added, field)) { added.OwnerWeb = web; added.OwnerList = list; }
            string name = added.InternalName;
            for (int i = 0; own.Any(f => f.InternalName == name); i++) name = added.InternalName + i;
            added.SetAttr("Name", name);
            added.Collection = this;
            lock (FarmFile.Sync) own.Add(added);
            (added as TaxonomyField)?.EnsureTextField(this, field as TaxonomyField);
            FarmFile.Commit();
            return name;
        }

        public string AddFieldAsXml(string schemaXml)
        {
            var field = SPField.FromSchema(XElement.Parse(schemaXml), web, list);
            field.Collection = this;
            return Add(field);
        }

        /// <summary>A new field of the class the type name stands for, not yet added.</summary>
        public SPField CreateNewField(string typeName, string displayName)
        {
            if (typeName == "TAXONOMYFIELDREF") typeName = "TaxonomyFieldType";
            var field = SPField.FromSchema(new SPField(this, typeName, displayName).Schema, web, null);
            field.OwnerWeb = null;
            field.Collection = this;
            return field;
        }

        internal SPField Get(Guid id) => All.FirstOrDefault(f => f.Id == id);

        public IEnumerator GetEnumerator() => All.ToArray().GetEnumerator();
    }

    public static class SPBuiltInFieldId
    {
        public static readonly Guid Title = IdOf("Title");
        public static readonly Guid EncodedAbsUrl = IdOf("EncodedAbsUrl");

        internal static Guid IdOf(string name) => Urls.Derive(Guid.Empty, "SPBuiltInFieldId." + name);

        internal static string NameOf(Guid id)
        {
            foreach (var name in new[] { "Title", "EncodedAbsUrl", "FileLeafRef", "Created", "Modified", "Author", "Editor", "FileRef", "ID", "ContentTypeId" })
            {
                if (IdOf(name) == id) return name;
            }
            return null;
        }
    }
}

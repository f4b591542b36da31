// Stands in for SharePoint (Microsoft.SharePoint.SPList and its collection, list templates and
// views): a list or library of the in-memory farm with its fields, content types, views, event
// receivers, root folder and items.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPList : SPSecurableObject
    {
        internal readonly SPWeb Web;
        private Guid id;
        private string title;
        private string description;
        internal SPListTemplateType TemplateType = SPListTemplateType.GenericList;
        private bool hidden;
        private bool forceCheckout;
        private bool enableModeration;
        private bool enableMinorVersions;
        private bool contentTypesEnabled;
        private bool allowDeletion = true;
        internal SPFolder Root;
        internal readonly List<SPListItem> ItemList = new List<SPListItem>();
        internal readonly List<SPField> FieldList = new List<SPField>();
        internal readonly List<SPContentType> ContentTypeList = new List<SPContentType>();
        internal readonly List<SPView> ViewList = new List<SPView>();
        internal readonly List<SPEventReceiverDefinition> Receivers = new List<SPEventReceiverDefinition>();
        internal int NextId = 1;

        internal SPList(SPWeb web) { Web = web; }

        internal override SPSecurableObject SecurableParent => Web;

        internal override SPSite SecuritySite => Web.SiteImpl;

        public Guid ID => id;

        public string Title
        {
            get => title;
            set => title = value;
        }

        public string Description => description;

        public bool Hidden => hidden;

        public bool ForceCheckout
        {
            get => forceCheckout;
            set => forceCheckout = value;
        }

        public bool EnableModeration
        {
            get => enableModeration;
            set => enableModeration = value;
        }

        public bool EnableMinorVersions
        {
            get => enableMinorVersions;
            set => enableMinorVersions = value;
        }

        public bool ContentTypesEnabled
        {
            get => contentTypesEnabled;
            set => contentTypesEnabled = value;
        }

        public bool AllowDeletion
        {
            get => allowDeletion;
            set => allowDeletion = value;
        }

        public SPBaseType BaseType => BaseTypeOf(TemplateType);

        public SPWeb ParentWeb => Web;

        public SPSite Site => Web.Site;

        public SPFieldCollection Fields => new SPFieldCollection(this, FieldList, null);

        public SPContentTypeCollection ContentTypes => new SPContentTypeCollection(Web, this, ContentTypeList, null);

        public SPViewCollection Views => new SPViewCollection(ViewList);

        public SPView DefaultView => ViewList.FirstOrDefault(v => v.IsDefault) ?? ViewList.FirstOrDefault();

        public SPFolder RootFolder => Root;

        /// <summary>The items of the list in all its folders (folders left out).</summary>
        public SPListItemCollection Items => new SPListItemCollection(this, ItemList.Where(i => i.FolderOf == null).ToArray(), null);

        public SPListItemCollection Folders => new SPListItemCollection(this, ItemList.Where(i => i.FolderOf != null).ToArray(), null);

        public SPEventReceiverDefinitionCollection EventReceivers => new SPEventReceiverDefinitionCollection(this);

        /// <summary>The items (and folders) of all folders that the query's CAML selects, a page at a time.</summary>
        public SPListItemCollection GetItems(SPQuery query) => Caml.Run(this, query);

        public SPListItem GetItemById(int id)
        {
            var item = ItemList.FirstOrDefault(i => i.ItemId == id);
            if (item == null)
            {
                throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            }
            return item;
        }

        public SPView GetUncustomizedViewByBaseViewId(int baseViewId)
        {
            return ViewList.FirstOrDefault(v => v.BaseViewID == baseViewId.ToString())
                ?? new SPView(this, Urls.Derive(id, "BaseView" + baseViewId), "View " + baseViewId, baseViewId.ToString(), false);
        }

        public void Update()
        {
            FarmFile.Commit();
        }

        public void Delete()
        {
            if (!allowDeletion)
            {
                throw new InvalidOperationException("This list cannot be deleted.");
            }
            lock (FarmFile.Sync)
            {
                Web.ListList.Remove(this);
                Root.ParentFolderImpl.Subs.Remove(Root);
            }
            FarmFile.Commit();
        }

        /// <summary>Adds an item (or the item of a file or folder), giving it the list's next ID.</summary>
        internal void AddItem(SPListItem item)
        {
            lock (FarmFile.Sync)
            {
                if (item.ItemId == 0) item.ItemId = NextId++;
                else NextId = Math.Max(NextId, item.ItemId + 1);
                if (!ItemList.Contains(item)) ItemList.Add(item);
            }
        }

        internal static SPBaseType BaseTypeOf(SPListTemplateType type)
        {
            switch (type)
            {
                case SPListTemplateType.DocumentLibrary:
                case SPListTemplateType.PictureLibrary:
                case SPListTemplateType.WebPageLibrary:
                case SPListTemplateType.XMLForm:
                case SPListTemplateType.DataConnectionLibrary:
                case SPListTemplateType.WebPartCatalog:
                case SPListTemplateType.MasterPageCatalog:
                case SPListTemplateType.ListTemplateCatalog:
                case SPListTemplateType.WebTemplateCatalog:
                case SPListTemplateType.SolutionCatalog:
                case SPListTemplateType.ThemeCatalog:
                case SPListTemplateType.HelpLibrary:
                case SPListTemplateType.HomePageLibrary:
                case SPListTemplateType.MySiteDocumentLibrary:
                case SPListTemplateType.Pages:
                case SPListTemplateType.DataSources:
                case SPListTemplateType.NoCodeWorkflows:
                    return SPBaseType.DocumentLibrary;
                case SPListTemplateType.Survey:
                    return SPBaseType.Survey;
                case SPListTemplateType.DiscussionBoard:
                    return SPBaseType.DiscussionBoard;
                case SPListTemplateType.IssueTracking:
                    return SPBaseType.Issue;
                default:
                    return SPBaseType.GenericList;
            }
        }

        /// <summary>A new list or library of the web, with the base fields, content types and view of its kind.</summary>
        internal static SPList Create(SPWeb web, string title, string description, string url, SPListTemplateType type, Guid id)
        {
            var list = BaseTypeOf(type) == SPBaseType.DocumentLibrary ? new SPDocumentLibrary(web) : new SPList(web);
            list.id = id;
            list.title = title;
            list.description = description;
            list.TemplateType = type;
            list.Root = web.Folder.Ensure(url, list);
            return list;
        }

        /// <summary>What every list of this kind has without being told: its base fields, content types and view.</summary>
        private void AddBuiltIns(bool contentTypes)
        {
            bool library = BaseType == SPBaseType.DocumentLibrary;
            var available = Web.AvailableFields;
            foreach (var name in library ? new[] { "Title", "FileLeafRef", "Created", "Modified", "Author", "Editor" } : new[] { "Title", "Created", "Modified", "Author", "Editor" })
            {
                if (FieldList.All(f => f.InternalName != name)) FieldList.Add(available.GetFieldByInternalName(name).CopyTo(this, null, true));
            }
            var cts = Web.AvailableContentTypes;
            foreach (var name in !contentTypes ? new string[0] : library ? new[] { "Document", "Folder" } : new[] { "Item", "Folder" })
            {
                var parent = cts[name];
                if (parent != null && ContentTypeList.All(c => c.ParentId.ToString() != parent.Id.ToString()))
                {
                    var child = parent.ChildFor(this);
                    child.BuiltIn = true;
                    ContentTypeList.Add(child);
                }
            }
            if (ViewList.Count == 0)
            {
                ViewList.Add(new SPView(this, Urls.Derive(id, "AllItems"), library ? "All Documents" : "All Items", "1", true) { BuiltIn = true });
            }
        }

        internal static SPList Read(XElement e, SPWeb web)
        {
            string title = FarmFile.Attr(e, "Title");
            var typeName = FarmFile.Attr(e, "Template", "GenericList");
            var type = (SPListTemplateType)Enum.Parse(typeof(SPListTemplateType), typeName);
            var list = Create(web, title, FarmFile.Attr(e, "Description"), FarmFile.Attr(e, "Url") ?? DefaultUrl(title, type), type, FarmFile.Id(e));
            list.hidden = FarmFile.Bool(e, "Hidden");
            list.forceCheckout = FarmFile.Bool(e, "ForceCheckout");
            list.enableModeration = FarmFile.Bool(e, "EnableModeration");
            list.enableMinorVersions = FarmFile.Bool(e, "EnableMinorVersions");
            list.contentTypesEnabled = FarmFile.Bool(e, "ContentTypesEnabled");
            list.allowDeletion = FarmFile.Bool(e, "AllowDeletion", true);
            foreach (var f in e.Elements("Field")) list.FieldList.Add(SPField.FromSchema(f, web, list));
            foreach (var c in e.Elements("ContentType")) list.ContentTypeList.Add(SPContentType.Read(c, web, list));
            foreach (var v in e.Elements("View")) list.ViewList.Add(SPView.Read(v, list));
            foreach (var r in e.Elements("EventReceiver")) list.Receivers.Add(SPEventReceiverDefinition.Read(r, list));
            list.AddBuiltIns(!e.Elements("ContentType").Any());
            list.ReadSecurity(e, false);
            list.Root.ReadContent(e);
            list.NextId = Math.Max(FarmFile.Int(e, "NextItemId", 1), list.ItemList.Select(i => i.ItemId + 1).DefaultIfEmpty(1).Max());
            return list;
        }

        internal static string DefaultUrl(string title, SPListTemplateType type)
        {
            string name = new string((title ?? "List").Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '-').ToArray());
            return BaseTypeOf(type) == SPBaseType.DocumentLibrary ? name : "Lists/" + name;
        }

        internal XElement Write()
        {
            var e = new XElement("List", new XAttribute("Title", title ?? string.Empty), new XAttribute("Id", id),
                new XAttribute("Template", TemplateType.ToString()), new XAttribute("Url", Root.Url));
            FarmFile.Set(e, "Description", description);
            FarmFile.Set(e, "Hidden", hidden);
            FarmFile.Set(e, "ForceCheckout", forceCheckout);
            FarmFile.Set(e, "EnableModeration", enableModeration);
            FarmFile.Set(e, "EnableMinorVersions", enableMinorVersions);
            FarmFile.Set(e, "ContentTypesEnabled", contentTypesEnabled);
            if (!allowDeletion) e.SetAttributeValue("AllowDeletion", "false");
            e.SetAttributeValue("NextItemId", NextId);
            foreach (var f in FieldList.Where(f => !f.BuiltIn)) e.Add(f.Schema);
            if (ContentTypeList.Count != 2 || ContentTypeList.Any(c => !c.BuiltIn))
            {
                foreach (var c in ContentTypeList) e.Add(c.Write());
            }
            foreach (var v in ViewList.Where(v => !v.BuiltIn)) e.Add(v.Write());
            foreach (var r in Receivers) e.Add(r.Write());
            WriteSecurity(e, false);
            Root.WriteContent(e);
            return e;
        }

        /// <summary>A list made by SPListCollection.Add.</summary>
        internal static SPList Add(SPWeb web, string title, string description, string url, SPListTemplateType type)
        {
            if (web.ListList.Any(l => Urls.Same(l.title, title)))
            {
                throw new InvalidOperationException("A list, survey, discussion board, or document library with the specified title already exists in this Web site.");
            }
            url = url ?? DefaultUrl(title, type);
            if (web.FindFolder(web.Resolve(url)) != null)
            {
                throw new InvalidOperationException("A list or folder already exists at " + url + ".");
            }
            var list = Create(web, title, description, url, type, Guid.NewGuid());
            list.AddBuiltIns(true);
            lock (FarmFile.Sync) web.ListList.Add(list);
            FarmFile.Commit();
            return list;
        }
    }

    public class SPDocumentLibrary : SPList
    {
        internal SPDocumentLibrary(SPWeb web) : base(web) { }
    }

    public class SPListCollection : IEnumerable
    {
        private readonly SPWeb web;

        internal SPListCollection(SPWeb web) { this.web = web; }

        /// <summary>The list with that ID; throws when there is none.</summary>
        public SPList this[Guid id]
        {
            get
            {
                var list = web.ListList.FirstOrDefault(l => l.ID == id);
                if (list == null) throw new ArgumentException("List does not exist: " + id);
                return list;
            }
        }

        /// <summary>The list with that title; throws when there is none.</summary>
        public SPList this[string title]
        {
            get
            {
                var list = TryGetList(title);
                if (list == null) throw new ArgumentException("List '" + title + "' does not exist at site with URL '" + web.Url + "'.");
                return list;
            }
        }

        public SPList TryGetList(string title) => web.ListList.FirstOrDefault(l => Urls.Same(l.Title, title));

        public SPList GetList(Guid id, bool fetchMetadata) => this[id];

        public Guid Add(string title, string description, SPListTemplateType templateType)
        {
            return SPList.Add(web, title, description, null, templateType).ID;
        }

        public Guid Add(string title, string description, SPListTemplate template)
        {
            return SPList.Add(web, title, description, null, template.Type).ID;
        }

        public Guid Add(string title, string description, string url, string featureId, int templateType, string docTemplateType)
        {
            return SPList.Add(web, title, description, url, (SPListTemplateType)templateType).ID;
        }

        public IEnumerator GetEnumerator() => web.ListList.ToArray().GetEnumerator();
    }

    public class SPListTemplate
    {
        private readonly string name;
        private readonly string internalName;
        internal readonly SPListTemplateType Type;

        internal SPListTemplate(string name, string internalName, SPListTemplateType type)
        {
            this.name = name;
            this.internalName = internalName;
            Type = type;
        }

        public string Name => name;

        public string InternalName => internalName;

        /// <summary>The templates every web offers: one for each list template type.</summary>
        internal static IEnumerable<SPListTemplate> BuiltIn => Enum.GetValues(typeof(SPListTemplateType)).Cast<SPListTemplateType>()
            .Where(t => (int)t > 0).Select(t => new SPListTemplate(t.ToString(), t.ToString().ToLowerInvariant(), t));

        internal static SPListTemplate Read(XElement e)
        {
            return new SPListTemplate(FarmFile.Attr(e, "Name"), FarmFile.Attr(e, "InternalName", FarmFile.Attr(e, "Name")),
                (SPListTemplateType)Enum.Parse(typeof(SPListTemplateType), FarmFile.Attr(e, "Type", "GenericList")));
        }

        internal XElement Write() => new XElement("ListTemplate", new XAttribute("Name", name), new XAttribute("InternalName", internalName), new XAttribute("Type", Type.ToString()));
    }

    public class SPListTemplateCollection : IEnumerable
    {
        private readonly SPListTemplate[] templates;

        internal SPListTemplateCollection(IEnumerable<SPListTemplate> templates) { this.templates = templates.ToArray(); }

        public IEnumerator GetEnumerator() => templates.GetEnumerator();
    }

    public class SPView
    {
        private readonly SPList list;
        private readonly Guid id;
        private string title;
        private readonly string baseViewId;
        internal readonly bool IsDefault;
        internal readonly List<string> Fields = new List<string> { "Title" };
        internal string ViewType = "HTML";
        internal bool BuiltIn;

        internal SPView(SPList list, Guid id, string title, string baseViewId, bool isDefault)
        {
            this.list = list;
            this.id = id;
            this.title = title;
            this.baseViewId = baseViewId;
            IsDefault = isDefault;
        }

        public Guid ID => id;

        public string Title
        {
            get => title;
            set => title = value;
        }

        public string Type => ViewType;

        public string BaseViewID => baseViewId;

        public SPList ParentList => list;

        public SPViewFieldCollection ViewFields => new SPViewFieldCollection(this);

        public string HtmlSchemaXml => new XElement("View", new XAttribute("Name", id.ToString("B").ToUpperInvariant()),
            new XAttribute("DefaultView", IsDefault ? "TRUE" : "FALSE"), new XAttribute("Type", ViewType),
            new XAttribute("DisplayName", title ?? string.Empty), new XAttribute("BaseViewID", baseViewId),
            new XElement("ViewFields", Fields.Select(f => new XElement("FieldRef", new XAttribute("Name", f)))),
            new XElement("Query")).ToString(SaveOptions.DisableFormatting);

        public void Update()
        {
            if (!list.ViewList.Contains(this)) list.ViewList.Add(this);
            BuiltIn = false;
            FarmFile.Commit();
        }

        internal static SPView Read(XElement e, SPList list)
        {
            var view = new SPView(list, FarmFile.Id(e), FarmFile.Attr(e, "Title"), FarmFile.Attr(e, "BaseViewID", "1"), FarmFile.Bool(e, "Default"));
            view.ViewType = FarmFile.Attr(e, "Type", "HTML");
            var fields = e.Element("ViewFields");
            if (fields != null)
            {
                view.Fields.Clear();
                view.Fields.AddRange(fields.Elements("FieldRef").Select(f => FarmFile.Attr(f, "Name")));
            }
            return view;
        }

        internal XElement Write()
        {
            var e = new XElement("View", new XAttribute("Id", id), new XAttribute("Title", title ?? string.Empty), new XAttribute("BaseViewID", baseViewId));
            FarmFile.Set(e, "Default", IsDefault);
            if (ViewType != "HTML") e.SetAttributeValue("Type", ViewType);
            e.Add(new XElement("ViewFields", Fields.Select(f => new XElement("FieldRef", new XAttribute("Name", f)))));
            return e;
        }
    }

    public class SPViewCollection
    {
        private readonly List<SPView> views;

        internal SPViewCollection(List<SPView> views) { this.views = views; }

        public SPView this[Guid id]
        {
            get
            {
                var view = views.FirstOrDefault(v => v.ID == id);
                if (view == null) throw new ArgumentException("View does not exist: " + id);
                return view;
            }
        }
    }

    public class SPViewFieldCollection
    {
        private readonly SPView view;

        internal SPViewFieldCollection(SPView view) { this.view = view; }

        public void DeleteAll() => view.Fields.Clear();

        public void Add(string internalName) => view.Fields.Add(internalName);
    }
}

// Stands in for SharePoint (Microsoft.SharePoint.SPWeb and SPWebCollection): a web of the
// in-memory farm with its lists, subwebs, folders and files, site columns, content types,
// property bag, features, users and groups.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using Microsoft.SharePoint.WebPartPages;

namespace Microsoft.SharePoint
{
    public class SPWeb : SPSecurableObject, IDisposable
    {
        internal readonly SPSite SiteImpl;
        internal readonly SPWeb Parent;
        internal string WebName;
        private string title;
        private string description;
        private string template = "STS#0";
        private Guid id = Guid.NewGuid();
        private uint language = 1033;
        private bool exists;
        internal readonly List<SPList> ListList = new List<SPList>();
        internal readonly List<SPWeb> WebList = new List<SPWeb>();
        internal readonly List<SPField> FieldList = new List<SPField>();
        internal readonly List<SPContentType> ContentTypeList = new List<SPContentType>();
        internal readonly HashSet<Guid> FeatureIds = new HashSet<Guid>();
        private readonly SPPropertyBag properties = new SPPropertyBag();
        internal SPFolder Folder;
        internal string WelcomePage;

        /// <summary>A web object; it exists once it is read from the farm file or added.</summary>
        internal SPWeb(SPSite site, SPWeb parent, string name)
        {
            SiteImpl = site;
            Parent = parent;
            WebName = name;
            Folder = new SPFolder(this, null, string.Empty, null);
        }

        internal override SPSecurableObject SecurableParent => Parent;

        internal override SPSite SecuritySite => SiteImpl;

        public string Url => SiteImpl.App.Root.GetLeftPart(UriPartial.Authority) + (ServerRelativeUrl == "/" ? string.Empty : ServerRelativeUrl);

        public string ServerRelativeUrl => Parent == null ? Urls.Join(SiteImpl.Sru, WebName) : Urls.Join(Parent.ServerRelativeUrl, WebName);

        public string Name => WebName;

        public string Title
        {
            get => title;
            set => title = value;
        }

        public string Description
        {
            set => description = value;
        }

        public string WebTemplate => template;

        public Guid ID => id;

        public uint Language => language;

        public bool IsRootWeb => Parent == null && exists && ReferenceEquals(SiteImpl.Root, this);

        public bool Exists => exists;

        public SPSite Site => SiteImpl;

        public SPListCollection Lists => new SPListCollection(this);

        public SPWebCollection Webs => new SPWebCollection(this, false);

        public SPFolder RootFolder => Folder;

        public SPFieldCollection Fields => new SPFieldCollection(this, FieldList, null);

        /// <summary>The site columns of this web and of the webs above it.</summary>
        public SPFieldCollection AvailableFields => new SPFieldCollection(this, FieldList, Parent == null ? null : Parent.AvailableFields);

        public SPContentTypeCollection ContentTypes => new SPContentTypeCollection(this, null, ContentTypeList, null);

        public SPContentTypeCollection AvailableContentTypes => new SPContentTypeCollection(this, null, ContentTypeList, Parent == null ? null : Parent.AvailableContentTypes);

        public SPListTemplateCollection ListTemplates => new SPListTemplateCollection(SPListTemplate.BuiltIn.Concat(SiteImpl.Impl.CustomTemplates));

        public SPFeatureCollection Features => new SPFeatureCollection(FeatureIds);

        public SPPropertyBag Properties => properties;

        public SPUserCollection SiteUsers => new SPUserCollection(SiteImpl.Impl.Users);

        public SPGroupCollection Groups => new SPGroupCollection(SiteImpl.Impl.GroupList);

        /// <summary>The server-relative path of an absolute, server-relative or web-relative URL.</summary>
        internal string Resolve(string url)
        {
            Uri abs;
            if (url.Contains("://") && Uri.TryCreate(url, UriKind.Absolute, out abs))
            {
                return Urls.Normalize(Uri.UnescapeDataString(abs.AbsolutePath));
            }
            return url.StartsWith("/") ? Urls.Normalize(url) : Urls.Join(ServerRelativeUrl, url);
        }

        /// <summary>The deepest web of this one's tree holding the server-relative path.</summary>
        internal SPWeb Deepest(string path)
        {
            foreach (var w in WebList)
            {
                if (Urls.IsUnder(path, w.ServerRelativeUrl)) return w.Deepest(path);
            }
            return this;
        }

        /// <summary>The folder at a server-relative path, or null.</summary>
        internal SPFolder FindFolder(string path)
        {
            var web = SiteImpl.Impl.Root.Deepest(path);
            if (!Urls.IsUnder(path, web.ServerRelativeUrl)) return null;
            var folder = web.Folder;
            foreach (var part in Urls.Below(path, web.ServerRelativeUrl).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                folder = folder.Subs.FirstOrDefault(f => Urls.Same(f.FolderName, part));
                if (folder == null) return null;
            }
            return folder;
        }

        internal SPFile FindFile(string path)
        {
            int cut = path.LastIndexOf('/');
            var folder = FindFolder(cut <= 0 ? "/" : path.Substring(0, cut));
            return folder == null ? null : folder.FileList.FirstOrDefault(f => Urls.Same(f.FileName, path.Substring(cut + 1)));
        }

        internal SPList FindList(string path)
        {
            var web = SiteImpl.Impl.Root.Deepest(path);
            return web.ListList.FirstOrDefault(l => Urls.IsUnder(path, l.RootFolder.ServerRelativeUrl));
        }

        /// <summary>The file at the URL; a file object with Exists false when there is none.</summary>
        public SPFile GetFile(string url)
        {
            string path = Resolve(url);
            return FindFile(path) ?? new SPFile(this, path);
        }

        public SPFolder GetFolder(string url)
        {
            string path = Resolve(url);
            return FindFolder(path) ?? new SPFolder(this, null, Urls.Below(path, ServerRelativeUrl), null) { Missing = true };
        }

        /// <summary>The list whose root folder (or a page below it) is at the URL; throws when there is none.</summary>
        public SPList GetList(string serverRelativeUrl)
        {
            var list = FindList(Resolve(serverRelativeUrl));
            if (list == null)
            {
                throw new FileNotFoundException("List not found: " + serverRelativeUrl);
            }
            return list;
        }

        public SPLimitedWebPartManager GetLimitedWebPartManager(string pageUrl, PersonalizationScope scope)
        {
            var file = GetFile(pageUrl);
            if (!file.Exists)
            {
                throw new FileNotFoundException("Page not found: " + pageUrl);
            }
            return file.GetLimitedWebPartManager(scope);
        }

        /// <summary>The web, list, folder, list item or file at the URL.</summary>
        public object GetObject(string url)
        {
            string path = Resolve(url);
            var web = SiteImpl.Impl.Root.Deepest(path);
            if (Urls.Same(web.ServerRelativeUrl, path)) return web;
            var list = web.ListList.FirstOrDefault(l => Urls.Same(l.RootFolder.ServerRelativeUrl, path));
            if (list != null) return list;
            var folder = FindFolder(path);
            if (folder != null) return folder;
            var file = FindFile(path);
            if (file != null) return (object)file.Item ?? file;
            throw new FileNotFoundException("Nothing found at " + url);
        }

        public SPUser EnsureUser(string logonName) => SiteImpl.EnsureUser(logonName, true);

        public void Update()
        {
            FarmFile.Commit();
        }

        public void Delete()
        {
            if (!exists)
            {
                throw new FileNotFoundException("There is no web at " + ServerRelativeUrl);
            }
            if (Parent == null)
            {
                throw new InvalidOperationException("The root web of a site collection cannot be deleted on its own.");
            }
            if (WebList.Count > 0)
            {
                throw new InvalidOperationException("Error deleting Web site \"" + ServerRelativeUrl + "\". You can't delete a site that has subsites.");
            }
            lock (FarmFile.Sync) Parent.WebList.Remove(this);
            exists = false;
            FarmFile.Commit();
        }

        public void Dispose()
        {
        }

        /// <summary>A new web below this one, as SPWebCollection.Add makes it.</summary>
        internal SPWeb AddWeb(string name, string webTitle, string webDescription, uint lcid, string webTemplate, bool uniquePermissions)
        {
            if (WebList.Any(w => Urls.Same(w.WebName, name)))
            {
                throw new InvalidOperationException("The Web site address \"" + Urls.Join(ServerRelativeUrl, name) + "\" is already in use.");
            }
            var web = new SPWeb(SiteImpl, this, name)
            {
                exists = true,
                title = webTitle ?? name,
                description = webDescription,
                language = lcid == 0 ? language : lcid,
                template = string.IsNullOrEmpty(webTemplate) ? template : webTemplate,
                Unique = uniquePermissions
            };
            if (uniquePermissions)
            {
                Assignments.ForEach(a => web.Assignments.Add(a));
            }
            lock (FarmFile.Sync) WebList.Add(web);
            FarmFile.Commit();
            return web;
        }

        internal void Read(XElement e)
        {
            exists = true;
            id = FarmFile.Id(e);
            title = FarmFile.Attr(e, "Title", WebName);
            description = FarmFile.Attr(e, "Description");
            template = FarmFile.Attr(e, "Template", template);
            language = (uint)FarmFile.Int(e, "Language", 1033);
            WelcomePage = FarmFile.Attr(e, "WelcomePage");
            if (Parent == null)
            {
                SPField.AddBuiltIns(this);
                SPContentType.AddBuiltIns(this);
            }
            foreach (var p in e.Elements("Property")) properties[FarmFile.Attr(p, "Key")] = p.Value;
            foreach (var f in e.Elements("Feature")) FeatureIds.Add(FarmFile.Id(f));
            foreach (var f in e.Elements("Field")) FieldList.Add(SPField.FromSchema(f, this, null));
            foreach (var c in e.Elements("ContentType")) ContentTypeList.Add(SPContentType.Read(c, this, null));
            ReadSecurity(e, Parent == null);
            foreach (var l in e.Elements("List")) ListList.Add(SPList.Read(l, this));
            Folder.ReadContent(e);
            foreach (var w in e.Elements("Web"))
            {
                var web = new SPWeb(SiteImpl, this, FarmFile.Attr(w, "Name"));
                WebList.Add(web);
                web.Read(w);
            }
        }

        internal XElement Write()
        {
            var e = new XElement("Web");
            FarmFile.Set(e, "Name", WebName);
            e.Add(new XAttribute("Id", id));
            FarmFile.Set(e, "Title", title);
            FarmFile.Set(e, "Description", description);
            FarmFile.Set(e, "Template", template);
            if (language != 1033) FarmFile.Set(e, "Language", language);
            FarmFile.Set(e, "WelcomePage", WelcomePage);
            foreach (DictionaryEntry p in properties)
            {
                e.Add(new XElement("Property", new XAttribute("Key", p.Key), p.Value));
            }
            foreach (var f in FeatureIds) e.Add(new XElement("Feature", new XAttribute("Id", f)));
            foreach (var f in FieldList.Where(f => !f.BuiltIn)) e.Add(f.Schema);
            foreach (var c in ContentTypeList.Where(c => !c.BuiltIn)) e.Add(c.Write());
            WriteSecurity(e, Parent == null);
            foreach (var l in ListList) e.Add(l.Write());
            Folder.WriteContent(e);
            foreach (var w in WebList) e.Add(w.Write());
            return e;
        }
    }

    /// <summary>The subwebs of a web, or all webs of a site collection (SPSite.AllWebs).</summary>
    public class SPWebCollection : IEnumerable
    {
        private readonly SPWeb owner;
        private readonly bool all;

        internal SPWebCollection(SPWeb owner, bool all)
        {
            this.owner = owner;
            this.all = all;
        }

        private SPWeb[] Items => all ? owner.SiteImpl.Impl.Webs(owner).ToArray() : owner.WebList.ToArray();

        /// <summary>The URLs of the webs relative to the site collection ("" for its root web).</summary>
        public string[] Names => Items.Select(w => Urls.Below(w.ServerRelativeUrl, owner.SiteImpl.Sru)).ToArray();

        public int Count => Items.Length;

        public SPWeb this[int index] => Items[index];

        /// <summary>The web of that name (or site-relative URL for AllWebs); a web with Exists false when there is none.</summary>
        public SPWeb this[string name]
        {
            get
            {
                string path = all ? Urls.Join(owner.SiteImpl.Sru, name) : Urls.Join(owner.ServerRelativeUrl, name);
                return Items.FirstOrDefault(w => Urls.Same(w.ServerRelativeUrl, path))
                    ?? new SPWeb(owner.SiteImpl, all ? null : owner, all ? Urls.Below(path, owner.SiteImpl.Sru) : name);
            }
        }

        public SPWeb Add(string url) => owner.AddWeb(url, url, null, 0, null, false);

        public SPWeb Add(string url, string title, string description, uint lcid, string webTemplate, bool useUniquePermissions, bool convertIfThere)
        {
            return owner.AddWeb(url, title, description, lcid, webTemplate, useUniquePermissions);
        }

        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    /// <summary>A web's property bag (keys are not case-sensitive).</summary>
    public class SPPropertyBag : System.Collections.Specialized.StringDictionary
    {
        internal SPPropertyBag() { }
    }
}

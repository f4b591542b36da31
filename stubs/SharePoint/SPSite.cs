// Stands in for SharePoint (Microsoft.SharePoint.SPSite): a site collection of the in-memory farm.
// `new SPSite(url)` finds the site collection holding any URL inside it (web, list, folder or
// file); OpenWeb() then opens the deepest web holding that URL.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public class SPSite : IDisposable
    {
        private readonly SPSite impl;
        private readonly string requestedPath;

        // The site collection's own state, held by the farm's canonical SPSite.
        internal readonly SPWebApplication App;
        internal readonly string Sru;
        private readonly Guid id;
        internal SPWeb Root;
        internal readonly HashSet<Guid> FeatureIds = new HashSet<Guid>();
        internal readonly List<SPUser> Users = new List<SPUser>();
        internal readonly List<SPGroup> GroupList = new List<SPGroup>();
        internal readonly List<SPRoleDefinition> RoleDefinitions = new List<SPRoleDefinition>();
        internal readonly List<SPListTemplate> CustomTemplates = new List<SPListTemplate>();
        internal readonly Dictionary<Guid, int> WssIds = new Dictionary<Guid, int>();
        internal int NextPrincipalId = 1;

        internal SPSite(SPWebApplication app, string serverRelativeUrl, Guid id)
        {
            impl = this;
            App = app;
            Sru = serverRelativeUrl;
            this.id = id;
            foreach (var name in new[] { "Full Control", "Design", "Contribute", "Read", "Limited Access" })
            {
                RoleDefinitions.Add(new SPRoleDefinition(name, SPRoleDefinition.Standard(name)));
            }
        }

        public SPSite(string url)
        {
            var farm = SPFarm.Local;
            var uri = new Uri(url);
            impl = farm.FindSite(uri.AbsoluteUri);
            if (impl == null)
            {
                throw new FileNotFoundException(string.Format("The site {0} could not be found in the Web application.", url));
            }
            requestedPath = Urls.Normalize(Uri.UnescapeDataString(uri.AbsolutePath));
            App = impl.App;
            Sru = impl.Sru;
        }

        internal SPSite Impl => impl;

        public string Url => App.Root.GetLeftPart(UriPartial.Authority) + (Sru == "/" ? string.Empty : Sru);

        public string ServerRelativeUrl => Sru;

        public Guid ID => impl.id;

        public SPWeb RootWeb => impl.Root;

        public SPWebCollection AllWebs => new SPWebCollection(impl.Root, true);

        public SPWebApplication WebApplication => App;

        public SPFeatureCollection Features => new SPFeatureCollection(impl.FeatureIds);

        public SPFeatureDefinitionCollection FeatureDefinitions => App.Farm.FeatureDefinitionCollection;

        /// <summary>The deepest web holding the URL this site was opened with.</summary>
        public SPWeb OpenWeb()
        {
            return requestedPath == null ? impl.Root : impl.Root.Deepest(requestedPath);
        }

        /// <summary>The web at a server-relative URL, or at a URL relative to the site collection.</summary>
        public SPWeb OpenWeb(string url)
        {
            string path = url.StartsWith("/") ? Urls.Normalize(url) : Urls.Join(Sru, url);
            var web = impl.Root.Deepest(path);
            return Urls.Same(web.ServerRelativeUrl, path) ? web : new SPWeb(impl, null, Urls.Below(path, Sru));
        }

        public SPListTemplateCollection GetCustomListTemplates(SPWeb web) => new SPListTemplateCollection(impl.CustomTemplates);

        public SPList GetList(string serverRelativeUrl) => impl.Root.GetList(serverRelativeUrl);

        public void Dispose()
        {
        }

        internal IEnumerable<SPWeb> Webs(SPWeb from)
        {
            yield return from;
            foreach (var w in from.WebList.ToArray())
            {
                foreach (var d in Webs(w)) yield return d;
            }
        }

        /// <summary>The account the code runs as, known to the site as a user.</summary>
        internal SPUser CurrentUser => impl.EnsureUser(Environment.UserDomainName + "\\" + Environment.UserName, false);

        internal SPUser EnsureUser(string login, bool commit)
        {
            // One at a time: workers of one run on several webs of the site add the same user.
            lock (impl.Users)
            {
                var user = impl.Users.FirstOrDefault(u => Urls.Same(u.LoginName, login));
                if (user == null)
                {
                    user = new SPUser(impl.NextPrincipalId++, login, login.Split('\\').Last(), false);
                    impl.Users.Add(user);
                    if (commit) FarmFile.Commit();
                }
                return user;
            }
        }

        internal SPGroup FindGroup(string name) => impl.GroupList.FirstOrDefault(g => Urls.Same(g.Name, name));

        internal int WssId(Guid termId, bool add)
        {
            int wss;
            if (!impl.WssIds.TryGetValue(termId, out wss))
            {
                if (!add) return -1;
                wss = impl.WssIds.Count == 0 ? 1 : impl.WssIds.Values.Max() + 1;
                impl.WssIds[termId] = wss;
            }
            return wss;
        }

        internal void Read(XElement e)
        {
            foreach (var f in e.Elements("Feature")) FeatureIds.Add(FarmFile.Id(f));
            foreach (var u in e.Elements("User"))
            {
                var user = new SPUser(FarmFile.Int(u, "ID", NextPrincipalId), FarmFile.Attr(u, "LoginName"), FarmFile.Attr(u, "Name") ?? FarmFile.Attr(u, "LoginName"), FarmFile.Bool(u, "IsSiteAdmin"));
                Users.Add(user);
                NextPrincipalId = Math.Max(NextPrincipalId, user.ID + 1);
            }
            foreach (var g in e.Elements("Group"))
            {
                var group = new SPGroup(this, FarmFile.Int(g, "ID", NextPrincipalId), FarmFile.Attr(g, "Name"));
                group.Members.AddRange(g.Elements("Member").Select(m => FarmFile.Attr(m, "LoginName")));
                GroupList.Add(group);
                NextPrincipalId = Math.Max(NextPrincipalId, group.ID + 1);
            }
            foreach (var r in e.Elements("RoleDefinition"))
            {
                RoleDefinitions.RemoveAll(d => Urls.Same(d.Name, FarmFile.Attr(r, "Name")));
                RoleDefinitions.Add(new SPRoleDefinition(FarmFile.Attr(r, "Name"),
                    (SPBasePermissions)Enum.Parse(typeof(SPBasePermissions), FarmFile.Attr(r, "Permissions", "EmptyMask"))) { Custom = true });
            }
            foreach (var t in e.Elements("ListTemplate")) CustomTemplates.Add(SPListTemplate.Read(t));
            foreach (var w in e.Elements("WssId")) WssIds[FarmFile.Id(w, "Term")] = FarmFile.Int(w, "Id");
            Root = new SPWeb(this, null, string.Empty);
            Root.Read(e.Element("Web") ?? new XElement("Web"));
        }

        internal XElement Write()
        {
            var e = new XElement("Site", new XAttribute("Url", Sru), new XAttribute("Id", id));
            foreach (var f in FeatureIds) e.Add(new XElement("Feature", new XAttribute("Id", f)));
            foreach (var u in Users)
            {
                var x = new XElement("User", new XAttribute("ID", u.ID), new XAttribute("LoginName", u.LoginName));
                FarmFile.Set(x, "Name", u.Name);
                FarmFile.Set(x, "IsSiteAdmin", u.IsSiteAdmin);
                e.Add(x);
            }
            foreach (var g in GroupList)
            {
                e.Add(new XElement("Group", new XAttribute("ID", g.ID), new XAttribute("Name", g.Name),
                    g.Members.Select(m => new XElement("Member", new XAttribute("LoginName", m)))));
            }
            foreach (var r in RoleDefinitions.Where(d => d.Custom))
            {
                e.Add(new XElement("RoleDefinition", new XAttribute("Name", r.Name), new XAttribute("Permissions", r.Permissions.ToString())));
            }
            foreach (var t in CustomTemplates) e.Add(t.Write());
            foreach (var w in WssIds) e.Add(new XElement("WssId", new XAttribute("Term", w.Key), new XAttribute("Id", w.Value)));
            e.Add(Root.Write());
            return e;
        }
    }
}

// Stands in for SharePoint (Microsoft.SharePoint.Administration): the farm, its web service, web
// applications with their alternate URLs and site collections, as the solreDor code walks them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Office.Server.Search.Administration;
using Microsoft.Office.Server.UserProfiles;
using Microsoft.SharePoint.Taxonomy;

namespace Microsoft.SharePoint.Administration
{
    public enum SPUrlZone
    {
        Default = 0,
        Intranet = 1,
        Internet = 2,
        Custom = 3,
        Extranet = 4
    }

    public sealed class SPFarm
    {
        internal readonly List<SPWebApplication> WebApps = new List<SPWebApplication>();
        internal readonly List<SPFeatureDefinition> FeatureDefs = new List<SPFeatureDefinition>();
        internal readonly List<TermStore> TermStoreList = new List<TermStore>();
        internal readonly ProfileStore Profiles = new ProfileStore();
        internal readonly List<ManagedProperty> ManagedProperties = new List<ManagedProperty>();
        private readonly SPServiceCollection services;

        internal SPFarm()
        {
            services = new SPServiceCollection(new SPService[] { new SPWebService(this) });
        }

        public static SPFarm Local => FarmFile.Farm;

        public SPServiceCollection Services => services;

        /// <summary>The web application serving this absolute URL, created when the farm file names a site under a new host.</summary>
        internal SPWebApplication FindWebApplication(Uri uri, bool create)
        {
            string authority = uri.GetLeftPart(UriPartial.Authority);
            var app = WebApps.FirstOrDefault(a => string.Equals(a.Root.GetLeftPart(UriPartial.Authority), authority, StringComparison.OrdinalIgnoreCase));
            if (app == null && create)
            {
                app = new SPWebApplication(this, new Uri(authority + "/"), "SharePoint - " + uri.Port);
                WebApps.Add(app);
            }
            return app;
        }

        /// <summary>The site collection holding this absolute URL, the one with the longest matching path.</summary>
        internal SPSite FindSite(string url)
        {
            var uri = new Uri(url);
            var app = FindWebApplication(uri, false);
            if (app == null) return null;
            string path = Urls.Normalize(Uri.UnescapeDataString(uri.AbsolutePath));
            return app.SiteList.Where(s => Urls.IsUnder(path, s.ServerRelativeUrl))
                .OrderByDescending(s => s.ServerRelativeUrl.Length).FirstOrDefault();
        }

        internal IEnumerable<SPSite> AllSites => WebApps.SelectMany(a => a.SiteList);

        internal SPFeatureDefinitionCollection FeatureDefinitionCollection => new SPFeatureDefinitionCollection(FeatureDefs);

        internal void Read(XElement root)
        {
            foreach (var e in root.Elements())
            {
                switch (e.Name.LocalName)
                {
                    case "WebApplication":
                        var app = new SPWebApplication(this, new Uri(FarmFile.Attr(e, "Url").TrimEnd('/') + "/"), FarmFile.Attr(e, "Name"));
                        WebApps.Add(app);
                        foreach (var s in e.Elements("Site")) app.ReadSite(s);
                        break;
                    case "Site":
                        var url = new Uri(FarmFile.Attr(e, "Url"));
                        FindWebApplication(url, true).ReadSite(e);
                        break;
                    case "FeatureDefinition":
                        FeatureDefs.Add(new SPFeatureDefinition(FarmFile.Id(e), FarmFile.Attr(e, "DisplayName"), FarmFile.Attr(e, "Scope", "Web")));
                        break;
                    case "TermStore":
                        TermStoreList.Add(TermStore.Read(e));
                        break;
                    case "UserProfiles":
                        Profiles.Read(e);
                        break;
                    case "ManagedProperty":
                        ManagedProperties.Add(ManagedProperty.Read(e));
                        break;
                }
            }
        }

        internal XElement Write()
        {
            var root = new XElement("Farm");
            foreach (var d in FeatureDefs)
            {
                var e = new XElement("FeatureDefinition", new XAttribute("Id", d.Id));
                FarmFile.Set(e, "DisplayName", d.DisplayName);
                FarmFile.Set(e, "Scope", d.Scope);
                root.Add(e);
            }
            foreach (var app in WebApps)
            {
                var e = new XElement("WebApplication", new XAttribute("Name", app.Name ?? string.Empty), new XAttribute("Url", app.Root.AbsoluteUri));
                foreach (var s in app.SiteList) e.Add(s.Write());
                root.Add(e);
            }
            foreach (var ts in TermStoreList) root.Add(ts.Write());
            if (Profiles.HasContent) root.Add(Profiles.Write());
            foreach (var p in ManagedProperties) root.Add(p.Write());
            return root;
        }
    }

    public class SPService
    {
        internal SPService() { }
    }

    public class SPWebService : SPService
    {
        private readonly SPFarm farm;

        internal SPWebService(SPFarm farm) { this.farm = farm; }

        public SPWebApplicationCollection WebApplications => new SPWebApplicationCollection(farm.WebApps.ToArray());
    }

    public class SPServiceCollection : IEnumerable<SPService>
    {
        private readonly SPService[] services;

        internal SPServiceCollection(SPService[] services) { this.services = services; }

        public T GetValue<T>() where T : SPService => services.OfType<T>().FirstOrDefault();

        public IEnumerator<SPService> GetEnumerator() => ((IEnumerable<SPService>)services).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SPWebApplicationCollection : IEnumerable<SPWebApplication>
    {
        private readonly SPWebApplication[] apps;

        internal SPWebApplicationCollection(SPWebApplication[] apps) { this.apps = apps; }

        public IEnumerator<SPWebApplication> GetEnumerator() => ((IEnumerable<SPWebApplication>)apps).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SPWebApplication
    {
        internal readonly SPFarm Farm;
        internal readonly Uri Root;
        internal readonly List<SPSite> SiteList = new List<SPSite>();
        private readonly string name;

        internal SPWebApplication(SPFarm farm, Uri root, string name)
        {
            Farm = farm;
            Root = root;
            this.name = name;
        }

        public string Name => name;

        public SPAlternateUrlCollection AlternateUrls => new SPAlternateUrlCollection(this);

        public SPSiteCollection Sites => new SPSiteCollection(this);

        public Uri GetResponseUri(SPUrlZone zone) => Root;

        internal void ReadSite(XElement e)
        {
            string url = FarmFile.Attr(e, "Url") ?? "/";
            string path = url.StartsWith("/") ? url : new Uri(url).AbsolutePath;
            var site = new SPSite(this, Urls.Normalize(Uri.UnescapeDataString(path)), FarmFile.Id(e));
            SiteList.Add(site);
            site.Read(e);
        }
    }

    public class SPAlternateUrlCollection
    {
        private readonly SPWebApplication app;

        internal SPAlternateUrlCollection(SPWebApplication app) { this.app = app; }

        public SPAlternateUrl GetResponseUrl(SPUrlZone zone) => new SPAlternateUrl(app.Root);
    }

    public class SPAlternateUrl
    {
        private readonly Uri uri;

        internal SPAlternateUrl(Uri uri) { this.uri = uri; }

        public Uri Uri => uri;
    }

    /// <summary>The site collections of a web application; each one enumerated is a new SPSite the caller disposes.</summary>
    public class SPSiteCollection : IEnumerable
    {
        private readonly SPWebApplication app;

        internal SPSiteCollection(SPWebApplication app) { this.app = app; }

        public string[] Names => app.SiteList.Select(s => s.ServerRelativeUrl.TrimStart('/')).ToArray();

        public IEnumerator GetEnumerator() => app.SiteList.ToArray().Select(s => new SPSite(s.Url)).GetEnumerator();
    }
}

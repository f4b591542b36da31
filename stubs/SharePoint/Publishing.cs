// Stands in for SharePoint Server publishing (Microsoft.SharePoint.Publishing and its Fields and
// WebControls parts): a web's Pages library and its pages, the page layouts of the site's master
// page gallery (_catalogs/masterpage, with their PublishingAssociatedContentType value), and summary
// links.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Publishing.Fields;

namespace Microsoft.SharePoint.Publishing
{
    public class PublishingWeb
    {
        private readonly SPWeb web;

        private PublishingWeb(SPWeb web) { this.web = web; }

        public static PublishingWeb GetPublishingWeb(SPWeb web) => new PublishingWeb(web);

        public string Url => web.Url;

        public SPWeb Web => web;

        /// <summary>The web's pages library (at "Pages"); null when the web has none.</summary>
        public SPList PagesList => web.ListList.FirstOrDefault(l => Urls.Same(l.RootFolder.Url, "Pages")) ?? web.ListList.FirstOrDefault(l => l.TemplateType == SPListTemplateType.Pages);

        public string PagesListName => PagesList == null ? "Pages" : PagesList.RootFolder.Name;

        /// <summary>The layouts of the site's master page gallery.</summary>
        public PageLayout[] GetAvailablePageLayouts()
        {
            var gallery = web.Site.RootWeb.ListList.FirstOrDefault(l => Urls.Same(l.RootFolder.Url, "_catalogs/masterpage"));
            if (gallery == null) return new PageLayout[0];
            return gallery.ItemList.Where(i => i.FileOf != null && i.FileOf.Name.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase))
                .Select(i => new PageLayout(i.FileOf)).ToArray();
        }

        /// <summary>The layouts meant for pages of that content type (or of one made from it).</summary>
        public PageLayout[] GetAvailablePageLayouts(SPContentTypeId contentTypeId)
        {
            return GetAvailablePageLayouts().Where(l => l.AssociatedContentType.IndexOf(contentTypeId.ToString(), StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
        }

        /// <summary>The layout named by the web's __DefaultPageLayout property, else the first available one.</summary>
        public PageLayout DefaultPageLayout
        {
            get
            {
                var layouts = GetAvailablePageLayouts();
                string url = web.Properties["__DefaultPageLayout"];
                return layouts.FirstOrDefault(l => url != null && Urls.Same(l.ServerRelativeUrl, new SPFieldUrlValue(url).Url)) ?? layouts.FirstOrDefault();
            }
        }

        public SPFile DefaultPage
        {
            set => web.WelcomePage = value.Url;
        }

        public PublishingPageCollection GetPublishingPages() => new PublishingPageCollection(this);

        /// <summary>The page at that URL; null when there is none.</summary>
        public PublishingPage GetPublishingPage(string url)
        {
            var file = web.FindFile(web.Resolve(url));
            return file == null || file.Item == null || file.Item.List != PagesList ? null : new PublishingPage(file.Item);
        }

        public PublishingPage GetPublishingPage(int id)
        {
            var item = PagesList.ItemList.FirstOrDefault(i => i.ItemId == id && i.FileOf != null);
            return item == null ? null : new PublishingPage(item);
        }

        public void Update() => web.Update();

        public void Close() { }
    }

    public class PublishingPage
    {
        private readonly SPListItem item;

        internal PublishingPage(SPListItem item) { this.item = item; }

        public SPListItem ListItem => item;

        public string Description
        {
            set => item["Comments"] = value;
        }

        public void CheckOut() => item.File.CheckOut();

        public void CheckIn(string comment) => item.File.CheckIn(comment);

        public void Update() => item.Update();
    }

    public class PublishingPageCollection : IEnumerable
    {
        private readonly PublishingWeb web;

        internal PublishingPageCollection(PublishingWeb web) { this.web = web; }

        /// <summary>A new page of that layout in the pages library; throws when the name is taken.</summary>
        public PublishingPage Add(string name, PageLayout layout)
        {
            var list = web.PagesList;
            if (list == null) throw new InvalidOperationException("The web " + web.Url + " has no pages library.");
            if (list.RootFolder.FileList.Any(f => Urls.Same(f.Name, name)))
            {
                throw new InvalidOperationException("A page named " + name + " already exists in " + list.RootFolder.ServerRelativeUrl + ".");
            }
            var file = list.RootFolder.AddFile(name, new byte[0], false);
            var item = file.Item;
            item["Title"] = System.IO.Path.GetFileNameWithoutExtension(name);
            if (layout != null)
            {
                item["PublishingPageLayout"] = new SPFieldUrlValue { Url = layout.ServerRelativeUrl, Description = layout.Title };
                var ct = list.ContentTypeList.FirstOrDefault(c => layout.AssociatedContentType.IndexOf(c.ParentId.ToString(), StringComparison.OrdinalIgnoreCase) >= 0 && c.ParentId.ToString().Length > 0);
                if (ct != null) item["ContentTypeId"] = ct.Id;
            }
            FarmFile.Commit();
            return new PublishingPage(item);
        }

        public IEnumerator GetEnumerator()
        {
            var list = web.PagesList;
            var pages = list == null ? new PublishingPage[0] : list.ItemList.Where(i => i.FileOf != null).Select(i => new PublishingPage(i)).ToArray();
            return pages.GetEnumerator();
        }
    }

    public class PageLayout
    {
        private readonly SPFile file;

        internal PageLayout(SPFile file) { this.file = file; }

        public string Name => file.Name;

        internal string ServerRelativeUrl => file.ServerRelativeUrl;

        internal string Title => Convert.ToString(file.Item["Title"]) is string t && t.Length > 0 ? t : file.Name;

        internal string AssociatedContentType => Convert.ToString(file.Item["PublishingAssociatedContentType"]) ?? string.Empty;
    }

    public class SummaryLink
    {
        internal string Title;

        internal SummaryLink(string title) { Title = title; }

        public string Style { get; set; }

        public string LinkUrl { get; set; }
    }

    public class SummaryLinkCollection
    {
        internal readonly List<SummaryLink> Links = new List<SummaryLink>();

        internal SummaryLinkCollection() { }

        public SummaryLink Add(string title)
        {
            var link = new SummaryLink(title);
            Links.Add(link);
            return link;
        }
    }
}

namespace Microsoft.SharePoint.Publishing.Fields
{
    public class SummaryLinkFieldValue
    {
        private readonly SummaryLinkCollection links = new SummaryLinkCollection();

        public SummaryLinkFieldValue() { }

        public SummaryLinkCollection SummaryLinks => links;

        /// <summary>The links as XML: &lt;SummaryLinks&gt;&lt;SummaryLink Title= LinkUrl= Style= /&gt;...</summary>
        public override string ToString()
        {
            return new XElement("SummaryLinks", links.Links.Select(l => new XElement("SummaryLink", new XAttribute("Title", l.Title ?? string.Empty),
                new XAttribute("LinkUrl", l.LinkUrl ?? string.Empty), new XAttribute("Style", l.Style ?? string.Empty)))).ToString(SaveOptions.DisableFormatting);
        }

        internal static SummaryLinkFieldValue Parse(string text)
        {
            var value = new SummaryLinkFieldValue();
            foreach (var e in XElement.Parse(text).Elements("SummaryLink"))
            {
                var link = value.links.Add((string)e.Attribute("Title"));
                link.LinkUrl = (string)e.Attribute("LinkUrl");
                link.Style = (string)e.Attribute("Style");
            }
            return value;
        }
    }
}

namespace Microsoft.SharePoint.Publishing.WebControls
{
    public class SummaryLinkWebPart : Microsoft.SharePoint.WebPartPages.WebPart
    {
        public SummaryLinkWebPart() { }

        public SummaryLinkFieldValue SummaryLinkValue { internal get; set; }

        internal override bool V3 => true;
    }
}

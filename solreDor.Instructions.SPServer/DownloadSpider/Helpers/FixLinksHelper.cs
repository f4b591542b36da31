/*
 * Rewrites links in SharePoint publishing pages once documents have been migrated. A map from each
 * downloaded and migrated document's source URL to its first destination URL is built by UrlMap,
 * either from envelopes or from a file through UrlMapExtensions. Each page's HTML is read through
 * a PageHelper, changed by LinkFixer, by a plain string replace, or on its XML form by _FixLink,
 * then written back and saved. Setting StopPending to true makes each page or web loop stop before
 * its next item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Installer.Spider;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;
using System.Xml.Linq;
using solreDor.Instructions.BO;
using solreDor.Instructions.DownloadSpider.BO;

namespace solreDor.Instructions.DownloadSpider.Helpers
{
    public class FixLinksHelper : solreDor.Instructions.DTO.LoggedClass
    {
        // --------------------------------- Mutable Fields ---------------------------------
        private solreDor.Instructions.SPServer.Helpers.PageHelper _PageHelper;
        private QuickLinksHelper _QuickLinksHelper;
        /// <summary>
        /// Checked before each page or web in the loops below; this class only ever sets it to
        /// false.
        /// </summary>
        public bool StopPending;
        private solreDor.Instructions.SPServer.Helpers.LinkFixer _LinkFixer;
        private solreDor.Instructions.SPServer.Helpers.PageHelper _UnloggedPageHelper;

        // ------------------------------------ Functions ------------------------------------
        public FixLinksHelper()
        {
            _PageHelper = new solreDor.Instructions.SPServer.Helpers.PageHelper();
            _QuickLinksHelper = new Installer.Spider.QuickLinksHelper();
            StopPending = false;
            _LinkFixer = new solreDor.Instructions.SPServer.Helpers.LinkFixer();
            _UnloggedPageHelper = new solreDor.Instructions.SPServer.Helpers.PageHelper();

            // These helpers pass their log messages up to this class. _UnloggedPageHelper is not
            // hooked up here, so its messages do not reach this log.
            _QuickLinksHelper.SetParent(new solreDor.Instructions.DTO.BubbleUpLogEvent(this.NotifyGeneric));
            _PageHelper.SetParent(new solreDor.Instructions.DTO.BubbleUpLogEvent(this.NotifyGeneric));
            _LinkFixer.SetParent(new solreDor.Instructions.DTO.BubbleUpLogEvent(this.NotifyGeneric));
        }
        internal void FixWebLinks(SPWeb web, string archiveUrlRoot)
        {
            if (!web.IsPublishingWeb()) return;
            var pubWeb = web.PublishingWeb();
            var pageCollection = pubWeb.GetPublishingPages();
            foreach (PublishingPage page in pageCollection)
            {
                if (this.StopPending == true) break;
                string pageContent = _PageHelper.GetPageContent(page);
                XElement xElement = _QuickLinksHelper.GetXElem(pageContent);
                // Only elements marked with a quicklink attribute are considered. The images found
                // here are reported but never changed; the page is saved when it has such links.
                var links = xElement.Descendants("a").Where(link => link.Attribute("href") != null && link.Attribute("quicklink") != null);
                var images = xElement.Descendants("img").Where(link => link.Attribute("src") != null && link.Attribute("quicklink") != null);
                string dbg = "";

                foreach (var elem in images.ToList())
                {
                    XAttribute xAttribute = elem.Attribute("src");
                    if (xAttribute == null)
                        continue;
                    string src = xAttribute.Value;

                    if (src.StartsWith("http://"))
                        if (!src.ToLowerInvariant().Contains(archiveUrlRoot.ToLowerInvariant()))
                            dbg += "Bad Location: " + src + ", ";
                        else
                            dbg += "Archive Location: " + src + ", ";
                }

                // ToList takes a snapshot of the query before _FixLink edits attribute values.
                links.ToList().ForEach(this._FixLink);
                // Any runs the query again; _FixLink changes only values, not attributes, so the
                // result is the same as before the edits.
                if (links.Any())
                {
                    _PageHelper.SetPageContent(page, _QuickLinksHelper.GetContent(xElement));
                    _PageHelper.SafeUpdate(page);
                }
                if (dbg.HasText())
                {
                    this.Log("Bad Urls on {0} to the Archive Site: {1}", page.ListItem.File.ServerRelativeUrl, dbg);
                }
            }
        }

        /// <summary>
        /// Builds the map once, then for each page rewrites links and afterwards runs quick-link
        /// processing.
        /// </summary>
        public void FixLinks(SPWeb web, List<DocEnvelope> documents)
        {
            this.Log("Fixing Links on pages in site {0}", web.EnsureUerUrl());
            Dictionary<string, string> dictionary = UrlMap(documents);
            PublishingWeb publishingWeb = web.PublishingWeb();
            PublishingPageCollection publishingPages = publishingWeb.GetPublishingPages();
            SPList list = web.GetList(string.Concat(web.ServerRelativeUrl.TrimEnd('/'), "/", PublishingPageHelper.STR_PagesLibrary));
            SPView view = list.DefaultView;
            
            foreach (PublishingPage page in publishingPages)
            {
                if (this.StopPending) break;

                // Exceptions from this call are not caught here, so one failing page ends the loop
                // over the remaining pages.
                this.FixLinks(dictionary, page);
                // The list item is fetched again by its ID from the publishing web before
                // quick-link processing.
                SPListItem listItem = publishingWeb.GetPublishingPage(page.ListItem.ID).ListItem;
                try
                {
                    // A failure here is logged, and the loop goes on to the next page.
                    _QuickLinksHelper.ProcessQuickLinks(listItem);
                }
                catch (Exception ex)
                {
                    this.Log(ex);
                }
            }
        }

        /// <summary>
        /// Every img element in the page is passed to _FixLink, not only quicklink ones, and the
        /// page is saved even when nothing changed.
        /// </summary>
        public void TNCFixLink(PublishingPage page, List<solreDor.Instructions.BO.DownloadDocument> docs)
        {

            string contentHtml = _PageHelper.GetPageContent(page);

            SPListItem pageItem = page.ListItem;
            this.Log("Fixing Links on page  {0}", pageItem.File.ServerRelativeUrl);
            
            // The XML comes from the list item itself; the content read above is replaced by what
            // this XML produces.
            XElement xNode = _QuickLinksHelper.GetXElem(pageItem);
            List<XElement> links = xNode.Descendants("img").ToList();
            this.Log("Links count: {0}", links.Count);
                            
            links.ForEach(_FixLink);
            
            contentHtml = _QuickLinksHelper.GetContent(xNode);

            _PageHelper.SetPageContent(page, contentHtml);
            _PageHelper.SafeUpdate(page);
        }

        /// <summary>
        /// Each web is opened by name and disposed by the using block. The stop check comes after
        /// opening, so a pending stop returns while the current web is still being disposed.
        /// </summary>
        internal void FixSiteLinks(SPSite site, string oldUrl, string newUrl)
        {
            foreach (string webName in site.AllWebs.Names)
            {
                using (SPWeb web = site.OpenWeb(webName))
                {
                    if (this.StopPending == true) return;
                    this.FixWebPages(web, oldUrl, newUrl);
                }

            }
        }
        /// <summary>
        /// A failure on one page is logged, and the other pages are still processed.
        /// </summary>
        internal void FixWebPages(SPWeb web, string oldUrl, string newUrl)
        {
            if (!web.IsPublishingWeb()) return;
            var pubWeb = web.PublishingWeb();
            var pageCollection = pubWeb.GetPublishingPages();
            foreach (PublishingPage page in pageCollection)
            {
                if (this.StopPending == true) break;
                try
                {
                    this.FixPageLinks(page, oldUrl, newUrl);
                }
                catch (Exception ex)
                {
                    this.Log(ex);
                }
            }
        }

        /// <summary>
        /// Rewrites a page relative to its own SourceUrl field; pages without a usable source
        /// address are logged and left unsaved.
        /// </summary>
        public void FixLinks(Dictionary<string, string> docs, PublishingPage page)
        {

            this.Log("Fixing Links on page {0}", page.ListItem.File.ServerRelativeUrl);

            // Get the HTML of the page
            string contentHtml = _UnloggedPageHelper.GetPageContent(page);
            string FullUrl = string.Empty;
            try
            {
                SPListItem item = page.ListItem;
                // If the field is missing, ToString throws on null; the catch below turns that
                // into an empty URL and the page is skipped.
                FullUrl = item["SourceUrl"].ToString();
                // The field holds a URL value that may also carry a description; only the Url part
                // is kept as the base for UpgradeUrls.
                SPFieldUrlValue urlValue = new SPFieldUrlValue(FullUrl);
                FullUrl = urlValue.Url;
            }
            catch (Exception)
            {
                FullUrl = string.Empty;
            }
            if (FullUrl.IsNoText())
            {
                this.Log("Could not build the Source URL, skipping.");
                return;
            }
            // Fix all links on the page
            contentHtml = this._LinkFixer.UpgradeUrls(FullUrl, contentHtml, docs);
            // Set item's original content html
            this._UnloggedPageHelper.SetPageContent(page, contentHtml);
            // set the keywords
            page.SetMetaKeywordsNoRepair();
            // Update with user keywords
            this._UnloggedPageHelper.SafeUpdate(page);
        }

        /// <summary>
        /// Runs UpgradeUrls with an empty base URL and writes the content back to the item; no
        /// keyword or update call follows in this method.
        /// </summary>
        public void FixLinks(Dictionary<string, string> docs, SPFile page)
        {

            SPListItem item = page.Item;
            this.Log("Fixing Links on page {0}", page.ServerRelativeUrl);

            // Get the HTML of the page
            string contentHtml = _UnloggedPageHelper.GetPageContent(item);
            this.Log("Url lengh: {0}", contentHtml.Length);
            
            string url = string.Empty;
            contentHtml = this._LinkFixer.UpgradeUrls(url, contentHtml, docs);
            // Set item's original content html
            this._UnloggedPageHelper.SetPageContent(item, contentHtml);
        }

        /// <summary>
        /// Same map as UrlMap produces, since ShouldFileBeRedirected applies the same four tests as
        /// ShouldPageBeRedirected.
        /// </summary>
        public void FixLinks(SPFile file, List<solreDor.Instructions.BO.DocEnvelope> documents)
        {
            this.Log("Fixing Links on pages in site {0}", file.Url);
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            foreach (DocEnvelope doc in documents.Where(ShouldFileBeRedirected).ToList())
            {
                dictionary[doc.Source.FullUrl] = doc.Destinations.First().DestinationUrl;
            }
            this.FixLinks(dictionary, file);
        }

        /// <summary>
        /// String.Contains and Replace are ordinal and case-sensitive, and every occurrence is
        /// replaced, including inside longer URLs: oldUrl "/sites/a" also changes "/sites/abc". The
        /// page is saved only when oldUrl occurs.
        /// </summary>
        internal void FixPageLinks(PublishingPage page, string oldUrl, string newUrl)
        {
            this.Log("Fixing links on page {0}", page.ListItem.File.ServerRelativeUrl);
            string contentHtml = _UnloggedPageHelper.GetPageContent(page);
            if (contentHtml.Contains(oldUrl))
            {
                this.Log("Replacing link {0}", oldUrl);
                contentHtml = contentHtml.Replace(oldUrl, newUrl);
                this._UnloggedPageHelper.SetPageContent(page, contentHtml);
                page.SetMetaKeywordsNoRepair();
                this._UnloggedPageHelper.SafeUpdate(page);
            }
        }

        /// <summary>
        /// The map of the documents to redirect, from the old source address to the new address.
        /// </summary>
        internal static Dictionary<string, string> UrlMap(IEnumerable<DocEnvelope> documents)
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            foreach (DocEnvelope doc in documents.Where(ShouldPageBeRedirected).ToList())
            {
                // If two documents share a source, the later one wins.
                dictionary[doc.Source.FullUrl] = doc.Destinations.First().DestinationUrl;
            }
            return dictionary;
        }

        /// <summary>
        /// Only the first destination is tested. A document that was downloaded and whose first
        /// destination has a URL and is Migrated is kept; any later destinations are ignored.
        /// </summary>
        private static bool ShouldPageBeRedirected(DocEnvelope doc)
        {
            return doc.Source.SourceState == SourceStateEnum.Downloaded
                && doc.Destinations.Count() > 0
                && !doc.Destinations.ElementAt(0).DestinationUrl.IsNoText()
                && doc.Destinations.ElementAt(0).MigrationState == DestinationStateEnum.Migrated;
        }

        /// <summary>
        /// Drops the "/Pages/" segment from server-relative links. Example:
        /// "/sites/x/Pages/doc.aspx" trims to "sites/x/Pages/doc.aspx", becomes "sites/x/doc.aspx"
        /// and is stored as "/sites/x/doc.aspx".
        /// </summary>
        private void _FixLink(XElement element)
        {
            // The attribute name is matched to "src" or "href" ignoring case. Elements without
            // such an attribute are left unchanged.
            XAttribute attribute = element.Attributes().FirstOrDefault(_IsSourceAttribute);
            if (attribute == null)
                return;
            string url = attribute.Value;
            if (!url.StartsWith("/"))
                return;
            // The "/Pages/" test is case-sensitive, so "/pages/" is not changed; links ending in
            // "/" are also skipped.
            if (url.EndsWith("/") || !url.Contains("/Pages/"))
                return;
            // Leading and trailing slashes are trimmed before "/Pages/" becomes "/", and again
            // after; the result is rooted at the server again.
            url = url.Trim(new char[] { '/' });
            url = "/" + url.Replace("/Pages/", "/").Trim(new char[] { '/' });
            this.Log("Link changed: {0} -> {1}", attribute.Value, url);
            attribute.Value = url;
        }

        private static bool _IsSourceAttribute(XAttribute attribute)
        {
            // The full name string is compared, so an attribute in a namespace, whose name reads
            // "{namespace}src", does not match.
            return attribute.Name.ToString().Equals("src", StringComparison.OrdinalIgnoreCase) || attribute.Name.ToString().Equals("href", StringComparison.OrdinalIgnoreCase);
        }

        private static bool ShouldFileBeRedirected(DocEnvelope doc)
        {
            return doc.Source.SourceState == SourceStateEnum.Downloaded
                && doc.Destinations.Count() > 0
                && !doc.Destinations.ElementAt(0).DestinationUrl.IsNoText()
                && doc.Destinations.ElementAt(0).MigrationState == DestinationStateEnum.Migrated;
        }
    }

    /// <summary>
    /// Lets a file path string be turned directly into the redirect map.
    /// </summary>
    public static class UrlMapExtensions
    {
        /// <summary>
        /// The URL map in the file at the path: an envelope file (the migration map), each migrated
        /// document's source address to its new address, as FixLinks(web, documents) builds it.
        /// </summary>
        public static Dictionary<string, string> LoadUrlMap(this string path)
        {
            // The loaded envelopes go through the same filter as in FixLinks(web, documents), so
            // only downloaded documents whose first destination is migrated appear in the map.
            return FixLinksHelper.UrlMap(new MigrationMapHelper().LoadDocument(path));
        }
    }
}

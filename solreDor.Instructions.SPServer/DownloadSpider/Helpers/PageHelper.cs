/*
 * Creates, updates and publishes SharePoint publishing pages and edits their web parts. Pages live
 * in the web's Pages library. They are matched first by the OldPageUrl field and then by a
 * sanitized file name, so importing the same source address again reuses the page. Content goes
 * into the PublishingPageContent field. CommitChanges then checks the file in and approves it
 * where the library uses moderation. A name-keyed cache of the web's available page layouts is
 * rebuilt on each lookup.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.WebPartPages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Web.UI.WebControls.WebParts;
using solreDor.Instructions.Helpers;
using solreDor.Instructions.DTO;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;
using PersonalizationScope = System.Web.UI.WebControls.WebParts.PersonalizationScope;

namespace solreDor.Instructions.DownloadSpider.Helpers
{
    public class PageHelper : BaseHelper
    {
        /// <summary>
        /// Cache of the web's available layouts keyed by PageLayout.Name. It is rebuilt wholesale
        /// by UpdatePageLayoutCache, so entries only reflect the last web it was filled from.
        /// </summary>
        public Dictionary<string, PageLayout> _pageLayouts;

        public PageHelper(PublishingWeb web)
        {
            UpdatePageLayoutCache(web);
        }

        public PageHelper()
        {
        }

        /// <summary>
        /// Creates the dictionary on first access, so callers never see null even when the
        /// parameterless constructor was used.
        /// </summary>
        public Dictionary<string, PageLayout> PageLayouts
        {
            get
            {
                if (_pageLayouts == null)
                    _pageLayouts = new Dictionary<string, PageLayout>();
                return _pageLayouts;
            }
        }

        /// <summary>
        /// The cache is refilled from pubWeb on every call, so a layout added since the last call
        /// is found. An unknown name is logged and yields null, which callers must handle.
        /// </summary>
        public PageLayout GetPageLayout(PublishingWeb pubWeb, string name)
        {
            UpdatePageLayoutCache(pubWeb);
            if (PageLayouts.ContainsKey(name))
                return PageLayouts[name];
            Log("Page layout : {0} not found on the site {1}", name, pubWeb.Url);
            return null;
        }

        /// <summary>
        /// An existing page of that name only has its content replaced. A missing page is created
        /// from the default layout and committed at once, without the title or content.
        /// </summary>
        private PublishingPage CreatePage(PublishingWeb pubWeb, string pageName, string url, string title, string content)
        {
            PublishingPage page = null;
            string pageUrl = RemoveInvalidCharactersFromPageUrl(url);
            page = pubWeb.GetPublishingPage(pageName);
            if (page != null)
            {
                UpdatePageContent(page, pageUrl, title, content);
            }
            else
            {
                // The web's default page layout is used.
                PageLayout pageLayout = pubWeb.DefaultPageLayout;
                page = CreatePublishingPage(pubWeb, pageName, pageLayout);
                CommitPageChanges(page);
            }
            return page;
        }

        public void UpdatePageContent(PublishingPage page, string url, string title, string html)
        {
            // A page already checked out is checked in first, so the CheckOut below starts a fresh
            // check-out in this context.
            if (page.ListItem.File.CheckOutStatus != SPFile.SPCheckOutStatus.None)
                page.CheckIn("");
            page.CheckOut();

            SetPageContent(page, html);
            CommitPageChanges(page);
        }

        private void UpdatePageLayoutCache(PublishingWeb pubWeb)
        {
            PageLayouts.Clear();
            foreach (PageLayout pl in pubWeb.GetAvailablePageLayouts())
            {
                // When two layouts share a name, only the first one returned by
                // GetAvailablePageLayouts is kept.
                if (!PageLayouts.ContainsKey(pl.Name))
                    PageLayouts.Add(pl.Name, pl);
            }
        }

        /// <summary>
        /// Finds or creates the page for oldUrl, sets its title and OldPageUrl, and fills in
        /// content for new pages or when updateContent is true. The file may be left checked out;
        /// callers such as UploadWebPageTo finish with CommitChanges.
        /// </summary>
        public SPFile CreatePublishingPage(PublishingWeb publishingWeb, string pageName, PageLayout pageLayout, string content, string title, string oldUrl, bool updateContent)
        {
            bool newPage = false;
            SPQuery query = new SPQuery();
            SPFile file = null;
            PublishingPage page;

            // Pages are matched by their OldPageUrl value, so a rerun for the same source updates
            // that page instead of adding a new one. The value is XML-escaped because it goes into
            // CAML.
            query.Query = string.Format("<Where><Eq><FieldRef Name='OldPageUrl' /><Value Type='Url'>{0}</Value></Eq></Where>", SecurityElement.Escape(oldUrl));
            SPListItemCollection coll = publishingWeb.PagesList.GetItems(query);
            // When several items carry the same OldPageUrl, the first returned is reused.
            if (coll.Count > 0)
            {
                file = coll[0].File;
                newPage = false;
            }
            else
            {
                page = null;
                string pageNameNew = pageName;
                pageNameNew = pageNameNew.Replace("*", "");
                pageNameNew = pageNameNew.Replace("?", "");
                pageNameNew = pageNameNew.Replace("#", "");
                // Removes each percent-encoded sequence ("%" and two hexadecimal digits).
                pageNameNew = System.Text.RegularExpressions.Regex.Replace(pageNameNew, "%[0-9A-Fa-f]{2}", string.Empty);

                // Example: a name of "a#b%20c" becomes "abc", giving "/sites/x/Pages/abc.aspx".
                // TrimEnd keeps a root web's "/" from doubling the slash.
                string pageUrl = publishingWeb.Web.ServerRelativeUrl.TrimEnd('/') + "/Pages/" + pageNameNew + ".aspx";
                file = publishingWeb.Web.GetFile(pageUrl);
                if (file.Exists)
                {
                    string url = string.Empty;
                    // A missing or unreadable OldPageUrl value leaves url empty instead of
                    // throwing.
                    try { url = new SPFieldUrlValue(file.Item["OldPageUrl"].ToString()).Url; } catch { }
                    if (url.Equals(oldUrl, StringComparison.InvariantCultureIgnoreCase))
                    {
                        newPage = false;
                    }
                    else
                    {
                        // A file of that name already belongs to another source, so a new page is
                        // made from the unsanitized name plus a random number from 0 to 199. The
                        // three-argument overload sanitizes it and retries on collisions.
                        page = CreatePublishingPage(publishingWeb, pageName + (new Random()).Next(200), pageLayout);
                        file = page.ListItem.File;
                        newPage = true;
                    }
                }
                else
                {
                    page = publishingWeb.GetPublishingPages().Add(string.Concat(pageNameNew, ".aspx"), pageLayout);
                    file = page.ListItem.File;
                    newPage = true;
                }
            }
            // Checks out only when the library forces check-out and the file is not yet checked
            // out.
            CheckOutIfRequired(file);

            if (newPage)
            {
                if (!string.IsNullOrWhiteSpace(content))
                {
                    SetPageContent(file.Item, content);
                }
            }
            else
            {
                // Existing pages keep their content unless updateContent is set; blank content
                // never overwrites anything.
                if (!string.IsNullOrWhiteSpace(content))
                {
                    if (updateContent)
                    {
                        SetPageContent(file.Item, content);
                    }
                }
            }
            file.Item[SPBuiltInFieldId.Title] = title;
            file.Item["OldPageUrl"] = new SPFieldUrlValue { Url = oldUrl, Description = title };
            // SystemUpdate stores the title and OldPageUrl without changing the item's Modified
            // and Modified By values.
            file.Item.SystemUpdate();
            return file;
        }

        /// <summary>
        /// The page of that name in the web's pages library, made with the layout and the HTML (or,
        /// for the same source address, updated), its source address kept in OldPageUrl and
        /// SourceUrl; checked in and approved where the library wants it.
        /// </summary>
        public SPFile UploadWebPageTo(PublishingWeb pubWeb, string name, PageLayout layout, string html, string sourceUrl, List<string> tabValues)
        {
            // The page name doubles as its title, and content is always overwritten for a page
            // that already exists.
            SPFile file = CreatePublishingPage(pubWeb, name, layout, html, name, sourceUrl, true);
            file.Item["SourceUrl"] = sourceUrl;
            file.Item.SystemUpdate();
            CommitChanges(file);
            return file;
        }

        /// <summary>
        /// The URL without the characters SharePoint does not allow in a page's URL.
        /// </summary>
        internal string RemoveInvalidCharactersFromPageUrl(string url)
        {
            // Example: "a:b?c#d" becomes "abcd". A null url yields an empty string.
            return System.Text.RegularExpressions.Regex.Replace(url ?? string.Empty, "[~\"#%&*:<>?\\\\{|}]", string.Empty);
        }

        public SPFile CreateRedirectpage(SPWeb web, string redirectUrl)
        {
            PublishingWeb publishingWeb = PublishingWeb.GetPublishingWeb(web);
            SPContentTypeId spWelcomeId = new SPContentTypeId("0x010100C568DB52D9D0A14D9B2FDCC96666E9F2007948130EC3DB064584E219954237AF3900FD0E870BA06948879DBD5F9813CD8799");
            PageLayout[] availablePageLayouts = publishingWeb.GetAvailablePageLayouts(spWelcomeId);
            // Taking index 0 throws IndexOutOfRangeException when no layout exists for that
            // content type.
            PageLayout pageLayout = availablePageLayouts[0];
            // The page is "redirect.aspx", or with a number added when that name is taken.
            PublishingPage page = CreatePublishingPage(publishingWeb, "redirect", pageLayout);

            SPFieldUrlValue url = new SPFieldUrlValue();
            url.Url = redirectUrl;
            url.Description = redirectUrl;
            page.ListItem["RedirectURL"] = url;
            SPFile pageFile = page.ListItem.File;
            page.ListItem.SystemUpdate();
            // The page is checked in before Publish, and a failing Approve is ignored so the
            // published file is still returned.
            if (pageFile.CheckOutStatus != SPFile.SPCheckOutStatus.None)
                pageFile.CheckIn("");
            pageFile.Publish("");
            try { pageFile.Approve(""); } catch { }
            publishingWeb.Close();
            return pageFile;
        }

        /// <summary>
        /// Checks out only when the parent list forces check-out.
        /// </summary>
        public void CheckOut(SPListItem page)
        {
            if (page.ParentList.ForceCheckout)
            {
                if (page.File.CheckOutStatus == SPFile.SPCheckOutStatus.None)
                    page.File.CheckOut();
            }
        }

        /// <summary>
        /// Checks out whenever the page is not checked out, whatever the list's ForceCheckout
        /// setting.
        /// </summary>
        public void CheckOut(PublishingPage page)
        {
            if (page.ListItem.File.CheckOutStatus == SPFile.SPCheckOutStatus.None)
                page.CheckOut();
        }

        public void CheckOutIfRequired(SPFile pageFile)
        {
            SPListItem page = pageFile.Item;
            if (page.ParentList.ForceCheckout)
            {
                if (pageFile.CheckOutStatus == SPFile.SPCheckOutStatus.None)
                    pageFile.CheckOut();
            }
        }

        public static void CheckOut(SPFile file)
        {
            if (file.CheckOutStatus == SPFile.SPCheckOutStatus.None)
                file.CheckOut();
        }

        /// <summary>
        /// Makes the file the web's welcome page; Update must come before Close for the change to
        /// be stored.
        /// </summary>
        public void SetDefaultPage(SPWeb web, SPFile file)
        {
            PublishingWeb pubWeb = PublishingWeb.GetPublishingWeb(web);
            pubWeb.DefaultPage = file;
            pubWeb.Update();
            pubWeb.Close();
        }

        public string GetPageContent(PublishingPage page)
        {
            if (page == null)
            {
                throw new ArgumentNullException("page");
            }
            if (page.ListItem == null)
            {
                throw new ArgumentNullException("page.ListItem");
            }
            return GetPageContent(page.ListItem);
        }

        /// <summary>
        /// A null field value yields an empty string rather than null.
        /// </summary>
        public string GetPageContent(SPListItem li)
        {
            if (li["PublishingPageContent"] != null)
                return li["PublishingPageContent"].ToString();
            return string.Empty;
        }

        /// <summary>
        /// Update is called right away. Failures are only logged, so callers cannot tell whether
        /// the content was saved.
        /// </summary>
        public void SetPageContent(SPListItem li, string content)
        {
            try
            {
                li["PublishingPageContent"] = content;
                li.Update();
            }
            catch (Exception ex)
            {
                LogManager.Error(this, ex);
            }
        }

        public void SetPageContent(PublishingPage page, string content)
        {
            CheckOut(page);
            SetPageContent(page.ListItem, content);
        }

        public void CommitPageChanges(PublishingPage page)
        {
            CommitChanges(page.ListItem.File);
        }

        /// <summary>
        /// Check-in and approval sit in separate try blocks, so approval is still attempted when
        /// check-in fails. Approval only runs on lists with moderation enabled.
        /// </summary>
        public void CommitChanges(SPFile pageFile)
        {
            try
            {
                if (pageFile.CheckOutType != SPFile.SPCheckOutType.None)
                    pageFile.CheckIn("");
            }
            catch (Exception ex)
            {
                LogManager.Error(this, ex);
            }
            try
            {
                if (pageFile.Item.ParentList.EnableModeration)
                {
                    pageFile.Approve("");
                }
            }
            catch (Exception ex)
            {
                LogManager.Error(this, ex);
            }
        }

        /// <summary>
        /// Sanitizes the name and adds "&lt;name&gt;.aspx" to the Pages library, retrying with a
        /// longer name after each failure.
        /// </summary>
        public PublishingPage CreatePublishingPage(PublishingWeb publishingWeb, string pageName, PageLayout pageLayout)
        {
            var replacements = new Dictionary<string, string>();

            replacements.Add(@"*", string.Empty);
            replacements.Add(@"?", string.Empty);
            replacements.Add(@"#", string.Empty);
            replacements.Add(@".", string.Empty);
            replacements.Add(@";", string.Empty);
            // These encoded forms match only in lower case; upper-case forms such as "%2B" are
            // removed by the regex below instead. Example: "a.b_c%2bd" becomes "abc-d".
            replacements.Add(@"%2b", @"-");
            replacements.Add(@"%3a", @"-");
            replacements.Add(@"%3f", @"-");
            replacements.Add(@"%26", @"-");
            replacements.Add(@"_", string.Empty);

            foreach (var replacement in replacements)
            {
                pageName = pageName.Replace(replacement.Key, replacement.Value);
            }

            string pageNameNew = System.Text.RegularExpressions.Regex.Replace(pageName, "%[0-9A-Fa-f]{2}", string.Empty);

            int trials = 10;
            Int32 index = 0;
            PublishingPage page = null;
            // Each failure appends the counter to the name already tried: "redirect", "redirect1",
            // "redirect12", and so on. The tenth failure rethrows, so at most ten names are
            // attempted and page is non-null after the loop.
            while (index <= trials)
            {
                try
                {
                    page = publishingWeb.GetPublishingPages().Add(string.Concat(pageNameNew, ".aspx"), pageLayout);
                    break;
                }
                catch (Exception ex)
                {
                    index++;
                    pageNameNew = pageNameNew + index.ToString();
                    if (index == trials)
                    {
                        throw (ex);
                    }
                }
            }

            // The description is cleared and saved before the page is returned.
            page.Description = "";
            page.Update();
            return page;
        }


        public void AddWebPart(SPListItem page, string zoneId, WebPart webPart)
        {
            // Uses the shared personalization scope and inserts at zone index 0, placing the web
            // part first in the zone.
            SPLimitedWebPartManager cmgr = page.File.GetLimitedWebPartManager(PersonalizationScope.Shared);
            cmgr.AddWebPart(webPart, zoneId, 0);
            cmgr.SaveChanges(webPart);
        }

        public void RemoveWebPartByTitleNType(SPListItem page, string title, Type type)
        {
            SPLimitedWebPartManager cmgr = page.File.GetLimitedWebPartManager(PersonalizationScope.Shared);
            // Only the first web part with that exact title and exact runtime type is deleted;
            // subclasses of type do not match.
            var wpp = cmgr.WebParts.OfType<WebPart>().FirstOrDefault(x => { return (x.Title == title) && (x.GetType() == type); });
            if (wpp != null)
            {
                LogManager.Info(this, "Delete web part {0} from {1}", title, page.File.Url);
                cmgr.DeleteWebPart(wpp);
            }
            cmgr.Web.Dispose();
            cmgr.Dispose();
        }

        public void RemoveWebPartByTitle(SPListItem page, string title)
        {
            SPLimitedWebPartManager cmgr = page.File.GetLimitedWebPartManager(PersonalizationScope.Shared);
            // Deletes only the first web part with that title, of any type.
            var wpp = cmgr.WebParts.OfType<WebPart>().FirstOrDefault(x => { return (x.Title == title); });
            if (wpp != null)
            {
                cmgr.DeleteWebPart(wpp);
            }
        }
        
    }
    
}

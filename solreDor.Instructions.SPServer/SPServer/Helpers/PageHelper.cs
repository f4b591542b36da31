/*
 * Manages SharePoint publishing pages. It caches a web's page layouts by file name, creates pages
 * under cleaned unique names, reads and writes their PublishingPageContent field, moves files
 * through check-out, check-in, publish and approve, and adds, imports or deletes shared web parts.
 * Init fills the PageLayouts dictionary. It runs from the constructor that takes a web and again
 * on every GetPageLayout call, so the cache always holds the layouts of the last web passed. A
 * content edit follows a fixed order: check out, set the field, Update, then PublishPageAndApprove
 * or CommitChanges to check in and release the version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.UI.WebControls.WebParts;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.WebPartPages;
using solreDor.Instructions.Helpers;
using solreDor.Instructions.SPServer.Instructions;
using solreDor.Instructions.SPServer.Logging;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;

namespace solreDor.Instructions.SPServer.Helpers
{
    public class PageHelper : BaseHelper
    {
        /// <summary>
        /// Backing store for PageLayouts, keyed by PageLayout.Name. It stays null until the
        /// property first reads it.
        /// </summary>
        public Dictionary<string, PageLayout> _pageLayouts;

        /// <summary>
        /// Each message is read from BaseInstructionLanguage.Instance once per helper instance,
        /// when the object is constructed, using its key under Helpers/PageHelper.
        /// </summary>
        private readonly string CHECK_IN_NOT_NEEDED_ERROR =
            BaseInstructionLanguage.Instance["Helpers/PageHelper/CHECK_IN_NOT_NEEDED_ERROR"];
        private readonly string CREATE_PUBLISHING_PAGE_ENTER =
            BaseInstructionLanguage.Instance["Helpers/PageHelper/CREATE_PUBLISHING_PAGE_ENTER"];
        private readonly string IMPORT_WEB_PART_ERROR =
            BaseInstructionLanguage.Instance["Helpers/PageHelper/IMPORT_WEB_PART_ERROR"];
        private readonly string REMOVE_WEB_PART_LOG_MESSAGE =
            BaseInstructionLanguage.Instance["Helpers/PageHelper/REMOVE_WEB_PART_LOG_MESSAGE"];
        private readonly string SET_DEFAULT_PAGE_IGNORE_COMMENT_REAS0N =
            BaseInstructionLanguage.Instance["Helpers/PageHelper/SET_DEFAULT_PAGE_IGNORE_COMMENT_REAS0N"];
        private readonly string GET_PAGE_CONTENT_INVALID_PAGE_SPECIFIED_EXCEPTION =
            BaseInstructionLanguage.Instance["Helpers/PageHelper/GET_PAGE_CONTENT_INVALID_PAGE_SPECIFIED_EXCEPTION"];
        private readonly string GET_PAGE_CONTENT_PAGE_DOES_NOT_HAVE_ASSOCIATED_CONTENT_EXCEPTION =
            BaseInstructionLanguage.Instance["Helpers/PageHelper/GET_PAGE_CONTENT_PAGE_DOES_NOT_HAVE_ASSOCIATED_CONTENT_EXCEPTION"];
        private readonly string COMMIT_CHANGES_PAGE_DEFINITE_SAVE_COMMENT =
            BaseInstructionLanguage.Instance["Helpers/PageHelper/COMMIT_CHANGES_PAGE_DEFINITE_SAVE_COMMENT"];
        private readonly string COMMIT_CHANGES_PAGE_APPROVAL_COMMENT_END =
            BaseInstructionLanguage.Instance["Helpers/PageHelper/COMMIT_CHANGES_PAGE_APPROVAL_COMMENT_END"];
        private readonly string COMMIT_CHANGES_PAGE_APPROVAL_COMMENT_MIDDLE =
            BaseInstructionLanguage.Instance["Helpers/PageHelper/COMMIT_CHANGES_PAGE_APPROVAL_COMMENT_MIDDLE"];
        private readonly string COMMIT_CHANGES_PAGE_APPROVAL_COMMENT_START =
            BaseInstructionLanguage.Instance["Helpers/PageHelper/COMMIT_CHANGES_PAGE_APPROVAL_COMMENT_START"];

        public PageHelper(PublishingWeb web)
        {
            Init(web);
        }
        /// <summary>
        /// Leaves the layout cache empty until GetPageLayout calls Init with a web.
        /// </summary>
        public PageHelper()
        {

        }

        /// <summary>
        /// Creates the dictionary lazily, so Init and GetPageLayout can use it without a null check
        /// even after the parameterless constructor.
        /// </summary>
        public Dictionary<string, PageLayout> PageLayouts
        {
            get
            {
                if (_pageLayouts == null) _pageLayouts = new Dictionary<string, PageLayout>();

                return _pageLayouts;
            }
        }

        /// <summary>
        ///     We use the page layout file name, rather than the page layout title (which is presumably more user-friendly).
        /// </summary>
        public PageLayout GetPageLayout(PublishingWeb pubWeb, string name)
        {
            // The cache is rebuilt on every call, so the lookup always runs against this web's
            // layouts, at the cost of one GetAvailablePageLayouts call each time.
            Init(pubWeb);
            // The lookup uses the default case-sensitive string comparer. An unknown name is
            // logged with the web URL and gives null, so callers must handle null.
            if (!PageLayouts.ContainsKey(name))
            {
                Log("PageHelper/101", name, pubWeb.Url);
                return null;
            }
            return PageLayouts[name];
        }

        /// <summary>
        /// Looks the page up by title. An existing page has its content replaced and is
        /// republished. Otherwise a page is created from the title using the web's default layout
        /// and then published; the content argument is used only on the update path.
        /// </summary>
        private PublishingPage CreateOrUpdatePublishingPage(PublishingWeb web, string title, string url, string content,
            string rollupImageURL)
        {
            PublishingPage publishingPage = null;

            url = SPHelper.AddASPXFileExtension(url);

            publishingPage = SPPublishingWebHelper.GetPageByName(web, title);

            if (publishingPage != null) UpdatePageContent(publishingPage, url, title, content);
            else
            {
                PageLayout pageLayout = web.DefaultPageLayout;
                
                publishingPage = CreatePublishingPage(web, title, pageLayout);

                PublishPageAndApprove(publishingPage);
            }

            return publishingPage;
        }

        public void UpdatePageContent(PublishingPage page, string url, string title, string html)
        {
            // A file that is already checked out is checked in first, so the CheckOut that follows
            // starts from a checked-in file.
            if (page.ListItem.File.CheckOutType != SPFile.SPCheckOutType.None) page.CheckIn("");

            page.CheckOut();

            url = SPHelper.AddASPXFileExtension(url);

            // The CheckOut inside SetPageContent does nothing here, because the page was checked
            // out just above.
            SetPageContent(page, html);

            // Saves the field change before PublishPageAndApprove checks the file in.
            page.Update();

            PublishPageAndApprove(page);
        }

        /// <summary>
        /// Clears the cache and then refills it, so layouts from a web used earlier do not remain.
        /// </summary>
        private void Init(PublishingWeb web)
        {
            PageLayouts.Clear();

            PageLayout[] pageLayouts = web.GetAvailablePageLayouts();

            foreach (PageLayout pl in pageLayouts)
            {
                // When two layouts share a Name, the first one kept wins; skipping the duplicate
                // stops Dictionary.Add from throwing.
                if (PageLayouts.ContainsKey(pl.Name) == true) continue;

                PageLayouts.Add(pl.Name, pl);
            }
        }

        /// <summary>
        /// Returns the page file with its Title and URL field set. The file is checked out when the
        /// library forces checkout and the item is saved, but it is not checked in; the caller
        /// finishes that with CommitChanges. An existing page is found by oldUrl, else by cleaned
        /// name, else one is created.
        /// </summary>
        public SPFile CreatePublishingPage(PublishingWeb publishingWeb, string pageName, PageLayout pageLayout,
            string title, string oldUrl, List<string> contentTypes)
        {
            SPQuery spQuery = new SPQuery();

            SPFile pageFile = null;

            // oldUrl is formatted into the CAML query SPAttributes.URL_LEAF_NAME_LIKE. When
            // several items match, the first is reused.
            spQuery.Query = string.Format(SPAttributes.URL_LEAF_NAME_LIKE, oldUrl);

            SPListItemCollection items = publishingWeb.PagesList.GetItems(spQuery);

            if (items.Count > 0)
            {
                pageFile = items[0].File;
            }
            else
            {
                // For example, "My Page.aspx" (holding no FileExtension.PAGE text) becomes "My
                // Page", then "MyPage", and FileExtension.ASPX is appended below unless the name
                // already contains it.
                string cleanedName = pageName.Replace(FileExtension.PAGE, "").Replace(".aspx", "")
                    .Replace(" ", "");

                // Each character that a file name cannot hold becomes a hyphen, passing through
                // ObjectHelper.ForEach.
                ObjectHelper.ForEach(Path.GetInvalidFileNameChars().ToList(), a => cleanedName = cleanedName.Replace(a, '-'));

                if (!cleanedName.Contains(FileExtension.ASPX))

                    cleanedName = cleanedName + FileExtension.ASPX;

                SPWeb web = publishingWeb.Web;

                string pagesFolderUrl = publishingWeb.PagesList.RootFolder.ServerRelativeUrl;

                // cleanedName already ends in FileExtension.ASPX; the page would be added to the
                // Pages library, so that is where an existing one is looked for.
                pageFile = web.GetFile(string.Format("{0}/{1}", pagesFolderUrl.TrimEnd('/'), cleanedName));

                // A file with that name exists already. It is reused only when its
                // vti_parserversion value, read as a URL, equals oldUrl ignoring case; otherwise a
                // separate page is made.
                if (pageFile.Exists)
                {
                    string sppath = string.Empty;

                    try
                    {
                        // Any failure here, such as a missing field or a value that cannot be
                        // read, is swallowed and leaves sppath empty.
                        sppath = new SPFieldUrlValue(pageFile.Item["vti_parserversion"].ToString()).Url;
                    }
                    catch (Exception)
                    {
                    }

                    if (!string.Equals(sppath, oldUrl, StringComparison.OrdinalIgnoreCase))
                    {
                        // Next(1000) gives 0 to 999, so for example "News" becomes "News417". The
                        // three-argument overload checks the new page in, so CheckOutIfRequired
                        // below may check it out again. The pageLayout passed here may still be
                        // null.
                        int randomNumber = new Random().Next(1000);

                        pageFile =
                            CreatePublishingPage(publishingWeb, pageName + randomNumber.ToString(), pageLayout)
                                .ListItem.File;
                    }
                }
                else
                {
                    // A missing layout falls back to the web's default layout.
                    if (pageLayout == null) pageLayout = publishingWeb.DefaultPageLayout;

                    PublishingPage publishingPage =
                        SPPublishingWebHelper.AddPage(publishingWeb, cleanedName, pageLayout);

                    // contentTypes must not be null. Names are tried in list order, and the first
                    // that matches a Pages-library content type, ignoring case, wins. For example,
                    // ["Article","Welcome"] with only Welcome in the library gives Welcome. When
                    // nothing matches, the content type stays unchanged.
                    if (contentTypes.Count > 0)
                    {
                        SPContentType contentType = null;

                        List<SPContentType> pagesContentTypes =
                            publishingWeb.PagesList.ContentTypes.OfType<SPContentType>()
                                .ToList();

                        foreach (string ct in contentTypes)
                        {
                            contentType = pagesContentTypes.FirstOrDefault(s => s.Name.CaseInsensitiveEquals(ct));

                            if (contentType != null) break;
                        }

                        if (contentType != null)
                        {
                            SPListItem publishingPageListItem = publishingPage.ListItem;

                            publishingPageListItem["ContentTypeId"] = contentType.Id;

                            // Saves the new content type without creating an extra version.
                            publishingPageListItem.UpdateOverwriteVersion();
                        }
                    }

                    pageFile = publishingPage.ListItem.File;
                }
            }

            // Libraries that force checkout reject field writes on a file that is not checked out.
            CheckOutIfRequired(pageFile);

            pageFile.Item[SPBuiltInFieldId.Title] = title;

            SPListItem listItem = pageFile.Item;

            // The internal name encodes each space as _x0020_. The field stores oldUrl, with the
            // title as its description.
            string fieldInternalName = "URL_x0020_Leaf_x0020_Name_x0020_Value";

            var url = new SPFieldUrlValue();

            url.Description = title;

            url.Url = oldUrl;

            listItem[fieldInternalName] = url;

            // The item is saved but not checked in, published or approved.
            pageFile.Item.Update();

            return pageFile;
        }

        /// <summary>
        /// Creates a page named "RedirectPage" plus FileExtension.ASPX from the first layout
        /// available for the given content type ID; an empty layout array throws. It then publishes
        /// the page, tries to approve it and closes the PublishingWeb.
        /// </summary>
        public SPFile CreateRedirectpage(SPWeb web, string redirectUrl)
        {
            PublishingWeb publishingWeb = PublishingWeb.GetPublishingWeb(web);

            SPContentTypeId contentTypeId = new SPContentTypeId("0x010100C568DB52D9D0A14D9B2FDCC96666E9F2007948130EC3DB064584E219954237AF3900FD0E870BA06948879DBD5F9813CD8799");

            PageLayout[] pageLayouts = publishingWeb.GetAvailablePageLayouts(contentTypeId);

            PageLayout redirectPageLayout = pageLayouts[0];

            PublishingPage pubPage = publishingWeb.GetPublishingPages().Add("RedirectPage" + FileExtension.ASPX, redirectPageLayout);

            SPFieldUrlValue url = new SPFieldUrlValue();

            url.Url = redirectUrl;
            url.Description = redirectUrl;

            // The redirect target is written as both the URL and the description of the
            // RedirectURL field.
            pubPage.ListItem["RedirectURL"] = url;

            SPFile file = pubPage.ListItem.File;

            pubPage.ListItem.Update();

            if (file.CheckOutType != SPFile.SPCheckOutType.None) file.CheckIn("");

            file.Publish("");
            // Approve throws when the library has no content approval. That error is ignored, so
            // the file stays published either way.
            try
            {
                file.Approve("");
            }
            catch
            {
            }

            publishingWeb.Close();

            return file;
        }

        /// <summary>
        /// Checks out only when the list forces checkout. The PublishingPage and SPFile overloads
        /// check out whenever the file is not already checked out.
        /// </summary>
        public void CheckOut(SPListItem page)
        {
            if (page.ParentList.ForceCheckout)
            {
                if (page.File.CheckOutType == SPFile.SPCheckOutType.None) page.File.CheckOut();
            }
        }

        public void CheckOut(PublishingPage page)
        {
            if (page.ListItem.File.CheckOutType ==
                SPFile.SPCheckOutType.None) page.CheckOut();
        }

        /// <summary>
        /// Applies the same ForceCheckout rule as CheckOut(SPListItem), but takes a file and logs a
        /// debug entry when it checks out.
        /// </summary>
        public void CheckOutIfRequired(SPFile pageFile)
        {
            SPListItem listItem = pageFile.Item;

            if (listItem.ParentList.ForceCheckout && pageFile.CheckOutType == SPFile.SPCheckOutType.None)
            {
                LogHelper.Debug(this, "PageHelper/40");

                pageFile.CheckOut();
            }
        }

        public static void CheckOut(SPFile file)
        {
            if (file.CheckOutType == SPFile.SPCheckOutType.None) file.CheckOut();
        }

        /// <summary>
        /// Update persists the new default page, and Close then releases the PublishingWeb opened
        /// here.
        /// </summary>
        public void SetDefaultPage(SPWeb web, SPFile file)
        {
            PublishingWeb publishingWeb = PublishingWeb.GetPublishingWeb(web);

            publishingWeb.DefaultPage = file;

            publishingWeb.Update();

            publishingWeb.Close();
        }

        public string GetPageContent(PublishingPage page)
        {
            // ArgumentNullException's single-string constructor treats the resource text as the
            // parameter name, not as the message.
            if (page == null) throw new ArgumentNullException(this.GET_PAGE_CONTENT_INVALID_PAGE_SPECIFIED_EXCEPTION);

            if (page.ListItem == null)
                throw new ArgumentNullException(this.GET_PAGE_CONTENT_PAGE_DOES_NOT_HAVE_ASSOCIATED_CONTENT_EXCEPTION);

            return GetPageContent(page.ListItem);
        }

        /// <summary>
        /// A null field value gives an empty string, not null.
        /// </summary>
        public string GetPageContent(SPListItem li)
        {
            if (li["PublishingPageContent"] != null)

                return li["PublishingPageContent"].ToString();

            return string.Empty;
        }

        /// <summary>
        /// A failed assignment is logged and traced, not rethrown. The item is not saved here, so
        /// the caller must call Update.
        /// </summary>
        public void SetPageContent(SPListItem li, string content)
        {
            try
            {
                li["PublishingPageContent"] = content;
            }
            catch (Exception ex)
            {
                this.Log(ex);
                
                System.Diagnostics.Trace.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Checks out first, so the field write lands on a checked-out page.
        /// </summary>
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
        /// Runs three steps, each in its own try block so one failure does not stop the rest: check
        /// in, approve with a dated comment where moderation is on, then approve again with the end
        /// comment. Every error is only logged.
        /// </summary>
        public void CommitChanges(SPFile pageFile)
        {
            try
            {
                // Files at the Draft or Checkout level are checked in; a file that is already
                // Published is left alone.
                if (pageFile.Level != SPFileLevel.Published)
                    pageFile.CheckIn(this.COMMIT_CHANGES_PAGE_DEFINITE_SAVE_COMMENT);
            }
            catch (Exception ex)
            {
                this.Log(ex);
            }

            try
            {
                // Builds START + short date + MIDDLE + short time, using the server's current
                // culture and clock.
                string approvalComment = string.Concat(this.COMMIT_CHANGES_PAGE_APPROVAL_COMMENT_START, DateTime.Now.ToShortDateString(),
                    this.COMMIT_CHANGES_PAGE_APPROVAL_COMMENT_MIDDLE, DateTime.Now.ToShortTimeString());

                if (pageFile.Item.ParentList.EnableModeration)
                    pageFile.Approve(approvalComment);
            }
            catch (Exception ex)
            {
                this.Log(ex);
            }

            try
            {
                pageFile.Approve(this.COMMIT_CHANGES_PAGE_APPROVAL_COMMENT_END);
            }
            catch (Exception ex)
            {
                this.Log(ex);
            }
        }

        /// <summary>
        /// Cleans the name: it removes " / : * ? and "ASEXX", turns ' | &lt; &gt; into hyphens,
        /// then turns any remaining invalid file-name character into a hyphen. For example,
        /// "Q&amp;A: What?" becomes "Q&amp;A What". The page is then added under the first name
        /// that works.
        /// </summary>
        public PublishingPage CreatePublishingPage(PublishingWeb publishingWeb, string pageName, PageLayout pageLayout)
        {
            var invalidchars = new Dictionary<string, string>();

            invalidchars.Add("\"", string.Empty);
            invalidchars.Add("/", string.Empty);
            invalidchars.Add(":", string.Empty);
            invalidchars.Add("*", string.Empty);
            invalidchars.Add("?", string.Empty);
            invalidchars.Add("'", "-");
            invalidchars.Add("|", "-");
            invalidchars.Add("<", "-");
            invalidchars.Add(">", "-");
            invalidchars.Add("ASEXX", string.Empty);

            foreach (KeyValuePair<string, string> k in invalidchars) pageName = pageName.Replace(k.Key, k.Value);

            ObjectHelper.ForEach(Path.GetInvalidFileNameChars().ToList(), a => pageName = pageName.Replace(a, '-'));

            string baseName = pageName;

            // Any exception from Add counts as a name clash. The names tried are base, base2,
            // base3 and so on up to base99. When base99 fails, newnum reaches 100 and the last
            // exception is thrown.
            int maxnum = 100;

            int newnum = 1;

            PublishingPage pubpage = null;

            while (newnum <= maxnum)
            {
                try
                {
                    pubpage = publishingWeb.GetPublishingPages().Add(pageName + FileExtension.ASPX, pageLayout);
                }
                catch (Exception e)
                {
                    newnum++;

                    pageName = baseName + newnum.ToString();

                    if (newnum == maxnum) throw e;

                    continue;
                }

                break;
            }

            // The new page is saved, then checked in, so callers receive it not checked out and
            // must check it out again before editing.
            pubpage.Update();

            pubpage.CheckIn(this.CREATE_PUBLISHING_PAGE_ENTER);

            return pubpage;
        }

        /// <summary>
        /// The XML is encoded as UTF-8 and read with no XmlResolver, so external references in it
        /// are not resolved. The imported part goes in at index 0, the top of the zone, and is
        /// saved at once.
        /// </summary>
        public void ImportWebPart(SPListItem page, string zoneId, string xmlWebPart)
        {
            SPLimitedWebPartManager webPartManager = page.File.GetLimitedWebPartManager(PersonalizationScope.Shared);

            using (MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(xmlWebPart)))
            {
                XmlTextReader xmlTextReader = new XmlTextReader(inputStream);

                xmlTextReader.XmlResolver = null;

                string errorMessage;

                WebPart wp = webPartManager.ImportWebPart(xmlTextReader, out errorMessage);

                webPartManager.AddWebPart(wp, zoneId, 0);

                webPartManager.SaveChanges(wp);
            }
        }

        /// <summary>
        /// Inserts at index 0, ahead of the zone's existing parts, and disposes the manager after
        /// saving.
        /// </summary>
        public void AddWebPart(SPListItem page, string zoneId, WebPart webPart)
        {
            // Shared scope, as for import and removal, so every user sees the part.
            SPLimitedWebPartManager webPartManager = page.File.GetLimitedWebPartManager(PersonalizationScope.Shared);

            webPartManager.AddWebPart(webPart, zoneId, 0);

            webPartManager.SaveChanges(webPart);

            webPartManager.Dispose();
        }

        /// <summary>
        /// Matches the title exactly, including case, and the exact runtime type, not subclasses,
        /// and deletes only the first match. It then disposes the SPWeb held by the manager and the
        /// manager itself.
        /// </summary>
        public void RemoveWebPartByTitleNType(SPListItem page, string title, Type type)
        {
            SPLimitedWebPartManager webPartManager = page.File.GetLimitedWebPartManager(PersonalizationScope.Shared);

            WebPart webPart = webPartManager.WebParts.OfType<WebPart>().FirstOrDefault(x =>
               x.Title.Equals(title) && x.GetType() == type
            );

            if (webPart != null)
            {
                LogHelper.Debug(this, this.REMOVE_WEB_PART_LOG_MESSAGE, new object[] {title, page.File.Url});

                webPartManager.DeleteWebPart(webPart);
            }

            webPartManager.Web.Dispose();

            webPartManager.Dispose();
        }

        /// <summary>
        /// Matches the title exactly, including case, whatever the part's type, and deletes only
        /// the first match. The manager is not disposed here.
        /// </summary>
        public void RemoveWebPartByTitle(SPListItem page, string title)
        {
            SPLimitedWebPartManager webPartManager = page.File.GetLimitedWebPartManager(PersonalizationScope.Shared);

            WebPart webPart = webPartManager.WebParts.OfType<WebPart>().FirstOrDefault(x =>
               x.Title.Equals(title)
            );

            if (webPart != null)
            {
                webPartManager.DeleteWebPart(webPart);
            }
        }

        /// <summary>
        /// The helper's own step on a migrated page: it is checked out, then checked in, published
        /// and approved again.
        /// </summary>
        public void Run(PublishingPage page)
        {
            CheckOut(page);

            PublishPageAndApprove(page);
        }

        /// <summary>
        /// Checks the page in, publishes its draft where the library keeps minor versions, and
        /// approves it where the library has content approval.
        /// </summary>
        private void PublishPageAndApprove(PublishingPage page)
        {
            // Errors from CheckIn, Publish or Approve are not caught here, unlike in
            // CommitChanges. CreateOrUpdatePublishingPage, UpdatePageContent, Run and SafeUpdate
            // all end with this call.
            SPFile file = page.ListItem.File;

            if (file.CheckOutType != SPFile.SPCheckOutType.None) file.CheckIn(this.COMMIT_CHANGES_PAGE_DEFINITE_SAVE_COMMENT);

            // Publish is needed only when the file sits as a minor draft in a library that keeps
            // minor versions; with major versions only, check-in already publishes.
            if (file.Level == SPFileLevel.Draft && page.ListItem.ParentList.EnableMinorVersions) file.Publish(this.COMMIT_CHANGES_PAGE_DEFINITE_SAVE_COMMENT);

            // Approve runs whenever the library has content approval, whatever level the file
            // reached above.
            if (page.ListItem.ParentList.EnableModeration) file.Approve(this.COMMIT_CHANGES_PAGE_APPROVAL_COMMENT_END);
        }

        /// <summary>
        /// Saves and publishes the page; a failure is logged.
        /// </summary>
        public void SafeUpdate(PublishingPage page)
        {
            try
            {
                page.Update();

                PublishPageAndApprove(page);
            }
            catch (Exception ex)
            {
                this.Log(ex);
            }
        }

        /// <summary>
        /// Sets the page content of the item and saves it.
        /// </summary>
        public void UpdatePageContent(SPListItem li, string content)
        {
            // There is no check-out here, so a library that forces checkout needs the item checked
            // out beforehand.
            SetPageContent(li, content);

            li.Update();
        }

        /// <summary>
        /// Makes room for a web part of that type and id: the page's shared one is removed.
        /// </summary>
        public void AddWebPartToWPZone(SPListItem page, string id, Type type)
        {
            SPLimitedWebPartManager webPartManager = page.File.GetLimitedWebPartManager(PersonalizationScope.Shared);

            // A part must match both the control ID and the exact runtime type. The match is
            // deleted and no part is added here.
            WebPart webPart = webPartManager.WebParts.OfType<WebPart>().FirstOrDefault(x => x.ID == id && x.GetType() == type);

            if (webPart != null) webPartManager.DeleteWebPart(webPart);
        }

        /// <summary>
        /// Delegates to AddWebPart, which inserts the given part at the top of the zone; no earlier
        /// part is removed.
        /// </summary>
        public void UpdateWebPart(SPListItem page, string zoneId, WebPart webPart)
        {
            AddWebPart(page, zoneId, webPart);
        }
    }
}

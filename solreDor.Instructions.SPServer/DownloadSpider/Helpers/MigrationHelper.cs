/*
 * Moves downloaded content into SharePoint in two ways: documents are uploaded as files into a
 * folder, and pages are created in a publishing web with a page layout and body content. Both
 * upload paths combine the item's metadata with the destination's metadata, then take the file
 * name from a "Name" entry when there is one and otherwise from the source URL. The constructor
 * creates the helper objects and routes each helper's notifications to this class's NotifyGeneric,
 * so they all log through one channel. Document uploads record success or failure on the source
 * item instead of throwing; page uploads only mark the page as updated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Taxonomy;
using solreDor.Instructions.BO;
using solreDor.Instructions.DTO;
using solreDor.Instructions.Helpers;
using solreDor.Instructions.SP;
using solreDor.Instructions.SPServer;
using solreDor.Instructions.SPServer.Extensions;
using solreDor.Instructions.SPServer.Helpers;
using solreDor.Instructions.SPServer.Properties;
using solreDor.Instructions.SPServer.TaxonomyNS;


namespace solreDor.Instructions.DownloadSpider.Helpers
{
    public partial class MigrationHelper : LoggedClass
    {
        /// <summary>
        /// Helper instances are created once in the constructor and reused for every upload made
        /// through this object.
        /// </summary>
        LinkFixer lf;
        ItemMetadataInstruction metadataInstruction;
        PageHelper ph;
        ResourceHelper rh;
        InputHelper ih;
        TaxonomyHelper th;
        Installer.Spider.QuickLinksHelper qlh;
        /// <summary>
        /// Starts from the application setting of the same name; callers can change it afterwards
        /// because it is a public field.
        /// </summary>
        public bool LocalMigrationOnly;

        public MigrationHelper()
        {
            lf = new LinkFixer();
            metadataInstruction = new ItemMetadataInstruction();
            ph = new PageHelper();
            rh = new ResourceHelper();
            ih = new InputHelper();
            th = new TaxonomyHelper();
            qlh = new Installer.Spider.QuickLinksHelper();
            LocalMigrationOnly = Settings.Default.LocalMigrationOnly;

            // Each helper's events are forwarded to NotifyGeneric so that their messages go into
            // this class's log.
            lf.NotifyEvent += NotifyGeneric;
            ih.NotifyEvent += NotifyGeneric;
            th.NotifyEvent += NotifyGeneric;
            qlh.NotifyEvent += NotifyGeneric;
            rh.NotifyEvent += NotifyGeneric;
            ph.NotifyEvent += NotifyGeneric;
            metadataInstruction.NotifyEvent += NotifyGeneric;
        }

        #region File Upload

        /// <summary>
        /// Uploads a file and returns the list item of the uploaded spfile
        /// </summary>
        public SPListItem UploadDoc(DownloadDocument source, SPDestination dest, SPFolder root)
        {
            // meta is the result of Override applied to the document's metadata with the
            // destination's metadata; the Name lookup below reads this combined set.
            var meta = source.MetaData.Override(dest.MetaData);
            NotifyDebug(Resources.DownloadGenericFilterExtention, source.SourceUrl);

            //-> ##################
            //-> # set filename
            //-> ################
            var filename = rh.GetFileName(source.SourceUrl);
            // The key is matched case-insensitively. When there is no entry, the name is
            // recomputed from the source URL, which gives the same value as the line above.
            Metadata name = meta.FirstOrDefault(x => x.Key.CaseInsensitiveEquals("Name"));
            filename = name == null ? rh.GetFileName(source.SourceUrl) : name.Value;

            var folderUrl = root.Url;
            SPListItem fileitem = null;

            try
            {
                NotifyDebug(Resources.MigrationHelperStartingUploadDocument, source.SourceUrl);

                //-> ##################
                //-> # get target library
                //-> ##################
                var web = root.ParentWeb;
                // The trailing slash is trimmed so that a folder URL "Docs/" and the name "a.pdf"
                // give "Docs/a.pdf" rather than "Docs//a.pdf".
                var url = "{0}/{1}".FormatWith(root.Url.TrimEnd('/'), filename);

                var doc = web.GetFile(url);

                //-> ##################
                //-> # upload or replace file
                //-> ##################
                if (!doc.Exists)
                {
                    // Local bytes are read and added only when no file exists at that URL. An
                    // existing file is left as it is but is still reported as Updated below.
                    var file = File.ReadAllBytes(source.LocalFilePath);
                    doc = root.Files.Add(filename, file, true);
                    doc.Update();
                }

                source.Action = DocumentAction.Updated;

                NotifyDebug(Resources.MigrationHelperEndingUploadDocument, source.SourceUrl,
                                                                           doc.Url);

                fileitem = doc.Item;
            }
            catch (Exception ex)
            {
                // On any failure the error is logged and stored on the source, and null is
                // returned instead of an exception, so callers must check the returned item.
                NotifyError(Resources.MigrationHelperErrorDocument, filename,
                                                                    source.LocalFilePath,
                                                                    folderUrl);

                source.Action = DocumentAction.Error;
                source.Error = ex.ToString();
                LogError(ex);
            }

            return fileitem;
        }

        #endregion

        #region fields

        public SPList EnsureFields(SPList list)
        {
            // The ListHelper is temporary. Its handler is detached in finally even if EnsureField
            // throws, and that exception still reaches the caller.
            var fh = new SP.ListHelper();
            try
            {
                fh.NotifyEvent += NotifyGeneric;
                fh.EnsureField(list, Resources.CreteWebPageDocumentType_field_Contet_id);
            }
            finally
            {
                fh.NotifyEvent -= NotifyGeneric;
            }

            return list;
        }

        internal SPList GetOrCreateList(string title, SPListTemplateType templateType, SPWeb web)
        {
            // The list is looked up by title. A new list is created only when that lookup returns
            // null.
            var list = web.Lists.TryGetList(title);
            if (list == null)
            {
                // ##############
                // # ensure list    
                // ##############
                var name = title;
                " &-/".ToCharArray().ToList().ForEach(x => name = name.Replace(x, '_'));

                // The list is created with an empty description and the returned id is used to
                // load it.
                var id = web.Lists.Add(name,                                                         // Name
                                       string.Empty,                                                 // Description
                                       templateType                                                  // SPListTemplateType
                                       );

                // #############
                // # load list
                // #############     
                list = web.Lists[id];
                // The list keeps the title it is looked up by; its URL keeps the sanitized name.
                list.Title = title;
                list.Update();
            }

            return list;
        }

        #endregion

        #region upload page


        /// <summary>
        /// Uploads a page to a sharepoint page library
        /// </summary>
        public SPFile UploadPage(DownloadDocument page, SPDestination dest,
                                   SPSite site, SPWeb web, PublishingWeb pubWeb)
        {
            var meta = page.MetaData.Override(dest.MetaData);
            NotifyDebug(Resources.DownloadGenericFilterExtention, page.SourceUrl);

            //-> ################
            //-> # set filename
            //-> ################
            var filename = rh.GetFileName(page.SourceUrl);
            // Same case-insensitive "Name" rule as for documents; without it, the name from the
            // source URL is kept.
            Metadata name = meta.FirstOrDefault(x => x.Key.CaseInsensitiveEquals("Name"));
            filename = name == null ? filename : name.Value;

            var webPageName = filename.makeSPFriendly();
            PageLayout layoutPage = null;

            //Check if layout is set in destination
            var layout = meta.FirstOrDefault(x => x.Key.CaseInsensitiveEquals("_ui.formet"));
            // A "_ui.formet" entry selects a layout by its value through PageHelper; without one,
            // the publishing web's default layout is used.
            if (layout != null)
            {
                layoutPage = ph.GetPageLayout(pubWeb, layout.Value);
            }
            else
            {
                //if no PageLayout is specified in "Destintion" Load default page layout
                layoutPage = pubWeb.DefaultPageLayout;
            }
            string pageContent = string.Empty;
            var pageContentField = meta.FirstOrDefault(x => x.Key.CaseInsensitiveEquals("PublishingPageContent"));
            // The page body is taken from PublishingPageContent metadata when it is present,
            // otherwise from the downloaded page through SetAbsoluteLinks.
            if (pageContentField != null)
            {
                pageContent = pageContentField.Value;
            }
            else
            {
                pageContent = SetAbsoluteLinks(page);
            }

            var tabFieldValuesEntry = meta.FirstOrDefault(x => x.Key.CaseInsensitiveEquals("ValueTabFieldValues"));
            var tabFieldValues = new List<String>();
            if (tabFieldValuesEntry != null)
            {
                var tabFieldValue = tabFieldValuesEntry.Value;
                // The value is split on '#' and empty entries are kept, so "a#b##c" gives ["a",
                // "b", "", "c"]. Without the entry, an empty list is passed.
                tabFieldValues = tabFieldValue.Split(new[] { '#' }).ToList();
            }


            // Unlike UploadDoc, this method catches nothing, so a failure here reaches the caller
            // and Action is not set.
            SPFile result = ph.UploadWebPageTo(pubWeb, webPageName, layoutPage, pageContent, page.SourceUrl,tabFieldValues);

            page.Action = DocumentAction.Updated;

            NotifyDebug(Resources.MigrationHelperEndingUploadDocument, page.SourceUrl,
                                                                       result.Url);
            return result;
        }

        /// <summary>
        /// This is static and gets its ResourceHelper through ResourceHelper.Get(), so it can be
        /// used without a MigrationHelper instance.
        /// </summary>
        public static string CalcPageName(string fileName)
        {
            var rh = ResourceHelper.Get();

            // #######################
            // # calc new filename
            // #######################
            var pageName = rh.GetFileName(fileName);
            var ext = Path.GetExtension(pageName);
            var nameWithoutExtension = Path.GetFileNameWithoutExtension(pageName);

            // Only the part before the extension is limited to 100 characters. A 120-character
            // base with ".aspx" becomes its first 100 characters plus ".aspx", 105 characters in
            // all.
            if (nameWithoutExtension.Length > 100)
            {
                pageName = string.Concat(nameWithoutExtension.Substring(0, 100), ext);
            }

            return pageName;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Returns the text between the first "&lt;type" and the next closing tag, matched
        /// case-insensitively. For example, "&lt;TITLE lang=x&gt;Hi&lt;/title&gt;" with type
        /// "title" gives "Hi".
        /// </summary>
        internal string ExtractSegment(string html, string type)
        {
            var openTag = "<{0}".FormatWith(type);
            var closeTag = "</{0}>".FormatWith(type);
            var result = "";

            var start = html.IndexOf(openTag, StringComparison.OrdinalIgnoreCase);
            var end = html.IndexOf(closeTag, StringComparison.OrdinalIgnoreCase);

            // If either tag is not found, the result stays an empty string.
            if (start > -1 && end > -1)
            {
                html = html.Substring(start + openTag.Length);
                // Skips past any attributes up to the first '>' after the tag name.
                html = html.Substring(html.IndexOf(">") + 1);
                // The closing tag is searched for again in the shortened text, because the earlier
                // index no longer applies after the cuts.
                result = html.Substring(0, html.IndexOf(closeTag, StringComparison.OrdinalIgnoreCase));
            }

            return result;
        }

        public string GetTitle(DownloadDocument page)
        {
            // The whole local copy is read. Line breaks are removed from the title and font tags
            // are stripped through ResourceHelper.
            var html = File.ReadAllText(page.LocalFilePath);
            var result = ExtractSegment(html, "title");
            result = rh.ClearFontTags(result.Replace("\r\n", string.Empty));

            return result;
        }

        /// <summary>
        /// Replaces the urls with comprise with the path components
        /// with absolute urls
        /// </summary>
        public string SetAbsoluteLinks(string html)
        {
            // The HTML is parsed into an element tree by QuickLinksHelper. Links are found as
            // descendant "a" elements, matched by exact name.
            var doc = qlh.GetXElem(html);

            var linkElements = doc.Descendants("a").ToList();

            linkElements.ForEach(x =>
            {
                // The href attribute is found whatever its casing.
                var attr = x.Attributes().FirstOrDefault(p => p.Name.ToString().CaseInsensitiveEquals("href"));
                if (attr != null)
                {
                    var val = attr.Value;
                    // Only hrefs containing "htm" are touched; trailing slashes are trimmed and the
                    // anchor after "htm#" is dropped, so "page.htm#sec" becomes "page.htm".
                    if (val.Contains("htm"))
                    {
                        // "page.html" contains "htm" but neither ends with it nor contains "htm#",
                        // so it is left unchanged.
                        if (val.EndsWith("htm") || val.Contains("htm#"))
                        {
                            val = val.TrimEnd('/');
                            val = val.Contains("htm#") ? val.Substring(0, val.IndexOf("htm#") + 3) : val;
                            val = val.TrimEnd('/');
                            attr.SetValue(val);
                        }
                    }
                }
            });

            // The modified tree is turned back into markup by QuickLinksHelper.
            return qlh.GetContent(doc);
        }

        #endregion
    }
}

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
using solreDor.Instructions.SPServer.Extention;
using solreDor.Instructions.SPServer.Helpers;
using solreDor.Instructions.SPServer.Properties;
using solreDor.Instructions.SPServer.TaxonomyNS;


namespace solreDor.Instructions.DownloadSpider.Helpers
{
    public partial class MigrationHelper : LoggedClass
    {
        LinkFixer lf;
        ItemMetadataInstruction cf;
        PageHelper ph;
        ResourceHelper rh;
        InputHelper ih;
        TaxonomyHelper th;
        Installer.Spider.QuickLinksHelper qlh;
        public bool LocalMigrationOnly;

        public MigrationHelper()
        {
            lf = new LinkFixer();
            cf = new ItemMetadataInstruction();
            ph = new PageHelper();
            rh = new ResourceHelper();
            ih = new InputHelper();
            th = new TaxonomyHelper();
            qlh = new Installer.Spider.QuickLinksHelper();
            LocalMigrationOnly = Settings.Default.LocalMigrationOnly;

            // All helpers report through this class's notification handler so their messages reach
            // the same log.
            lf.Notify += NotifyGeneric;
            ih.Notify += NotifyGeneric;
            th.Notify += NotifyGeneric;
            qlh.Notify += NotifyGeneric;
            rh.Notify += NotifyGeneric;
            ph.Notify += NotifyGeneric;
            cf.Notify += NotifyGeneric;
        }

        #region File Upload

        /// <summary>
        /// Uploads a file and returns the list item of the uploaded spfile
        /// </summary>
        public SPListItem UploadDoc(DownloadDocument source, SPDestination dest, SPFolder root)
        {
            var meta = source.MetaData.OverrideList(dest.MetaData);
            NotifyDebug(Resources.DownloadGenericFilterExtention, source.SourceUrl);

            //-> ##################
            //-> # set filename
            //-> ################
            var filename = rh.GetFilename(source.SourceUrl);
            Metadata name = meta.FirstOrDefault(x => x.Key.eq("Name"));
            // A "Name" metadata entry, after destination metadata has overridden the source
            // metadata, replaces the file name taken from the source url.
            filename = name == null ? rh.GetFilename(source.SourceUrl) : name.Value;

            var SDF = root.SubFolderPathRelativeToParent();
            SPListItem fileitem = null;

            try
            {
                NotifyDebug(Resources.MigrationHelperStartingUploadDocument, source.SourceUrl);

                //-> ##################
                //-> # get target library
                //-> ##################
                var web = root.OpenWebTo();
                // The target url is the folder path without a trailing slash plus the file name,
                // used to check whether the file already exists.
                var url = "{0}/{1}".F(root.SubFolderPathRelativeToParent().TrimEnd('/'), filename);

                var doc = web.GetFileTo(url);

                //-> ##################
                //-> # upload or replace file
                //-> ##################
                if (!doc.Exists)
                {
                    var file = source.LocalFilePath.ReadFileTo();
                    doc = root.Files.Add(filename, file, true);
                    doc.UpdateTo();
                }

                source.Action = DocumentAction.Updated;

                NotifyDebug(Resources.MigrationHelperEndingUploadDocument, source.SourceUrl,
                                                                           doc.Url);

                fileitem = doc.ItemTo();
            }
            catch (Exception ex)
            {
                NotifyError(Resources.MigrationHelperErrorDocument, filename,
                                                                    source.LocalFilePath,
                                                                    SDF);

                // On failure the error is recorded on the document and null is returned, so
                // callers must handle a null item.
                source.Action = DocumentAction.Error;
                source.Error = ex.ToString();
                ex.TryLogTo(this);
            }

            return fileitem;
        }

        #endregion

        #region fields

        public SPList EnsureFields(SPList list)
        {
            var fh = ListHelper.gi();
            try
            {
                // The handler is attached only for this call and always removed in the finally
                // block, so repeated calls do not stack notifications on the shared helper.
                fh.Notify += NotifyGeneric;
                fh.EnsureFieldsTo(list, Resources.CreteWebPageDocumentType_field_Contet_id);
            }
            finally
            {
                fh.Notify -= NotifyGeneric;
            }

            return list;
        }

        internal SPList GetOrCreateList(string title, SPListTemplateType templateType, SPWeb web)
        {
            // An existing list is found by title; only when it is missing is one created.
            var list = web.Lists.TryGetList(title);
            if (list == null)
            {
                // ##############
                // # ensure list    
                // ##############
                var name = title;
                " &-/".ToCharArray().ToList().ForEach(x => name = name.Replace(x, '_'));

                var id = web.Lists.Add(name,                                                         // Name
                                       string.Empty,                                                 // Description
                                       templateType                                                  // SPListTemplateType
                                       );

                // #############
                // # load list
                // #############     
                list = web.Lists[id];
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
            var meta = page.MetaData.OverrideList(dest.MetaData);
            NotifyDebug(Resources.DownloadGenericFilterExtention, page.SourceUrl);

            //-> ################
            //-> # set filename
            //-> ################
            var filename = rh.GetFilename(page.SourceUrl);
            Metadata name = meta.FirstOrDefault(x => x.Key.eq("Name"));
            filename = name == null ? filename : name.Value;

            var webPageName = filename.makeSPFriendly();
            PageLayout layoutPage = null;

            //Check if layout is set in destination
            var layout = meta.FirstOrDefault(x => x.Key.eq("_ui.formet"));
            // A layout given in metadata is looked up by name; without one the web's default page
            // layout is used.
            if (layout != null)
            {
                layoutPage = ph.FindPageLayout(pubWeb, layout.Value);
            }
            else
            {
                //if no PageLayout is specified in "Destintion" Load default page layout
                layoutPage = pubWeb.GetDefaultPageLayout();
            }
            string pageContent = string.Empty;
            var pageContentField = meta.FirstOrDefault(x => x.Key.eq("PublishingPageContent"));
            // Content given in metadata is used as is; only otherwise is the downloaded page
            // converted with absolute links.
            if (pageContentField != null)
            {
                pageContent = pageContentField.Value;
            }
            else
            {
                pageContent = SetAbsoluteLinks(page);
            }

            var valTabFieldValueTo = meta.FirstOrDefault(x => x.Key.eq("ValueTabFieldValues"));
            var tabFieldValues = new List<String>();
            if (valTabFieldValueTo != null)
            {
                var tabFieldValue = valTabFieldValueTo.Value;
                // Tab values are separated by "#", so "A#B#C" gives three values; with no entry an
                // empty list is passed.
                tabFieldValues = tabFieldValue.Split(new[] { '#' }).ToList();
            }


            SPFile result = ph.UploadWebPageTo(pubWeb, webPageName, layoutPage, pageContent, page.SourceUrl,tabFieldValues);

            page.Action = DocumentAction.Updated;

            NotifyDebug(Resources.MigrationHelperEndingUploadDocument, page.SourceUrl,
                                                                       result.Url);
            return result;
        }

        public static string CalcPageName(string fileName)
        {
            var rh = ResourceHelper.gi();

            // #######################
            // # calc new filename
            // #######################
            var pageName = rh.GetFilename(fileName);
            var ext = Path.GetExtension(pageName);
            var fromNot = Path.GetFileNameWithoutExtension(pageName);

            if (fromNot.Length > 100)
            {
                pageName = string.Concat(fromNot.Substring(0, 100), ext);
            }

            return pageName;
        }

        #endregion

        #region Helpers

        internal string ExtractSegment(string html, string type)
        {
            var openTag = "<{0}".F(type);
            var closeTag = "</{0}>".F(type);
            var result = "";

            var start = html.IndexOf(openTag, StringComparison.OrdinalIgnoreCase);
            var end = html.IndexOf(closeTag, StringComparison.OrdinalIgnoreCase);

            // Both tags must be present, otherwise an empty string is returned rather than
            // throwing.
            if (start > -1 && end > -1)
            {
                // Cutting after the open tag name and then after the next ">" skips any
                // attributes, so "<title lang=x>Home</title>" yields "Home".
                html = html.Substring(start + openTag.Length);
                html = html.Substring(html.IndexOf(">") + 1);
                // The close tag is searched again in the shortened text because the earlier index
                // refers to the full string; the first open tag and first close tag are used, so
                // nested or repeated tags are not handled.
                result = html.Substring(0, html.IndexOf(closeTag, StringComparison.OrdinalIgnoreCase));
            }

            return result;
        }

        public string GetTitle(DownloadDocument page)
        {
            var html = File.ReadAllText(page.LocalFilePath);
            var result = ExtractSegment(html, "title");
            // Line breaks are removed before font tags are cleared so a title split over lines
            // becomes one line.
            result = rh.ClearFontTags(result.Replace("\r\n", string.Empty));

            return result;
        }

        /// <summary>
        /// Replaces the urls with comprise with the path components
        /// with absolute urls
        /// </summary>
        public string SetAbsoluteLinks(string html)
        {
            var lh = Installer.Spider.QuickLinksHelper.gi();
            // Links are rewritten on the parsed document and written back through the same helper,
            // so the returned markup is the serialised form, not the input string.
            var doc = lh.LoadDoc(html);

            var linkElements = doc.Descendants("a").ToList();

            linkElements.ForEach(x =>
            {
                var attr = x.Attributes().FirstOrDefault(p => p.Name.ToString().eq("href"));
                if (attr != null)
                {
                    var val = attr.Value;
                    // Only hrefs containing "htm" are touched; trailing slashes are trimmed before
                    // and after removing "htm#", so a value such as "page.htm#/" ends up as
                    // "page." with the anchor text following.
                    if (val.Contains("htm"))
                    {
                        if (val.EndsWith("htm") || val.Contains("htm#"))
                        {
                            val = val.TrimEnd('/');
                            val = val.Replace("htm#", "");
                            val = val.TrimEnd('/');
                            attr.SetValue(val);
                        }
                    }
                }
            });

            return lh.SaveDoc(doc);
        }

        #endregion
    }
}

/*
 * Exports pages and other files from a SharePoint folder as a module feature on disk, and imports
 * web parts from a module elements file back into a page. On export, each selected file becomes a
 * File element carrying Property elements read from its list item and web part elements read
 * through the page's web part manager. GenerateFeature then writes elements.xml, plus feature.xml
 * and copies of the files unless ElementsFileOnly is set. On import, the module file is localized
 * and its ~SiteCollection/~Site tokens are expanded, and the chosen File element's parts are added
 * to the page's zones. _settings is set by each ExportFeature call and read by the private export
 * steps, while the list and path caches persist for the life of the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using RentaDex.SharePoint.Helpers;
using System.IO;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using Microsoft.SharePoint.Utilities;
using System.Xml;
using System.Globalization;
using System.Text.RegularExpressions;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;

namespace RentaDex.SharePoint.WPEditor.Helpers
{
    public class ModuleFeatureHelper
    {
        /// <summary>
        /// Assigned at the start of each ExportFeature overload; GenerateFeature and
        /// GetWebPartElements read it, so they must only run after that assignment.
        /// </summary>
        private ModuleFeatureHelperSettings _settings;
        private string _redirectPagePath;
        /// <summary>
        /// Field and content type lookups keyed by list ID, built on first use by GetListContext
        /// and never refreshed.
        /// </summary>
        private Dictionary<Guid, ListContext> _listContextMap = new Dictionary<Guid,ListContext>();
        /// <summary>
        /// Site and web IDs keyed by truncated server-relative path, compared case-insensitively.
        /// Failed lookups are stored too, as empty entries, so a path is probed at most once.
        /// </summary>
        private Dictionary<string, PathSiteInfo> _pathSiteInfoMap = new Dictionary<string,PathSiteInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Both IDs stay Guid.Empty when no web could be opened at the path, so comparisons against
        /// real site or web IDs then fail.
        /// </summary>
        private class PathSiteInfo
        { 
            public Guid WebID { set; get; }
            public Guid SiteID { set; get; }
        }

        /// <summary>
        /// Snapshot of a list's fields, by ID and by internal name, and of its content types, each
        /// mapped to the set of field IDs it uses.
        /// </summary>
        private class ListContext
        {
            public Dictionary<string, SPField> FieldNameMap { get; set; }
            public Dictionary<Guid, SPField> FieldMap { get; set; }
            public Dictionary<string, HashSet<Guid>> ContentTypeMap { set; get; }

            public ListContext(SPList list)
            {
                this.FieldMap = list.Fields.Cast<SPField>().ToDictionary(f => f.Id);
                this.FieldNameMap = list.Fields.Cast<SPField>().ToDictionary(f => f.InternalName);
                // Content type names match case-insensitively, because GetPropertyElements looks
                // them up by the item's ContentType text.
                this.ContentTypeMap = list.ContentTypes.Cast<SPContentType>().ToDictionary(
                    ct => ct.Name,
                    ct => new HashSet<Guid>(ct.Fields.Cast<SPField>().Select(f => f.Id)),
                    StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Lazily resolved path under the SharePoint setup directory to a stock site template
        /// default.aspx; ExportFile copies it in place of publishing redirection pages.
        /// </summary>
        protected string RedirectPagePath
        {
            get
            {
                if (this._redirectPagePath == null)
                {
                    this._redirectPagePath = SPUtility.GetGenericSetupPath(@"TEMPLATE\SiteTemplates\SPS\default.aspx");
                }
                
                return this._redirectPagePath;
            }
        }

        /// <summary>
        /// With allFiles true the names are ignored. Otherwise only files whose names match
        /// case-insensitively are taken, and names with no matching file are skipped silently.
        /// fileNames must still be non-null, because Distinct runs on it in either case.
        /// </summary>
        public void ExportFeature(SPFolder folder, ModuleFeatureHelperSettings settings, bool allFiles, string[] fileNames)
        {
            _settings = settings;
            var library = GetListForLibraryFolder(folder);

            var selectedFiles = new HashSet<string>(fileNames.Distinct(), StringComparer.OrdinalIgnoreCase);
            // ToArray forces the lazy query, so every file copy and File element is produced
            // before GenerateFeature writes elements.xml. For example, names
            // {"Home.aspx","home.aspx"} give one entry and one File element.
            var files = folder.Files.Cast<SPFile>()
                .Where(f => allFiles || selectedFiles.Contains(f.Name))
                .Select(f => {
                    if (!_settings.ElementsFileOnly)
                    {
                        ExportFile(f, _settings.ExportFolder);
                    }
                    return GetFileElement(f, library);
                }).ToArray();

            // The folder's web-relative URL becomes the Module Url attribute.
            GenerateFeature(folder.Url, files);
        }

        /// <summary>
        /// Single-file variant: the parent folder decides both the library, and so the File Type,
        /// and the Module Url.
        /// </summary>
        public void ExportFeature(SPFile file, ModuleFeatureHelperSettings settings)
        {
            _settings = settings;
            var library = GetListForLibraryFolder(file.ParentFolder);

            var el = GetFileElement(file, library);
            if (!_settings.ElementsFileOnly)
            {
                ExportFile(file, _settings.ExportFolder);
            }

            GenerateFeature(file.ParentFolder.Url, el);
        }

        /// <summary>
        /// With no moduleFileUrl, the first File of any Module is used. Otherwise the combined
        /// module/file URL must equal moduleFileUrl exactly (ordinal, case-sensitive), as listed by
        /// GetModuleFileUrls. When nothing matches, the page is left untouched.
        /// </summary>
        public void ImportWPsFromModule(SPFile file, string moduleFilePath, string moduleFileUrl)
        {
            var moduleDoc = System.Xml.Linq.XDocument.Parse(
                ResolveSiteAndResourceTokens(file.ParentFolder.ParentWeb, moduleFilePath));

            XElement moduleFileElement = null;

            if (string.IsNullOrEmpty(moduleFileUrl))
            {
                moduleFileElement = moduleDoc.Root.Elements()
                    .Where(modEl => modEl.Name.LocalName == "Module")
                    .SelectMany(modEl => modEl.Elements().Where(fileEl => fileEl.Name.LocalName == "File")).FirstOrDefault();
            }
            else
            {
                moduleFileElement = moduleDoc.Root.Elements()
                    .Where(modEl => modEl.Name.LocalName == "Module")
                    .SelectMany(
                        modEl => modEl.Elements().Where(fileEl => fileEl.Name.LocalName == "File"),
                        (modEl, fileEl) => new { Url = GetUrlFromFileAndModuleElement(modEl, fileEl), El = fileEl })
                    .Where(a => a.Url == moduleFileUrl)
                    .Select(a => a.El).FirstOrDefault();
            }
            
            if (moduleFileElement == null)
            {
                return;
            }

            ImportWPsFromFileElement(file, moduleFileElement);
        }

        /// <summary>
        /// Returns the combined URLs, for example Module Url "Pages" with File Url "home.aspx"
        /// giving "Pages/home.aspx", without duplicates and sorted, which are the values
        /// ImportWPsFromModule accepts.
        /// </summary>
        public string[] GetModuleFileUrls(SPFile file, string moduleFilePath)
        {
            var moduleDoc = System.Xml.Linq.XDocument.Parse(
                ResolveSiteAndResourceTokens(file.ParentFolder.ParentWeb, moduleFilePath));

            return moduleDoc.Root.Elements()
                .Where(modEl => modEl.Name.LocalName == "Module")
                .SelectMany(
                    modEl => modEl.Elements().Where(fileEl => fileEl.Name.LocalName == "File"),
                    (modEl, fileEl) => GetUrlFromFileAndModuleElement(modEl, fileEl))
                .Distinct()
                .OrderBy(s => s)
                .ToArray();
        }

        /// <summary>
        /// elements.xml is always written and overwrites any existing file; feature.xml is written
        /// only for a full export.
        /// </summary>
        private void GenerateFeature(string folderUrl, params XElement[] fileElements)
        {
            string elementsXml = GenerateElementsFile(folderUrl, fileElements);
            string elementsFilePath = Path.Combine(_settings.ExportFolder, "elements.xml");
            File.WriteAllText(elementsFilePath, elementsXml);

            if (!_settings.ElementsFileOnly)
            {
                string featureXml = GenerateFeatureFile();
                string featureFilePath = Path.Combine(_settings.ExportFolder, "feature.xml");
                File.WriteAllText(featureFilePath, featureXml);
            }
        }

        /// <summary>
        /// The template's Id and Title are filled from the settings, while Description stays empty.
        /// The XML declaration is prepended by hand, since XDocument.ToString leaves it out.
        /// </summary>
        private string GenerateFeatureFile()
        {
            var doc = XDocument.Parse(
@"<Feature 
    Id="""" 
    Title="""" 
    Description=""""
    Scope=""Web"" 
    Hidden=""TRUE""
    DefaultResourceFile=""core""    
    xmlns=""http://schemas.microsoft.com/sharepoint/"">
    <ElementManifests>
        <ElementManifest Location=""elements.xml"" />
    </ElementManifests>
  <Properties>
  </Properties>
</Feature>"
);

            doc.Root.SetAttributeValue("Title", _settings.FeatureTitle);
            doc.Root.SetAttributeValue("Id", _settings.FeatureID.ToString());

            return
@"<?xml version=""1.0"" encoding=""utf-8""?>
" + doc.ToString();
        }

        /// <summary>
        /// The Module is built without a namespace and inserted as text inside an Elements root
        /// that declares the SharePoint default namespace, so once the file is parsed it falls into
        /// that namespace.
        /// </summary>
        private string GenerateElementsFile(string folderUrl, params XElement[] fileElements)
        {
            var module = GetModuleElement(folderUrl);
            module.Add(fileElements);
            return string.Format(
@"<?xml version=""1.0"" encoding=""utf-8""?>
<Elements xmlns=""http://schemas.microsoft.com/sharepoint/"">
{0}
</Elements>"
        , module.ToString());
        }

        /// <summary>
        /// Name is "wp" followed by the 32 uppercase hex digits of a new GUID, so each export gets
        /// a distinct module name.
        /// </summary>
        private XElement GetModuleElement(string folderUrl)
        {
            return new XElement(
                    "Module",
                    new XAttribute("Url", folderUrl),
                    new XAttribute("Name", "wp" + Guid.NewGuid().ToString().Replace("-", "").ToUpper())
            );
        }

        /// <summary>
        /// Library files get Type GhostableInLibrary and list item properties; other files get
        /// Ghostable. Web part elements are read only for names ending in .aspx, in any case.
        /// </summary>
        private XElement GetFileElement(SPFile file, SPList library)
        {
            var fileUrl = file.Name;
            var type = library != null ? "GhostableInLibrary" : "Ghostable";


            XElement el = new XElement(
                "File",
                new XAttribute("Url", fileUrl),
                new XAttribute("Type", type));

            if (library != null && file.Item != null)
            {
                el.Add(GetPropertyElements(file.Item));
            }

            if (file.Name.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase))
            {
                el.Add(GetWebPartElements(file));
            }

            return el;
        }

        /// <summary>
        /// Yields nothing, not even ContentType, when the item has no content type or one unknown
        /// to the list. Order is ContentType, then PublishingPageLayout whenever the list has that
        /// field, then the remaining content type fields. processedProps stops a content type that
        /// also lists ContentType or PublishingPageLayout from writing them twice. Content type
        /// fields missing from the list are skipped.
        /// </summary>
        private List<XElement> GetPropertyElements(SPListItem item)
        {
            var els = new List<XElement>();
            var context = GetListContext(item.ParentList);

            var contentType = ListItemHelper.GetFieldValue<string>(item, "ContentType");
            if (string.IsNullOrEmpty(contentType) || !context.ContentTypeMap.ContainsKey(contentType))
            {
                return els;
            }

            var processedProps = new HashSet<string>();

            els.Add(GetPropertyNode("ContentType", contentType));
            processedProps.Add("ContentType");

            if (context.FieldNameMap.ContainsKey("PublishingPageLayout"))
            {
                var field = context.FieldNameMap["PublishingPageLayout"];
                els.Add(GetPropertyNode("PublishingPageLayout", FieldValueToString(field, item[field.Id])));

                processedProps.Add("PublishingPageLayout");
            }

            foreach (var field in context.ContentTypeMap[contentType]
                .Where(fid => context.FieldMap.ContainsKey(fid))
                .Select(fid => context.FieldMap[fid]))
            {
                if (!processedProps.Contains(field.InternalName))
                {
                    els.Add(GetPropertyNode(field.InternalName, FieldValueToString(field, item[field.Id])));
                    processedProps.Add(field.InternalName);
                }
            }

            return els;
        }

        /// <summary>
        /// A null value is written as an empty attribute, since XAttribute does not accept a null
        /// value.
        /// </summary>
        private XElement GetPropertyNode(string propertyName, string propertyValue)
        {
            return new XElement(
                "Property",
                new XAttribute("Name", propertyName),
                new XAttribute("Value", propertyValue ?? ""));
        }

        /// <summary>
        /// Any failure to open the manager yields an empty list instead of an exception.
        /// ErrorWebPart instances, which stand for parts that could not be loaded, are skipped.
        /// </summary>
        private List<XElement> GetWebPartElements(SPFile file)
        {
            var els = new List<XElement>();
            var web = file.ParentFolder.ParentWeb;
            
            SPLimitedWebPartManager manager = null;
            try
            {
                manager = web.GetLimitedWebPartManager(file.Url, System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared);
            }
            catch { }
            if (manager == null)
            {
                return els;
            }

            foreach (WebPart part in manager.WebParts)
            {
                if (part.GetType().Name == "ErrorWebPart")
                {
                    continue;
                }

                var zoneId = manager.GetZoneID(part);
                // WebPartOrder is written 1-based: ZoneIndex 0 becomes "1", and import subtracts 1
                // again.
                var zoneIndex = part.ZoneIndex + 1;
                var export = GetWPExportString(part, manager);
                XElement el = null;

                // List view parts become View elements, which record the list's root folder URL
                // without surrounding slashes (for example "Lists/Tasks") and the view's base ID
                // and type. The parts' ListName and ViewGuid must parse as GUIDs of an existing
                // list and view.
                if (part is ListViewWebPart || part is XsltListViewWebPart)
                {
                    SPList list = null;
                    SPView view = null;

                    var lvpart = part as ListViewWebPart;
                    if (lvpart != null)
                    {
                        list = web.Lists[new Guid(lvpart.ListName)];
                        view = list.Views[new Guid(lvpart.ViewGuid)];
                    }
                    else
                    {
                        var xlvpart = part as XsltListViewWebPart;
                        list = web.Lists[new Guid(xlvpart.ListName)];
                        view = list.Views[new Guid(xlvpart.ViewGuid)];
                    }

                    el = new XElement(
                        "View",
                        new XAttribute("WebPartZoneID", zoneId),
                        new XAttribute("WebPartOrder", zoneIndex),
                        new XAttribute("List", list.RootFolder.Url.Trim(new[] { '/' })),
                        new XAttribute("BaseViewID", view.BaseViewID),
                        new XAttribute("Type", view.Type),
                        new XCData(export)
                    );
                }
                else
                {
                    el = new XElement(
                        "AllUsersWebPart",
                        new XAttribute("WebPartZoneID", zoneId),
                        new XAttribute("WebPartOrder", zoneIndex),
                        new XCData(export)
                        );
                }

                if (el != null)
                {
                    // Part IDs are written only when the settings ask for them and the part has
                    // one.
                    if (_settings.ExportWebPartIDs && !string.IsNullOrEmpty(part.ID))
                    {
                        el.Add(new XAttribute("ID", part.ID));
                    }

                    els.Add(el);
                }
            }

            // The manager and the web it opened are released once its parts are read.
            manager.Web.Dispose();
            manager.Dispose();
            return els;
        }

        /// <summary>
        /// Exports the part with every property (ExportMode All) through the manager and returns
        /// the XML text.
        /// </summary>
        private string GetWPExportString(WebPart part, SPLimitedWebPartManager manager)
        {
            StringBuilder sb = new StringBuilder();

            using (StringWriter sw = new StringWriter(sb))
            {
                part.ExportMode = System.Web.UI.WebControls.WebParts.WebPartExportMode.All;
                XmlTextWriter xw = new XmlTextWriter(sw);
                xw.Formatting = Formatting.Indented;
                manager.ExportWebPart(part, xw);
            }

            var xmlString = sb.ToString();

            // The result ends up inside a CDATA section in elements.xml, where a nested "]]>"
            // would end it early. So when the export contains a CDATA marker after its first
            // character, each CDATA node is turned into escaped text.
            if (xmlString.IndexOf("<![CDATA[") > 0)
            {
                var el = XElement.Parse(xmlString);
                foreach (var cdata in el.DescendantNodes().Where(n => n is XCData).ToArray())
                {
                    var cdataSection = (XCData)cdata;
                    cdataSection.ReplaceWith(new XText(cdataSection.Value));
                }
                xmlString = el.ToString();
            }

            // The embedded ListViewXml is dropped from classic list view parts; on import the view
            // comes from the list's base view via the View element's attributes.
            if (part is ListViewWebPart)
            {
                var el = XElement.Parse(xmlString);
                var viewDefEl = el.Elements().Where(e => e.Name.LocalName == "ListViewXml").FirstOrDefault();

                if (viewDefEl != null)
                {
                    viewDefEl.Remove();
                }

                xmlString = el.ToString();
            }
            return xmlString;
        }

        /// <summary>
        /// Handles the AllUsersWebPart and View children of a File element, in document order. An
        /// AllUsersWebPart without CDATA content yields no part and is skipped.
        /// </summary>
        private void ImportWPsFromFileElement(SPFile file, XElement fileElement)
        {
            var manager = file.GetLimitedWebPartManager(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared);

            foreach (XElement wpElement in fileElement.Elements().Where(el => el.Name.LocalName == "AllUsersWebPart" || el.Name.LocalName == "View"))
            {
                WebPart part = null;
                if (wpElement.Name.LocalName == "AllUsersWebPart")
                {
                    var cdata = (XCData)wpElement.Nodes().Where(n => n is XCData).FirstOrDefault();
                    if (cdata != null)
                    {
                        part = ImportWebPart(manager, cdata.Value);
                    }
                }
                else
                {
                    XsltListViewWebPart viewPart = null;

                    var cdata = (XCData)wpElement.Nodes().Where(n => n is XCData).FirstOrDefault();
                    if (cdata != null)
                    {
                        // The CDATA of a View must import as an XsltListViewWebPart, or this cast
                        // throws. Without CDATA a new empty XsltListViewWebPart is configured
                        // instead.
                        viewPart = (XsltListViewWebPart)ImportWebPart(manager, cdata.Value);
                    }
                    else
                    {
                        viewPart = new XsltListViewWebPart();
                    }

                    var list = wpElement.GetAttributeValueOrNull("List");
                    var baseViewId = wpElement.GetAttributeValueOrNull("BaseViewID");
                    var type = wpElement.GetAttributeValueOrNull("Type");

                    int baseViewIdValue = 0;
                    // A list path and an integer BaseViewID are both required. The list is
                    // resolved below the page's web: web "/sites/a/" with List "Lists/Tasks" gives
                    // "/sites/a/Lists/Tasks".
                    if (!string.IsNullOrEmpty(list) && int.TryParse(baseViewId, out baseViewIdValue))
                    {
                        try
                        {
                            var web = file.ParentFolder.ParentWeb;
                            var spList = web.GetList(web.ServerRelativeUrl.TrimEnd(new[] { '/' }) + "/" + list);
                            // ListName takes the braced uppercase GUID form, and the view schema
                            // is taken from the list's uncustomized view with the same base ID.
                            // Any failure here leaves part null, so this View is skipped.
                            viewPart.ListName = spList.ID.ToString("B").ToUpper();
                            viewPart.XmlDefinition = spList.GetUncustomizedViewByBaseViewId(baseViewIdValue).HtmlSchemaXml;
                            if (!string.IsNullOrEmpty(viewPart.ViewGuid)) viewPart.ViewGuid = string.Empty;
                            part = viewPart;
                        }
                        catch { }
                    }
                }

                var zoneId = wpElement.GetAttributeValueOrNull("WebPartZoneID");
                var zoneIndexValue = wpElement.GetAttributeValueOrNull("WebPartOrder");
                int zoneIndex = 0;

                // A part is added only when its zone and a numeric order are both present. The
                // order is 1-based (export writes ZoneIndex + 1), the zone index 0-based.
                if (part != null && zoneId != null && int.TryParse(zoneIndexValue, out zoneIndex))
                {
                    manager.AddWebPart(part, zoneId, zoneIndex - 1);
                }
            }

            // The manager and the web it opened are released once the parts are added.
            manager.Web.Dispose();
            manager.Dispose();
        }

        /// <summary>
        /// The manager's error text is discarded; the caller gets only the returned part.
        /// </summary>
        private WebPart ImportWebPart(SPLimitedWebPartManager manager, string wpContent)
        {
            using (System.IO.StringReader strReader = new System.IO.StringReader(wpContent))
            {
                XmlTextReader txtReader = new XmlTextReader(strReader);
                string err;
                return manager.ImportWebPart(txtReader, out err);
            }
        }

        /// <summary>
        /// Creates the destination folder if needed. .aspx files whose text contains the publishing
        /// TemplateRedirectionPage marker after the first character are replaced by the stock page
        /// at RedirectPagePath. Every other file is copied byte for byte, overwriting any earlier
        /// copy.
        /// </summary>
        private void ExportFile(SPFile file, string destFolder)
        {
            if (!Directory.Exists(destFolder))
            {
                Directory.CreateDirectory(destFolder);
            }
            // Extension is normalized, so "Page.ASPX" gives "aspx".
            var ext = Path.GetExtension(file.Name).Trim(new[] { '.' }).ToLower();
            var path = Path.Combine(destFolder, file.Name);

            var doneSpecially = false;
            if (ext == "aspx")
            {
                using (var s = file.OpenBinaryStream())
                {
                    using (var sr = new StreamReader(s))
                    {
                        var content = sr.ReadToEnd();
                        if (content.IndexOf("Microsoft.SharePoint.Publishing.TemplateRedirectionPage") > 0)
                        {
                            File.Copy(this.RedirectPagePath, path, true);
                            doneSpecially = true;
                        }
                    }
                }
            }

            if (!doneSpecially)
            {
                SaveFileToDisk(file, path);
            }
        }

        /// <summary>
        /// Copies in 4096-byte chunks until Read returns 0. A 10000-byte file reads 4096, 4096,
        /// 1808 and then 0, and writing that last zero-length chunk has no effect.
        /// </summary>
        private static void SaveFileToDisk(SPFile file, string path)
        {
            using (var stream = file.OpenBinaryStream())
            {
                using (var fileStream = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    const int reserveSize = 4096;
                    var buffer = new byte[reserveSize];
                    int bytesRead;
                    do
                    {
                        bytesRead = stream.Read(buffer, 0, reserveSize);

                        fileStream.Write(buffer, 0, bytesRead);
                    } while (bytesRead > 0);

                    fileStream.Flush();
                }
            }
        }

        /// <summary>
        /// Returns the module XML as text with resource references localized for the web's language
        /// and URL tokens expanded; callers parse it with XDocument.Parse.
        /// </summary>
        private string ResolveSiteAndResourceTokens(SPWeb web, string filePath)
        {
            // Read the module template xml
            var moduleXml = File.ReadAllText(filePath);

            // Replace all resource text references
            // with the feature's Default Resource File
            var featureDefResourceFilePath = TryGetDefResourceFile(filePath);
            moduleXml = moduleXml.LocalizeString(featureDefResourceFilePath, web.Language);

            // Tokens become this web's and site collection's server-relative URLs.
            moduleXml = ReplaceSpecialMossUrlPatterns(web, moduleXml);

            return moduleXml;
        }

        /// <summary>
        /// Walks up from the file's directory to the drive root and reads the first feature.xml
        /// found; for ...\Feat\Mod\elements.xml it checks Mod, then Feat, and so on. Falls back to
        /// "core" when no feature.xml exists, its DefaultResourceFile is empty, or any I/O or XML
        /// error occurs.
        /// </summary>
        private string TryGetDefResourceFile(string filePath)
        {
            try
            {
                // Look for the feature xml rootwards..           
                var di = new DirectoryInfo(Path.GetDirectoryName(filePath));
                string featureFilePath = null;
                do
                {
                    var featureFile = Path.Combine(di.FullName, "feature.xml");
                    if (File.Exists(featureFile))
                    {
                        featureFilePath = featureFile;
                        break;
                    }
                    di = di.Parent;
                }
                while (di != null);

                // ..and ensure endpoint
                if (featureFilePath != null)
                {
                    var featureDoc = XDocument.Load(featureFilePath);
                    var defResFileAttr = featureDoc.Root.GetAttributeValueOrNull("DefaultResourceFile");
                    if (!string.IsNullOrEmpty(defResFileAttr))
                    {
                        return defResFileAttr;
                    }
                }
            }
            catch { }

            return "core";
        }

        /// <summary>
        /// Joins the non-empty Url attributes after trimming slashes: Module "/Pages/" and File
        /// "home.aspx" give "Pages/home.aspx", and a Module without Url gives "home.aspx".
        /// </summary>
        private string GetUrlFromFileAndModuleElement(XElement moduleElement, XElement fileElement)
        {
            var urlParts = new List<string>()
            {
                moduleElement.GetAttributeValueOrNull("Url"),
                fileElement.GetAttributeValueOrNull("Url")
            };

            return string.Join("/", urlParts.Where(u => !string.IsNullOrEmpty(u)).Select(u => u.Trim(new[] { '/' })).ToArray());
        }

        /// <summary>
        /// Returns null for folders outside a document library. The library is returned for its
        /// root folder (compared case-insensitively) or for a subfolder that has a list item;
        /// otherwise, or when reading the item fails, null is returned.
        /// </summary>
        private SPList GetListForLibraryFolder(SPFolder folder)
        {
            var libraryId = folder.ContainingDocumentLibrary;
            if (libraryId.Equals(Guid.Empty))
            {
                return null;
            }

            var list = folder.ParentWeb.Lists[libraryId];
            if (String.Compare(list.RootFolder.ServerRelativeUrl, folder.ServerRelativeUrl, true) == 0)
            {
                return list;
            }
            
            SPListItem item = null;
            try
            {
                item = folder.Item;
            }
            catch { }
            if (item == null)
            {
                return null;
            }

            return list;
        }

        /// <summary>
        /// Built once per list ID per helper instance, so field or content type changes made later
        /// are not seen.
        /// </summary>
        private ListContext GetListContext(SPList list)
        {
            if (!_listContextMap.ContainsKey(list.ID))
            {
                _listContextMap[list.ID] = new ListContext(list);
            }
            return _listContextMap[list.ID];
        }


        /// <summary>
        /// Null values become an empty string. URL values keep their description but have the URL
        /// rewritten to a token form. Dates use the invariant sortable pattern yyyy-MM-ddTHH:mm:ss,
        /// and doubles the invariant culture, so 1.5 never becomes "1,5". Everything else uses
        /// ToString.
        /// </summary>
        private string FieldValueToString(SPField field, object value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            if (field.FieldValueType == typeof(SPFieldUrlValue))
            {
                var urlValue = new SPFieldUrlValue(value.ToString());
                if (string.IsNullOrEmpty(urlValue.Url))
                {
                    return value.ToString();
                }

                urlValue.Url = GetSiteOrWebRelativeMingledUrl(field.ParentList.ParentWeb, urlValue.Url);
                return urlValue.ToString();
            }

            if (field.FieldValueType == typeof(DateTime) && value is DateTime)
            {
                return ((DateTime)value).ToString("s", CultureInfo.InvariantCulture);
            }

            if (field.FieldValueType == typeof(Double) && value is Double)
            {
                return ((Double)value).ToString(CultureInfo.InvariantCulture);
            }

            return value.ToString();
        }

        /// <summary>
        /// An absolute URL on another host is returned unchanged, while a same-host one is reduced
        /// to its path and query. With site "/sites/a" and web "/sites/a/sub",
        /// "/sites/a/sub/Pages/x.aspx" resolves to web sub and returns "~Site/Pages/x.aspx". The
        /// path "/sites/a" itself returns "~SiteCollection/".
        /// </summary>
        private string GetSiteOrWebRelativeMingledUrl(SPWeb web, string url)
        {
            var siteUrl = web.Site.ServerRelativeUrl.TrimEnd('/');
            var webUrl = web.ServerRelativeUrl.TrimEnd('/');
            var uri = new Uri(web.Url);

            var host = uri.GetComponents(UriComponents.HostAndPort, UriFormat.Unescaped);
            var schemeHost = uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped);

            Uri absoluteUri = null;
            var path = url;

            string urlHost = null;
            if (Uri.TryCreate(path, UriKind.Absolute, out absoluteUri))
            {
                urlHost = absoluteUri.GetComponents(UriComponents.HostAndPort, UriFormat.Unescaped);
                if (string.Compare(urlHost, host, true) != 0)
                {
                    return url;
                }
                path = absoluteUri.PathAndQuery;
            }

            path = path.TrimEnd('/');

            if (string.Compare(path, siteUrl, true) == 0)
            {
                return "~SiteCollection/";
            }

            if (string.Compare(path, webUrl, true) == 0)
            {
                return "~Site/";
            }

            string token = null;
            string relativePath = null;

            // The prefix test alone would also accept a sibling such as "/sites/ab" for
            // "/sites/a"; the ID comparison below decides. A path in a child web of the same site
            // collection falls through to a ~SiteCollection/ token.
            if (path.StartsWith(webUrl, StringComparison.OrdinalIgnoreCase)
               || path.StartsWith(siteUrl, StringComparison.OrdinalIgnoreCase))
            {
                var pathinfo = GetPathSiteInfo(schemeHost, path);
                if (web.ID == pathinfo.WebID)
                {
                    // For the root web, webUrl equals siteUrl, so the site collection token is
                    // used with the same relative path.
                    token = web.IsRootWeb ? "~SiteCollection/" : "~Site/";
                    relativePath = path.Substring(webUrl.Length);
                }
                else if (web.Site.ID == pathinfo.SiteID)
                {
                    token = "~SiteCollection/";
                    relativePath = path.Substring(siteUrl.Length);
                }
            }

            if (token != null)
            {   
                return token + relativePath.TrimStart('/');
            }

            // Paths not tied to this web or site collection come back server-relative with a
            // single leading slash.
            return "/" + path.TrimStart('/');
        }

        /// <summary>
        /// Reduces the path to its folder by dropping a trailing slash, or a last segment
        /// containing a dot after its first character: "/sites/a/Pages/x.aspx" becomes
        /// "/sites/a/Pages". It then opens a site at host plus that path and records the IDs of the
        /// web opened from it.
        /// </summary>
        private PathSiteInfo GetPathSiteInfo(string host, string path)
        {
            string truncatedPath = path;
            if (truncatedPath.EndsWith("/"))
            {
                truncatedPath = truncatedPath.TrimEnd('/');
            }
            else
            {
                string[] segs = truncatedPath.Split('/');
                var last = segs[segs.Length - 1];
                if (last.IndexOf('.') > 0)
                {
                    truncatedPath = string.Join("/", segs, 0, segs.Length - 1);
                }
            }

            if (_pathSiteInfoMap.ContainsKey(truncatedPath))
            {
                return _pathSiteInfoMap[truncatedPath];
            }

            PathSiteInfo info = null;
            
            var url = host.TrimEnd('/') + "/" + truncatedPath.TrimStart('/');
            try
            {

                using (var site = new SPSite(url))
                using (var web = site.OpenWeb())
                {
                    if (web.Exists)
                    {
                        info = new PathSiteInfo() { SiteID = site.ID, WebID = web.ID };
                    }
                }
            }
            catch { }

            // Failures are cached as an empty entry so they are not retried.
            if (info == null)
            {
                info = new PathSiteInfo();
            }

            _pathSiteInfoMap[truncatedPath] = info;
            return info;
        }

        /// <summary>
        /// Matched case-insensitively. ~SiteCollection must be replaced before ~Site, because ~Site
        /// is its prefix and would otherwise leave "Collection" appended to the web URL.
        /// </summary>
        private static readonly Regex _reSiteCollection = new Regex(@"~SiteCollection", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex _reSite = new Regex(@"~Site", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Trailing slashes are trimmed, so with site "/sites/a" "~SiteCollection/Style Library"
        /// becomes "/sites/a/Style Library", and for a site collection at "/" "~SiteCollection/x"
        /// becomes "/x".
        /// </summary>
        private static string ReplaceSpecialMossUrlPatterns(SPWeb web, string text)
        {
            var webUrl = web.ServerRelativeUrl;
            var siteUrl = web.Site.ServerRelativeUrl;

            var t = _reSiteCollection.Replace(text, siteUrl.TrimEnd('/'));
            t = _reSite.Replace(t, webUrl.TrimEnd('/'));
            return t;
        }
    }
}

// Stands in for SharePoint content deployment (Microsoft.SharePoint.Deployment): SPImport brings a
// content-migration package into a web. The stand-in's package is a Manifest.xml in the farm
// file's format (its root holds <List>, <Web>, <Folder> and <File> elements as a <Web> does): in the
// folder FileLocation, or, with FileCompression, inside the zip archive FileLocation\BaseFileName
// (".cmp" added when the name has no extension).
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Deployment
{
    public enum SPIncludeSecurity
    {
        None = 0,
        WssOnly = 1,
        All = 2
    }

    public enum SPIncludeUserCustomAction
    {
        None = 0,
        All = 1,
        IncludeAnonymous = 2
    }

    public enum SPUpdateVersions
    {
        Append = 1,
        Overwrite = 2,
        Ignore = 3
    }

    public enum SPImportUserInfoDateTimeOption
    {
        ImportAll = 0,
        Replace = 1,
        None = 2
    }

    public enum SPDeploymentObjectType
    {
        Invalid = 0,
        Site = 1,
        Web = 2,
        List = 3,
        ListItem = 4,
        Folder = 5,
        File = 6
    }

    public class SPImportSettings
    {
        public SPImportSettings() { }

        public string SiteUrl { get; set; }

        public string WebUrl { get; set; }

        public string FileLocation { get; set; }

        public string BaseFileName { get; set; }

        public bool FileCompression { get; set; }

        public SPUpdateVersions UpdateVersions { get; set; } = SPUpdateVersions.Append;
    }

    public class SPDeploymentEventArgs : EventArgs
    {
        internal SPDeploymentEventArgs() { }
    }

    public class SPDeploymentErrorEventArgs : EventArgs
    {
        private readonly string message;

        internal SPDeploymentErrorEventArgs(string message) { this.message = message; }

        public string ErrorMessage => message;
    }

    public class SPObjectImportedEventArgs : EventArgs
    {
        private readonly string sourceUrl;
        private readonly SPDeploymentObjectType type;

        internal SPObjectImportedEventArgs(string sourceUrl, SPDeploymentObjectType type)
        {
            this.sourceUrl = sourceUrl;
            this.type = type;
        }

        public string SourceUrl => sourceUrl;

        public SPDeploymentObjectType Type => type;
    }

    public class SPImport
    {
        private readonly SPImportSettings settings;

        public SPImport(SPImportSettings settings) { this.settings = settings; }

        public event EventHandler<SPDeploymentEventArgs> Started;

        public event EventHandler<SPDeploymentErrorEventArgs> Error;

        public event EventHandler<SPObjectImportedEventArgs> ObjectImported;

        /// <summary>Imports the package into the web at WebUrl (else at SiteUrl); a package that cannot be read, or an object that fails, is reported through Error.</summary>
        public void Run()
        {
            var web = new SPSite(settings.SiteUrl).Impl.Root;
            if (!string.IsNullOrEmpty(settings.WebUrl)) web = new SPSite(settings.WebUrl).OpenWeb();
            Started?.Invoke(this, new SPDeploymentEventArgs());
            XElement manifest;
            try { manifest = ReadManifest(); }
            catch (Exception ex) when (ex is IOException || ex is System.Xml.XmlException)
            {
                // A package that is missing or unreadable ends the import in the Error event.
                Fail(ex);
                return;
            }
            ImportWeb(web, manifest);
            FarmFile.Commit();
        }

        private XElement ReadManifest()
        {
            string location = settings.FileLocation ?? string.Empty;
            if (!settings.FileCompression)
            {
                return XDocument.Load(Path.Combine(location, "Manifest.xml")).Root;
            }
            string package = Path.Combine(location, settings.BaseFileName ?? string.Empty);
            if (!File.Exists(package) && !Path.HasExtension(package)) package += ".cmp";
            using (var zip = ZipFile.OpenRead(package))
            {
                var entry = zip.Entries.FirstOrDefault(e => e.FullName.Equals("Manifest.xml", StringComparison.OrdinalIgnoreCase))
                    ?? throw new FileNotFoundException("The package " + package + " has no Manifest.xml.");
                using (var stream = entry.Open()) return XDocument.Load(stream).Root;
            }
        }

        private void Report(string url, SPDeploymentObjectType type) => ObjectImported?.Invoke(this, new SPObjectImportedEventArgs(url, type));

        private void Fail(Exception ex) => Error?.Invoke(this, new SPDeploymentErrorEventArgs(ex.Message));

        private static XElement Shell(XElement e, params string[] without)
        {
            var shell = new XElement(e);
            shell.Elements().Where(c => without.Contains(c.Name.LocalName)).Remove();
            return shell;
        }

        private void ImportWeb(SPWeb web, XElement e)
        {
            foreach (var x in e.Elements("List"))
            {
                try
                {
                    var list = web.Lists.TryGetList(FarmFile.Attr(x, "Title"));
                    if (list == null)
                    {
                        list = SPList.Read(Shell(x, "Item", "File", "Folder"), web);
                        lock (FarmFile.Sync) web.ListList.Add(list);
                    }
                    Report(list.RootFolder.ServerRelativeUrl, SPDeploymentObjectType.List);
                    ImportContent(list.RootFolder, x);
                }
                catch (Exception ex) { Fail(ex); }
            }
            ImportContent(web.Folder, Shell(e, "Item"));
            foreach (var x in e.Elements("Web"))
            {
                try
                {
                    var sub = web.WebList.FirstOrDefault(w => Urls.Same(w.WebName, FarmFile.Attr(x, "Name")));
                    if (sub == null)
                    {
                        sub = new SPWeb(web.SiteImpl, web, FarmFile.Attr(x, "Name"));
                        sub.Read(Shell(x, "List", "Web", "File", "Folder"));
                        lock (FarmFile.Sync) web.WebList.Add(sub);
                    }
                    Report(sub.ServerRelativeUrl, SPDeploymentObjectType.Web);
                    ImportWeb(sub, x);
                }
                catch (Exception ex) { Fail(ex); }
            }
        }

        private void ImportContent(SPFolder folder, XElement e)
        {
            foreach (var x in e.Elements())
            {
                try
                {
                    switch (x.Name.LocalName)
                    {
                        case "Folder":
                            var sub = folder.Ensure(FarmFile.Attr(x, "Name"), null);
                            Report(sub.ServerRelativeUrl, SPDeploymentObjectType.Folder);
                            ImportContent(sub, x);
                            break;
                        case "File":
                            string name = FarmFile.Attr(x, "Name");
                            var existing = folder.FileList.FirstOrDefault(f => Urls.Same(f.Name, name));
                            if (existing != null && settings.UpdateVersions == SPUpdateVersions.Ignore) break;
                            var file = folder.AddFile(name, FarmFile.Content(x.Element("Content")), true);
                            if (file.Item != null) Values(file.Item, x);
                            Report(file.ServerRelativeUrl, SPDeploymentObjectType.File);
                            break;
                        case "Item":
                            if (folder.List == null) break;
                            var item = new SPListItem(folder.List, null, null, 0) { Container = folder };
                            item.Stamp(true);
                            Values(item, x);
                            folder.List.AddItem(item);
                            Report(Urls.Join(folder.List.Web.ServerRelativeUrl, item.Url), SPDeploymentObjectType.ListItem);
                            break;
                    }
                }
                catch (Exception ex) { Fail(ex); }
            }
        }

        private static void Values(SPListItem item, XElement e)
        {
            foreach (var v in e.Elements("Value")) item.Values[FarmFile.Attr(v, "Name")] = v.Value;
        }
    }
}

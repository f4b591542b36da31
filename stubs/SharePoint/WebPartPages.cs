// Stands in for SharePoint (Microsoft.SharePoint.WebPartPages): the web parts of a page in the
// in-memory farm, kept per page as their exported definitions (v3 .webpart or v2 .dwp XML) with
// zone, index and closed state. The parts themselves are System.Web's WebPart classes (Mono has
// them); Mono has no WebPartManager, so the managers here stand alone.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Web.UI.WebControls.WebParts;
using System.Xml;
using System.Xml.Linq;
using Microsoft.SharePoint.Publishing.Fields;
using AspWebPart = System.Web.UI.WebControls.WebParts.WebPart;

namespace Microsoft.SharePoint.WebPartPages
{
    public class WebPart : AspWebPart
    {
        private string zoneId;

        public WebPart() { }

        public string ZoneID
        {
            get => zoneId;
            internal set => zoneId = value;
        }

        /// <summary>Whether the part is exported as a v3 .webpart (else as a v2 .dwp).</summary>
        internal virtual bool V3 => false;

        /// <summary>Mono's WebPart throws here (a property grid on a part fails); as in .NET, NotSet unless set.</summary>
        public override System.Web.UI.WebControls.ContentDirection Direction { get; set; }
    }

    public class ListViewWebPart : WebPart
    {
        public ListViewWebPart() { }

        public string ListName { get; private set; }

        public string ViewGuid { get; private set; }

        public Guid ListId => string.IsNullOrEmpty(ListName) ? Guid.Empty : new Guid(ListName);
    }

    public class XsltListViewWebPart : WebPart
    {
        public XsltListViewWebPart() { }

        public string ListName { get; set; }

        public string ViewGuid { get; set; }

        public Guid ListId => string.IsNullOrEmpty(ListName) ? Guid.Empty : new Guid(ListName);

        public string XmlDefinition { internal get; set; }

        internal override bool V3 => true;
    }

    /// <summary>What a page holds in place of a part whose definition could not be imported.</summary>
    public sealed class ErrorWebPart : WebPart
    {
        internal string Definition;

        internal ErrorWebPart() { }
    }

    /// <summary>A web part as a page keeps it.</summary>
    internal sealed class WebPartRecord
    {
        internal string Id;
        internal string Zone;
        internal int Index;
        internal bool Closed;
        internal string User;
        internal string Definition;

        internal WebPartRecord Clone() => (WebPartRecord)MemberwiseClone();

        internal static WebPartRecord Read(XElement e)
        {
            return new WebPartRecord
            {
                Id = FarmFile.Attr(e, "ID"),
                Zone = FarmFile.Attr(e, "Zone"),
                Index = FarmFile.Int(e, "Index"),
                Closed = FarmFile.Bool(e, "Closed"),
                User = FarmFile.Attr(e, "User"),
                Definition = e.Elements().First().ToString()
            };
        }

        internal XElement Write()
        {
            var e = new XElement("WebPart", new XAttribute("ID", Id), new XAttribute("Zone", Zone ?? string.Empty), new XAttribute("Index", Index));
            FarmFile.Set(e, "Closed", Closed);
            FarmFile.Set(e, "User", User);
            e.Add(XElement.Parse(Definition));
            return e;
        }
    }

    public class SPLimitedWebPartManager : IDisposable
    {
        private const string V3 = "http://schemas.microsoft.com/webpart/v3";
        private const string V2 = "http://schemas.microsoft.com/WebPart/v2";
        private readonly SPFile file;
        private readonly string user;
        private readonly List<KeyValuePair<AspWebPart, WebPartRecord>> parts = new List<KeyValuePair<AspWebPart, WebPartRecord>>();

        internal SPLimitedWebPartManager(SPFile file, PersonalizationScope scope)
        {
            this.file = file;
            user = scope == PersonalizationScope.User ? file.ParentFolder.Web.SiteImpl.CurrentUser.LoginName : null;
            foreach (var record in file.Parts.Where(r => r.User == null || Urls.Same(r.User, user)).OrderBy(r => r.Zone).ThenBy(r => r.Index))
            {
                string error;
                var part = Import(XElement.Parse(record.Definition), out error);
                part.ID = record.Id;
                Place(part, record);
                parts.Add(new KeyValuePair<AspWebPart, WebPartRecord>(part, record));
            }
        }

        public SPLimitedWebPartCollection WebParts => new SPLimitedWebPartCollection(parts.Select(p => p.Key).ToArray());

        public SPWeb Web => file.ParentFolder.Web;

        /// <summary>The manager behind this one (reached by reflection for parts that failed to import).</summary>
        private SPWebPartManager WebPartManager => new SPWebPartManager(this);

        private WebPartRecord RecordOf(AspWebPart part)
        {
            var record = parts.FirstOrDefault(p => ReferenceEquals(p.Key, part)).Value;
            if (record == null) throw new ArgumentException("The web part is not on this page.");
            return record;
        }

        public string GetZoneID(AspWebPart webPart) => RecordOf(webPart).Zone;

        public void AddWebPart(AspWebPart webPart, string zoneId, int zoneIndex)
        {
            if (string.IsNullOrEmpty(webPart.ID) || parts.Any(p => p.Key.ID == webPart.ID))
            {
                webPart.ID = "g_" + Guid.NewGuid().ToString().Replace('-', '_');
            }
            var listView = webPart as XsltListViewWebPart;
            if (listView != null && string.IsNullOrEmpty(listView.ViewGuid)) listView.ViewGuid = HiddenView(listView);
            var record = new WebPartRecord { Id = webPart.ID, Zone = zoneId, Index = zoneIndex, User = user, Definition = Export(webPart) };
            Place(webPart, record);
            parts.Add(new KeyValuePair<AspWebPart, WebPartRecord>(webPart, record));
            lock (FarmFile.Sync) file.Parts.Add(record);
            FarmFile.Commit();
        }

        public AspWebPart ImportWebPart(XmlReader reader, out string errorMessage)
        {
            return Import(XElement.Load(reader), out errorMessage);
        }

        public void ExportWebPart(AspWebPart webPart, XmlWriter writer)
        {
            XElement.Parse(Export(webPart)).WriteTo(writer);
            writer.Flush();
        }

        public void SaveChanges(AspWebPart webPart)
        {
            var record = RecordOf(webPart);
            record.Definition = Export(webPart);
            var spPart = webPart as WebPart;
            if (spPart != null && spPart.ZoneID != null) record.Zone = spPart.ZoneID;
            FarmFile.Commit();
        }

        public void DeleteWebPart(AspWebPart webPart)
        {
            var record = RecordOf(webPart);
            parts.RemoveAll(p => ReferenceEquals(p.Key, webPart));
            lock (FarmFile.Sync) file.Parts.Remove(record);
            FarmFile.Commit();
        }

        public void CloseWebPart(AspWebPart webPart) => SetClosed(webPart, true);

        public void OpenWebPart(AspWebPart webPart) => SetClosed(webPart, false);

        private void SetClosed(AspWebPart webPart, bool closed)
        {
            var record = RecordOf(webPart);
            record.Closed = closed;
            Place(webPart, record);
            FarmFile.Commit();
        }

        public void MoveWebPart(AspWebPart webPart, string zoneId, int zoneIndex)
        {
            var record = RecordOf(webPart);
            record.Zone = zoneId;
            record.Index = zoneIndex;
            Place(webPart, record);
            FarmFile.Commit();
        }

        public void Dispose()
        {
        }

        /// <summary>Sets the part's zone, index and closed state (read-only in System.Web, so set the way its manager does).</summary>
        private static void Place(AspWebPart part, WebPartRecord record)
        {
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;
            var setIndex = typeof(AspWebPart).GetMethod("SetZoneIndex", flags, null, new[] { typeof(int) }, null);
            if (setIndex != null) setIndex.Invoke(part, new object[] { record.Index });
            else typeof(AspWebPart).GetField("zoneIndex", flags)?.SetValue(part, record.Index);
            var setClosed = typeof(AspWebPart).GetMethod("SetIsClosed", flags, null, new[] { typeof(bool) }, null);
            if (setClosed != null) setClosed.Invoke(part, new object[] { record.Closed });
            else typeof(AspWebPart).GetField("isClosed", flags)?.SetValue(part, record.Closed);
            var spPart = part as WebPart;
            if (spPart != null) spPart.ZoneID = record.Zone;
        }

        /// <summary>The properties a part's definition holds: its title and description and those its own classes add.</summary>
        private static IEnumerable<PropertyInfo> Saved(Type type)
        {
            for (var t = type; t != typeof(AspWebPart) && t != typeof(WebPart) && t != null; t = t.BaseType)
            {
                foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    if (p.GetIndexParameters().Length == 0 && p.GetGetMethod(true) != null && p.GetSetMethod(true) != null && Simple(p.PropertyType)) yield return p;
                }
            }
        }

        private static bool Simple(Type t) => t == typeof(string) || t == typeof(bool) || t == typeof(int) || t == typeof(Guid) || t.IsEnum || t == typeof(SummaryLinkFieldValue);

        private static string Text(object value) => value is bool b ? (b ? "True" : "False") : Convert.ToString(value, CultureInfo.InvariantCulture);

        private static object Parse(Type t, string text)
        {
            if (t == typeof(string)) return text;
            if (t == typeof(bool)) return text.Equals("true", StringComparison.OrdinalIgnoreCase) || text == "1";
            if (t == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (t == typeof(Guid)) return new Guid(text);
            if (t.IsEnum) return Enum.Parse(t, text);
            return SummaryLinkFieldValue.Parse(text);
        }

        /// <summary>The part's definition: v3 (.webpart) for ASP.NET-style parts, v2 (.dwp) for SharePoint's own.</summary>
        private string Export(AspWebPart part)
        {
            var error = part as ErrorWebPart;
            if (error != null) return error.Definition;
            var type = part.GetType();
            var spPart = part as WebPart;
            var values = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("Title", part.Title) };
            if (!string.IsNullOrEmpty(part.Description)) values.Add(new KeyValuePair<string, string>("Description", part.Description));
            values.Add(new KeyValuePair<string, string>("ExportMode", part.ExportMode.ToString()));
            foreach (var p in Saved(type))
            {
                var v = p.GetValue(part, null);
                if (v != null) values.Add(new KeyValuePair<string, string>(p.Name, Text(v)));
            }
            if (spPart != null && !spPart.V3)
            {
                XNamespace ns = V2;
                var root = new XElement(ns + "WebPart", values.Select(v => new XElement(ns + v.Key, v.Value)),
                    new XElement(ns + "Assembly", type.Assembly.GetName().Name), new XElement(ns + "TypeName", type.FullName));
                var view = part is ListViewWebPart lv ? ViewOf(lv.ListName, lv.ViewGuid) : null;
                if (view != null) root.Add(new XElement(ns + "ListViewXml", view.HtmlSchemaXml));
                return root.ToString();
            }
            XNamespace v3 = V3;
            return new XElement("webParts", new XElement(v3 + "webPart",
                new XElement(v3 + "metaData", new XElement(v3 + "type", new XAttribute("name", type.FullName + ", " + type.Assembly.GetName().Name)),
                    new XElement(v3 + "importErrorMessage", "Cannot import this Web Part.")),
                new XElement(v3 + "data", new XElement(v3 + "properties", values.Select(v =>
                    new XElement(v3 + "property", new XAttribute("name", v.Key), new XAttribute("type", "string"), v.Value)))))).ToString();
        }

        /// <summary>A list view part added without a view gets a view of its own (untitled) in its list, of the base view its definition names.</summary>
        private string HiddenView(XsltListViewWebPart part)
        {
            var list = Web.ListList.FirstOrDefault(l => l.ID == part.ListId);
            if (list == null) return part.ViewGuid;
            var definition = string.IsNullOrEmpty(part.XmlDefinition) ? null : XElement.Parse(part.XmlDefinition);
            var view = new SPView(list, Guid.NewGuid(), null, definition == null ? "1" : (string)definition.Attribute("BaseViewID") ?? "1", false);
            lock (FarmFile.Sync) list.ViewList.Add(view);
            return view.ID.ToString("B").ToUpperInvariant();
        }

        private SPView ViewOf(string listName, string viewGuid)
        {
            Guid listId, viewId;
            if (!Guid.TryParse(listName, out listId) || !Guid.TryParse(viewGuid, out viewId)) return null;
            var list = Web.ListList.FirstOrDefault(l => l.ID == listId);
            return list == null ? null : list.ViewList.FirstOrDefault(v => v.ID == viewId);
        }

        /// <summary>A part made from its definition; an ErrorWebPart when its class is not known.</summary>
        private static AspWebPart Import(XElement root, out string errorMessage)
        {
            errorMessage = string.Empty;
            string typeName;
            var values = new Dictionary<string, string>();
            if (root.Name.LocalName == "webParts" || root.Name.LocalName == "webPart")
            {
                var webPart = root.Name.LocalName == "webPart" ? root : root.Elements().First(e => e.Name.LocalName == "webPart");
                typeName = (string)webPart.Descendants().First(e => e.Name.LocalName == "type").Attribute("name");
                foreach (var p in webPart.Descendants().Where(e => e.Name.LocalName == "property")) values[(string)p.Attribute("name")] = p.Value;
            }
            else
            {
                var type = root.Elements().FirstOrDefault(e => e.Name.LocalName == "TypeName");
                var assembly = root.Elements().FirstOrDefault(e => e.Name.LocalName == "Assembly");
                typeName = type == null ? null : type.Value + (assembly == null ? string.Empty : ", " + assembly.Value);
                foreach (var p in root.Elements().Where(e => !e.HasElements)) values[p.Name.LocalName] = p.Value;
            }
            var partType = FindType(typeName);
            if (partType == null || partType.IsAbstract || !typeof(AspWebPart).IsAssignableFrom(partType) || partType.GetConstructor(Type.EmptyTypes) == null)
            {
                errorMessage = "Cannot import this Web Part: the type " + typeName + " is not known.";
                return new ErrorWebPart { Definition = root.ToString(), Title = values.ContainsKey("Title") ? values["Title"] : null };
            }
            var part = (AspWebPart)Activator.CreateInstance(partType);
            string value;
            if (values.TryGetValue("Title", out value)) part.Title = value;
            if (values.TryGetValue("Description", out value)) part.Description = value;
            if (values.TryGetValue("ExportMode", out value)) part.ExportMode = (WebPartExportMode)Enum.Parse(typeof(WebPartExportMode), value);
            foreach (var p in Saved(partType))
            {
                if (values.TryGetValue(p.Name, out value)) p.GetSetMethod(true).Invoke(part, new[] { Parse(p.PropertyType, value) });
            }
            return part;
        }

        private static Type FindType(string assemblyQualifiedName)
        {
            if (string.IsNullOrEmpty(assemblyQualifiedName)) return null;
            string fullName = assemblyQualifiedName.Split(',')[0].Trim();
            return typeof(WebPart).Assembly.GetType(fullName) ?? Type.GetType(assemblyQualifiedName, false)
                ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null);
        }
    }

    public class SPLimitedWebPartCollection : IEnumerable
    {
        private readonly AspWebPart[] parts;

        internal SPLimitedWebPartCollection(AspWebPart[] parts) { this.parts = parts; }

        /// <summary>The part with that ID; null when there is none.</summary>
        public AspWebPart this[string id] => parts.FirstOrDefault(p => p.ID == id);

        public IEnumerator GetEnumerator() => parts.GetEnumerator();
    }

    public class SPWebPartManager
    {
        private readonly SPLimitedWebPartManager manager;

        internal SPWebPartManager(SPLimitedWebPartManager manager) { this.manager = manager; }

        private void DeleteWebPartInternal(AspWebPart webPart) => manager.DeleteWebPart(webPart);
    }
}

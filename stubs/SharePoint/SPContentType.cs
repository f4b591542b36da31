// Stands in for SharePoint (Microsoft.SharePoint.SPContentType, SPContentTypeId and the content type
// collection): content types of webs and lists in the in-memory farm, with their ids (a child's id
// is its parent's followed by "00" and a GUID), field references and form templates.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public struct SPContentTypeId
    {
        private readonly string value;

        public SPContentTypeId(string id) { value = id ?? string.Empty; }

        public override string ToString() => value ?? string.Empty;

        public override bool Equals(object obj) => obj is SPContentTypeId other && string.Equals(ToString(), other.ToString(), StringComparison.OrdinalIgnoreCase);

        public override int GetHashCode() => ToString().ToUpperInvariant().GetHashCode();

        internal bool IsChildOf(SPContentTypeId parent) => ToString().StartsWith(parent.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    public class SPContentType
    {
        private SPContentTypeId id;
        private string name;
        private string group;
        private string description;
        internal SPWeb Web;
        internal SPList List;
        internal SPContentTypeId ParentId;
        internal readonly List<Guid> FieldRefs = new List<Guid>();
        internal readonly Dictionary<string, string> Forms = new Dictionary<string, string>();
        internal bool BuiltIn;
        private string scope;

        /// <summary>The empty content type that is then read from its XML definition.</summary>
        private SPContentType() { }

        public SPContentType(SPContentTypeId contentTypeId, SPContentTypeCollection contentTypes, string name)
        {
            id = contentTypeId;
            this.name = name;
            Web = contentTypes.Web;
            List = contentTypes.List;
            var parent = contentTypes.Available.Where(c => contentTypeId.IsChildOf(c.Id) && c.Id.ToString().Length < contentTypeId.ToString().Length)
                .OrderByDescending(c => c.Id.ToString().Length).FirstOrDefault();
            if (parent != null)
            {
                ParentId = parent.Id;
                FieldRefs.AddRange(parent.FieldRefs);
            }
        }

        public SPContentType(SPContentType parentContentType, SPContentTypeCollection contentTypes, string name)
        {
            if (parentContentType == null) throw new ArgumentNullException(nameof(parentContentType));
            id = new SPContentTypeId(parentContentType.Id + "00" + Guid.NewGuid().ToString("N").ToUpperInvariant());
            ParentId = parentContentType.Id;
            this.name = name;
            Web = contentTypes.Web;
            List = contentTypes.List;
            FieldRefs.AddRange(parentContentType.FieldRefs);
        }

        public string Name => name;

        public SPContentTypeId Id => id;

        public SPContentType Parent
        {
            get
            {
                var web = Web ?? List?.Web;
                var available = web == null ? Enumerable.Empty<SPContentType>() : web.AvailableContentTypes.Cast<SPContentType>();
                return available.FirstOrDefault(c => c.Id.Equals(ParentId));
            }
        }

        /// <summary>The fields this content type refers to, taken from its list or from the site columns.</summary>
        public SPFieldCollection Fields
        {
            get
            {
                if (List != null)
                {
                    var listFields = List.Fields;
                    return new SPFieldCollection(List, FieldRefs.Select(f => listFields.Get(f) ?? List.Web.AvailableFields.Get(f)).Where(f => f != null).ToList(), null);
                }
                var available = Web.AvailableFields;
                return new SPFieldCollection(Web, FieldRefs.Select(f => available.Get(f)).Where(f => f != null).ToList(), null);
            }
        }

        public string Group
        {
            get => group;
            set => group = value;
        }

        public string DisplayFormTemplateName { set => Forms["DisplayFormTemplateName"] = value; }

        public string EditFormTemplateName { set => Forms["EditFormTemplateName"] = value; }

        public string NewFormTemplateName { set => Forms["NewFormTemplateName"] = value; }

        /// <summary>Saves the content type; with updateChildren its form templates go to the content types made from it.</summary>
        public void Update(bool updateChildren, bool throwOnSealedOrReadOnly)
        {
            BuiltIn = false;
            if (updateChildren && List == null && Web != null)
            {
                foreach (var web in Web.SiteImpl.Impl.Webs(Web))
                {
                    foreach (var child in web.ContentTypeList.Concat(web.ListList.SelectMany(l => l.ContentTypeList)).Where(c => c != this && c.Id.IsChildOf(id)))
                    {
                        foreach (var f in Forms) child.Forms[f.Key] = f.Value;
                    }
                }
            }
            FarmFile.Commit();
        }

        /// <summary>The web whose content types hold this one (set before it is added).</summary>
        internal SPWeb ParentWeb
        {
            get => Web;
            set => Web = value;
        }

        /// <summary>Reads a &lt;ContentType ID= Name= Group= Description=&gt; definition with its &lt;FieldRefs&gt;.</summary>
        internal void LoadContentTypeFromXml(XmlReader reader)
        {
            var e = XElement.Load(reader);
            id = new SPContentTypeId(FarmFile.Attr(e, "ID"));
            name = FarmFile.Attr(e, "Name") ?? FarmFile.Attr(e, "ContentTypeName");
            group = FarmFile.Attr(e, "Group");
            description = FarmFile.Attr(e, "Description");
            var refs = e.Element("FieldRefs");
            if (refs != null) FieldRefs.AddRange(refs.Elements("FieldRef").Select(f => FarmFile.Id(f, "ID")));
        }

        /// <summary>Where the content type is defined: the server-relative URL of its web.</summary>
        internal void SetScope(string scopeUrl)
        {
            scope = scopeUrl;
        }

        /// <summary>The copy a list gets of a site content type, its id made from the parent's and the list's.</summary>
        internal SPContentType ChildFor(SPList list)
        {
            var child = new SPContentType
            {
                id = new SPContentTypeId(id + "00" + list.ID.ToString("N").ToUpperInvariant()),
                name = name,
                group = group,
                description = description,
                ParentId = id,
                List = list,
                Web = list.Web
            };
            child.FieldRefs.AddRange(FieldRefs);
            foreach (var f in Forms) child.Forms[f.Key] = f.Value;
            return child;
        }

        /// <summary>The content types every root web has.</summary>
        internal static void AddBuiltIns(SPWeb root)
        {
            foreach (var d in new[] { "0x01:Item", "0x0101:Document", "0x0120:Folder" })
            {
                var ct = new SPContentType { id = new SPContentTypeId(d.Split(':')[0]), name = d.Split(':')[1], group = "_Hidden", Web = root, BuiltIn = true };
                ct.FieldRefs.Add(SPBuiltInFieldId.Title);
                if (ct.id.ToString() != "0x01") ct.ParentId = new SPContentTypeId("0x01");
                root.ContentTypeList.Add(ct);
            }
        }

        internal static SPContentType Read(XElement e, SPWeb web, SPList list)
        {
            var ct = new SPContentType { Web = web, List = list };
            using (var reader = e.CreateReader()) ct.LoadContentTypeFromXml(reader);
            var parent = FarmFile.Attr(e, "ParentId");
            if (parent != null) ct.ParentId = new SPContentTypeId(parent);
            else
            {
                var available = web.AvailableContentTypes.Cast<SPContentType>()
                    .Where(c => ct.id.IsChildOf(c.Id) && c.Id.ToString().Length < ct.id.ToString().Length).OrderByDescending(c => c.Id.ToString().Length).FirstOrDefault();
                if (available != null) ct.ParentId = available.Id;
            }
            foreach (var a in e.Attributes().Where(a => a.Name.LocalName.EndsWith("FormTemplateName"))) ct.Forms[a.Name.LocalName] = a.Value;
            return ct;
        }

        internal XElement Write()
        {
            var e = new XElement("ContentType", new XAttribute("ID", id.ToString()), new XAttribute("Name", name ?? string.Empty));
            FarmFile.Set(e, "Group", group);
            FarmFile.Set(e, "Description", description);
            if (!string.IsNullOrEmpty(ParentId.ToString())) e.SetAttributeValue("ParentId", ParentId.ToString());
            foreach (var f in Forms) FarmFile.Set(e, f.Key, f.Value);
            e.Add(new XElement("FieldRefs", FieldRefs.Select(f => new XElement("FieldRef", new XAttribute("ID", f.ToString("B"))))));
            return e;
        }
    }

    /// <summary>The content types of a web (with those of the webs above for AvailableContentTypes) or of a list.</summary>
    public class SPContentTypeCollection : IEnumerable
    {
        internal readonly SPWeb Web;
        internal readonly SPList List;
        private readonly List<SPContentType> own;
        private readonly SPContentTypeCollection more;

        internal SPContentTypeCollection(SPWeb web, SPList list, List<SPContentType> own, SPContentTypeCollection more)
        {
            Web = web;
            List = list;
            this.own = own;
            this.more = more;
        }

        private IEnumerable<SPContentType> All => more == null ? own.ToArray() : own.ToArray().Concat(more.All);

        /// <summary>What a new content type of this collection may derive from.</summary>
        internal IEnumerable<SPContentType> Available => All.Concat(Web == null ? Enumerable.Empty<SPContentType>() : Web.AvailableContentTypes.All);

        /// <summary>The content type of that name; null when there is none.</summary>
        public SPContentType this[string name] => All.FirstOrDefault(c => c.Name == name);

        public int Count => All.Count();

        /// <summary>Adds a content type; a list gets its own copy of a site content type.</summary>
        public SPContentType Add(SPContentType contentType)
        {
            if (contentType == null) throw new ArgumentNullException(nameof(contentType));
            SPContentType added = contentType;
            if (List != null && contentType.List != List)
            {
                added = contentType.ChildFor(List);
            }
            else
            {
                added.Web = Web;
                added.List = List;
                if (string.IsNullOrEmpty(added.ParentId.ToString()))
                {
                    var parent = Available.Where(c => added.Id.IsChildOf(c.Id) && c.Id.ToString().Length < added.Id.ToString().Length)
                        .OrderByDescending(c => c.Id.ToString().Length).FirstOrDefault();
                    if (parent != null) added.ParentId = parent.Id;
                }
            }
            if (own.Any(c => c.Id.Equals(added.Id) || c.Name == added.Name))
            {
                throw new InvalidOperationException("A content type with the name \"" + added.Name + "\" already exists.");
            }
            lock (FarmFile.Sync) own.Add(added);
            FarmFile.Commit();
            return added;
        }

        /// <summary>Deletes the content type; throws while items of the list use it.</summary>
        public void Delete(SPContentTypeId id)
        {
            var ct = own.FirstOrDefault(c => c.Id.Equals(id));
            if (ct == null) throw new ArgumentException("Content type " + id + " does not exist.");
            if (List != null && List.ItemList.Any(i => id.Equals(i["ContentTypeId"])))
            {
                throw new InvalidOperationException("The content type is in use.");
            }
            lock (FarmFile.Sync) own.Remove(ct);
            FarmFile.Commit();
        }

        public IEnumerator GetEnumerator() => All.ToArray().GetEnumerator();
    }
}

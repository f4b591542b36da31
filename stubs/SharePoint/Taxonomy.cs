// Stands in for SharePoint Server managed metadata (Microsoft.SharePoint.Taxonomy): the farm's term
// stores with their groups, term sets, terms and labels (kept when CommitAll is called), taxonomy
// fields and their values, and the site's list of terms in use (their WSS ids).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Taxonomy
{
    public enum StringMatchOption
    {
        StartsWith = 0,
        ExactMatch = 1
    }

    public abstract class TaxonomyItem
    {
        internal Guid ItemId = Guid.NewGuid();
        internal string ItemName;

        internal TaxonomyItem() { }

        public Guid Id => ItemId;

        public virtual string Name => ItemName;

        /// <summary>A name as the term store keeps it: trimmed, inner spaces single, '&amp;' and '"' as their full-width forms.</summary>
        public static string NormalizeName(string name)
        {
            if (name == null) return null;
            return Regex.Replace(name.Trim(), @"\s+", " ").Replace('&', '\uFF06').Replace('"', '\uFF02');
        }

        internal static string ValidName(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(new[] { ';', '<', '>', '|', '\t' }) >= 0)
            {
                throw new ArgumentException("There are invalid characters in the name \"" + name + "\".");
            }
            return NormalizeName(name);
        }
    }

    public class TaxonomySession
    {
        private readonly SPFarm farm;

        public TaxonomySession(SPSite site) { farm = SPFarm.Local; }

        public TermStoreCollection TermStores => new TermStoreCollection(farm.TermStoreList.ToArray());
    }

    public class TermStoreCollection : IEnumerable<TermStore>
    {
        private readonly TermStore[] stores;

        internal TermStoreCollection(TermStore[] stores) { this.stores = stores; }

        /// <summary>The term store with that id; null when there is none.</summary>
        public TermStore this[Guid id] => stores.FirstOrDefault(s => s.Id == id);

        public IEnumerator<TermStore> GetEnumerator() => ((IEnumerable<TermStore>)stores).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class TermStore : TaxonomyItem
    {
        internal readonly List<Group> GroupList = new List<Group>();

        internal TermStore() { }

        public GroupCollection Groups => new GroupCollection(GroupList.ToArray());

        /// <summary>The term set with that id in any group; null when there is none.</summary>
        public TermSet GetTermSet(Guid termSetId) => GroupList.SelectMany(g => g.Sets).FirstOrDefault(s => s.Id == termSetId);

        internal Term FindTerm(Guid termId) => GroupList.SelectMany(g => g.Sets).SelectMany(s => s.AllTerms()).FirstOrDefault(t => t.Id == termId);

        public Group CreateGroup(string name)
        {
            name = ValidName(name);
            if (GroupList.Any(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("A group named \"" + name + "\" already exists.");
            }
            var group = new Group(this) { ItemName = name };
            lock (FarmFile.Sync) GroupList.Add(group);
            return group;
        }

        /// <summary>Keeps the changes made to the term store (writes the farm file).</summary>
        public void CommitAll() => FarmFile.Commit();

        internal static TermStore Read(XElement e)
        {
            var store = new TermStore { ItemId = FarmFile.Id(e), ItemName = FarmFile.Attr(e, "Name") };
            foreach (var g in e.Elements("Group"))
            {
                var group = new Group(store) { ItemId = FarmFile.Id(g), ItemName = FarmFile.Attr(g, "Name") };
                store.GroupList.Add(group);
                foreach (var s in g.Elements("TermSet"))
                {
                    var set = new TermSet(group) { ItemId = FarmFile.Id(s), ItemName = FarmFile.Attr(s, "Name"), DescriptionText = FarmFile.Attr(s, "Description") };
                    group.Sets.Add(set);
                    foreach (var t in s.Elements("Term")) set.Children.Add(Term.Read(t, set, null));
                }
            }
            return store;
        }

        internal XElement Write()
        {
            return new XElement("TermStore", new XAttribute("Name", Name ?? string.Empty), new XAttribute("Id", Id),
                GroupList.Select(g => new XElement("Group", new XAttribute("Name", g.Name), new XAttribute("Id", g.Id),
                    g.Sets.Select(s =>
                    {
                        var x = new XElement("TermSet", new XAttribute("Name", s.Name), new XAttribute("Id", s.Id));
                        FarmFile.Set(x, "Description", s.DescriptionText);
                        x.Add(s.Children.Select(t => t.Write()));
                        return x;
                    }))));
        }
    }

    public class GroupCollection : IEnumerable<Group>
    {
        private readonly Group[] groups;

        internal GroupCollection(Group[] groups) { this.groups = groups; }

        public Group this[string name] => groups.FirstOrDefault(g => g.Name == name) ?? throw new ArgumentOutOfRangeException(nameof(name), "There is no group named " + name + ".");

        public IEnumerator<Group> GetEnumerator() => ((IEnumerable<Group>)groups).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Group : TaxonomyItem
    {
        internal readonly TermStore Store;
        internal readonly List<TermSet> Sets = new List<TermSet>();

        internal Group(TermStore store) { Store = store; }

        public TermSetCollection TermSets => new TermSetCollection(Sets.ToArray());

        public TermSet CreateTermSet(string name)
        {
            name = ValidName(name);
            if (Sets.Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("A term set named \"" + name + "\" already exists in group " + Name + ".");
            }
            var set = new TermSet(this) { ItemName = name };
            lock (FarmFile.Sync) Sets.Add(set);
            return set;
        }
    }

    public class TermSetCollection : IEnumerable<TermSet>
    {
        private readonly TermSet[] sets;

        internal TermSetCollection(TermSet[] sets) { this.sets = sets; }

        public TermSet this[Guid id] => sets.FirstOrDefault(s => s.Id == id) ?? throw new ArgumentOutOfRangeException(nameof(id), "There is no term set " + id + ".");

        public IEnumerator<TermSet> GetEnumerator() => ((IEnumerable<TermSet>)sets).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class TermSet : TaxonomyItem
    {
        private readonly Group group;
        internal readonly List<Term> Children = new List<Term>();
        internal string DescriptionText;

        internal TermSet(Group group) { this.group = group; }

        public string Description => DescriptionText ?? string.Empty;

        public Group Group => group;

        public TermStore TermStore => group.Store;

        public TermCollection Terms => new TermCollection(Children.ToArray());

        internal IEnumerable<Term> AllTerms() => Children.SelectMany(t => new[] { t }.Concat(t.Descendants()));

        public TermCollection GetAllTerms() => new TermCollection(AllTerms().ToArray());

        /// <summary>The terms of the set with a label equal to that one (only those available for tagging when asked).</summary>
        public TermCollection GetTerms(string termLabel, bool trimUnavailable)
        {
            string label = NormalizeName(termLabel);
            return new TermCollection(AllTerms().Where(t => t.LabelList.Any(l => string.Equals(l.Value, label, StringComparison.OrdinalIgnoreCase))
                && (!trimUnavailable || t.IsAvailableForTagging)).ToArray());
        }

        public Term GetTerm(Guid termId) => AllTerms().FirstOrDefault(t => t.Id == termId);

        public Term CreateTerm(string name, int lcid) => CreateTerm(name, lcid, Guid.NewGuid());

        public Term CreateTerm(string name, int lcid, Guid newTermId) => Term.Create(this, null, Children, name, lcid, newTermId);
    }

    public class TermCollection : IEnumerable<Term>
    {
        private readonly Term[] terms;

        internal TermCollection(Term[] terms) { this.terms = terms; }

        public int Count => terms.Length;

        public IEnumerator<Term> GetEnumerator() => ((IEnumerable<Term>)terms).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Term : TaxonomyItem
    {
        private readonly TermSet set;
        private readonly Term parent;
        internal readonly List<Term> Children = new List<Term>();
        internal readonly List<Label> LabelList = new List<Label>();
        private string description;
        private bool available = true;
        private bool deprecated;
        private string customSortOrder;

        private Term(TermSet set, Term parent)
        {
            this.set = set;
            this.parent = parent;
        }

        /// <summary>The term's default label.</summary>
        public override string Name => LabelList.Count == 0 ? ItemName : LabelList[0].Value;

        public LabelCollection Labels => new LabelCollection(LabelList.ToArray());

        public TermCollection Terms => new TermCollection(Children.ToArray());

        public TermSet TermSet => set;

        /// <summary>The term above this one; null for a term at the top of its set.</summary>
        public Term Parent => parent;

        public TermStore TermStore => set.TermStore;

        public bool IsDeprecated => deprecated;

        public bool IsAvailableForTagging
        {
            get => available;
            set => available = value;
        }

        public string CustomSortOrder => customSortOrder;

        public string GetDescription() => description ?? string.Empty;

        internal IEnumerable<Term> Descendants() => Children.SelectMany(t => new[] { t }.Concat(t.Descendants()));

        /// <summary>The terms below this one with a label equal to (or starting with) that one.</summary>
        public TermCollection GetTerms(string termLabel, int lcid, bool defaultLabelOnly, StringMatchOption stringMatchOption, int resultCollectionSize, bool trimUnavailable)
        {
            string label = NormalizeName(termLabel);
            Func<string, bool> match = v => stringMatchOption == StringMatchOption.ExactMatch
                ? string.Equals(v, label, StringComparison.OrdinalIgnoreCase)
                : v.StartsWith(label, StringComparison.OrdinalIgnoreCase);
            return new TermCollection(Descendants().Where(t => (defaultLabelOnly ? t.LabelList.Take(1) : t.LabelList).Any(l => match(l.Value))
                && (!trimUnavailable || t.IsAvailableForTagging)).Take(resultCollectionSize).ToArray());
        }

        public Term CreateTerm(string name, int lcid) => CreateTerm(name, lcid, Guid.NewGuid());

        public Term CreateTerm(string name, int lcid, Guid newTermId) => Create(set, this, Children, name, lcid, newTermId);

        internal static Term Create(TermSet set, Term parent, List<Term> siblings, string name, int lcid, Guid id)
        {
            name = ValidName(name);
            if (siblings.Any(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("There is already a term with the same default label \"" + name + "\" and parent term.");
            }
            if (set.TermStore.FindTerm(id) != null) throw new InvalidOperationException("A term with id " + id + " already exists.");
            var term = new Term(set, parent) { ItemId = id, ItemName = name };
            term.LabelList.Add(new Label(name, lcid, true));
            lock (FarmFile.Sync) siblings.Add(term);
            return term;
        }

        public Label CreateLabel(string labelName, int lcid, bool isDefault)
        {
            var label = new Label(ValidName(labelName), lcid, isDefault);
            if (isDefault)
            {
                LabelList.RemoveAll(l => l.Language == lcid && l.IsDefault && l.Value == label.Value);
                LabelList.Insert(0, label);
            }
            else
            {
                LabelList.Add(label);
            }
            return label;
        }

        public void Delete()
        {
            lock (FarmFile.Sync)
            {
                if (parent == null) set.Children.Remove(this);
                else parent.Children.Remove(this);
            }
        }

        internal static Term Read(XElement e, TermSet set, Term parent)
        {
            var term = new Term(set, parent)
            {
                ItemId = FarmFile.Id(e),
                ItemName = FarmFile.Attr(e, "Name"),
                description = FarmFile.Attr(e, "Description"),
                available = FarmFile.Bool(e, "IsAvailableForTagging", true),
                deprecated = FarmFile.Bool(e, "IsDeprecated"),
                customSortOrder = FarmFile.Attr(e, "CustomSortOrder")
            };
            term.LabelList.Add(new Label(term.ItemName, FarmFile.Int(e, "Language", 1033), true));
            foreach (var l in e.Elements("Label")) term.LabelList.Add(new Label(FarmFile.Attr(l, "Value"), FarmFile.Int(l, "Language", 1033), FarmFile.Bool(l, "IsDefault")));
            foreach (var t in e.Elements("Term")) term.Children.Add(Read(t, set, term));
            return term;
        }

        internal XElement Write()
        {
            var e = new XElement("Term", new XAttribute("Name", Name), new XAttribute("Id", Id));
            if (LabelList.Count > 0 && LabelList[0].Language != 1033) e.SetAttributeValue("Language", LabelList[0].Language);
            FarmFile.Set(e, "Description", description);
            if (!available) e.SetAttributeValue("IsAvailableForTagging", "false");
            FarmFile.Set(e, "IsDeprecated", deprecated);
            FarmFile.Set(e, "CustomSortOrder", customSortOrder);
            foreach (var l in LabelList.Skip(1))
            {
                var x = new XElement("Label", new XAttribute("Value", l.Value));
                if (l.Language != 1033) x.SetAttributeValue("Language", l.Language);
                FarmFile.Set(x, "IsDefault", l.IsDefault);
                e.Add(x);
            }
            e.Add(Children.Select(t => t.Write()));
            return e;
        }
    }

    public class LabelCollection
    {
        private readonly Label[] labels;

        internal LabelCollection(Label[] labels) { this.labels = labels; }

        public int Count => labels.Length;

        public Label this[int index] => labels[index];
    }

    public class Label
    {
        private readonly string value;
        internal readonly int Language;
        internal readonly bool IsDefault;

        internal Label(string value, int language, bool isDefault)
        {
            this.value = value;
            Language = language;
            IsDefault = isDefault;
        }

        public string Value => value;
    }

    /// <summary>A managed metadata field: its term store (SspId) and term set, and the hidden note field (TextField) holding its values as text.</summary>
    public class TaxonomyField : SPFieldLookup
    {
        public const char TaxonomyGuidLabelDelimiter = '|';

        internal TaxonomyField(XElement schema) : base(schema) { }

        private Guid GuidAttr(string name) => string.IsNullOrEmpty(Attr(name)) ? Guid.Empty : new Guid(Attr(name));

        public Guid SspId
        {
            get => GuidAttr("SspId");
            set => SetAttr("SspId", value.ToString());
        }

        public Guid TermStoreId => SspId;

        public Guid TermSetId
        {
            get => GuidAttr("TermSetId");
            set => SetAttr("TermSetId", value.ToString());
        }

        public bool AllowMultipleValues
        {
            get => TypeAsString == "TaxonomyFieldTypeMulti";
            set
            {
                SetAttr("Type", value ? "TaxonomyFieldTypeMulti" : "TaxonomyFieldType");
                SetAttr("Mult", value ? "TRUE" : null);
            }
        }

        public bool IsKeyword => FarmFile.Bool(Schema, "IsKeyword");

        public Guid TextField => GuidAttr("TextField");

        private SPSite Site => (OwnerList != null ? OwnerList.Web : OwnerWeb ?? Collection?.Web)?.SiteImpl;

        /// <summary>The field's value as items store it: "wssId;#label|termId", several joined by ";#".</summary>
        public string GetValidatedString(object value)
        {
            var values = value is TaxonomyFieldValueCollection c ? c.ToList() : value is TaxonomyFieldValue v ? new List<TaxonomyFieldValue> { v } : new List<TaxonomyFieldValue>();
            var site = Site;
            return string.Join(";#", values.Where(x => x.TermGuid != Guid.Empty)
                .Select(x => (site == null ? -1 : site.WssId(x.TermGuid, true)) + ";#" + x.ToString()));
        }

        public void SetFieldValue(SPListItem item, TaxonomyFieldValueCollection value) => SetValue(item, value);

        public void SetFieldValue(SPListItem item, TaxonomyFieldValue value) => SetValue(item, value);

        private void SetValue(SPListItem item, object value)
        {
            item.Values[InternalName] = GetValidatedString(value);
            var note = item.List.FieldList.FirstOrDefault(f => f.Id == TextField);
            if (note != null)
            {
                var values = value is TaxonomyFieldValueCollection c ? c.ToList() : new List<TaxonomyFieldValue> { (TaxonomyFieldValue)value };
                item.Values[note.InternalName] = string.Join(";", values.Where(x => x.TermGuid != Guid.Empty).Select(x => x.ToString()));
            }
        }

        /// <summary>The term ids the site has given to the term (and the terms below it), at most limit of them.</summary>
        public static int[] GetWssIdsOfTerm(SPSite site, Guid termStoreId, Guid termSetId, Guid termId, bool includeDescendants, int limit)
        {
            var ids = new List<Guid> { termId };
            if (includeDescendants)
            {
                var term = SPFarm.Local.TermStoreList.Where(s => s.Id == termStoreId).Select(s => s.FindTerm(termId)).FirstOrDefault(t => t != null);
                if (term != null) ids.AddRange(term.Descendants().Select(t => t.Id));
            }
            return ids.Select(id => site.WssId(id, false)).Where(w => w > 0).Take(limit <= 0 ? int.MaxValue : limit).ToArray();
        }

        /// <summary>The site's id for the term, given to it when it has none yet.</summary>
        private static int AddTaxonomyGuidToWss(SPSite site, Term term, bool isKeywordField)
        {
            int id = site.WssId(term.Id, true);
            FarmFile.Commit();
            return id;
        }

        /// <summary>The site's id for the term, given to it when it has none yet (as AddTaxonomyGuidToWss).</summary>
        private static int AddTerm(SPSite site, Term term, bool useDottedNumberIdInLabel) => AddTaxonomyGuidToWss(site, term, false);

        /// <summary>The site's id for the term; 0 when the site has given it none.</summary>
        private static int GetLabelEmbedded(SPSite site, Term term, bool flag) => Math.Max(site.WssId(term.Id, false), 0);

        internal override object FromStored(object stored, SPListItem item)
        {
            var text = stored as string;
            if (text == null) return stored;
            var values = new TaxonomyFieldValueCollection(this);
            var parts = text.Contains(";#") ? text.Split(new[] { ";#" }, StringSplitOptions.None).Where((p, i) => i % 2 == 1) : text.Split(';');
            foreach (var pair in parts.Where(p => p.Contains("|")))
            {
                var value = new TaxonomyFieldValue(this);
                value.PopulateFromLabelGuidPair(pair);
                values.Add(value);
            }
            return AllowMultipleValues ? (object)values : values.FirstOrDefault();
        }

        /// <summary>Gives the terms of the item's value that have no id on the site yet ("-1;#label|termId") their id, as SharePoint does when the item is saved.</summary>
        internal void ResolveWssIds(SPListItem item)
        {
            if (!item.Values.TryGetValue(InternalName, out object stored) || !(stored is string text)) return;
            var parts = text.Split(new[] { ";#" }, StringSplitOptions.None);
            for (int i = 0; i + 1 < parts.Length; i += 2)
            {
                int cut = parts[i + 1].LastIndexOf(TaxonomyGuidLabelDelimiter);
                if (parts[i] == "-1" && cut >= 0) parts[i] = item.List.Web.SiteImpl.WssId(new Guid(parts[i + 1].Substring(cut + 1)), true).ToString();
            }
            item.Values[InternalName] = string.Join(";#", parts);
        }

        /// <summary>Adds the hidden note field that holds the values as text, when the collection lacks it.</summary>
        internal void EnsureTextField(SPFieldCollection fields, TaxonomyField source)
        {
            if (TextField != Guid.Empty && fields.Contains(TextField)) return;
            if (TextField == Guid.Empty) SetAttr("TextField", Guid.NewGuid().ToString("B"));
            fields.AddFieldAsXml(new XElement("Field", new XAttribute("ID", TextField.ToString("B")), new XAttribute("Type", "Note"),
                new XAttribute("Name", InternalName + "_0"), new XAttribute("StaticName", InternalName + "_0"),
                new XAttribute("DisplayName", Title + "_0"), new XAttribute("Hidden", "TRUE")).ToString());
        }
    }

    public class TaxonomyFieldValue
    {
        private string label = string.Empty;
        internal Guid TermGuid;

        public TaxonomyFieldValue(SPField field) { }

        /// <summary>Reads "label|termId".</summary>
        public void PopulateFromLabelGuidPair(string text)
        {
            int cut = text.LastIndexOf(TaxonomyField.TaxonomyGuidLabelDelimiter);
            label = cut < 0 ? text : text.Substring(0, cut);
            TermGuid = cut < 0 ? Guid.Empty : new Guid(text.Substring(cut + 1));
        }

        public string Label => label;

        public override bool Equals(object obj) => obj is TaxonomyFieldValue other && other.TermGuid == TermGuid;

        public override int GetHashCode() => TermGuid.GetHashCode();

        public override string ToString() => TermGuid == Guid.Empty ? string.Empty : label + TaxonomyField.TaxonomyGuidLabelDelimiter + TermGuid;
    }

    public class TaxonomyFieldValueCollection : List<TaxonomyFieldValue>
    {
        public TaxonomyFieldValueCollection(SPField field) { }

        public override string ToString() => string.Join(";", this.Select(v => v.ToString()));
    }
}

// Stands in for SharePoint Server search (Microsoft.Office.Server.Search): a keyword query run
// straight against the items of the site collection (free words are looked for in an item's text:
// its field values and the text of its file; "Property:value" restricts Title, Path or a managed
// property named in the farm file; AND, OR), and the search schema's managed properties.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Microsoft.Office.Server.Search.Query
{
    [Flags]
    public enum ResultType
    {
        None = 0,
        RelevantResults = 1,
        InternalResults = 2
    }

    public class KeywordQuery : IDisposable
    {
        private readonly SPSite site;

        public KeywordQuery(SPSite site) { this.site = site; }

        public ResultType ResultTypes { get; set; }

        public bool EnableStemming { get; set; }

        public bool TrimDuplicates { get; set; }

        public int RowLimit { get; set; }

        public string QueryText { get; set; }

        /// <summary>Finds the items of the site collection that match QueryText.</summary>
        public ResultTableCollection Execute()
        {
            var tokens = Regex.Matches(QueryText ?? string.Empty, @"(\w[\w\-]*:)?(""[^""]*""|\S+)").Cast<Match>().Select(m => m.Value).ToList();
            var alternatives = new List<List<string>> { new List<string>() };
            foreach (var token in tokens)
            {
                if (token == "OR") alternatives.Add(new List<string>());
                else if (token != "AND") alternatives.Last().Add(token);
            }
            var items = site.Impl.Webs(site.RootWeb).SelectMany(w => w.ListList).SelectMany(l => l.ItemList).ToArray();
            var hits = items.Where(i => alternatives.Any(a => a.Count > 0 && a.All(t => Matches(i, t)))).ToArray();
            if (TrimDuplicates)
            {
                hits = hits.GroupBy(i => Path(i), StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToArray();
            }
            return new ResultTableCollection(new ResultTable(hits.Length));
        }

        private static string Path(SPListItem item) => Convert.ToString(item["EncodedAbsUrl"]);

        private static bool Matches(SPListItem item, string token)
        {
            int colon = token.IndexOf(':');
            if (colon > 0 && !token.StartsWith("\""))
            {
                string property = token.Substring(0, colon);
                string value = token.Substring(colon + 1).Trim('"');
                if (property.Equals("Path", StringComparison.OrdinalIgnoreCase))
                {
                    return Uri.UnescapeDataString(Path(item)).StartsWith(Uri.UnescapeDataString(value), StringComparison.OrdinalIgnoreCase);
                }
                string text = property.Equals("Title", StringComparison.OrdinalIgnoreCase) ? item.Title : Convert.ToString(SafeValue(item, property));
                return text != null && text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            return Text(item).IndexOf(token.Trim('"'), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static object SafeValue(SPListItem item, string name)
        {
            try { return item[name]; }
            catch (ArgumentException) { return null; }
        }

        /// <summary>An item's text: its field values and, for a file, its content when it is text.</summary>
        private static string Text(SPListItem item)
        {
            var sb = new StringBuilder();
            sb.Append(item.Title).Append(' ');
            foreach (var v in item.Values.Values) sb.Append(Convert.ToString(v)).Append(' ');
            if (item.File != null)
            {
                try { sb.Append(new UTF8Encoding(false, true).GetString(item.File.Bytes)); }
                catch (ArgumentException) { }
            }
            return sb.ToString();
        }

        public void Dispose()
        {
        }
    }

    public class ResultTableCollection
    {
        private readonly ResultTable table;

        internal ResultTableCollection(ResultTable table) { this.table = table; }

        /// <summary>The results of that type (every type here holds the matching items).</summary>
        public ResultTable Filter(ResultType resultType) => table;
    }

    public class ResultTable
    {
        private readonly int totalRows;

        internal ResultTable(int totalRows) { this.totalRows = totalRows; }

        /// <summary>How many items matched, whatever the row limit.</summary>
        public int TotalRows => totalRows;
    }
}

namespace Microsoft.Office.Server.Search.Administration
{
    public enum ManagedDataType
    {
        Text = 1,
        Integer = 2,
        Decimal = 3,
        DateTime = 4,
        YesNo = 5,
        Binary = 6
    }

    public class SearchContext
    {
        private SearchContext() { }

        public static SearchContext GetContext(SPSite site) => new SearchContext();
    }

    public class Schema
    {
        public Schema(SearchContext context) { }

        /// <summary>Title and Path, which every query can restrict, and the managed properties the farm file names.</summary>
        public ManagedPropertyCollection AllManagedProperties => new ManagedPropertyCollection(
            new[] { new ManagedProperty("Title", 1, ManagedDataType.Text), new ManagedProperty("Path", 2, ManagedDataType.Text) }.Concat(SPFarm.Local.ManagedProperties).ToArray());
    }

    public class ManagedPropertyCollection : IEnumerable
    {
        private readonly ManagedProperty[] properties;

        internal ManagedPropertyCollection(ManagedProperty[] properties) { this.properties = properties; }

        public IEnumerator GetEnumerator() => properties.GetEnumerator();
    }

    public class ManagedProperty
    {
        private readonly string name;
        private readonly int pid;
        private readonly ManagedDataType type;

        internal ManagedProperty(string name, int pid, ManagedDataType type)
        {
            this.name = name;
            this.pid = pid;
            this.type = type;
        }

        public string Name => name;

        public int PID => pid;

        public ManagedDataType ManagedType => type;

        internal static ManagedProperty Read(XElement e) => new ManagedProperty(FarmFile.Attr(e, "Name"), FarmFile.Int(e, "PID"),
            (ManagedDataType)Enum.Parse(typeof(ManagedDataType), FarmFile.Attr(e, "Type", "Text")));

        internal XElement Write() => new XElement("ManagedProperty", new XAttribute("Name", name), new XAttribute("PID", pid), new XAttribute("Type", type.ToString()));
    }
}

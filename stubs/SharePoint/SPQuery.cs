// Stands in for SharePoint (Microsoft.SharePoint.SPQuery): a CAML query, and the small CAML
// evaluator behind SPList.GetItems (Where with Eq, Neq, Gt, Geq, Lt, Leq, Contains, BeginsWith,
// IsNull, IsNotNull, And, Or; OrderBy; RowLimit with paging through ListItemCollectionPosition).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPQuery
    {
        private string query;
        private string viewFields;
        private uint rowLimit;
        private SPListItemCollectionPosition position;

        public SPQuery() { }

        public string Query
        {
            get => query;
            set => query = value;
        }

        /// <summary>The fields to bring back; every field comes back here, so it only is kept.</summary>
        public string ViewFields
        {
            get => viewFields;
            set => viewFields = value;
        }

        /// <summary>The page size; 0 brings every item at once.</summary>
        public uint RowLimit
        {
            get => rowLimit;
            set => rowLimit = value;
        }

        public SPListItemCollectionPosition ListItemCollectionPosition
        {
            get => position;
            set => position = value;
        }
    }

    internal static class Caml
    {
        /// <summary>The items (and folders) of all the list's folders that the query selects, ordered, one page of them.</summary>
        internal static SPListItemCollection Run(SPList list, SPQuery query)
        {
            XElement where = null, orderBy = null;
            if (!string.IsNullOrWhiteSpace(query.Query))
            {
                var root = XElement.Parse("<Query>" + query.Query + "</Query>");
                where = root.DescendantsAndSelf("Where").FirstOrDefault();
                orderBy = root.DescendantsAndSelf("OrderBy").FirstOrDefault();
            }
            IEnumerable<SPListItem> items = list.ItemList.ToArray();
            if (where != null && where.Elements().Any())
            {
                var condition = where.Elements().First();
                items = items.Where(i => Test(i, condition));
            }
            IOrderedEnumerable<SPListItem> ordered = null;
            foreach (var field in orderBy == null ? Enumerable.Empty<XElement>() : orderBy.Elements("FieldRef"))
            {
                string name = FarmFile.Attr(field, "Name");
                bool descending = string.Equals(FarmFile.Attr(field, "Ascending"), "FALSE", StringComparison.OrdinalIgnoreCase);
                Func<SPListItem, object> key = i => SortKey(Value(i, name));
                ordered = ordered == null
                    ? (descending ? items.OrderByDescending(key, Comparer.Instance) : items.OrderBy(key, Comparer.Instance))
                    : (descending ? ordered.ThenByDescending(key, Comparer.Instance) : ordered.ThenBy(key, Comparer.Instance));
            }
            var all = (ordered ?? items.OrderBy(i => i.ItemId)).ToArray();
            int start = query.ListItemCollectionPosition == null ? 0 : query.ListItemCollectionPosition.Start;
            int count = query.RowLimit == 0 ? all.Length - start : (int)Math.Min(query.RowLimit, (uint)Math.Max(all.Length - start, 0));
            var page = all.Skip(start).Take(Math.Max(count, 0)).ToArray();
            var next = start + page.Length < all.Length ? new SPListItemCollectionPosition(start + page.Length) : null;
            return new SPListItemCollection(list, page, next);
        }

        private static object Value(SPListItem item, string name)
        {
            try { return item[name]; }
            catch (ArgumentException) { return null; }
        }

        private static bool Test(SPListItem item, XElement e)
        {
            string op = e.Name.LocalName;
            if (op == "And") return e.Elements().All(c => Test(item, c));
            if (op == "Or") return e.Elements().Any(c => Test(item, c));
            var fieldRef = e.Element("FieldRef");
            string name = FarmFile.Attr(fieldRef, "Name");
            if (name == null && FarmFile.Attr(fieldRef, "ID") != null)
            {
                var field = item.List.FieldList.FirstOrDefault(f => f.Id == new Guid(FarmFile.Attr(fieldRef, "ID")));
                name = field == null ? SPBuiltInFieldId.NameOf(new Guid(FarmFile.Attr(fieldRef, "ID"))) : field.InternalName;
            }
            object actual = Value(item, name);
            string text = TextOf(actual, e.Element("Value"), FarmFile.Bool(fieldRef, "LookupId") || string.Equals(FarmFile.Attr(fieldRef, "LookupId"), "TRUE", StringComparison.OrdinalIgnoreCase));
            if (op == "IsNull") return string.IsNullOrEmpty(text);
            if (op == "IsNotNull") return !string.IsNullOrEmpty(text);
            var valueElement = e.Element("Value");
            string expected = valueElement == null ? string.Empty : valueElement.Value;
            string type = valueElement == null ? "Text" : FarmFile.Attr(valueElement, "Type", "Text");
            switch (op)
            {
                case "Contains": return text != null && text.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
                case "BeginsWith": return text != null && text.StartsWith(expected, StringComparison.OrdinalIgnoreCase);
                case "Eq": return text != null && Compare(text, expected, type) == 0;
                case "Neq": return text == null || Compare(text, expected, type) != 0;
                case "Gt": return text != null && Compare(text, expected, type) > 0;
                case "Geq": return text != null && Compare(text, expected, type) >= 0;
                case "Lt": return text != null && Compare(text, expected, type) < 0;
                case "Leq": return text != null && Compare(text, expected, type) <= 0;
                default: throw new NotSupportedException("CAML operator " + op + " is not known to the SharePoint stand-in.");
            }
        }

        /// <summary>The text form of an item value as CAML compares it (a URL's address, a lookup's text or id).</summary>
        private static string TextOf(object value, XElement valueElement, bool lookupId)
        {
            if (value == null) return null;
            string type = valueElement == null ? "Text" : FarmFile.Attr(valueElement, "Type", "Text");
            if (value is DateTime d) return d.ToString("s", CultureInfo.InvariantCulture);
            if (value is bool b) return b ? "1" : "0";
            string text = SPListItem.Text(value);
            if (type == "Url") return new SPFieldUrlValue(text).Url;
            if ((type == "Lookup" || type == "User") && text.Contains(";#"))
            {
                var parts = text.Split(new[] { ";#" }, StringSplitOptions.None);
                return lookupId ? parts[0] : parts[1];
            }
            return text;
        }

        private static int Compare(string actual, string expected, string type)
        {
            switch (type)
            {
                case "Counter":
                case "Integer":
                case "Number":
                case "Currency":
                    double a, x;
                    if (double.TryParse(actual, NumberStyles.Any, CultureInfo.InvariantCulture, out a)
                        && double.TryParse(expected, NumberStyles.Any, CultureInfo.InvariantCulture, out x)) return a.CompareTo(x);
                    break;
                case "Boolean":
                    return Flag(actual).CompareTo(Flag(expected));
                case "DateTime":
                    DateTime da, dx;
                    if (DateTime.TryParse(actual, CultureInfo.InvariantCulture, DateTimeStyles.None, out da)
                        && DateTime.TryParse(expected, CultureInfo.InvariantCulture, DateTimeStyles.None, out dx)) return da.CompareTo(dx);
                    break;
            }
            return string.Compare(actual, expected, StringComparison.OrdinalIgnoreCase);
        }

        private static bool Flag(string s) => s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);

        private static object SortKey(object value) => value is DateTime || value is int || value is double || value == null ? value : SPListItem.Text(value);

        private sealed class Comparer : IComparer<object>
        {
            internal static readonly Comparer Instance = new Comparer();

            public int Compare(object a, object b)
            {
                if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
                if (a is string || b is string) return string.Compare(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
                if (a is DateTime da && b is DateTime db) return da.CompareTo(db);
                return Convert.ToDouble(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(b, CultureInfo.InvariantCulture));
            }
        }
    }
}

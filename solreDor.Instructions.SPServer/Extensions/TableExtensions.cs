using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.SharePoint;

namespace solreDor.Instructions
{
    /// <summary>
    /// Rows as tables and tables as XML (the list metadata and managed properties instructions).
    /// </summary>
    public static class TableExtensions
    {
        /// <summary>
        /// One row per record, one column per key (a dictionary) or per simple public property (any
        /// other record), in the order first seen; the table is named Results.
        /// </summary>
        public static DataTable ToDataTable<T>(this List<T> records)
        {
            var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetIndexParameters().Length == 0 && (p.PropertyType.IsPrimitive || p.PropertyType.IsEnum || p.PropertyType == typeof(string)
                    || p.PropertyType == typeof(System.DateTime) || p.PropertyType == typeof(System.Guid))).ToArray();
            var rows = records.Select(r => r as IDictionary<string, string>
                ?? properties.ToDictionary(p => p.Name, p => p.GetValue(r, null).ToSPString())).ToList();
            return Table("Results", rows);
        }

        /// <summary>
        /// The items as a table, as SharePoint's GetDataTable gives it: one column per field of the
        /// list that can be written (by internal name), each value as text; null when there are no
        /// items.
        /// </summary>
        public static DataTable ToDataTable(this SPListItemCollection items)
        {
            if (items.Count == 0) return null;
            var fields = items[0].ParentList.Fields.Cast<SPField>().Where(f => !f.ReadOnlyField).ToArray();
            return Table("Items", items.Cast<SPListItem>().Select(i => (IDictionary<string, string>)fields.ToDictionary(f => f.InternalName, f => i[f.InternalName].ToSPString())).ToList());
        }

        private static DataTable Table(string name, List<IDictionary<string, string>> rows)
        {
            var table = new DataTable(name) { Locale = CultureInfo.InvariantCulture };
            foreach (var row in rows)
            {
                foreach (var key in row.Keys.Where(k => !table.Columns.Contains(k)).ToList()) table.Columns.Add(key);
                var dr = table.NewRow();
                foreach (var value in row) dr[value.Key] = value.Value;
                table.Rows.Add(dr);
            }
            table.AcceptChanges();
            return table;
        }

        /// <summary>
        /// The table's XML with its schema, so it reads back as a table (DataTable.ReadXml).
        /// </summary>
        public static string ToXml(this DataTable table)
        {
            using (var writer = new StringWriter(CultureInfo.InvariantCulture))
            {
                table.WriteXml(writer, XmlWriteMode.WriteSchema);
                return writer.ToString();
            }
        }
    }
}

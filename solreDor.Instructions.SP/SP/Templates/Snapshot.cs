using System.Data;
using System.Linq;
using System.Net;
using System.Text;

namespace solreDor.Instructions.SP.Templates
{
    /// <summary>
    /// The report SPUserAccessInstruction renders from its table: an HTML table, one row per
    /// table row under a header of the column names.
    /// </summary>
    public class Snapshot
    {
        public DataTable Table { get; set; }

        public string TransformText()
        {
            var text = new StringBuilder("<html><body><table>");
            text.Append("<tr>").Append(string.Concat(Table.Columns.Cast<DataColumn>().Select(c => "<th>" + WebUtility.HtmlEncode(c.ColumnName) + "</th>"))).Append("</tr>");
            foreach (DataRow row in Table.Rows)
            {
                text.Append("<tr>").Append(string.Concat(row.ItemArray.Select(v => "<td>" + WebUtility.HtmlEncode(v.ToString()) + "</td>"))).Append("</tr>");
            }
            return text.Append("</table></body></html>").ToString();
        }
    }
}

/*
 * Builds CAML query fragments as plain strings. Comparison, logical and order-by pieces are
 * composed first and then wrapped by FormatWhereQuery and FormatOrderByQuery, or by
 * FormatFullQuery, which concatenates both wrapped parts. FormatViewFields, FormatWebs and
 * FormatLists produce the view-field, web-scope and list-set fragments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RentaDex.SharePoint.Helpers
{
    public static class QueryHelper
    {
        /// <summary>
        /// Member names are written verbatim as the Scope attribute by FormatWebs.
        /// </summary>
        public enum WebScope
        {
            Recursive,
            SiteCollection
        }

        /// <summary>
        /// Member names become the element tag in FormatComparisonQuery, so they must keep the
        /// exact CAML spelling and case.
        /// </summary>
        public enum ComparisonOperator
        {
            Eq,
            Neq,
            Gt,
            Lt,
            Geq,
            Leq,
            BeginsWith,
            Contains,
            IsNotNull,
            IsNull
        }
        public enum BinaryOperatorType
        {
            And,
            Or
        }
        public static string FormatFullQuery(string whereQuery, string orderByquery)
        {
            return FormatWhereQuery(whereQuery) + FormatOrderByQuery(orderByquery);
        }
        public static string FormatOrderByQuery(string innerQuery)
        {
            // Null or empty input yields no element at all, so FormatFullQuery can leave out
            // either part.
            if (string.IsNullOrEmpty(innerQuery))
            {
                return string.Empty;
            }
            return "<OrderBy>" + innerQuery + "</OrderBy>";
        }

        public static string FormatWhereQuery(string innerQuery)
        {
            if (string.IsNullOrEmpty(innerQuery))
            {
                return string.Empty;
            }
            return "<Where>" + innerQuery + "</Where>";
        }

        public static string FormatOrderQuery(string field, bool ascending)
        {
            return FormatOrderQuery(new string[] { field }, new bool[] { ascending });
        }

        /// <summary>
        /// ascending needs at least as many entries as fields. Each bool's ToString is upper-cased,
        /// so {"Title"},{false} gives &lt;FieldRef Name="Title" Ascending="FALSE" /&gt;.
        /// </summary>
        public static string FormatOrderQuery(string[] fields, bool[] ascending)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < fields.Length; i++)
            {
                sb.AppendFormat("<FieldRef Name=\"{0}\" Ascending=\"{1}\" />", fields[i], ascending[i].ToString().ToUpper());
            }
            return sb.ToString();
        }

        public static string FormatOrderQuery(List<string> fields, List<bool> ascending)
        {
            return FormatOrderQuery(fields.ToArray(), ascending.ToArray());
        }

        public static string FormatComparisonQuery(string fieldName, object value, ComparisonOperator op)
        {
            // Only IsNull and IsNotNull accept a null value, since every other operator calls
            // value.ToString(). Example: ("Title", null, IsNull) gives <IsNull><FieldRef
            // Name='Title' /></IsNull>.
            if (op == ComparisonOperator.IsNotNull || op == ComparisonOperator.IsNull)
            {
                return string.Format("<{0}><FieldRef Name='{1}' /></{0}>", op, EscapeXML(fieldName));
            }
            // Values other than DateTime and bool are sent as TEXT in their ToString form.
            // Example: ("Title", "a<b", Eq) gives <Eq><FieldRef Name = "Title"/><Value Type =
            // "TEXT" >a&lt;b</Value></Eq>, the empty time attribute leaving a space before >.
            string includeTimeValue = string.Empty;
            string type = "TEXT";
            string strvalue = value.ToString();
            if (value is DateTime)
            {
                type = "DateTime";
                DateTime date = (DateTime)value;
                // Format "s" is the sortable pattern without a time-zone offset, and
                // IncludeTimeValue makes the comparison use the time as well as the date.
                strvalue = date.ToString("s");
                includeTimeValue = "IncludeTimeValue=\"TRUE\"";
            }
            if (value is bool)
            {
                type = "Boolean";
                // Boolean values are compared as 1 or 0.
                strvalue = (bool)value ? "1" : "0";
            }
            return string.Format("<{0}><FieldRef Name = \"{1}\"/><Value Type = \"{2}\" {4}>{3}</Value></{0}>", op, EscapeXML(fieldName), type, EscapeXML(strvalue), includeTimeValue);
        }

        public static string EscapeXML(string s)
        {
            // & is replaced first so the entities made by the later replacements are not escaped
            // again; apostrophes are left as they are.
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        public static string FormatAndQuery(params string[] queries)
        {
            return FormatLogicalOpQuery(BinaryOperatorType.And, queries);
        }

        public static string FormatOrQuery(params string[] queries)
        {
            return FormatLogicalOpQuery(BinaryOperatorType.Or, queries);
        }

        /// <summary>
        /// Needs at least one query. A single query comes back unwrapped; otherwise n-1 opening
        /// tags are written up front and each later query closes one, so every operator has two
        /// children. Example: And over A, B, C gives
        /// &lt;And&gt;&lt;And&gt;AB&lt;/And&gt;C&lt;/And&gt;.
        /// </summary>
        public static string FormatLogicalOpQuery(BinaryOperatorType op, params string[] queries)
        {
            string tag = op.ToString();
            StringBuilder sb = new StringBuilder();
            if (queries.Length == 1)
            {
                sb.Append(queries[0]);
            }
            else
            {
                for (int i = 0; i < queries.Length - 1; i++)
                {
                    sb.Append("<");
                    sb.Append(tag);
                    sb.Append(">");
                }
                sb.Append(queries[0]);
                for (int i = 1; i < queries.Length; i++)
                {
                    sb.Append(queries[i]);
                    sb.Append("</");
                    sb.Append(tag);
                    sb.Append(">");
                }
            }
            return sb.ToString();
        }

        public static string FormatViewFields(params string[] viewFields)
        {
            // Each name becomes a FieldRef marked Nullable, and the results are joined with no
            // separator.
            return string.Concat(viewFields.Select(s => string.Format("<FieldRef Name='{0}' Nullable='TRUE' />", s)).ToArray());
        }

        public static string FormatWebs(WebScope scope)
        {
            return string.Format("<Webs Scope=\"{0}\" />", scope);
        }

        public static string FormatLists(params Guid[] listIDs)
        {
            // XElement writes each GUID in its default hyphenated form; an empty array yields
            // <Lists />.
            return new System.Xml.Linq.XElement("Lists", listIDs.Select(g => new System.Xml.Linq.XElement("List", new System.Xml.Linq.XAttribute("ID", g.ToString())))).ToString();
        }
    }
}

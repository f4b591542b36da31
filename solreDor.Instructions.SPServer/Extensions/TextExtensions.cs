using System;
using System.Xml;

namespace solreDor.Instructions
{
    /// <summary>
    /// Text tests and conversions of the migration's instructions and helpers.
    /// </summary>
    public static class TextExtensions
    {
        public static bool HasText(this string text)
        {
            return !string.IsNullOrWhiteSpace(text);
        }

        public static bool IsNoText(this string text)
        {
            return string.IsNullOrWhiteSpace(text);
        }

        public static bool CaseInsensitiveEquals(this string text, string other)
        {
            return string.Equals(text, other, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A field's display name as SharePoint makes its internal name: "Due Date" gives
        /// "Due_x0020_Date".
        /// </summary>
        public static string ToInternalName(this string name)
        {
            return XmlConvert.EncodeName(name);
        }

        /// <summary>
        /// The name as the property a selection term applies to.
        /// </summary>
        public static Prop ToName(this string name)
        {
            return new Prop { Value = name };
        }
    }
}

/*
 * Helpers that point a lookup column at a given web and list, and that replace one quoted
 * attribute value inside raw XML text.
 */
using System;

using Microsoft.SharePoint;

namespace solreDor.Instructions.SP
{
    /// <summary> 
    /// Extension methods for lookup fields and XML attribute values.
    /// </summary> 
    public static class SPFieldLookupExtensions
    {
        /// <summary> 
        /// Points the lookup field to the given web and list.
        /// </summary> 
        public static void fenmeMex_UpdateLookupReferences(this SPFieldLookup lookupField, SPWeb web, SPList list)
        {
            // A lookup with no list yet gets its web and list set through the properties. A lookup
            // that is already bound has every occurrence of its old list value and old web ID
            // replaced in the schema text. Both paths then save with Update(true).
            if (String.IsNullOrEmpty(lookupField.LookupList))
            {
                lookupField.LookupWebId = web.ID;

                lookupField.LookupList = list.ID.ToString();
            }
            else
            {
                lookupField.SchemaXml = lookupField.SchemaXml.Replace(lookupField.LookupList, list.ID.ToString()).Replace(lookupField.LookupWebId.ToString(), web.ID.ToString());
            }

            lookupField.Update(true);
        }


        /// <summary>
        /// Replaces a value of XMLAttribute in XMLDocument
        /// </summary>
        /// <example>
        ///string p = fenmeMex_ReplaceXmlAttributeValue(xmlDoc.ToString(), "Type", "Image");
        /// </example>
        public static string fenmeMex_ReplaceXmlAttributeValue(this string xml, string attributeName, string value)
        {
            if (string.IsNullOrEmpty(xml))
            {
                throw new ArgumentException("XML should not be null or empty.");
            }

            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentException("Value should not be null or empty");
            }

            // Finds the first case-insensitive occurrence of attributeName anywhere in the text,
            // then uses the next pair of double quotes after it. For example, <Field Type="Text"/>
            // with "Type" and "Image" matches at 7, finds quotes at 12 and 17, and returns <Field
            // Type="Image"/>.
            int matchIndex = xml.IndexOf(attributeName, StringComparison.InvariantCultureIgnoreCase);

            if (matchIndex == -1)
            {
                throw new ArgumentException(
                    "Could not find the attribute in xml", "attribute : " + attributeName);
            }

            int startIndex = xml.IndexOf('"', matchIndex);

            int stopIndex = xml.IndexOf('"', startIndex + 1);

            return
                String.Concat(
                new object[]
                {
                    xml.Substring(0, startIndex + 1),
                    value,
                    xml.Substring(stopIndex)
                });
        }

        public static string fenmeMex_DataTableToSPXml(this System.Data.DataTable table)
        {
            return "";
        }
    }
}

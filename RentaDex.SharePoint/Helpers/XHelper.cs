/*
 * XML utilities that serialize an XDocument with a chosen encoding, and add or remove the
 * SharePoint default namespace declaration in that text. They also strip namespaces and comments
 * from element trees and compare elements after normalization. Normalization drops namespace
 * declarations, schema-location attributes, comments and processing instructions from the outer
 * element and sorts its attributes before XNode.DeepEquals runs. LocalizeString expands $Resources
 * tokens through SPUtility.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;

namespace RentaDex.SharePoint.Helpers
{
    public static class XHelper
    {
        /// <summary>
        /// Names of the schema-instance attributes that GetNormalizedElement drops before
        /// comparison.
        /// </summary>
        static class Xsi
        {
            public static XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
            public static XName schemaLocation = xsi + "schemaLocation";
            public static XName noNamespaceSchemaLocation = xsi + "noNamespaceSchemaLocation";
        }

        /// <summary>
        /// Matches a resource token holding either a key alone or a file and key separated by a
        /// comma, ending in a semicolon.
        /// </summary>
        private static readonly Regex ResourceRE = new Regex(@"\$Resources:[\w_]+;|\$Resources:[\w_]+,[\w_]+;", RegexOptions.Compiled);

        public static readonly XNamespace WSSNs = "http://schemas.microsoft.com/sharepoint/";
        private const string WSS_NAMESPACE = "http://schemas.microsoft.com/sharepoint/";
        private const string WSS_NAMESPACEDEF = "xmlns=\"http://schemas.microsoft.com/sharepoint/\"";

        public static string RemoveSharePointNs(string xml)
        {
            // Plain text replacement: only the exact double-quoted default declaration is removed,
            // so a prefixed or single-quoted one remains.
            return xml.Replace(WSS_NAMESPACEDEF, "");
        }

        public static string AddSharePointNs(XDocument doc)
        {
            // Any existing default declaration is removed first, so the insert below never yields
            // a duplicate attribute.
            string xml = RemoveSharePointNs(XDocToString(doc));

            var tag = "<" + doc.Root.Name.LocalName;
            // The first occurrence of <Name is taken as the root start tag. The inserted text ends
            // in a space, so <Root> becomes <Root xmlns="..." >, and if the tag is not found the
            // text is returned without the namespace.
            int i = xml.IndexOf(tag);
            if (i >= 0)
            {
                xml = xml.Substring(0, i + tag.Length) + " xmlns=\"http://schemas.microsoft.com/sharepoint/\" " + xml.Substring(i + tag.Length);
            }

            return xml;
        }

        public static string XDocToString(XDocument doc)
        {
            StringBuilder sb = new StringBuilder();
            // EncStringWriter reports the given encoding instead of StringWriter's UTF-16, so any
            // XML declaration written names UTF-8. Only the root element is saved, so comments or
            // processing instructions outside it are dropped.
            using (var textWriter = new EncStringWriter(sb, Encoding.UTF8))
                doc.Root.Save(textWriter);

            return sb.ToString();
        }

        public static XElement RemoveNamespaces(XElement el)
        {
            // Works on a deep copy, so the caller's element is untouched. Renaming inside the
            // DescendantsAndSelf loop leaves the shape of the node tree unchanged.
            var clone = new XElement(el);
            foreach (var elem in clone.DescendantsAndSelf())
            {
                if (elem.Name.Namespace != XNamespace.None)
                    elem.Name = XNamespace.None.GetName(elem.Name.LocalName);
                // Attributes are rebuilt only when one is a namespace declaration or namespaced.
                // Declarations are dropped, and the other attributes keep their local name and
                // value.
                if (elem.Attributes().Where(a => a.IsNamespaceDeclaration || a.Name.Namespace != XNamespace.None).Any())
                    elem.ReplaceAttributes(
                        from a in elem.Attributes()
                        where !a.IsNamespaceDeclaration
                        let name = (a.Name.Namespace == XNamespace.None) ? a.Name : XNamespace.None.GetName(a.Name.LocalName)
                        select new XAttribute(name, a.Value));
            }
            return clone;
        }

        public static string LocalizeString(this string s, string defaultResourceFile, uint language)
        {
            // Each match is replaced by SPUtility.GetLocalizedString with the given default
            // resource file and language; text outside tokens is kept.
            return ResourceRE.Replace(s, m =>
            {
                return SPUtility.GetLocalizedString(m.Value, defaultResourceFile, language);
            });
        }

        /// <summary>
        /// StringWriter whose Encoding property returns the encoding passed in; XDocToString uses
        /// it.
        /// </summary>
        public class EncStringWriter : System.IO.StringWriter
        {
            Encoding _enc;
            public EncStringWriter(StringBuilder sb, Encoding enc)
                : base(sb)
            {
                _enc = enc;
            }

            public override Encoding Encoding
            {
                get
                {
                    return _enc;
                }
            }
        }

        /// <summary>
        /// Same four replacements as QueryHelper.EscapeXML, with &amp; first so the entities it
        /// produces are not escaped twice.
        /// </summary>
        public static string ReplaceForXml(string s)
        {
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        public static bool GetBoolAttributeOrFalse(XElement el, XName attributeName)
        {
            // Case-insensitive match on true only; a missing attribute or a value such as 1 gives
            // false.
            return (el.Attribute(attributeName) != null && string.Compare(el.Attribute(attributeName).Value, "true", true) == 0);
        }

        /// <summary>
        /// Recursive copy that drops comments at every depth but keeps attributes, text and
        /// processing instructions. The null placeholders are filtered out before they reach the
        /// XElement constructor.
        /// </summary>
        public static XElement CloneElementWOComments(XElement element)
        {
            return new XElement(element.Name, element.Attributes(), element.Nodes().Select(n =>
            {
                if (n is XComment)
                    return null;
                XElement el = n as XElement;
                if (el != null)
                    return CloneElementWOComments(el);

                return n;
            }).Where(n => n != null));
        }

        public static string GetAttributeValueOrNull(this XElement el, XName attributeName)
        {
            XAttribute a = el.Attribute(attributeName);
            if (a != null)
                return a.Value;

            return null;
        }

        public static XElement GetNormalizedElement(XElement element)
        {
            // Filtering, sorting and processing-instruction removal apply to this element only;
            // child elements go through CloneElementWOComments, which only drops comments. Sorting
            // by namespace, then local name, makes attribute order irrelevant to XNode.DeepEquals,
            // which compares attributes in sequence. XElement ignores the null entries from the
            // selector.
            return new XElement(element.Name, element.Attributes()
                .Where(a => !a.IsNamespaceDeclaration && a.Name != Xsi.schemaLocation && a.Name != Xsi.noNamespaceSchemaLocation)
                .OrderBy(a => a.Name.NamespaceName)
                .ThenBy(a => a.Name.LocalName), element.Nodes().Select(n =>
                {
                    if (n is XComment)
                        return null;
                    if (n is XProcessingInstruction)
                        return null;
                    var e = n as XElement;
                    if (e != null)
                        return CloneElementWOComments(e);

                    return n;
                })
            );
        }

        public static bool DeepEqualNormalized(XElement el1, XElement el2)
        {
            return XNode.DeepEquals(GetNormalizedElement(el1), GetNormalizedElement(el2));
        }

        public static bool DeepEqualNormalizedSubelements(XElement el1, XElement el2)
        {
            // Compares direct child elements pairwise by position; the outer elements' own names,
            // attributes and text are not compared.
            var els1 = el1.Elements().ToArray();
            var els2 = el2.Elements().ToArray();
            if (els1.Length != els2.Length)
                return false;
            for (int i = 0; i < els1.Length; i++)
            {
                if (!XNode.DeepEquals(GetNormalizedElement(els1[i]), GetNormalizedElement(els2[i])))
                    return false;
            }
            return true;
        }

        public static bool CompareElementAttributes(XElement el1, XElement el2, IEnumerable<XName> attributeNames)
        {
            // True only when every listed attribute exists on both elements with ordinally equal
            // values. An attribute missing from both counts as different, and an empty name list
            // gives true.
            return !(from a in attributeNames
                     select el1.Attribute(a) != null && el2.Attribute(a) != null && el1.Attribute(a).Value.Equals(el2.Attribute(a).Value))
                                .Any(r => !r);
        }
    }
}

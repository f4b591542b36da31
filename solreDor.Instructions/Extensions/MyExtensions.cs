/*
 * Turns raw HTML into an XmlDocument: HtmlAgilityPack parses it, its nodes are written as XML
 * under one root element, and that text is loaded back as a document.
 */
using HtmlAgilityPack;
using System.IO;
using System.Xml;

namespace solreDor.Instructions.Extensions
{
    public static class MyExtensions
    {
        public static XmlDocument GetXmlDocument(this string rawHtml)
        {
            var doc = new HtmlDocument();
            doc.LoadHtml(rawHtml);
            using (StringWriter sw = new StringWriter())
            {
                using (XmlTextWriter xw = new XmlTextWriter(sw))
                {
                    xw.Formatting = Formatting.Indented;
                    // The root wrapper lets HTML with several top-level nodes form one well-formed
                    // XML document.
                    xw.WriteStartElement("root");
                    doc.DocumentNode.WriteTo(xw);

                    xw.WriteEndElement();
                    xw.Flush();
                    xw.Close();

                    XmlDocument docNode = new XmlDocument();
                    docNode.InnerXml = sw.ToString();
                    return docNode;
                }
            }
            

        }
    }
}

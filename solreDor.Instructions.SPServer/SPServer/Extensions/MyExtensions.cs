/*
 * Turns page markup into XElement trees, and turns a node's contents back into a string. Raw HTML
 * gets a doctype prefix if it lacks one. It is then parsed by WebPageHelper into an XmlDocument
 * and reloaded as an XElement. For a list item, the markup is first fetched through PageHelper.
 */
namespace solreDor.Instructions.SPServer.Extensions
{
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Taxonomy;
    using System;
    using System.Xml;
    using System.Xml.Linq;
    using WebPageHelper = solreDor.Instructions.DownloadSpider.Helpers.WebPageHelper;
    using solreDor.Instructions.SPServer;
    using solreDor.Instructions.SPServer.Helpers;

    public static class MyExtensions
    {
        /// <summary>
        /// After moving to the first content node, the reader returns the markup inside that
        /// element, without the element's own tags.
        /// </summary>
        public static string GetContent(this XNode elem)
        {
            XmlReader reader = elem.CreateReader();
            reader.MoveToContent();
            return reader.ReadInnerXml();
        }

        public static XElement GetXElem(this string rawHtml)
        {
            // Input that already starts with "<!" is taken as having its own declaration and is
            // left unchanged.
            if (!rawHtml.StartsWith("<!"))
            {
                rawHtml = "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\"\r\nxmlns=\"http://www.w3.org/1999/xhtml\">" + rawHtml;
            }
            XmlDocument rawHtmlDoc = WebPageHelper.LoadHtmlDoc(rawHtml);
            return XElement.Load(new XmlNodeReader(rawHtmlDoc));
        }

        public static XElement GetXElem(this SPListItem li)
        {
            PageHelper pageHelper = new PageHelper();
            string rawHtml = pageHelper.GetPageContent(li);
            return rawHtml.GetXElem();
        }
    }
}

namespace solreDor.Instructions.DTO.Extensions
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;
    using System.Xml.Linq;
    using solreDor.Instructions.BO;

    /// <summary>
    /// Static class that makes available some SolreDor extensions for string and XElements.
    /// SolreDor Extensions have the prefix FenmeMex_ in front of any method to avoid confusion with built-in Extensions.
    /// </summary>   
	public static class MyExtensions
	{
        /// <summary>
        /// Processes a raw Html sequence and returns it as an XElement.
        /// </summary>
        /// <returns>An XElement object</returns>
        public static XElement FenmeMex_GetXElem(this string rawHtml)
        {
            // Errors from the SGML conversion or from FenmeMex_DocToElem reach the caller.
            var doc = rawHtml.GetXmlDocument();
            return doc.FenmeMex_DocToElem();
        }

        /// <summary>
        /// Filters a list based on a url, to allow filter a collection with web cached and web archive backups.
        /// </summary>
        /// <param name="docs">A list of Download Documents</param>
        /// <param name="evaluation">Implementation of the filter decision to match a balue a value</param>
        /// <returns></returns>
        /// <example>
        /// 
        /// myList = orignalList.FilterByUrlAndRedirect(b => b.Contains("abc.com"));
        /// myList2 = orignalList.FilterByUrlAndRedirect(b => b.Contains("abc.com/page.asp?id=123"));
        /// </example>
        public static List<DownloadDocument> FilterByUrlAndRedirect(this List<DownloadDocument> docs, Func<string, bool> evaluation)
        {
            // A document is kept when its SourceUrl or any redirect passes evaluation. Order is
            // kept, and the input list is left unchanged. A null Redirects list throws. A matching
            // null redirect is not counted, because FirstOrDefault returns null.
            return docs.Where(i => evaluation(i.SourceUrl) || (
                i.Redirects.FirstOrDefault(k => evaluation(k)) != null)
                ).ToList();
        }

        /// <summary>
        /// Processes an string as raw Html via the SgmlHelper and  returns the xml document representation of the Html.
        /// </summary>
        /// <param name="rawHtml">A Raw Html document in string format</param>
        /// <returns>An Xml Document</returns>
        public static XmlDocument GetXmlDocument(this string rawHtml)
        {
            var sgmlhelper = new SGMLClient();
            return sgmlhelper.GetXmlFromRawHtml(rawHtml);
        }

        /// <summary>
        /// Get the <i>body</i> node from Raw Html.
        /// </summary>
        /// <param name="rawHtml">Full xml file representation in a raw string</param>
        /// <returns>An Xml Document containing the <i>body</i> element as root</returns>
        public static XmlDocument FenmeMex_GetBody(this string rawHtml)
        {
            var sgmlhelper = new SGMLClient();
            return sgmlhelper.GetBody(rawHtml);
        }

        /// <summary>
        /// Gets the body, converted to an XElement object
        /// </summary>
        /// <param name="rawHtml">A string that represents a Raw Html Document</param>
        /// <returns>An XElement object representing a root whose name is <i>body</i></returns>
        public static XElement FenmeMex_GetBodyElem(this string rawHtml)
        {
            // The result is rooted at body, so content outside body is not included.
            var doc = rawHtml.FenmeMex_GetBody();            
            return doc.FenmeMex_DocToElem();
        }

        /// <summary>
        /// Gets an Xelement object from an xmlDocument. It fails safe, as if the XML returned by the SGML processor is malformed, it return the line as is.
        /// </summary>
        /// <param name="doc">Full XML representation</param>
        /// <returns>An XElement object</returns>
        public static XElement FenmeMex_DocToElem(this XmlDocument doc)
        {
            // If XmlNodeReader loading fails, the OuterXml text is reparsed as a fallback. If that
            // also fails, the first exception is rethrown.
            XElement xElement = null;
            Exception exc = null;
            try
            {
                xElement = XElement.Load(new XmlNodeReader(doc));
                return xElement;
            }
            catch (Exception ex)
            {
                exc = ex;
                // Only spaces and newlines are trimmed from both ends; tabs and carriage returns
                // stay.
                var str = doc.OuterXml.Trim(" \n".ToCharArray());
                var parsed = XElement.Parse(str);
                // Clearing exc stops the finally block from rethrowing after a successful
                // fallback.
                exc = null;
                return parsed;
            }
            finally
            {
                // This is non-null only when the fallback parse failed. The original load
                // exception then replaces the parse exception.
                if(exc != null)
                    throw exc;
            }
        }
    }
}

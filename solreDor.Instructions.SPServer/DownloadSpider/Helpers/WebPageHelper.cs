using System.Xml;
using solreDor.Instructions.DTO.Extensions;

namespace solreDor.Instructions.DownloadSpider.Helpers
{
    public static class WebPageHelper
    {
        /// <summary>
        /// HTML as a well-formed XML document (through the SGML reader).
        /// </summary>
        public static XmlDocument LoadHtmlDoc(string html)
        {
            return html.GetXmlDocument();
        }

        /// <summary>
        /// The exception as a short text: its type and message, without the stack trace.
        /// </summary>
        public static string CleanStackTrace(System.Exception ex)
        {
            return ex.GetType().Name + ": " + ex.Message;
        }
    }
}

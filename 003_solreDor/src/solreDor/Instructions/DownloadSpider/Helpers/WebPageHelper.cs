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
    }
}

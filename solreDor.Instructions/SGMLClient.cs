/*
 * Parses HTML into an XmlDocument with SgmlReader, lowercasing element names and keeping all
 * whitespace. GetXmlFromRawHtml tries the whole markup first and, if that throws, retries with the
 * part after the head. GetBody always uses that part, and GetCleanHtmlOld downloads a page before
 * doing the same.
 */
using System;
using System.Xml;
using System.IO;
using System.Net;

namespace solreDor.Instructions {
    class SGMLClient {


        XmlDocument GetCleanHtmlOld(string url) {

            using (WebClient wc = new WebClient()) {
                string html = wc.DownloadString(url);

                //The html needs to be cleaned up
                int headIndex = html.IndexOf(@"</head>", StringComparison.OrdinalIgnoreCase);
                // Everything before "</head>" is dropped, so head content is never parsed; markup
                // without that tag is used whole. IndexOf ignores case, but the Replace below
                // matches only the lowercase tags.
                if (headIndex >= 0) html = html.Substring(headIndex);

                html = html.Replace(@"</head>", string.Empty).Replace(@"</html>", string.Empty);

                using (StringReader reader = new StringReader(html)) {

                    return FromHtml(reader);
                }
            }
        }


        public XmlDocument GetBody(string html) {
            //The html needs to be cleaned up
            int headIndex = html.IndexOf(@"</head>", StringComparison.OrdinalIgnoreCase);
            if (headIndex >= 0) html = html.Substring(headIndex);

            html = html.Replace(@"</head>", string.Empty).Replace(@"</html>", string.Empty);

            using (StringReader reader = new StringReader(html)) {
                return FromHtml(reader);

            }
        }




        public XmlDocument GetXmlFromRawHtml(string html) {

            using(StringReader reader= new StringReader(html)) {
                try {
                    // Any failure here is swallowed and the head-stripped retry follows; a failure
                    // in the retry propagates.
                    return FromHtml(reader);
                }catch(Exception) {

                }
            }

            //The html needs to be cleaned up
            int headIndex = html.IndexOf(@"</head>", StringComparison.OrdinalIgnoreCase);
            if (headIndex >= 0) html = html.Substring(headIndex);

            html = html.Replace(@"</head>", string.Empty).Replace(@"</html>", string.Empty);

            using (StringReader reader = new StringReader(html)) {
                return FromHtml(reader);
            }
        }

        XmlDocument FromHtml(TextReader reader) {
            // setup SgmlReader
            Sgml.SgmlReader sgmlReader = new Sgml.SgmlReader();
            sgmlReader.DocType = "HTML";
            sgmlReader.WhitespaceHandling = WhitespaceHandling.All;
            sgmlReader.CaseFolding = Sgml.CaseFolding.ToLower;
            sgmlReader.InputStream = reader;

            // create document
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            // A null resolver keeps the load from fetching external resources such as DTDs.
            doc.XmlResolver = null;
            doc.Load(sgmlReader);
            return doc;
        }

    }
}

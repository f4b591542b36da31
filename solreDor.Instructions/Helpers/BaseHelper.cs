/*
 * Turns links found in HTML into absolute addresses and file names, and downloads pages and
 * resources through WebClient with the process's default credentials. BaseHelper holds the string
 * logic: GetHost and the two path functions split an address, GetFullLink resolves a link against
 * a page address, and GetFullPath or NormalizeFullUrl strip or trim the result. ResourceHelper
 * pulls href and src values out of HTML with a regex and resolves each one into a map from the raw
 * link to its full address. It also offers a pre-download hook and several alias methods over the
 * same operations. The invalid-character lists are static and shared by all instances.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Collections.Generic;

using System.Data;
using System.IO;
using System.Web;
using System.Net;
using solreDor.Instructions.DTO;
using solreDor.Instructions.DTO.Extensions;
using solreDor.Instructions.DownloadSpider.Helpers;

namespace solreDor.Instructions.Helpers {
    public abstract class BaseHelper : LoggedClass {
        /// <summary>
        /// The platform's forbidden file-name characters; GetFileName replaces each with '_'.
        /// </summary>
        static List<char> invalidChars = new List<char>(Path.GetInvalidFileNameChars());
        /// <summary>
        /// Extra characters GetFileName also replaces with '_', on top of the platform list; for
        /// example "a:b" becomes "a_b".
        /// </summary>
        static List<char> myInvalidChars = new List<char>("\"#%&*:<>?\\/{|}~".ToList());
        public string GetFullPath(string link) {
            string lowerLink = link.ToLower();
            if (lowerLink.StartsWith("mailto:") || lowerLink.StartsWith("file:")) return link;
            string host = GetHost(link);
            string path = GetPath(link);
            string result = GetFullLink(link, host, path, link);

            result = result.TrimEnd('/');

            // The fragment is cut first, so a '?' inside it, as in "p#x?y", goes with it. Each
            // split keeps only the text before the first marker.
            if (result.Contains("#")) result = result.Split('#')[0];
            if (result.Contains("?")) result = result.Split('?')[0];
            // Trimmed again because removing the query can expose a trailing slash.
            result = result.TrimEnd('/');

            return result;

        }

        /// <summary>
        /// Works like GetFullPath but keeps the query and fragment, trimming only trailing '/' and
        /// '#'.
        /// </summary>
        public string NormalizeFullUrl(string link) {

            string lowerLink = link.ToLower();
            if (lowerLink.StartsWith("mailto:") || lowerLink.StartsWith("file:")) return link;
            string host = GetHost(link);
            string path = GetPath(link);
            string result = GetFullLink(link, host, path, link);

            result = result.TrimEnd('/');
            result = result.TrimEnd('#');
            result = result.TrimEnd('/');

            return result;

        }

        /// <summary>
        /// Resolves link against currentUrl with System.Uri and falls back to joining strings if
        /// that throws, for instance when currentUrl is itself relative. Absolute http(s) links
        /// come back with trailing slashes trimmed. mailto, file and javascript links, and any link
        /// containing "data:", come back as they are. host and path are used only by the fallback.
        /// </summary>
        protected string GetFullLink(string link, string host, string path, string currentUrl) {

            if (link.ToLower().StartsWith("http")) return link.TrimEnd('/');
            if (link.StartsWith("mailto:") || link.StartsWith("file:") || link.StartsWith("javascript:") || link.Contains("data:")) return link;

            try {
                string normCurrentUrl = currentUrl.TrimEnd('/');
                string[] normCurrentUrlParts = normCurrentUrl.Split('/');
                Uri currentUri = null;
                if (normCurrentUrlParts[normCurrentUrlParts.Length - 1].Contains(".")) {
                    currentUri = new Uri(currentUrl);
                } else {
                    currentUri = new Uri(currentUrl + "/");
                }

                Uri relUri = new Uri(link, UriKind.Relative);
                Uri fullUri = new Uri(currentUri, relUri);
                return fullUri.AbsoluteUri;
            } catch (Exception) {
            }



            // Fallback join: links starting with '/' or '.' go under host, and others go under
            // path. Each gets one slash in between and loses trailing slashes. "./a" keeps its
            // "./" because only slashes are trimmed from the start.
            if (link.StartsWith("/") || link.StartsWith(".")) {
                string root = host.TrimEnd('/');
                string fullLink = root + "/" + link.TrimStart('/');
                return fullLink.TrimEnd('/');
            } else {
                string root = path.TrimEnd('/');
                string fullLink = root + "/" + link.TrimStart('/');
                return fullLink.TrimEnd('/');
            }
        }

        public string GetHost(string url) {
            string s = url;
            int start = 0;
            string[] parts;

            if (url.Contains("://")) {
                start = url.IndexOf("://") + 3;
                s = url.Substring(start);
            }

            parts = s.Split('/');
            string host = parts[0];

            // The host is found again in the full url, so the scheme text before it is kept.
            return url.Substring(0, url.IndexOf(host)) + host;
        }

        public string NewGetPath(string url) {

            string withoutDelimiter = url.Replace("://", string.Empty).TrimEnd('/');
            if (withoutDelimiter.Contains("/")) {

                var parts = withoutDelimiter.Split("/".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList();
                if (parts.Count > 1) {

                    string lastPart = parts.Last();
                    if (lastPart.Contains(".")) {
                        var startidx = url.LastIndexOf("/" + lastPart);
                        // If "/" plus the segment does not occur in url, the whole url is returned
                        // instead of cutting at -1.
                        if (startidx < 0) return url;
                        return url.Substring(0, startidx);
                    }

                }
            }
            return url;
        }

        public string GetPath(string url) {
            string withoutDelimiter = url.Replace("://", string.Empty);

            string[] parts = withoutDelimiter.Split("/".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 1) {
                string lastPart = parts[parts.Length - 1];
                var startidx = url.LastIndexOf("/" + lastPart);
                return url.Substring(0, startidx);
            } else {
                return url;
            }
        }

        public string GetRelativePath(string url) {
            string withoutDelimiter = url.Replace("://", string.Empty);
            withoutDelimiter = withoutDelimiter.TrimEnd('/');
            if (withoutDelimiter.Contains("/")) {
                withoutDelimiter = withoutDelimiter.Substring(withoutDelimiter.IndexOf('/'));
            } else {
                withoutDelimiter = "/";
            }
            return withoutDelimiter;
        }

        /// <summary>
        /// The extension of the cleaned file name, with its dot and case kept: "report.PDF?x=1"
        /// gives ".PDF".
        /// </summary>
        public string GetExtension(string input) {
            try {
                string fileName = GetFileName(input);
                return Path.GetExtension(fileName);
            } catch (Exception) {
                throw;
            }
        }

        public string GetFileName(string input) {
            input = input.Trim().TrimEnd('/');

            if (input.Contains("/")) {
                string[] parts;
                string trimmed = input.Trim('/');
                parts = trimmed.Split('/');
                input = parts[parts.Length - 1];
            }

            if (input.Contains("?")) {
                input = input.Substring(0, input.IndexOf('?'));
            }

            input = input.Replace("&", string.Empty).Replace("*", string.Empty).Replace("~", string.Empty).Replace("?", string.Empty).Replace("#", string.Empty).Replace("%", string.Empty);
            invalidChars.ForEach(i => {
                input = input.Replace(i, '_');
            });

            myInvalidChars.ToList().ForEach(i => {
                input = input.Replace(i, '_');
            });

            string returnVal = input;
            try {
                // If Path.GetFileName throws, returnVal keeps the replaced text.
                returnVal = Path.GetFileName(returnVal);
            } catch { }

            if (returnVal.Contains("/")) {
                string[] parts;
                string trimmed = returnVal.Trim('/');
                parts = trimmed.Split('/');
                returnVal = parts[parts.Length - 1];
            }
            // A single pass of Replace: "a..b" becomes "a.b", but "a....b" becomes "a..b".
            return returnVal.Replace("..", ".");
        }

    }

    /// <summary>
    /// Downloads pages and resources and maps the links in HTML to full addresses, using
    /// BaseHelper's address functions.
    /// </summary>
    public class ResourceHelper : BaseHelper {

        /// <summary>
        /// Handlers registered through OnPreDownload or SetPreDownloadHandler. Each
        /// DownloadResource call passes them the client and the url before the request is made.
        /// </summary>
        private PrepareClientHandler preDownload;
        public event PrepareClientHandler OnPreDownload {
            add { preDownload += value; }
            remove { preDownload -= value; }
        }

        /// <summary>
        /// Downloads url with the default credentials after giving the pre-download handlers the
        /// client. Returns the bytes, the final address after any redirect, and the Content-Type
        /// header, or "Unknown" when that header is absent. Exceptions from the download pass to
        /// the caller.
        /// </summary>
        protected byte[] DownloadResource(string url, out string mimeType, out Uri responseUrl) {
            using (var webClient = new SpiderWebClient()) {
                byte[] content = null;
                webClient.UseDefaultCredentials = true;
                if (preDownload != null) {
                    preDownload(webClient, url);
                }

                content = webClient.DownloadData(url);

                responseUrl = webClient.ResponseUri;
                if (webClient.ResponseHeaders["Content-Type"] != null) {
                    mimeType = webClient.ResponseHeaders["Content-Type"];

                } else {
                    mimeType = "Unknown";
                }
                return content;
            }
        }

        public bool TryDownloadResource(string url, out string mimeType, out byte[] content, out string error, out Uri responseUri) {
            // The outputs are preset so that on failure the caller gets null content, the
            // "Unknown" type, a null address and the exception's message, together with false. The
            // exception also goes to NotifyException.
            error = string.Empty;
            content = null;
            mimeType = "Unknown";

            responseUri = null;
            try {
                Uri rspUri;
                content = DownloadResource(url, out mimeType, out rspUri);
                // Copied out only after success, which keeps responseUri null when the download
                // throws.
                responseUri = rspUri;
                return true;
            } catch (Exception ex) {
                NotifyException(ex);
                error = ex.Message;
                return false;
            }
        }

        private void SaveResourceToDrive(byte[] bytes, string url, string mimeType) {
            var parentDir = @"C:\res\";
            DirectoryInfo dir = new DirectoryInfo(parentDir);
            if (!dir.Exists) {
                dir.Create();
            }


            string fileName = GetFileName(url);
            string fileSavePath = $"{parentDir}{fileName}";
            var fInf = new FileInfo(fileSavePath);

            File.WriteAllBytes(fileSavePath, bytes);
        }




        [Obsolete("Not used, obsolete", true)]
        private void DownloadResourceToDrive(string url) {
        }




        private string RemoveSpecialCharactersToLower(string input) {
            string rgx = "\n";
            var reg = new Regex(rgx, RegexOptions.IgnoreCase);
            while (reg.Match(input).Success) {
                input = reg.Replace(input, string.Empty);
            }

            return input.ToLower();
        }

        private string RemoveSpecialCharacters(string input) {
            string rgx = "\n";
            var reg = new Regex(rgx, RegexOptions.IgnoreCase);
            while (reg.Match(input).Success) {
                input = reg.Replace(input, string.Empty);
            }

            return input;
        }


        private string RemoveScripts(string input) {
            string str = RemoveSpecialCharactersToLower(input);

            string pattern = @"<(\s?)script[^>]*>(.*?)<(\s?)/(\s?)script(\s?)>";
            var rg = new Regex(pattern, RegexOptions.IgnoreCase);
            if (rg.Match(str).Success) {
                str = rg.Replace(str, string.Empty);
            }

            return str;
        }

        public ResourceHelper() {
            this.NotifyEvent += ResourceHelper_NotifyEvent;

        }


        private void ResourceHelper_NotifyEvent(LogEntry entry) {
            if (entry.Categories.Contains("Stats")) {

            }
        }




        /// <summary>
        /// Downloads a page with the default credentials and always decodes the bytes as UTF-8,
        /// whatever charset the response declares. Pre-download handlers do not run here, and
        /// errors propagate.
        /// </summary>
        public string GetHtml(string url) {
            string html = string.Empty;

            using (WebClient webClient = new WebClient()) {
                webClient.UseDefaultCredentials = true;

                byte[] bytes = webClient.DownloadData(url);

                html = Encoding.UTF8.GetString(bytes);

            }
            return html;
        }

        /// <summary>
        /// Collects the trimmed href and src values of every descendant of the element
        /// FenmeMex_GetXElem returns. Each distinct value appears once, in document order, with
        /// href before src on the same element.
        /// </summary>
        public List<string> GetLinksFromHtmlElement(string html) {
            List<string> result = new List<string>();

            var xElem = html.FenmeMex_GetXElem();

            var linkElements = xElem.Descendants().Where(i => i.Attributes("src").Count() > 0 || i.Attributes("href").Count() > 0);
            var attribNames = "href|src".Split('|').ToList();
            linkElements.ToList().ForEach(i => {
                foreach (string attribName in attribNames) {
                    if (i.Attributes(attribName).Count() > 0) {
                        string val = i.Attribute(attribName).Value.Trim();
                        if (!result.Contains(val)) result.Add(val);
                    }
                }
            });
            NotifyVerbose("Links from XElem {0}", result.Count);

            return result;
        }

        /// <summary>
        /// The regex variant used by GetResources. It finds src= or href= followed by a quoted
        /// value, ignoring case and allowing no spaces around '='. Values come back trimmed and
        /// distinct, in order of first appearance.
        /// </summary>
        public List<string> GetLinksFromHtml(string html) {
            List<string> result = new List<string>();

            // Newlines are removed first, so a value broken over several lines comes back joined.
            string spHtml = RemoveSpecialCharacters(html);

            string pattern = "(src|href)=['\"][^'\"]*['\"]";
            Regex re = new Regex(pattern, RegexOptions.IgnoreCase);
            MatchCollection matches = re.Matches(spHtml);
            foreach (Match match in matches) {
                // Skips the attribute name and '='. For HREF='a/b.png', group 1 is "HREF", the
                // text from index 5 is "'a/b.png'", and removing the quotes gives "a/b.png".
                string link = match.ToString().Substring(match.Groups[1].Length + 1);
                link = link.Replace("'", string.Empty).Replace("\"", string.Empty).Trim();
                if (!result.Contains(link)) result.Add(link);
            }

            return result;
        }

        private List<string> GetLinks(string url) {
            string html = GetHtml(url);

            return GetLinksFromHtml(html);
        }

        /// <summary>
        /// Maps each raw link in html to its full address, keyed by the link text as written. Each
        /// link is resolved against url. FullPath then strips the query and fragment, FullUrl only
        /// trims trailing '/' and '#', and any other UrlType keeps the resolved link. A link whose
        /// resolution throws is left out of the map.
        /// </summary>
        public Dictionary<string, string> GetResources(string url, string html, UrlType urlType) {
            var urls = GetLinksFromHtml(html);


            string host = GetHost(url);
            // NewGetPath, unlike GetPath, keeps a last segment that has no dot. This matters only
            // for GetFullLink's string fallback.
            string path = NewGetPath(url);

            Dictionary<string, string> resources = new Dictionary<string, string>();

            foreach (string link in urls) {
                try {
                    // When this gives an http address, the later GetFullPath or NormalizeFullUrl
                    // call takes GetFullLink's early return and only trims.
                    string fullPath = GetFullLink(link, host, path, url);
                    if (urlType == UrlType.FullPath) {
                        fullPath = GetFullPath(fullPath);
                    }else if (urlType == UrlType.FullUrl) {
                        fullPath = NormalizeFullUrl(fullPath);
                    }



                    if (!resources.ContainsKey(link)) resources.Add(link, fullPath);
                } catch {
                }
            }

            return resources;
        }


        /// <summary>
        /// Downloads url and resolves its links in FullUrl mode.
        /// </summary>
        public Dictionary<string, string> GetResources(string url) {

            string html = GetHtml(url);

            return GetResources(url, html, UrlType.FullUrl);
        }

        // The names the download spider and the link fixer call these methods by.
        public static ResourceHelper Get() {
            // A fresh instance on every call; only the static character lists are shared.
            return new ResourceHelper();
        }

        public List<string> GetUrlsOfContent(string html) {
            return GetLinksFromHtml(html);
        }

        public Dictionary<string, string> GetUrlsOfContent(string url, string html, UrlType urlType) {
            return GetResources(url, html, urlType);
        }

        public Dictionary<string, string> GetDictionaryTagsToDownload(string url, string html, UrlType urlType) {
            return GetResources(url, html, urlType);
        }

        public Dictionary<string, string> GetResourceUrls(string url, string html, UrlType urlType) {
            return GetResources(url, html, urlType);
        }

        /// <summary>
        /// The extension without its dot ("pdf"), as the lists of extensions to ignore hold it.
        /// </summary>
        public string GetResourceExtensionType(string url) {
            // Case is kept, so "a/b.PDF" gives "PDF".
            return GetExtension(url).TrimStart('.');
        }

        public string GetResourceFileName(string url) {
            return GetFileName(url);
        }

        public string GetFullUrl(string url) {
            return NormalizeFullUrl(url);
        }

        /// <summary>
        /// The HTML without its font tags (their text kept).
        /// </summary>
        public string ClearFontTags(string html) {
            // \b stops a match on tags that only begin with font, such as <fonts>. Both opening
            // and closing tags go, so <FONT color="red">Hi</font> becomes Hi.
            return Regex.Replace(html, @"</?font\b[^>]*>", string.Empty, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// The resource an address names, as the migration matches it in other addresses: its file
        /// name in lower case.
        /// </summary>
        public string GetResource(string url) {
            return GetFileName(url).ToLower();
        }

        public void SetPreDownloadHandler(PrepareClientHandler handler) {
            // Adds to the handlers already registered; a handler registered twice runs twice.
            OnPreDownload += handler;
        }

        public bool AttemptDownload(string url, out string error, out byte[] content, out string mimeType, out Uri responseUri) {
            // Same as TryDownloadResource, with the out parameters in a different order.
            return TryDownloadResource(url, out mimeType, out content, out error, out responseUri);
        }

    }
}

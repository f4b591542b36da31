using System;
using System.Collections.Generic;

namespace solreDor.Instructions.Helpers
{
    /// <summary>
    /// The addresses the migration's input helper works with.
    /// </summary>
    public static class UrlHelper
    {
        public static Uri GenerateUri(string url)
        {
            return new Uri(url);
        }

        /// <summary>
        /// The address with the path appended, its segments escaped.
        /// </summary>
        public static Uri UrlPlusEncodedPath(Uri url, string path)
        {
            return new Uri(url.AbsoluteUri.TrimEnd('/') + "/" + Uri.EscapeUriString((path ?? string.Empty).TrimStart('/')));
        }

        /// <summary>
        /// The parent addresses of an address, nearest first: http://h/a/b gives http://h/a and http://h.
        /// </summary>
        public static List<string> GetUrlCollection(string url)
        {
            var urls = new List<string>();
            var uri = new Uri(url);
            var segments = uri.AbsolutePath.Trim('/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            for (int count = segments.Length - 1; count >= 0; count--)
                urls.Add(GetSiteUrlFromUrl(uri) + "/" + string.Join("/", segments, 0, count));
            return urls.ConvertAll(u => u.TrimEnd('/'));
        }

        /// <summary>
        /// The scheme, host and port of the address.
        /// </summary>
        public static string GetSiteUrlFromUrl(Uri url)
        {
            return url.GetLeftPart(UriPartial.Authority);
        }
    }
}

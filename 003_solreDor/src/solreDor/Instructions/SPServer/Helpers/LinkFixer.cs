using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using solreDor.Instructions.DownloadSpider.Helpers;
using solreDor.Instructions;
using solreDor.Instructions.Helpers;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;

namespace solreDor.Instructions.SPServer.Helpers
{
    public class LinkFixer : solreDor.Logs.LoggedClass
    {
        public LinkFixer()
        {
        }

        /// <summary>
        /// Rewrites links that sit before one of the two startFun markers so they point at their
        /// absolute URL; other links are only logged.
        /// </summary>
        public string AbsoluteUrls(string pageUrl, string content)
        {
            ResourceHelper helper = new ResourceHelper();
            Dictionary<string, string> dict = helper.GetResourceUrls(pageUrl, content, UrlType.Absolute);

            foreach (var kvp in dict)
            {
                // mailto, javascript and ftp links are left alone and are not logged as
                // unprocessed.
                if (!kvp.Value.Contains("mailto:") && !kvp.Value.Contains("javascript:") && !kvp.Value.Contains("ftp:"))
                {
                    bool handled = false;
                    try
                    {
                        // A link is counted as handled once either marker matches; any exception
                        // thrown while rewriting leaves it unhandled, so it is logged.
                        handled = HandleLink("c4ScriptCommon.startFun", ref content, kvp.Key, kvp.Value, pageUrl);
                        handled = handled || HandleLink("c4ScriptContentCommon.startFun", ref content, kvp.Key, kvp.Value, pageUrl);
                    }
                    catch { }

                    if (!handled)
                    {
                        string s = string.Format("Could not process link {0} ({1}) on page {2}", kvp.Key, kvp.Value, pageUrl);
                        this.LogWarning(s);
                    }
                }
            }

            try
            {
                // Unescaping runs after the rewrites; if the content holds an invalid escape
                // sequence it is returned unchanged.
                content = Regex.Unescape(content);
            }
            catch (Exception) { }

            // filters
            List<string> filters = new List<string>("ScriptResx.ashx|blank.js".Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries));
            foreach (var item in filters)
            {
                // Blacklisted fragments are only logged and stay in the content.
                if (content.Contains(item))
                {
                    this.LogInformation("Blacklisted filter found in content: {0}", item);
                }
            }

            return content;
        }

        /// <summary>
        /// Rewrites links whose resolved URL ends with a key in docs so they point at that key's
        /// new location.
        /// </summary>
        public string UpgradeUrls(string oldUrl, string content, Dictionary<string, string> docs)
        {
            this.LogInformation("Start updating links in previously downloaded content");

            ResourceHelper helper = new ResourceHelper();
            Dictionary<string, string> dict = helper.GetResourceUrls(oldUrl, content, UrlType.Migration);

            List<string> extensions = new List<string>("jpg|gif|png".Split('|'));

            foreach (var kvp in dict)
            {
                // The first key that is a suffix of the URL wins, so with overlapping keys the
                // result follows dictionary order.
                string url = docs.Keys.ToList().FirstOrDefault(i => kvp.Value.EndsWith(i, StringComparison.OrdinalIgnoreCase));
                if (url != null)
                {
                    this.LogInformation("Found link to document {0}", url);

                    bool isHandled = false;
                    string uri = docs[url];

                    try
                    {
                        Uri u = new Uri(kvp.Key);
                        // A fragment on the original link is carried over; for "a.htm#s2" mapped
                        // to "/docs/a.aspx" the result is "/docs/a.aspx#s2".
                        if (kvp.Key.Contains("#"))
                        {
                            uri = uri + u.Fragment;
                        }
                    }
                    catch (Exception) { }

                    extensions.ForEach(delegate(string add)
                    {
                        if (content.Contains(add))
                        {
                        }
                    });

                    if (!isHandled)
                    {
                        this.LogWarning("Link {0} replaced by {1}", kvp.Key, uri);
                        // Replacement is plain text, so every occurrence of the old link anywhere
                        // in the content changes, not only those inside href attributes.
                        content = content.Replace(kvp.Key, uri);
                    }
                }
            }

            return content;
        }

        /// <summary>
        /// Matches href="org" followed by the marker id later in the same tag and swaps the href
        /// while keeping the text in between through $1.
        /// </summary>
        private bool HandleLink(string id, ref string content, string org, string link, string pageUrl)
        {
            // org and id are inserted into the pattern without escaping, so regex characters in a
            // link such as ? or . are read as pattern syntax.
            string pattern = string.Format("href=\"{0}\"([^>]*){1}", org, id);
            Regex regTag = new Regex(pattern, RegexOptions.IgnoreCase);
            if (regTag.IsMatch(content))
            {
                // "#top" is reported as handled but never rewritten.
                if (org.ToLower() == "#top")
                {
                    return true;
                }

                string target = link;
                if (org.Contains("#"))
                {
                    Uri u = new Uri(new Uri(pageUrl), org);
                    string fragment = u.Fragment;
                    target = new Uri(new Uri(link), fragment).ToString();
                }
                this.LogWarning(string.Format("Hash link {0} replaced by {1}", org, target));

                content = regTag.Replace(content, string.Format("href=\"{0}\"$1{1}", target, id));
                return true;
            }
            return false;
        }
    }
}

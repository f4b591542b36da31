using System.Collections.Generic;
using Microsoft.SharePoint;

namespace solreDor.Instructions.Helpers
{
    public static class SharePointHelper
    {
        public static SPSite GetSPSite(string url)
        {
            return new SPSite(url);
        }

        /// <summary>
        /// The webs of the site collection, as URLs relative to it.
        /// </summary>
        public static IEnumerable<string> GetSites(SPSite site)
        {
            return site.AllWebs.Names;
        }
    }
}

using System;
using System.Linq;
using Microsoft.SharePoint.Publishing;

namespace solreDor.Instructions.SPServer.Helpers
{
    public static class SPPublishingWebHelper
    {
        /// <summary>
        /// The page of that title or file name; null when there is none.
        /// </summary>
        public static PublishingPage GetPageByName(PublishingWeb web, string name)
        {
            return web.GetPublishingPages().Cast<PublishingPage>().FirstOrDefault(p => string.Equals(Convert.ToString(p.ListItem["Title"]), name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.ListItem.File.Name, SPHelper.AddASPXFileExtension(name), StringComparison.OrdinalIgnoreCase));
        }

        public static PublishingPage AddPage(PublishingWeb web, string name, PageLayout layout)
        {
            return web.GetPublishingPages().Add(SPHelper.AddASPXFileExtension(name), layout);
        }
    }
}

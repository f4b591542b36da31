using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;

namespace solreDor.Instructions
{
    /// <summary>
    /// SharePoint objects as the migration's instructions and helpers use them.
    /// </summary>
    public static class SharePointExtensions
    {
        /// <summary>
        /// The web's list of that title, else the one at that URL below the web.
        /// </summary>
        public static SPList SPGetList(this SPWeb web, string name)
        {
            return web.Lists.TryGetList(name) ?? web.GetList(web.ServerRelativeUrl.TrimEnd('/') + "/" + name);
        }

        /// <summary>
        /// Whether the web has a pages library.
        /// </summary>
        public static bool IsPublishingWeb(this SPWeb web)
        {
            return Microsoft.SharePoint.Publishing.PublishingWeb.GetPublishingWeb(web).PagesList != null;
        }

        public static PublishingWeb PublishingWeb(this SPWeb web)
        {
            return Microsoft.SharePoint.Publishing.PublishingWeb.GetPublishingWeb(web);
        }

        public static string EnsureUerUrl(this SPWeb web)
        {
            return web.Url;
        }

        public static bool ExistsOnServer(this SPFile file)
        {
            return file.Exists;
        }

        public static SPListItem GetListItem(this SPFile file)
        {
            return file.Item;
        }

        public static T GetList<T>(this SPFile file) where T : SPList
        {
            return (T)file.Item.ParentList;
        }

        public static SPField SPGetFieldByInternalName(this SPFieldCollection fields, string internalName)
        {
            return fields.GetFieldByInternalName(internalName);
        }

        /// <summary>
        /// The page's title as its meta keywords, where its library has the keywords field.
        /// </summary>
        public static void SetMetaKeywordsNoRepair(this PublishingPage page)
        {
            var item = page.ListItem;
            if (item.ParentList.Fields.ContainsField("SeoKeywords"))
                item["SeoKeywords"] = item["Title"];
        }
    }
}

/*
 * Wraps a site collection opened from a URL as the primary object and hands the SPSite to
 * DisposeWrapper.
 */
using RentaDex.Core.HierarchyProvider;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;

namespace RentaDex.SharePoint.Providers
{
    public class SiteObjectWrapper : ObjectWrapper
    {
        public SiteObjectWrapper(string siteUrl)
        {
            var site = new SPSite(siteUrl);
            this.PrimaryObject = site;
            this.DisposeWrapper.Add(site);
        }
    }
}

/*
 * Opens the web at a URL through a new SPSite, exposes it as both Web and PrimaryObject, and gives
 * both the site and the web to DisposeWrapper.
 */
using RentaDex.Core.HierarchyProvider;
using Microsoft.SharePoint;

namespace RentaDex.SharePoint.Providers
{
    public class WebObjectWrapper : ObjectWrapper
    {
        public SPWeb Web { get; private set; }
        public WebObjectWrapper(string webUrl)
        {
            var site = new SPSite(webUrl);
            var web = site.OpenWeb();
            this.PrimaryObject = this.Web = web;

            this.DisposeWrapper.Add(site);
            this.DisposeWrapper.Add(web);
        }
    }
}

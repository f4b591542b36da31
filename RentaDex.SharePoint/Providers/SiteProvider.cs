/*
 * Hierarchy provider for site collections. The children of a web application node are its sites,
 * and each node key is the site URL followed by |Site. GetObjectWrapperFromNode reopens a site
 * from the key's first part, and GetNodeData reads the title and key from the wrapped site.
 */
using System.Collections.Generic;
using System.Linq;

using RentaDex.Core.HierarchyProvider;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;

namespace RentaDex.SharePoint.Providers
{
    public class SiteProvider : IHierarchyProvider
    {

        #region IHierarchyProvider Members

        public void Initialize(RentaDex.Core.Forms.UIContext uiContext)
        {

        }

        public HierarchyNodeData[] GetChildNodeDatas(HierarchyNode node, ObjectWrapper wrapper, string requestedChildType)
        {
            // The parent wrapper must hold an SPWebApplication. Each enumerated SPSite is disposed
            // as soon as its node data is read, and the results are sorted by server-relative URL.
            SPWebApplication app = (SPWebApplication)wrapper.PrimaryObject;
            List<HierarchyNodeData> data = new List<HierarchyNodeData>();
            foreach (SPSite s in app.Sites)
            {
                data.Add(GetNodeDataFromSite(s));
                s.Dispose();
            }

            return data.OrderBy(nd => nd.Title).ToArray();
        }

        public ObjectWrapper GetObjectWrapperFromNode(HierarchyNode node)
        {
            // Key url|Site resolves to url, which opens a new SPSite held by the returned wrapper.
            return new SiteObjectWrapper(Helper.GetFirstSepPart(node.Key));

        }

        public HierarchyNodeData GetNodeData(HierarchyNode node, ObjectWrapper wrapper)
        {
            // A null wrapper makes this method open its own site, disposed with that wrapper once
            // the node data is read.
            if (wrapper == null)
                using (wrapper = this.GetObjectWrapperFromNode(node))
                    return GetNodeDataFromSite((SPSite)wrapper.PrimaryObject);
            return GetNodeDataFromSite((SPSite)wrapper.PrimaryObject);
        }

        private HierarchyNodeData GetNodeDataFromSite(SPSite site)
        {
            return new HierarchyNodeData()
            {
                Title = site.ServerRelativeUrl,
                Key = site.Url + "|" + "Site"
            };
        }
        #endregion
    }
}

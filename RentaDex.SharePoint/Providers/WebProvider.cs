/*
 * Hierarchy provider for webs: under a site collection it yields only the root web, and under a
 * web its direct subwebs. Keys are the web URL followed by |Web. GetObjectWrapperFromNode reopens
 * the web from the key's first part through WebObjectWrapper.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;
using RentaDex.Core.HierarchyProvider;


namespace RentaDex.SharePoint.Providers
{
    public class WebProvider : IHierarchyProvider
    {
        #region IHierarchyProvider Members

        public void Initialize(RentaDex.Core.Forms.UIContext uiContext)
        {
        }

        public ObjectWrapper GetObjectWrapperFromNode(HierarchyNode node)
        {
            return new WebObjectWrapper(Helper.GetFirstSepPart(node.Key));

        }

        public HierarchyNodeData GetNodeData(HierarchyNode node, ObjectWrapper wrapper)
        {
            return this.GetNodeDataFromWeb((SPWeb)wrapper.PrimaryObject);
        }

        public HierarchyNodeData[] GetChildNodeDatas(HierarchyNode node, ObjectWrapper wrapper, string requestedChildType)
        {
            List<HierarchyNodeData> data = new List<HierarchyNodeData>();
            // Any other primary object type yields an empty array. Subwebs are disposed right
            // after their node data is read, and the results are sorted by title.
            if (wrapper.PrimaryObject is SPSite)
            {
                using (var web = ((SPSite)wrapper.PrimaryObject).RootWeb)
                {
                    data.Add(GetNodeDataFromWeb(web));
                }
            }
            else if (wrapper.PrimaryObject is SPWeb)
            {
                foreach (SPWeb s in ((SPWeb)wrapper.PrimaryObject).Webs)
                {
                    data.Add(GetNodeDataFromWeb(s));
                    s.Dispose();
                }
            }
            return data.OrderBy(nd => nd.Title).ToArray();
        }

        private HierarchyNodeData GetNodeDataFromWeb(SPWeb web)
        {
            // A root web has an empty Name and is shown as /, followed by the web template in
            // parentheses.
            return new HierarchyNodeData()
            {
                Title = (web.Name.Length == 0 ? "/" : web.Name) + " (" + web.WebTemplate + ")",
                Key = web.Url + "|" + "Web"
            };
        }
        #endregion
    }
}

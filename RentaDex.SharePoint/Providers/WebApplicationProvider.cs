/*
 * Hierarchy provider listing the web applications of the local farm's web service. Titles and keys
 * are both built from the default-zone response URL. GetObjectWrapperFromNode finds the
 * application again by comparing that URL with the key's first part.
 */
using System;
using System.Linq;
using Microsoft.SharePoint.Administration;
using RentaDex.Core.HierarchyProvider;


namespace RentaDex.SharePoint.Providers
{
    public class WebApplicationProvider : IHierarchyProvider
    {
        #region IHierarchyProvider Members

        public void Initialize(RentaDex.Core.Forms.UIContext uiContext)
        {
        }

        public HierarchyNodeData[] GetChildNodeDatas(HierarchyNode node, ObjectWrapper wrapper, string requestedChildType)
        {
            // Node and wrapper are ignored, and the results keep the collection's order without
            // sorting.
            return this.GetWebApplications().Select(app => GetNodeDataFromApplication(app)).ToArray();
           
        }

        public ObjectWrapper GetObjectWrapperFromNode(HierarchyNode node)
        {
            return new ObjectWrapper(GetWebApplicationFromUrl(Helper.GetFirstSepPart(node.Key)));
        }

        public HierarchyNodeData GetNodeData(HierarchyNode node, ObjectWrapper wrapper)
        {
            return this.GetNodeDataFromApplication((SPWebApplication)wrapper.PrimaryObject);
        }

        private HierarchyNodeData GetNodeDataFromApplication(SPWebApplication app)
        {
            // The title trims the trailing slash, but the key keeps the untrimmed AbsoluteUri,
            // which is what GetWebApplicationFromUrl compares against.
            return new HierarchyNodeData()
            {
                Title = app.Name + " (" + app.AlternateUrls.GetResponseUrl(SPUrlZone.Default).Uri.AbsoluteUri.TrimEnd('/') + ")",
                Key = app.AlternateUrls.GetResponseUrl(SPUrlZone.Default).Uri.AbsoluteUri + "|" + "WebApplication"
            };
        }

        private SPWebApplicationCollection GetWebApplications()
        { 
            var farm = SPFarm.Local;
            SPWebService service = farm.Services.GetValue<SPWebService>();
            return service.WebApplications;
        }

        private SPWebApplication GetWebApplicationFromUrl(string url)
        {
            // When no application matches, this returns null, which is then wrapped as the primary
            // object.
            return this.GetWebApplications().FirstOrDefault(wa => wa.AlternateUrls.GetResponseUrl(SPUrlZone.Default).Uri.AbsoluteUri == url);
        }

        #endregion
    }
}

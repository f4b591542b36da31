/*
 * Supplies tree nodes for the web parts on a SharePoint page, and warns when a selected web part
 * sits on a page that needs checking out. Child nodes are built only for existing .aspx files: one
 * per web part in the shared-scope manager, sorted by title. Each node key joins the page URL and
 * the web part ID with '|'. GetObjectWrapperFromNode takes those two parts of the key back out to
 * rebuild a WPObjectWrapper, so the key format and the wrapper constructor must stay in step.
 * Initialize hooks the selection handler onto the tree view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using System.IO;
using RentaDex.SharePoint.WPEditor.Helpers;
using System.Web.UI.WebControls.WebParts;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;

namespace RentaDex.SharePoint.WPEditor.Providers
{
    public class WPProvider : RentaDex.Core.HierarchyProvider.IHierarchyProvider
    {
        public void Initialize(Core.Forms.UIContext uiContext)
        {
            uiContext.TreeView.AfterSelect += TreeView_AfterSelect;
        }

        public Core.HierarchyProvider.ObjectWrapper GetObjectWrapperFromNode(Core.HierarchyProvider.HierarchyNode node)
        {
            // Expects keys in the url|id shape built by GetNodeDataFromWP below.
            return new WPObjectWrapper(RentaDex.SharePoint.Providers.Helper.GetFirstSepPart(node.Key),
                                       RentaDex.SharePoint.Providers.Helper.GetLastSepPart(node.Key));
        }

        public Core.HierarchyProvider.HierarchyNodeData GetNodeData(Core.HierarchyProvider.HierarchyNode node, Core.HierarchyProvider.ObjectWrapper wrapper)
        {
            return GetNodeDataFromWP((WPObjectWrapper)wrapper);
        }

        public Core.HierarchyProvider.HierarchyNodeData[] GetChildNodeDatas(Core.HierarchyProvider.HierarchyNode node, Core.HierarchyProvider.ObjectWrapper wrapper, string requestedChildType)
        {
            List<Core.HierarchyProvider.HierarchyNodeData> list = new List<Core.HierarchyProvider.HierarchyNodeData>();

            SPFile spFile = wrapper.PrimaryObject as SPFile;
            if (spFile != null)
            {
                // The extension comparison ignores case, so PAGE.ASPX qualifies; other file types
                // and missing files yield no children.
                if (spFile.Exists && (string.Compare(Path.GetExtension(spFile.Name), ".aspx", true) == 0))
                {
                    SPLimitedWebPartManager spLimitedWebPartManager = spFile.GetLimitedWebPartManager(PersonalizationScope.Shared);
                    if (spLimitedWebPartManager != null)
                    {
                        // The same file and manager are passed for every web part, so all keys and
                        // titles come from one page load.
                        list.AddRange(spLimitedWebPartManager.WebParts.Cast<WebPart>().Select(wp => GetNodeDataFromWP(spFile, spLimitedWebPartManager, wp)));
                    }
                }
            }

            // Titles start with "(zone: index)" and sort as strings, so "(Main: 10)" comes before
            // "(Main: 2)".
            return list.OrderBy(nd => nd.Title).ToArray();
        }

        private Core.HierarchyProvider.HierarchyNodeData GetNodeDataFromWP(WPObjectWrapper wpWrapper)
        {
            return GetNodeDataFromWP(wpWrapper.File, wpWrapper.LimitedWPManager, wpWrapper.WebPart);
        }

        private Core.HierarchyProvider.HierarchyNodeData GetNodeDataFromWP(SPFile spFile, SPLimitedWebPartManager spLimitedWebPartManager, WebPart webPart)
        {
            return new Core.HierarchyProvider.HierarchyNodeData()
            {
                Title = GetWPTitle(spLimitedWebPartManager, webPart),
                Key = spFile.ParentFolder.ParentWeb.Url.TrimEnd(new char[] { '/' }) + "/" + spFile.Url + "|" + webPart.ID
            };
        }

        internal static string GetWPTitle(SPLimitedWebPartManager limitedWPManager, WebPart webPart)
        {
            // A closed part titled News at index 2 in zone Left shows "(Left: 2) News (closed)". A
            // part whose type is named ErrorWebPart shows "Error" in place of its title.
            return "(" + GetZoneID(limitedWPManager, webPart) + ": " + webPart.ZoneIndex + ") " + (webPart.GetType().Name == "ErrorWebPart" ? "Error" : webPart.Title) + (webPart.IsClosed ? " (closed)" : "");
        }

        internal static string GetZoneID(SPLimitedWebPartManager limitedWPManager, WebPart webPart)
        {
            // SharePoint's own WebPart subclass carries its ZoneID; other ASP.NET web parts need
            // the manager to look the zone up.
            if (webPart is Microsoft.SharePoint.WebPartPages.WebPart)
            {
                return ((Microsoft.SharePoint.WebPartPages.WebPart)webPart).ZoneID;
            }
            else
            {
                return limitedWPManager.GetZoneID(webPart);
            }
        }

        private void TreeView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            RentaDex.Core.Forms.UIContext uiContext = RentaDex.Core.Forms.UIContext.Current;

            RentaDex.Core.HierarchyProvider.HierarchyNode currentNode = uiContext.TreeViewDataSource.GetHierarchyNodeFromTreeNode<RentaDex.Core.HierarchyProvider.HierarchyNode>(e.Node);

            // Only web part nodes whose parent is a File node are checked; the parent's wrapper is
            // disposed once the check finishes.
            if (currentNode != null && currentNode.Type == "WebPart" && ((RentaDex.Core.HierarchyProvider.HierarchyNode)currentNode.ParentNode).Type == "File")
            {
                using (RentaDex.Core.HierarchyProvider.ObjectWrapper spFileWrapper = ((RentaDex.Core.HierarchyProvider.HierarchyNode)currentNode.ParentNode).GetObjectWrapper())
                {
                    // The message is only a warning: the selection stays as it is either way.
                    if (FileHelper.FileNeedsCheckout((SPFile)spFileWrapper.PrimaryObject))
                    {
                        MessageBox.Show(uiContext.MainForm, "You need to check out the page first before you can save your changes.", "Warning.");
                    }
                }
            }
       }
    }
}

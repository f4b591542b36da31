/*
 * Exposes SharePoint list views as hierarchy nodes. GetNodeData builds each node key from the web
 * URL, list ID and view ID joined by '|'. GetObjectWrapperFromNode splits that key to construct a
 * ViewWrapper, which looks up the view through the web. Views appear as children only of a list
 * view web part wrapper whose second secondary object is the SPFile containing it.
 */
using System;
using System.Collections.Generic;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;

using RentaDex.Core.Forms;
using RentaDex.Core.HierarchyProvider;

namespace RentaDex.SharePoint.WPEditor.Providers {
  public class ViewWrapper : RentaDex.SharePoint.Providers.WebObjectWrapper {
    public SPView View {
      get {
        return (SPView)PrimaryObject;
      }
    }
    public ViewWrapper(string url, Guid listID, Guid viewID)
      : base(url) {
      SPWeb web = Web;
      SPList list = web.Lists[listID];
      SPView view = list.Views[viewID];

      PrimaryObject = view;
      // The web is kept next to the view, so the wrapper holds both the view and the web it was
      // resolved from.
      SecondaryObjects = new object[] { web };
    }
  }

  public class ViewProvider : IHierarchyProvider {
    #region IHierarchyProvider Members
    public void Initialize(UIContext uiContext) {
    }
    public ObjectWrapper GetObjectWrapperFromNode(HierarchyNode node) {
      string[] key = node.Key.Split('|');

      // Parts are read in the order GetNodeData writes them: URL, list ID, view ID; a key with
      // fewer than three parts throws.
      return new ViewWrapper(key[0], new Guid(key[1]), new Guid(key[2]));
    }
    public HierarchyNodeData GetNodeData(HierarchyNode node, ObjectWrapper wrapper) {
      return GetNodeData((SPView)wrapper.PrimaryObject);
    }
    public HierarchyNodeData[] GetChildNodeDatas(HierarchyNode node, ObjectWrapper wrapper, string requestedChildType) {
      List<HierarchyNodeData> list = new List<HierarchyNodeData>();

      // expanding a ListViewWebPart or XsltListViewWebPart displays the Views node
      if (wrapper.SecondaryObjects != null && wrapper.SecondaryObjects.Length > 1 && wrapper.SecondaryObjects[1] is SPFile) {
        SPWeb web = ((SPFile)wrapper.SecondaryObjects[1]).ParentFolder.ParentWeb;
        Guid listId = Guid.Empty;
        Guid viewId = Guid.Empty;

        if (wrapper.PrimaryObject is ListViewWebPart) {
          ListViewWebPart wp = (ListViewWebPart)wrapper.PrimaryObject;

          listId = wp.ListId;
          viewId = new Guid(wp.ViewGuid);
        } else if (wrapper.PrimaryObject is XsltListViewWebPart) {
          XsltListViewWebPart wp = (XsltListViewWebPart)wrapper.PrimaryObject;

          listId = wp.ListId;
          viewId = new Guid(wp.ViewGuid);
        }
        // Both IDs stay empty for any other primary object type, so no child is added and the
        // returned array is empty.
        if (listId != Guid.Empty && viewId != Guid.Empty) {
          SPList viewList = web.Lists[listId];
          SPView view = viewList.Views[viewId];

          list.Add(GetNodeData(view));
        }
      }
      return list.ToArray();
    }
    #endregion

    private HierarchyNodeData GetNodeData(SPView view) {
      return new HierarchyNodeData() {
        Title = string.IsNullOrEmpty(view.Title) ? "View (no title)" : "View (" + view.Title + ")",
        Key = view.ParentList.ParentWeb.Url.TrimEnd('/') + "|" + view.ParentList.ID + "|" + view.ID
      };
    }
  }
}

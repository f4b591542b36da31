/*
 * Supplies tree nodes for the folders and files of a site. Child lists come from a site's root
 * folder, or from a folder's subfolders or files, and are sorted by title. Each node key joins the
 * web URL, the item's site-relative URL and a "|Folder" or "|File" suffix. The URL part of the key
 * later goes to FileObjectWrapper, whose SPFolder or SPFile GetNodeData casts to build the node.
 * Initialize does nothing, so no UI events are hooked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.SharePoint;
using RentaDex.SharePoint.WPEditor.Helpers;
using RentaDex.Core.ActionProvider;
using System.Reflection;

namespace RentaDex.SharePoint.WPEditor.Providers
{
    /// <summary>
    /// Lists the folders and files under a site or folder node.
    /// </summary>
    public class FileProvider : RentaDex.Core.HierarchyProvider.IHierarchyProvider
    {
        public void Initialize(Core.Forms.UIContext uiContext)
        {
        }

        public Core.HierarchyProvider.ObjectWrapper GetObjectWrapperFromNode(Core.HierarchyProvider.HierarchyNode node)
        {
            // Keys end in "|Folder" or "|File"; only the URL part is used and the node type
            // decides which wrapper to build.
            if (node.Type == "Folder")
            {
                return new FileObjectWrapper(RentaDex.SharePoint.Providers.Helper.GetFirstSepPart(node.Key),
                                             true);
            }
            else
            {
                return new FileObjectWrapper(RentaDex.SharePoint.Providers.Helper.GetFirstSepPart(node.Key),
                                             false);
            }
        }

        public Core.HierarchyProvider.HierarchyNodeData GetNodeData(Core.HierarchyProvider.HierarchyNode node, Core.HierarchyProvider.ObjectWrapper wrapper)
        {
            if (node.Type == "Folder")
            {
                // The cast relies on GetObjectWrapperFromNode having built the wrapper with
                // isFolder matching the node type; a mismatched node would throw
                // InvalidCastException here.
                return GetNodeDataFromFolder((SPFolder)wrapper.PrimaryObject);
            }
            else
            {
                return GetNodeDataFromFile((SPFile)wrapper.PrimaryObject);
            }
        }

        public Core.HierarchyProvider.HierarchyNodeData[] GetChildNodeDatas(Core.HierarchyProvider.HierarchyNode node, Core.HierarchyProvider.ObjectWrapper wrapper, string requestedChildType)
        {
            List<Core.HierarchyProvider.HierarchyNodeData> list = new List<Core.HierarchyProvider.HierarchyNodeData>();

            // A site node starts at its root folder; any other object yields no children.
            SPFolder spFolder = null;
            if (wrapper.PrimaryObject is SPWeb)
            {
                spFolder = ((SPWeb)wrapper.PrimaryObject).RootFolder;
            }
            else if (wrapper.PrimaryObject is SPFolder)
            {
                spFolder = wrapper.PrimaryObject as SPFolder;
            }

            if (spFolder != null)
            {
                // Any child type other than "Folder" is treated as a request for files.
                if (requestedChildType == "Folder")
                {
                    // SubFolders and Files are non-generic collections, so Cast is needed before
                    // Select.
                    list.AddRange(spFolder.SubFolders.Cast<SPFolder>().Select(f => GetNodeDataFromFolder(f)));
                }
                else
                {
                    list.AddRange(spFolder.Files.Cast<SPFile>().Select(f => GetNodeDataFromFile(f)));
                }
            }

            // Folders and files are requested in separate calls, so each sorted array holds only
            // one kind of item.
            return list.OrderBy(nd => nd.Title).ToArray();
        }

        private Core.HierarchyProvider.HierarchyNodeData GetNodeDataFromFolder(SPFolder folder)
        {
            // The root folder has an empty name and is titled "/". Trimming the trailing slash
            // avoids a doubled slash: web URL "W/" with folder Url "Docs" gives the key
            // "W/Docs|Folder".
            return new Core.HierarchyProvider.HierarchyNodeData()
            {
                Title = folder.Name.Length == 0 ? "/" : folder.Name,
                Key = folder.ParentWeb.Url.TrimEnd(new char[] { '/' }) + "/" + folder.Url + "|Folder"
            };
        }

        private Core.HierarchyProvider.HierarchyNodeData GetNodeDataFromFile(SPFile file)
        {
            // Checked-out files get the file_co.gif resource, qualified by the executing
            // assembly's full name so it can be loaded from this assembly; other files leave
            // ImageResource null.
            return new Core.HierarchyProvider.HierarchyNodeData()
            {
                Title = file.Name,
                Key = file.ParentFolder.ParentWeb.Url.TrimEnd(new char[] { '/' }) + "/" + file.Url + "|File",
                ImageResource = file.Level == SPFileLevel.Checkout ? "RentaDex.SharePoint.WPEditor.Resources.file_co.gif, " + Assembly.GetExecutingAssembly().FullName : null
            };
        }
    }
}

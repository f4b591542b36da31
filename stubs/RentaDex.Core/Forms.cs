// Stands in for the RentaDex host (RentaDex.Core.Forms): what the host's window lends the plug-ins.
using System.Windows.Forms;
using RentaDex.Core.HierarchyProvider;

namespace RentaDex.Core.Forms
{
    public class UIContext
    {
        public static UIContext Current { get; set; }

        public TreeView TreeView { get; set; }

        public TreeViewDataSource TreeViewDataSource { get; set; }

        /// <summary>The owner of the plug-ins' dialogs.</summary>
        public Form MainForm { get; set; }
    }

    /// <summary>Finds the node behind a tree node (the host keeps it in the tree node's Tag).</summary>
    public class TreeViewDataSource
    {
        public T GetHierarchyNodeFromTreeNode<T>(TreeNode treeNode) where T : BaseHierarchyNode => treeNode == null ? null : treeNode.Tag as T;
    }
}

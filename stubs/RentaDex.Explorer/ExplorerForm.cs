// The example host's window: the tree from a web application URL (a node's children loaded as it
// opens), a property grid on the selected node's object (its wrapper kept while it is selected),
// and the node's visible actions in a context menu; after an action that changed something the
// nodes beside it are listed again.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using RentaDex.Core.ActionProvider;
using RentaDex.Core.Forms;
using RentaDex.Core.HierarchyProvider;

namespace RentaDex.Explorer
{
    public class ExplorerForm : Form
    {
        private readonly TreeView tree = new TreeView { Dock = DockStyle.Fill, HideSelection = false };
        private readonly PropertyGrid grid = new PropertyGrid { Dock = DockStyle.Fill };
        private readonly ImageList images = new ImageList();
        private readonly Host host;
        private ObjectWrapper selected;

        public ExplorerForm(string url)
        {
            Text = "RentaDex Explorer - " + url;
            ClientSize = new Size(900, 600);
            images.Images.Add(string.Empty, new Bitmap(16, 16));
            tree.ImageList = images;
            var split = new SplitContainer { Dock = DockStyle.Fill };
            split.Panel1.Controls.Add(tree);
            split.Panel2.Controls.Add(grid);
            Controls.Add(split);
            split.SplitterDistance = 450;
            host = new Host(new UIContext { TreeView = tree, TreeViewDataSource = new TreeViewDataSource(), MainForm = this });
            tree.BeforeExpand += (s, e) => Safe(() => Expand(e.Node));
            tree.AfterSelect += (s, e) => Safe(() => Select(e.Node));
            tree.NodeMouseClick += (s, e) =>
            {
                if (e.Button != MouseButtons.Right) return;
                tree.SelectedNode = e.Node;
                Safe(() => ActionMenu(e.Node).Show(tree, e.Location));
            };
            Load += (s, e) => Safe(() =>
            {
                var root = host.Root(url);
                using (var wrapper = root.GetObjectWrapper())
                {
                    if (wrapper.PrimaryObject == null) throw new ArgumentException("There is no web application at " + url + ".");
                    tree.Nodes.Add(TreeNodeOf(root, root.Provider.GetNodeData(root, wrapper)));
                }
            });
            FormClosed += (s, e) => { if (selected != null) selected.Dispose(); };
        }

        private void Safe(Action action)
        {
            try { action(); }
            catch (Exception e) { MessageBox.Show(this, e.Message, e.GetType().Name); }
        }

        private TreeNode TreeNodeOf(HierarchyNode node, HierarchyNodeData data)
        {
            var treeNode = new TreeNode(data.Title) { Tag = node, ImageKey = ImageKeyOf(data.ImageResource), SelectedImageKey = ImageKeyOf(data.ImageResource) };
            if (host.HasChildTypes(node)) treeNode.Nodes.Add(new TreeNode("..."));
            return treeNode;
        }

        /// <summary>The key of the icon "resource, assembly" in the image list, loaded at first use.</summary>
        private string ImageKeyOf(string resource)
        {
            if (string.IsNullOrEmpty(resource)) return string.Empty;
            if (!images.Images.ContainsKey(resource))
            {
                int cut = resource.IndexOf(", ", StringComparison.Ordinal);
                using (var stream = Assembly.Load(resource.Substring(cut + 2)).GetManifestResourceStream(resource.Substring(0, cut)))
                {
                    images.Images.Add(resource, new Bitmap(Image.FromStream(stream)));
                }
            }
            return resource;
        }

        /// <summary>Lists a node's children when it opens the first time (or again after a refresh).</summary>
        private void Expand(TreeNode treeNode)
        {
            if (treeNode.Nodes.Count != 1 || treeNode.Nodes[0].Tag != null) return;
            var node = (HierarchyNode)treeNode.Tag;
            treeNode.Nodes.Clear();
            using (var wrapper = node.GetObjectWrapper())
            {
                treeNode.Nodes.AddRange(host.Children(node, wrapper).Select(c => TreeNodeOf(c.Key, c.Value)).ToArray());
            }
        }

        private void Select(TreeNode treeNode)
        {
            if (selected != null) selected.Dispose();
            selected = null;
            grid.SelectedObject = null;
            var node = treeNode == null ? null : treeNode.Tag as HierarchyNode;
            if (node == null) return;
            selected = node.GetObjectWrapper();
            grid.SelectedObject = selected.PrimaryObject;
        }

        private ContextMenuStrip ActionMenu(TreeNode treeNode)
        {
            var menu = new ContextMenuStrip();
            var node = (HierarchyNode)treeNode.Tag;
            foreach (var action in host.VisibleActions(node, selected))
            {
                menu.Items.Add(action, null, (s, e) => Safe(() =>
                {
                    if (host.Run(node, selected, action) != ActionResult.None) RefreshNode(treeNode);
                }));
            }
            return menu;
        }

        /// <summary>Lists the node and its siblings again (titles, icons, order; a deleted node goes) and selects it again.</summary>
        private void RefreshNode(TreeNode treeNode)
        {
            var node = (HierarchyNode)treeNode.Tag;
            bool expanded = treeNode.IsExpanded;
            var parent = treeNode.Parent;
            TreeNode again;
            if (parent == null)
            {
                using (var wrapper = node.GetObjectWrapper()) again = TreeNodeOf(node, node.Provider.GetNodeData(node, wrapper));
                tree.Nodes.Clear();
                tree.Nodes.Add(again);
            }
            else
            {
                parent.Nodes.Clear();
                parent.Nodes.Add(new TreeNode("..."));
                Expand(parent);
                again = parent.Nodes.Cast<TreeNode>().FirstOrDefault(n => ((HierarchyNode)n.Tag).Type == node.Type && ((HierarchyNode)n.Tag).Key == node.Key);
            }
            tree.SelectedNode = again ?? parent;
            if (again != null && expanded) again.Expand();
        }
    }
}

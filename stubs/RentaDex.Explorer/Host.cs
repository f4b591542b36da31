// The host's part of the RentaDex explorer (not in the repository) for the SharePoint plug-ins:
// which provider gives each node type, which child types a node lists and which actions it
// offers; child nodes made from the providers' node data; actions run by name as the host does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using RentaDex.Core.ActionProvider;
using RentaDex.Core.Forms;
using RentaDex.Core.HierarchyProvider;
using RentaDex.SharePoint.Providers;
using RentaDex.SharePoint.WPEditor.Providers;

namespace RentaDex.Explorer
{
    public class Host
    {
        private readonly Dictionary<string, IHierarchyProvider> providers = new Dictionary<string, IHierarchyProvider>();
        private readonly Dictionary<string, string[]> childTypes = new Dictionary<string, string[]>
        {
            { "WebApplication", new[] { "Site" } },
            { "Site", new[] { "Web" } },
            { "Web", new[] { "Web", "Folder", "File" } },
            { "Folder", new[] { "Folder", "File" } },
            { "File", new[] { "WebPart" } },
            { "WebPart", new[] { "View" } },
            { "View", new string[0] }
        };
        private readonly Dictionary<string, KeyValuePair<IActionProvider, string>[]> actions = new Dictionary<string, KeyValuePair<IActionProvider, string>[]>();

        public Host(UIContext context)
        {
            UIContext.Current = context;
            var files = new FileProvider();
            providers["WebApplication"] = new WebApplicationProvider();
            providers["Site"] = new SiteProvider();
            providers["Web"] = new WebProvider();
            providers["Folder"] = files;
            providers["File"] = files;
            providers["WebPart"] = new WPProvider();
            providers["View"] = new ViewProvider();
            var file = new FileActionProvider();
            var wp = new WPActionProvider();
            var view = new ViewActionProvider();
            Func<IActionProvider, string[], IEnumerable<KeyValuePair<IActionProvider, string>>> of = (p, names) => names.Select(n => new KeyValuePair<IActionProvider, string>(p, n));
            actions["WebApplication"] = actions["Site"] = new KeyValuePair<IActionProvider, string>[0];
            actions["Web"] = actions["Folder"] = of(wp, new[] { "ExportFolderModuleFeature" }).ToArray();
            actions["File"] = of(file, new[] { "CheckOut", "CheckInMinor", "CheckInMajor", "CheckInOverwrite", "DiscardCheckOut", "Publish" })
                .Concat(of(wp, new[] { "ExportAllWebParts", "ImportWebParts", "AddWebParts", "DeleteWebParts", "ImportWebPartsFromModule", "ExportModuleFeature" })).ToArray();
            actions["WebPart"] = of(wp, new[] { "ExportWebPart", "SaveWebPart", "DeleteWebPart", "CloseWebPart", "OpenWebPart", "MoveWebPart" }).ToArray();
            actions["View"] = of(view, new[] { "UpdateView" }).ToArray();
            foreach (var p in providers.Values.Distinct()) p.Initialize(context);
            foreach (var p in new IActionProvider[] { file, wp, view }) p.Initialize(context);
        }

        /// <summary>The node of the web application at the URL (taken in the form its keys have, with the trailing slash).</summary>
        public HierarchyNode Root(string url) => Node("WebApplication", new Uri(url).AbsoluteUri + "|WebApplication", null);

        public HierarchyNode Node(string type, string key, HierarchyNode parent) => new HierarchyNode { Type = type, Key = key, ParentNode = parent, Provider = providers[type] };

        public bool HasChildTypes(HierarchyNode node) => childTypes[node.Type].Length > 0;

        /// <summary>The children of a node of each of its child types, each child type asked of its own provider with the parent's wrapper.</summary>
        public List<KeyValuePair<HierarchyNode, HierarchyNodeData>> Children(HierarchyNode node, ObjectWrapper wrapper)
        {
            var children = new List<KeyValuePair<HierarchyNode, HierarchyNodeData>>();
            foreach (var type in childTypes[node.Type])
            {
                foreach (var data in providers[type].GetChildNodeDatas(node, wrapper, type))
                {
                    children.Add(new KeyValuePair<HierarchyNode, HierarchyNodeData>(Node(type, data.Key, node), data));
                }
            }
            return children;
        }

        /// <summary>The node's actions that its providers show for it now.</summary>
        public string[] VisibleActions(HierarchyNode node, ObjectWrapper wrapper)
        {
            return actions[node.Type].Where(a => a.Key.GetUIOptions(node, wrapper, a.Value).Visible).Select(a => a.Value).ToArray();
        }

        /// <summary>Runs an action: the provider's public method of that name, else its Dispatch.</summary>
        public ActionResult Run(HierarchyNode node, ObjectWrapper wrapper, string action)
        {
            var provider = actions[node.Type].First(a => a.Value == action).Key;
            var method = provider.GetType().GetMethod(action, new[] { typeof(HierarchyNode), typeof(ObjectWrapper), typeof(string) });
            if (method == null || method.ReturnType != typeof(ActionResult)) return provider.Dispatch(node, wrapper, action);
            try
            {
                return (ActionResult)method.Invoke(provider, new object[] { node, wrapper, action });
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
    }
}

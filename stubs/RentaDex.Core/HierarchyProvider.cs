// Stands in for the RentaDex host (RentaDex.Core.HierarchyProvider): the tree's nodes, the data a
// provider gives for them, and the wrappers that hold a node's live objects.
using System;
using System.Collections.Generic;

namespace RentaDex.Core.HierarchyProvider
{
    /// <summary>Gives the nodes of one node type. The host asks the provider of the child type for a node's children.</summary>
    public interface IHierarchyProvider
    {
        void Initialize(RentaDex.Core.Forms.UIContext uiContext);
        HierarchyNodeData[] GetChildNodeDatas(HierarchyNode node, ObjectWrapper wrapper, string requestedChildType);
        ObjectWrapper GetObjectWrapperFromNode(HierarchyNode node);
        HierarchyNodeData GetNodeData(HierarchyNode node, ObjectWrapper wrapper);
    }

    /// <summary>What a provider tells of one node: its text, its key and its icon ("resource, assembly"; null for none).</summary>
    public class HierarchyNodeData
    {
        public string Title { get; set; }
        public string Key { get; set; }
        public string ImageResource { get; set; }
    }

    public class BaseHierarchyNode
    {
        public string Key { get; set; }
        public BaseHierarchyNode ParentNode { get; set; }
    }

    public class HierarchyNode : BaseHierarchyNode
    {
        public string Type { get; set; }

        /// <summary>The provider that gave the node.</summary>
        public IHierarchyProvider Provider { get; set; }

        /// <summary>A new wrapper of the node's objects, from its provider; the caller disposes it.</summary>
        public ObjectWrapper GetObjectWrapper() => Provider.GetObjectWrapperFromNode(this);
    }

    /// <summary>A node's live objects; disposing it disposes what was added to DisposeWrapper, last first.</summary>
    public class ObjectWrapper : IDisposable
    {
        private readonly List<IDisposable> disposeWrapper = new List<IDisposable>();

        public ObjectWrapper() { }

        public ObjectWrapper(object primaryObject) { PrimaryObject = primaryObject; }

        public object PrimaryObject { get; protected set; }

        public object[] SecondaryObjects { get; protected set; }

        public List<IDisposable> DisposeWrapper => disposeWrapper;

        public void Dispose()
        {
            for (int i = disposeWrapper.Count - 1; i >= 0; i--) disposeWrapper[i].Dispose();
            disposeWrapper.Clear();
        }
    }
}

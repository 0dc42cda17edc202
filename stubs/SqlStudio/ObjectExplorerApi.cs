// Stand-in for SSMS's Object Explorer API, in the namespaces the add-in names: only the members
// it calls, and the services that SSMS registers for its Object Explorer.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.SqlStudio.Explorer;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;

namespace Microsoft.SqlServer.Management.UI.VSIntegration
{
    public static class ServiceCache
    {
        public static IServiceProvider ServiceProvider { get; private set; }

        /// <summary>What SSMS does when its Object Explorer opens: the explorer's services are
        /// sited in one container, and the object explorer service is served.</summary>
        public static void Start(INavigationContextProvider objectExplorer)
        {
            var container = new Container();
            var objectExplorerService = new ObjectExplorerService();
            container.Add(objectExplorerService);
            container.Add(new ContextService(objectExplorer));
            var services = new ServiceContainer();
            services.AddService(typeof(IObjectExplorerService), objectExplorerService);
            ServiceProvider = services;
        }
    }
}

namespace Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer
{
    public interface IObjectExplorerService
    {
    }

    public class ObjectExplorerService : Component, IObjectExplorerService
    {
    }

    public interface IMenuHandler
    {
    }

    /// <summary>A node's context menu handler: the items added to it show in the node's menu.</summary>
    public class HierarchyObject : IMenuHandler
    {
        public List<ToolStripItem> Children { get; } = new List<ToolStripItem>();

        public void AddChild(string key, ToolStripItem child)
        {
            Children.Add(child);
        }
    }

    public interface IExplorerHierarchy
    {
    }

    public interface IExplorerHierarchyNode
    {
    }

    public delegate void NodesChangedEventHandler(object sender, NodesChangedEventArgs args);

    public class NodesChangedEventArgs : EventArgs
    {
        public NodesChangedEventArgs(IExplorerHierarchy hierarchy, IEnumerable<IExplorerHierarchyNode> changedNodes)
        {
            Hierarchy = hierarchy;
            ChangedNodes = changedNodes;
        }

        public IExplorerHierarchy Hierarchy { get; }

        public IEnumerable<IExplorerHierarchyNode> ChangedNodes { get; }
    }
}

namespace Microsoft.SqlServer.Management.SqlStudio.Explorer
{
    public class ContextService : Component
    {
        public ContextService(INavigationContextProvider objectExplorerContext)
        {
            ObjectExplorerContext = objectExplorerContext;
        }

        public INavigationContextProvider ObjectExplorerContext { get; }
    }

    public interface INavigationContextProvider
    {
        INavigationContext CurrentContext { get; }

        /// <summary>Raised when another node is selected.</summary>
        event NodesChangedEventHandler CurrentContextChanged;

        /// <summary>Raised when nodes are added to the tree, e.g. the children of an expanded node.</summary>
        event NodesChangedEventHandler ItemsAdded;
    }

    public interface INavigationContext : IServiceProvider
    {
        string Context { get; }
    }

    public interface INodeInformation : IServiceProvider
    {
        string Context { get; }

        string UrnPath { get; }
    }

    public enum ItemScope
    {
        NavigationList
    }

    public interface INavigableItem
    {
        INodeInformation Context { get; }

        IEnumerable<INavigableItem> GetChildren(ItemScope scope);
    }
}

// Stand-in for SSMS's Object Explorer: a tree of connected servers, their database folders and
// databases. Selecting a node raises the context change, expanding one adds its children.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;

namespace Microsoft.SqlServer.Management.SqlStudio.Explorer
{
    public class ExplorerNode : IExplorerHierarchyNode, INodeInformation, INavigationContext, INavigableItem
    {
        public ExplorerNode(string name, string context, string urnPath, HierarchyObject menuHandler)
        {
            Name = name;
            Context = context;
            UrnPath = urnPath;
            MenuHandler = menuHandler;
        }

        public string Name { get; }

        public string Context { get; }

        public string UrnPath { get; }

        public HierarchyObject MenuHandler { get; }

        public List<ExplorerNode> Children { get; } = new List<ExplorerNode>();

        INodeInformation INavigableItem.Context
        {
            get { return this; }
        }

        public IEnumerable<INavigableItem> GetChildren(ItemScope scope)
        {
            return Children;
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(IMenuHandler))
                return MenuHandler;
            return serviceType.IsInstanceOfType(this) ? this : null;
        }
    }

    public class ObjectExplorer : INavigationContextProvider, IExplorerHierarchy
    {
        public static readonly string[] SystemDatabases = { "master", "model", "msdb", "tempdb" };

        public List<ExplorerNode> Servers { get; } = new List<ExplorerNode>();

        public INavigationContext CurrentContext { get; private set; }

        public event NodesChangedEventHandler CurrentContextChanged;

        public event NodesChangedEventHandler ItemsAdded;

        /// <summary>Connects a server: its folders of user databases, system databases and snapshots.</summary>
        public ExplorerNode Connect(string server, params string[] databases)
        {
            string context = "Server[" + server + "]";
            var serverNode = new ExplorerNode(server, context, "Server", new HierarchyObject());
            serverNode.Children.Add(Folder(context, "Databases", databases));
            serverNode.Children.Add(Folder(context, "SystemDatabases", SystemDatabases));
            serverNode.Children.Add(Folder(context, "DatabaseSnapshots", new string[0]));
            Servers.Add(serverNode);
            return serverNode;
        }

        public void Select(ExplorerNode node)
        {
            CurrentContext = node;
            CurrentContextChanged?.Invoke(this, new NodesChangedEventArgs(this, new[] { node }));
        }

        public void Expand(ExplorerNode node)
        {
            ItemsAdded?.Invoke(this, new NodesChangedEventArgs(this, node.Children.ToArray()));
        }

        /// <summary>The databases of one folder share one menu handler.</summary>
        private static ExplorerNode Folder(string serverContext, string name, string[] databases)
        {
            var folder = new ExplorerNode(name, serverContext + "/" + name, "Server/" + name + "Folder", new HierarchyObject());
            var databaseMenu = new HierarchyObject();
            foreach (string database in databases)
                folder.Children.Add(new ExplorerNode(database, serverContext + "/Database[" + database + "]", "Server/Database", databaseMenu));
            return folder;
        }
    }
}

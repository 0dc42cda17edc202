/*
 * Adds extra submenus to Object Explorer context menus: one on the server node and one on each
 * database node. Initialize stores the XAML menu streams keyed by menu kind, finds the
 * ContextService among the Object Explorer's components and wraps its navigation context provider.
 * It then subscribes to two events: selection changes and node updates. Selection changes go
 * through OnCurrentContextChanged, which attaches the server submenu once. Node updates look for
 * database nodes, directly or among the children of database folder nodes, and attach a database
 * submenu to each menu handler not yet recorded. Handler exceptions are passed to
 * ExceptionNotifier.ShowMessage through MainThreadHelper.BeginInvoke and are not rethrown.
 */
using Torritix.Common.Threading;
using Torritix.Toad.SSMSAddin.Enums;
using Torritix.Toad.SSMSAddin.Explorer;
using Torritix.Toad.SSMSAddin.Menus;
using Torritix.Toad.SSMSAddin.Notification;
using Microsoft.SqlServer.Management.SqlStudio.Explorer;
using Microsoft.SqlServer.Management.UI.VSIntegration;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Threading;

namespace Torritix.Toad.SSMSAddin
{
    public class AddinObjectExplorer : Addin.IAddinObjectExplorer
    {
        /// <summary>
        /// UrnPath of a single database node; it is matched exactly against
        /// INodeInformation.UrnPath, both for updated nodes and for children of folder nodes.
        /// </summary>
        private const string NavigatableURN_Server_Database = "Server/Database";

        /// <summary>
        /// Menu XAML streams supplied to Initialize; the Server and Database keys are read when
        /// submenus are built, and a missing key throws KeyNotFoundException inside a handler's try
        /// block.
        /// </summary>
        private IDictionary<EnumTorritixMenus, Stream> _idicenumContextMenus;

        private EnumSSMSAddinEdition _enumSSMSAddinEdition;

        /// <summary>
        /// Kept in a field so the wrapper that raises the two subscribed events stays referenced
        /// for the addin's lifetime.
        /// </summary>
        private NavigationContextProviderShadow _navigationContextProviderShadow;

        /// <summary>
        /// Menu handler of the server node; once non-null, the server submenu is never added again.
        /// </summary>
        private HierarchyObject _hierObjServerMenu;

        /// <summary>
        /// Database menu handlers that already have a submenu, compared with Equals to avoid adding
        /// one twice; its Count also gates the node-update scan.
        /// </summary>
        private readonly ConcurrentBag<HierarchyObject> _conbagsHierarchyObjectDBMenus;

        public AddinObjectExplorer(EnumSSMSAddinEdition enumSSMSAddinEdition)
        {
            this._enumSSMSAddinEdition = enumSSMSAddinEdition;
            this._conbagsHierarchyObjectDBMenus = new ConcurrentBag<HierarchyObject>();
        }

        public void Initialize(IDictionary<EnumTorritixMenus, Stream> idicenumXamlContextMenus)
        {
            this._idicenumContextMenus = idicenumXamlContextMenus;

            // The cast to the concrete ObjectExplorerService is needed to reach its Container;
            // Initialize has no catch, so a failed cast or lookup reaches the caller.
            var vObjectExplorerService = (ObjectExplorerService)(ServiceCache.ServiceProvider.GetService(typeof(IObjectExplorerService)));

            // First throws InvalidOperationException when no component is a ContextService.
            var vContextService = (ContextService)vObjectExplorerService.Container.Components.Cast<System.ComponentModel.Component>().
                                    First(componentPar => (componentPar is ContextService));

            var vNavigationContextProvider = vContextService.ObjectExplorerContext;

            this._navigationContextProviderShadow = new NavigationContextProviderShadow(vNavigationContextProvider);
            
            // Subscribed only after the menu streams are stored, so handlers can read the
            // dictionary.
            this._navigationContextProviderShadow.CurrentContextChanged += OnNavigationContextProvider_CurrentContextChanged;
            this._navigationContextProviderShadow.NodesUpdate += OnNavigationContextProviderShadow_NodesUpdate;
        }

        void OnNavigationContextProvider_CurrentContextChanged(INavigationContextProvider sender, NodesChangedEventArgs args)
        {
            this.debug_message("OnNavigationContextProvider_CurrentContextChanged::");

            try
            {
                var vINavigationContext = sender.CurrentContext;

                // A null current context, such as when nothing is selected, is ignored.
                if (vINavigationContext != null)
                {
                    var sNavigationContext = vINavigationContext.Context;

                    this.debug_message(string.Format("OnNavigationContextProvider_CurrentContextChanged::Selected Node {0}",
                        sNavigationContext));

                    var vINodeInformation = (INodeInformation)vINavigationContext.GetService(typeof(INodeInformation));

                    this.debug_message(string.Format("OnNavigationContextProvider_CurrentContextChanged::INodeInformation '{0}'",
                        vINodeInformation));

                    OnCurrentContextChanged(vINodeInformation, sNavigationContext);
                }
            }
            catch (Exception exPar)
            {
                // The exception is queued at normal priority rather than shown inside the event
                // handler.
                MainThreadHelper.BeginInvoke(ExceptionNotifier.ShowMessage, DispatcherPriority.Normal, exPar);
            }
        }

        void OnNavigationContextProviderShadow_NodesUpdate(IExplorerHierarchy iexplorerHierarchy, IEnumerable<IExplorerHierarchyNode> ieExplorerHierarchyNodesUpdate)
        {
            try
            {
                if (ieExplorerHierarchyNodesUpdate != null)
                {
                    // Scanning continues only while fewer handlers are recorded than there are
                    // folder URNs (three); once three database menus exist, later updates are
                    // skipped.
                    if (_conbagsHierarchyObjectDBMenus.Count < this._anavigatableURNs_DB.Length)
                    {
                        // Materialized once because up to four passes below reuse the same casts;
                        // a node that is not an IServiceProvider throws and lands in the catch.
                        var vIExplorerHierarchyNodes_NodeInformations = ieExplorerHierarchyNodesUpdate.Select(iexplorerHierarchyNodePar => 
                        new
                            {
                                ServiceProvider = (IServiceProvider)iexplorerHierarchyNodePar,
                                NodeInformation = (INodeInformation)(((IServiceProvider)iexplorerHierarchyNodePar).GetService(typeof(INodeInformation)))
                            }
                            ).ToArray();

                        // Returns true only when a new submenu was attached; a matching node whose
                        // handler is already recorded returns false, so Any keeps searching.
                        Func<INodeInformation, string, bool> funcCheckAndAddDbMenuIfNeed = (inodeInformationPar, sURNDatabasePar) =>
                        {
                            bool vbDbMenuIsAdded = false;

                            if (inodeInformationPar.UrnPath == sURNDatabasePar)
                            {
                                // The menu handler service is cast to HierarchyObject so AddChild
                                // and the bag can use it.
                                var vhierarchyObjectDBMenu = (HierarchyObject)inodeInformationPar.GetService(typeof(IMenuHandler));

                                if (!_conbagsHierarchyObjectDBMenus.Any( hierarchyObjectPar => hierarchyObjectPar.Equals(vhierarchyObjectDBMenu)))
                                {
                                    // Each database gets its own submenu item built from the
                                    // Database stream.
                                    var vTorritixSubmenuItem = new TorritixSubmenuItem(EnumTorritixMenus.Database, this._idicenumContextMenus[EnumTorritixMenus.Database]);

                                    vhierarchyObjectDBMenu.AddChild(string.Empty, vTorritixSubmenuItem);

                                    _conbagsHierarchyObjectDBMenus.Add(vhierarchyObjectDBMenu);

                                    this.debug_message("OnCurrentContextChanged::DB menu is added");

                                    vbDbMenuIsAdded = true;
                                }
                            }

                            return vbDbMenuIsAdded;
                        };

                        // For a folder node, walks its navigation-list children and stops at the
                        // first child that receives a new database submenu.
                        Func<INodeInformation, IServiceProvider, string, bool> funcCheckDBsAndAddDBMenuIfNeed = (inodeInformationPar, iserviceProviderPar, sURNDatabasesPar) =>
                        {
                            bool vbDBsMenuFind = false;

                            // Checks if this node is a top node of DBs <URNIndex_DB.Server_DatabasesFolder> and etc
                            if (inodeInformationPar.UrnPath == sURNDatabasesPar)
                            {
                                var vinavigatableItem = (INavigableItem)iserviceProviderPar.GetService(typeof(INavigableItem));
                                var vviNavigableItems = vinavigatableItem.GetChildren(ItemScope.NavigationList);

                                // The children are copied to an array before Any evaluates them
                                // one by one.
                                var vINavigableItemDBsClosed = vviNavigableItems.ToArray();

                                // Checks if this node has <NavigatableURN_Server_Database> child
                                vbDBsMenuFind = vINavigableItemDBsClosed.Any(inavigatableItemDBPar => funcCheckAndAddDbMenuIfNeed(inavigatableItemDBPar.Context, NavigatableURN_Server_Database));
                            }

                            return vbDBsMenuFind;
                        };

                        // The passes run in a fixed order: database nodes themselves, then the
                        // Databases, Database Snapshots and System Databases folders. Each later
                        // pass runs only when the earlier ones added nothing, and Any stops at its
                        // first true. So one update attaches at most one database submenu.
                        var vbFindMenuIfNeed =
                            vIExplorerHierarchyNodes_NodeInformations.Any(vIExplorerHierarchyNodePar => funcCheckAndAddDbMenuIfNeed(vIExplorerHierarchyNodePar.NodeInformation, NavigatableURN_Server_Database));
                            
                        if (!vbFindMenuIfNeed)
                        {
                            vbFindMenuIfNeed = 
                                vIExplorerHierarchyNodes_NodeInformations.Any(vIExplorerHierarchyNodePar => 
                                    funcCheckDBsAndAddDBMenuIfNeed(vIExplorerHierarchyNodePar.NodeInformation, vIExplorerHierarchyNodePar.ServiceProvider, this._anavigatableURNs_DB[(int)URNIndex_DB.Server_DatabasesFolder]));
                        }

                        if (!vbFindMenuIfNeed)
                        {
                            vbFindMenuIfNeed =
                                vIExplorerHierarchyNodes_NodeInformations.Any(vIExplorerHierarchyNodePar =>
                                    funcCheckDBsAndAddDBMenuIfNeed(vIExplorerHierarchyNodePar.NodeInformation, vIExplorerHierarchyNodePar.ServiceProvider, this._anavigatableURNs_DB[(int)URNIndex_DB.Server_DatabaseSnapshotsFolder]));
                        }

                        if (!vbFindMenuIfNeed)
                        {
                            vbFindMenuIfNeed =
                                vIExplorerHierarchyNodes_NodeInformations.Any(vIExplorerHierarchyNodePar =>
                                    funcCheckDBsAndAddDBMenuIfNeed(vIExplorerHierarchyNodePar.NodeInformation, vIExplorerHierarchyNodePar.ServiceProvider, this._anavigatableURNs_DB[(int)URNIndex_DB.Server_SystemDatabasesFolder]));
                        }
                    }
                }
            }
            catch (Exception exPar)
            {
                MainThreadHelper.BeginInvoke(ExceptionNotifier.ShowMessage, DispatcherPriority.Normal, exPar);
            }
        }

        /// <summary>
        /// Called for each selection; it does work only until the server submenu has been attached.
        /// </summary>
        void OnCurrentContextChanged(INodeInformation inodeInformation, string sNavigationContext)
        {
            this.debug_message(string.Format("OnCurrentContextChanged::Selected Node {0}",
                        sNavigationContext));

            try
            {
                // Null is tested first, so the regex runs only while no server menu exists.
                // "Server[HOST]" matches, while "Server[HOST]/Database[x]" fails at the end
                // anchor.
                if ((this._hierObjServerMenu == null) && (_regexServerContext.IsMatch(inodeInformation.Context)))
                {
                    // The field is set before AddChild, so if adding fails it is not retried on
                    // later selections.
                    this._hierObjServerMenu = (HierarchyObject)inodeInformation.GetService(typeof(IMenuHandler));

                    var vTorritixSubmenuItem = new TorritixSubmenuItem(EnumTorritixMenus.Server, this._idicenumContextMenus[EnumTorritixMenus.Server]);

                    this._hierObjServerMenu.AddChild(string.Empty, vTorritixSubmenuItem);

                    this.debug_message("OnCurrentContextChanged::Server menu is added");
                }
            }
            catch (Exception exPar)
            {
                MainThreadHelper.BeginInvoke(ExceptionNotifier.ShowMessage, DispatcherPriority.Normal, exPar);
            }
        }

        #region enum URNIndex_DB
        /// <summary>
        /// Values index _anavigatableURNs_DB, so their order must match the array's order.
        /// </summary>
        enum URNIndex_DB
        {
            Server_DatabasesFolder,

            Server_SystemDatabasesFolder,

            Server_DatabaseSnapshotsFolder
        }
        #endregion

        /// <summary>
        /// Folder-node URN paths whose children are searched for database nodes.
        /// </summary>
        private readonly string[] _anavigatableURNs_DB = new string[]
        {
            "Server/DatabasesFolder",

            "Server/SystemDatabasesFolder",

            "Server/DatabaseSnapshotsFolder"
        };

        static readonly Regex _regexServerContext = new Regex(@"^Server\[[^\]]*\]$"); // String exactly look like "Server[ServerName]"

        void debug_message(string debug_string)
        {
        }
    }
}

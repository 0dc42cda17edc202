/*
 * Subscribes to one Object Explorer provider in its constructor, for the wrapper's whole life, and
 * re-raises both of its events as Action events with flatter arguments.
 */
using System;
using System.Collections.Generic;
using Microsoft.SqlServer.Management.SqlStudio.Explorer;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;

namespace Torritix.Toad.SSMSAddin.Explorer
{
    /// <summary>
    /// Relays the Object Explorer's events: a selection as CurrentContextChanged, nodes added to
    /// the tree as NodesUpdate.
    /// </summary>
    public class NavigationContextProviderShadow
    {
        public NavigationContextProviderShadow(INavigationContextProvider inavigationContextProvider)
        {
            // Passes the provider itself rather than the sender; with no subscriber the null check
            // makes this a no-op.
            inavigationContextProvider.CurrentContextChanged += (sender, args) => CurrentContextChanged?.Invoke(inavigationContextProvider, args);
            // Only the hierarchy and the changed nodes are passed on.
            inavigationContextProvider.ItemsAdded += (sender, args) => NodesUpdate?.Invoke(args.Hierarchy, args.ChangedNodes);
        }

        public event Action<INavigationContextProvider, NodesChangedEventArgs> CurrentContextChanged;

        public event Action<IExplorerHierarchy, IEnumerable<IExplorerHierarchyNode>> NodesUpdate;
    }
}

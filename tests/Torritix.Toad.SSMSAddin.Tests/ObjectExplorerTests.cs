/*
 * Tests how the add-in attaches its Toad submenus to Object Explorer nodes. Initialize builds a
 * fresh explorer, binds the main dispatcher to the test thread and starts the service cache on
 * that explorer. It then hands the add-in explorer the prepared XAML of each requested menu. The
 * tests drive selections and expansions and read back, through Texts, which menu handlers received
 * items.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.SqlStudio.Explorer;
using Microsoft.SqlServer.Management.UI.VSIntegration;
using Torritix.Common.Threading;
using Torritix.Toad.SSMSAddin.Enums;
using Torritix.Toad.SSMSAddin.Menus;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torritix.Toad.SSMSAddin.Tests
{
    public class ObjectExplorerTests
    {
        private ObjectExplorer _explorer;

        /// <summary>An add-in explorer on a fresh Object Explorer, given the shipped menus, as Connect does.</summary>
        private void Initialize(params EnumTorritixMenus[] menus)
        {
            _explorer = new ObjectExplorer();
            MainThreadHelper.InitMainDispatcherFromCurrentThread();
            ServiceCache.Start(_explorer);
            string menusPath = Path.Combine(Path.GetDirectoryName(typeof(Connect).Assembly.Location), "Menus");
            // Each menu maps to its XAML prepared from the Menus folder beside the assembly, and
            // passing the same menu twice makes ToDictionary throw.
            new AddinObjectExplorer(EnumSSMSAddinEdition.SSMS).Initialize(menus.ToDictionary(menu => menu, menu => TorritixSubmenuItem.PrepareXaml(menu, menusPath)));
        }

        private static string[] Texts(ExplorerNode node)
        {
            // Each top-level item becomes its text, a colon and its children's texts joined by
            // commas, for example Toad:Launch Toad.
            return node.MenuHandler.Children.Cast<ToolStripMenuItem>()
                .Select(item => item.Text + ":" + string.Join(",", item.DropDownItems.Cast<ToolStripItem>().Select(child => child.Text))).ToArray();
        }

        [Fact]
        public void SelectingTheServer_AddsTheServerSubmenuOnce_AndNeverToItsChildren()
        {
            Initialize(EnumTorritixMenus.Server, EnumTorritixMenus.Database);
            ExplorerNode server = _explorer.Connect("x", "y");
            ExplorerNode database = server.Children[0].Children[0];

            _explorer.Select(database);
            _explorer.Select(server);
            _explorer.Select(server);

            // Selecting the database first and the server twice still leaves exactly one submenu
            // on the server and none on the database.
            Assert.Equal(new[] { "Toad:Launch Toad" }, Texts(server));
            Assert.Empty(Texts(database));
        }

        [Fact]
        public void UpdatesOfDatabaseFolders_AddTheDatabaseSubmenuToOneHandlerEach_AtMostThree()
        {
            Initialize(EnumTorritixMenus.Server, EnumTorritixMenus.Database);
            ExplorerNode first = _explorer.Connect("first", "sales");
            ExplorerNode second = _explorer.Connect("second", "hr");
            Func<ExplorerNode, int, string[]> databaseMenu = (server, folder) => Texts(server.Children[folder].Children[0]);

            _explorer.Expand(first);
            Assert.Equal(new[] { "Toad:Launch Toad" }, databaseMenu(first, 0));
            Assert.Empty(databaseMenu(first, 1));

            _explorer.Expand(first);
            _explorer.Expand(first);
            Assert.Single(databaseMenu(first, 0));
            Assert.Single(databaseMenu(first, 1));

            _explorer.Expand(second);
            _explorer.Expand(second);
            Assert.Single(databaseMenu(second, 0));
            // Three handlers are filled by now: folders 0 and 1 of the first server and folder 0
            // of the second. Folder 1 of the second server stays empty.
            Assert.Empty(databaseMenu(second, 1));
        }

        [Fact]
        public void AnUpdateOfDatabaseNodes_AddsTheDatabaseSubmenu()
        {
            Initialize(EnumTorritixMenus.Server, EnumTorritixMenus.Database);
            ExplorerNode databases = _explorer.Connect("x", "sales", "hr").Children[0];

            _explorer.Expand(databases);

            // Expanding the Databases node gives its second database exactly one menu item.
            Assert.Single(databases.Children[1].MenuHandler.Children);
        }

        [Fact]
        public void AFailureInAHandler_IsNotThrownToTheExplorer()
        {
            Initialize(EnumTorritixMenus.Database);
            ExplorerNode server = _explorer.Connect("x", "y");

            _explorer.Select(server);
            // Only the Database menu was given, so selecting the server adds nothing and must
            // return without throwing.
            Assert.Empty(server.MenuHandler.Children);

            Initialize(EnumTorritixMenus.Server);
            server = _explorer.Connect("x", "y");
            _explorer.Expand(server);
            // The second Initialize replaces the explorer and gives only the Server menu, so
            // expanding leaves the database node without items.
            Assert.Empty(server.Children[0].Children[0].MenuHandler.Children);
        }
    }
}

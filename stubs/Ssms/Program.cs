// Stand-in for SQL Server Management Studio, the host: loads an add-in from its .AddIn descriptor,
// connects it the way SSMS does, and shows a Tools menu and an Object Explorer to use it from.
//   Ssms.exe <descriptor.AddIn> <server> [database ...]
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Xml.Linq;
using EnvDTE;
using Extensibility;
using Microsoft.SqlServer.Management.SqlStudio.Explorer;
using Microsoft.SqlServer.Management.UI.VSIntegration;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        XNamespace ns = "http://schemas.microsoft.com/AutomationExtensibility";
        XDocument descriptor = XDocument.Load(args[0]);
        string assemblyPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[0])), (string)descriptor.Descendants(ns + "Assembly").First());
        string className = (string)descriptor.Descendants(ns + "FullClassName").First();

        var explorer = new ObjectExplorer();
        explorer.Connect(args[1], args.Skip(2).ToArray());
        ServiceCache.Start(explorer);
        var studio = new StudioDte("SQL Server Profiler", "Database Engine Tuning Advisor", "External Tools...", "Options...");

        object addin;
        Array custom = new object[0];
        try
        {
            addin = Assembly.LoadFrom(assemblyPath).CreateInstance(className);
            ((IDTExtensibility2)addin).OnConnection(studio.Application, ext_ConnectMode.ext_cm_Startup, studio.CreateAddIn(className), ref custom);
            ((IDTExtensibility2)addin).OnStartupComplete(ref custom);
        }
        catch (Exception e)
        {
            // A failing add-in ends this host with exit code 1, whereas Visual Studio-based hosts
            // such as SSMS report the failure and keep running without the add-in.
            MessageBox.Show(e.ToString(), "The add-in failed to load");
            return 1;
        }
        PrintTools("Tools after start", studio);

        var form = new Form { Text = "SQL Server Management Studio (stand-in)", Width = 640, Height = 480 };
        var tree = new TreeView { Dock = DockStyle.Fill };
        var menu = new MenuStrip();
        var tools = new ToolStripMenuItem("Tools");
        tools.DropDownOpening += (s, e) =>
        {
            tools.DropDownItems.Clear();
            foreach (StudioControl control in studio.Tools)
                tools.DropDownItems.Add(control.Caption, null, (s2, e2) => RunCommand(addin as IDTCommandTarget, control.CommandName));
        };
        menu.Items.Add(tools);
        foreach (ExplorerNode server in explorer.Servers)
            tree.Nodes.Add(TreeNode(server));
        tree.AfterSelect += (s, e) => explorer.Select((ExplorerNode)e.Node.Tag);
        tree.BeforeExpand += (s, e) =>
        {
            e.Node.Nodes.Clear();
            foreach (ExplorerNode child in ((ExplorerNode)e.Node.Tag).Children)
                e.Node.Nodes.Add(TreeNode(child));
            explorer.Expand((ExplorerNode)e.Node.Tag);
        };
        tree.NodeMouseClick += (s, e) =>
        {
            if (e.Button != MouseButtons.Right)
                return;
            var contextMenu = new ContextMenuStrip();
            // Only the items added to the node's menu handler appear here, while SSMS's own node
            // menus also carry its built-in items, such as Refresh.
            contextMenu.Items.AddRange(((ExplorerNode)e.Node.Tag).MenuHandler.Children.ToArray());
            contextMenu.Show(tree, e.Location);
        };
        form.Controls.Add(tree);
        form.Controls.Add(menu);
        form.MainMenuStrip = menu;

        // SSMS's main thread serves the WPF dispatcher too: what the add-in posts to it runs here.
        var pump = new Timer { Interval = 100, Enabled = true };
        pump.Tick += (s, e) =>
        {
            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
        };
        form.FormClosed += (s, e) =>
        {
            ((IDTExtensibility2)addin).OnBeginShutdown(ref custom);
            ((IDTExtensibility2)addin).OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            PrintTools("Tools after close", studio);
        };
        Application.Run(form);
        return 0;
    }

    static TreeNode TreeNode(ExplorerNode node)
    {
        var treeNode = new TreeNode(node.Name) { Tag = node };
        if (node.Children.Count > 0)
            treeNode.Nodes.Add("...");
        return treeNode;
    }

    /// <summary>What SSMS does for a command of an add-in: asks its status, then runs it.</summary>
    static void RunCommand(IDTCommandTarget target, string commandName)
    {
        if (commandName == null)
            return;
        vsCommandStatus status = vsCommandStatus.vsCommandStatusUnsupported;
        object text = null, varIn = null, varOut = null;
        bool handled = false;
        target.QueryStatus(commandName, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
        if ((status & vsCommandStatus.vsCommandStatusEnabled) != 0)
            target.Exec(commandName, vsCommandExecOption.vsCommandExecOptionDoDefault, ref varIn, ref varOut, ref handled);
    }

    static void PrintTools(string title, StudioDte studio)
    {
        Console.WriteLine(title + ": " + string.Join(" | ", studio.Tools.Select(control => control.Caption)));
    }
}

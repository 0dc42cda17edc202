/*
 * Exercises the add-in's Connect class against StudioDte, ObjectExplorer and ServiceCache as its
 * SSMS host. ConnectedAddin connects one add-in that every test of the class shares, so a test
 * that disconnects it or changes a static affects later tests. Toad launches show up as new lines
 * in toad.log beside the add-in. Tests that need fresh statics or a bare host folder run
 * AnotherHost callbacks in a new AppDomain and read the results from its data slots.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Threading;
using EnvDTE;
using Extensibility;
using Microsoft.SqlServer.Management.SqlStudio.Explorer;
using Microsoft.SqlServer.Management.UI.VSIntegration;
using Torritix.Common.Threading;
using Torritix.Toad.SSMSAddin.Addin;
using Torritix.Toad.Interprocess;
using Torritix.Toad.SSMSAddin.Communication;
using Xunit;

namespace Torritix.Toad.SSMSAddin.Tests
{
    /// <summary>The add-in as SSMS loads it; one attach per AppDomain, so the tests share it.</summary>
    public class ConnectedAddin
    {
        /// <summary>
        /// The ProgID, set below to Connect's full name, then a dot and the command name, as
        /// StudioDte names commands added through AddNamedCommand.
        /// </summary>
        public const string LaunchToad = "Torritix.Toad.SSMSAddin.Connect.LaunchToad";
        public readonly StudioDte Studio = new StudioDte("SQL Server Profiler", "Database Engine Tuning Advisor", "Options...");
        public readonly ObjectExplorer Explorer = new ObjectExplorer();
        public readonly Connect Addin = new Connect();

        /// <summary>
        /// The explorer and ServiceCache are ready before OnConnection, and startup completes
        /// afterwards, in the order the Ssms Program host uses.
        /// </summary>
        public ConnectedAddin()
        {
            Explorer.Connect("dbhost", "sales");
            ServiceCache.Start(Explorer);
            Array custom = new object[0];
            Addin.OnConnection(Studio.Application, ext_ConnectMode.ext_cm_Startup, Studio.CreateAddIn(typeof(Connect).FullName), ref custom);
            Addin.OnStartupComplete(ref custom);
        }
    }

    public class ConnectTests : IClassFixture<ConnectedAddin>
    {
        private readonly ConnectedAddin _connected;

        public ConnectTests(ConnectedAddin connected)
        {
            _connected = connected;
        }

        /// <summary>
        /// Toad.exe runs as its own process, so the log is polled every 100 ms, at most 300 times,
        /// until its line count changes; on timeout the result is empty, and a log that never
        /// appeared throws.
        /// </summary>
        private static string[] LaunchesOf(Action action)
        {
            string log = Path.Combine(AddinEnvironment.AddinInstallPath, "toad.log");
            int before = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
            action();
            for (int i = 0; i < 300 && (!File.Exists(log) || File.ReadAllLines(log).Length == before); i++)
                System.Threading.Thread.Sleep(100);
            // E.g. with 4 lines before and one launch, Skip(4) returns only the new line.
            return File.ReadAllLines(log).Skip(before).ToArray();
        }

        [Fact]
        public void OnConnection_ReadsTheShippedConfigIntoTheToadAppId()
        {
            Assert.Equal("Launcher Professional 1.0", string.Join(" ", ToadStarter.ToadAppId.App, ToadStarter.ToadAppId.Identity, ToadStarter.ToadAppId.Version));
        }

        [Fact]
        public void LaunchToad_StandsAfterTheTuningAdvisor_UntilDisconnection()
        {
            Assert.Equal(new[] { "SQL Server Profiler", "Database Engine Tuning Advisor", "Launch Toad", "Options..." }, _connected.Studio.Tools.Select(control => control.Caption));
            Array custom = new object[0];

            // The second call must neither throw nor remove another control; the shared fixture
            // stays disconnected for any test run after this one.
            _connected.Addin.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            _connected.Addin.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);

            Assert.Equal(new[] { "SQL Server Profiler", "Database Engine Tuning Advisor", "Options..." }, _connected.Studio.Tools.Select(control => control.Caption));
        }

        [Fact]
        public void ALaterSession_FindsTheCommand_AndAppendsWithoutTheTuningAdvisor()
        {
            var studio = new StudioDte("SQL Server Profiler");
            AddIn addIn = studio.CreateAddIn(typeof(Connect).FullName);
            // The second session must reuse the command, since AddNamedCommand throws on a
            // duplicate, and adds another control; with no Tuning Advisor both controls go to the
            // end.
            foreach (int session in new[] { 1, 2 })
            {
                var loader = new AddinLoader();
                loader.InitSessionUI(addIn.DTE, addIn, studio.Application);
                loader.LoadSessionUI();
            }

            Assert.Equal(new[] { "SQL Server Profiler", "Launch Toad", "Launch Toad" }, studio.Tools.Select(control => control.Caption));
        }

        [Fact]
        public void QueryStatus_AnswersForLaunchToadOnly_WhenNoTextIsWanted()
        {
            object text = null;
            Func<string, vsCommandStatusTextWanted, vsCommandStatus> query = (command, wanted) =>
            {
                vsCommandStatus status = vsCommandStatus.vsCommandStatusUnsupported;
                _connected.Addin.QueryStatus(command, wanted, ref status, ref text);
                return status;
            };

            // Only LaunchToad with no text wanted yields Enabled|Supported; wanting its name, or
            // asking about another command, leaves the starting Unsupported.
            Assert.Equal(vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported, query(ConnectedAddin.LaunchToad, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone));
            Assert.Equal(vsCommandStatus.vsCommandStatusUnsupported, query(ConnectedAddin.LaunchToad, vsCommandStatusTextWanted.vsCommandStatusTextWantedName));
            Assert.Equal(vsCommandStatus.vsCommandStatusUnsupported, query("Other.Command", vsCommandStatusTextWanted.vsCommandStatusTextWantedNone));
        }

        [Fact]
        public void Exec_StartsTheToadLauncher_AndLeavesOtherCommands()
        {
            object varIn = null, varOut = null;
            // handled starts true, so the assertion proves that Exec cleared it for a foreign
            // command.
            bool handled = true;
            _connected.Addin.Exec("Other.Command", vsCommandExecOption.vsCommandExecOptionDoDefault, ref varIn, ref varOut, ref handled);
            Assert.False(handled);

            string[] launches = LaunchesOf(() => _connected.Addin.Exec(ConnectedAddin.LaunchToad, vsCommandExecOption.vsCommandExecOptionDoDefault, ref varIn, ref varOut, ref handled));

            Assert.True(handled);
            Assert.Equal(new[] { "Launcher Professional 1.0" }, launches);
        }

        [Fact]
        public void StartToad_StartsNothing_WhileNotAllowed()
        {
            string installPath = AddinEnvironment.AddinInstallPath;
            ToadSingletonServicesHelper.AllowedToStartToadProcess = false;
            AddinEnvironment.AddinInstallPath = Path.Combine(installPath, "no launcher here");
            try
            {
                // A start would throw: there is no launcher to start.
                ToadStarter.StartToad();
            }
            finally
            {
                // Restores true, not a saved value, so later tests can start Toad again.
                ToadSingletonServicesHelper.AllowedToStartToadProcess = true;
                AddinEnvironment.AddinInstallPath = installPath;
            }
        }

        [Fact]
        public void AServerSubmenuItem_StartsTheToadLauncher()
        {
            // Relies on the selection having put the Toad submenu first among the handler's items,
            // with its first drop-down item starting Toad on click.
            ExplorerNode server = _connected.Explorer.Servers[0];
            _connected.Explorer.Select(server);
            var submenu = (ToolStripMenuItem)server.MenuHandler.Children[0];

            Assert.Equal(new[] { "Launcher Professional 1.0" }, LaunchesOf(() => submenu.DropDownItems[0].PerformClick()));
        }

        [Fact]
        public void AFailureInOnStartupComplete_IsShownOnTheMainThread()
        {
            // Makes the test thread's dispatcher the main one, so work posted through
            // MainThreadHelper queues here.
            MainThreadHelper.InitMainDispatcherFromCurrentThread();
            Array custom = new object[0];
            // This Connect was never connected, so its startup fails; the test expects the failure
            // to be posted to the main dispatcher rather than thrown.
            new Connect().OnStartupComplete(ref custom);

            // The main thread's loop runs what was posted; the message box is read and closed.
            string shown = null;
            var closer = new System.Windows.Forms.Timer { Interval = 100, Enabled = true };
            closer.Tick += (sender, args) => Application.OpenForms.Cast<Form>().ToList().ForEach(form => { shown = form.Text; form.Close(); });
            var frame = new DispatcherFrame();
            // PushFrame runs the dispatcher queue until this Background item clears Continue;
            // anything posted at a higher priority runs first.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
            closer.Dispose();

            Assert.Equal("Toad", shown);
        }

        [Fact]
        public void OnConnection_Throws_WhenAMenuFileIsMissing()
        {
            // GetFiles lists the top level only, so the Menus folder stays behind, and that is the
            // missing menu file. The add-in loads afresh from this copy in the new domain.
            string installation = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            foreach (string file in Directory.GetFiles(AddinEnvironment.AddinInstallPath))
                File.Copy(file, Path.Combine(installation, Path.GetFileName(file)));
            AppDomain ssms = AppDomain.CreateDomain("ssms", null, new AppDomainSetup { ApplicationBase = installation });

            ssms.DoCallBack(AnotherHost.Connect);

            // The slot holds e.ToString(), stack included; if nothing was thrown it is null and
            // the assertion fails.
            Assert.Contains("PrepareXaml", (string)ssms.GetData("error"));
            // Unloading first releases the copied assemblies the domain loaded, so the folder can
            // be deleted.
            AppDomain.Unload(ssms);
            Directory.Delete(installation, true);
        }

        [Fact]
        public void TheAssemblyLoader_LoadsFromTheAddinFolder_AndAttachesOnce()
        {
            // The new domain's base holds only the test assembly, so the add-in's files lie
            // outside its probing path.
            string host = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            File.Copy(typeof(AnotherHost).Assembly.Location, Path.Combine(host, Path.GetFileName(typeof(AnotherHost).Assembly.Location)));
            AppDomain ssms = AppDomain.CreateDomain("ssms", null, new AppDomainSetup { ApplicationBase = host });
            ssms.SetData("addin", typeof(Connect).Assembly.Location);

            ssms.DoCallBack(AnotherHost.AttachTwice);

            // Expects CommandBars to come from the add-in's folder, where the resolver looks.
            Assert.Equal(Path.GetDirectoryName(typeof(Connect).Assembly.Location), Path.GetDirectoryName((string)ssms.GetData("resolved")));
            Assert.Equal("InvalidOperationException", ssms.GetData("second attach"));
            AppDomain.Unload(ssms);
            Directory.Delete(host, true);
        }
    }

    /// <summary>Runs in a host's AppDomain of its own, so that the add-in's statics start afresh.</summary>
    public static class AnotherHost
    {
        public static void Connect()
        {
            try
            {
                new ConnectedAddin();
            }
            catch (Exception e)
            {
                AppDomain.CurrentDomain.SetData("error", e.ToString());
            }
        }

        /// <summary>The host's folder holds none of the add-in's assemblies: reflection alone reaches them.</summary>
        public static void AttachTwice()
        {
            Assembly addin = Assembly.LoadFrom((string)AppDomain.CurrentDomain.GetData("addin"));
            // GetMethod with Type.EmptyTypes finds the subclass's public parameterless static, not
            // the base's protected one that takes a loader.
            MethodInfo attach = addin.GetType("Torritix.Toad.SSMSAddin.LiveTime.SSMSAddinAssemblyLoader").GetMethod("AttachToDomain_AssemblyResolve", Type.EmptyTypes);
            attach.Invoke(null, null);
            // Location records which file served this load by simple name, for the assertion on
            // its folder.
            AppDomain.CurrentDomain.SetData("resolved", Assembly.Load("Microsoft.VisualStudio.CommandBars").Location);
            try
            {
                attach.Invoke(null, null);
            }
            catch (TargetInvocationException e)
            {
                // Invoke wraps the thrown exception in TargetInvocationException, so the inner
                // type's name is what gets stored.
                AppDomain.CurrentDomain.SetData("second attach", e.InnerException.GetType().Name);
            }
        }
    }
}

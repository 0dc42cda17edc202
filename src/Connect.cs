/*
 * Hosts the add-in inside SQL Server Management Studio through the DTE extensibility callbacks and
 * adds a Tools-menu command that starts an external process. OnConnection, guarded by the edition
 * field, stores the DTE objects in an AddinLoader and hooks assembly resolution. It then records
 * the add-in's assembly name and folder, reads the configuration section beside the DLL into
 * ToadStarter.ToadAppId, and prepares the Server and Database menu XAML streams. OnStartupComplete
 * registers the named command, places its button on the Tools bar and hands the prepared streams
 * to AddinObjectExplorer. OnStartupComplete and OnDisconnection use the loader created in
 * OnConnection, so that call must come first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows;
using System.Runtime.InteropServices;
using System.Reflection;

using Extensibility;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.CommandBars;

using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using Microsoft.SqlServer.Management.UI.VSIntegration;

using Torritix.Toad.SSMSAddin.Addin;
using Torritix.Toad.SSMSAddin.Menus;
using Torritix.Toad.SSMSAddin.Enums;
using Torritix.Common.Threading;
using System.Threading;
using Torritix.Common.LiveTime;
using Torritix.Toad.SSMSAddin.LiveTime;
using Torritix.Toad.SSMSAddin.Communication;
using Torritix.Toad.SSMSAddin.Config;
using Torritix.Toad.Interprocess;

using System.Text.RegularExpressions;
using Torritix.Toad.SSMSAddin.Notification;

namespace Torritix.Toad.SSMSAddin
{
	/// <summary>The object for implementing an Add-in.</summary>
	/// <seealso class='IDTExtensibility2' />
    [ComVisible(true)]
    public class Connect : IDTExtensibility2, IDTCommandTarget
    {
        #region Static data

        private static readonly Regex _regexServerContext = new Regex("^Server\\[[^\\]]*\\]$");

        #endregion // Static data

        /// <summary>
        /// Runs once, before the first Connect instance exists, on whichever thread first touches
        /// the type. It gives MainThreadHelper its dispatcher before OnStartupComplete calls
        /// MainThreadHelper.BeginInvoke.
        /// </summary>
        static Connect()
        {
            MainThreadHelper.InitMainDispatcherFromCurrentThread();
            // A static flag, so it is set once per AppDomain, before any instance is constructed
            // or any command runs.
            ToadSingletonServicesHelper.AllowedToStartToadProcess = true;
        }

        /// <summary>Implements the constructor for the Add-in object. Place your initialization code within this method.</summary>
        public Connect()
        {
            // The dictionary is sized to the number of EnumTorritixMenus values, so it can hold an
            // entry for every menu without growing, though InitializeAndThrowIfCant fills only
            // two.
            Array enumTorritixMenus = Enum.GetValues(typeof(EnumTorritixMenus));
            _dicenumStreamMenuXamls = new Dictionary<EnumTorritixMenus, Stream>(enumTorritixMenus.Length);
        }

        /// <summary>Implements the OnConnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being loaded.</summary>
        /// <param term='application'>Root object of the host application.</param>
        /// <param term='connectMode'>Describes how the Add-in is being loaded.</param>
        /// <param term='addInInst'>Object representing this Add-in.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            // The DTE comes from the add-in object; the application parameter is handed on
            // separately and cast to DTE2 inside AddinLoader.InitSessionUI.
            DTE dte = ((AddIn)addInInst).DTE;

            // Setup runs only while the edition is still _Undefined. Assigning SSMS on the next
            // line makes any later OnConnection on this instance skip the block, which also keeps
            // this instance from calling AttachToDomain_AssemblyResolve a second time, a call that
            // throws.
            if (_enumSSMSAddinEdition == EnumSSMSAddinEdition._Undefined)
            {
                AddIn addInInstance = (AddIn)addInInst;

                _enumSSMSAddinEdition = EnumSSMSAddinEdition.SSMS;
                _iaddinLoader = new AddinLoader();
                // Only stores the DTE references; the command and its toolbar button are created
                // later by LoadSessionUI in OnStartupComplete.
                _iaddinLoader.InitSessionUI(dte, addInInstance, application);

                // The resolve handler is hooked once, before any configuration or menu types are
                // touched, so the dependent assemblies can be found beside the add-in rather than
                // only in the host's probing paths.
                SSMSAddinAssemblyLoader.AttachToDomain_AssemblyResolve();

                // The first module's fully qualified name is the path of the add-in DLL on disk.
                // Its folder becomes AddinEnvironment.AddinInstallPath, and the same path locates
                // the configuration section loaded below.
                Assembly asm = Assembly.GetExecutingAssembly();
                Module module_self = asm.GetModules()[0];
                string sAddinDllFilePath = module_self.FullyQualifiedName;
                // These AddinEnvironment values are assigned before InitializeAndThrowIfCant reads
                // AddinEnvironment.AddinMenusPath.
                AddinEnvironment.AddinMainAssemblyName = asm.GetName().Name;
                AddinEnvironment.AddinInstallPath = Path.GetDirectoryName(sAddinDllFilePath);

                SSMSAddinConfigurationSection configSection = SSMSAddinConfigurationSection.Load(sAddinDllFilePath);
                // The identity fixes App to Launcher and takes its identity from the configured
                // edition (through AppIdentity.ConvertToAppIdentity) and its version from the
                // configured short version. It is stored statically on ToadStarter, which Exec
                // later calls.
                ToadStarter.ToadAppId = new Torritix.Common.Map.ToadAppId { App = Torritix.Common.Enums.EnumToadShortAppName.Launcher, Identity = Torritix.Common.Map.AppIdentity.ConvertToAppIdentity(configSection.ToadEdition), Version = configSection.ToadShortVersion };

                // Runs last, so the menu streams are in the dictionary before OnStartupComplete
                // passes it to the object explorer.
                InitializeAndThrowIfCant();
            }
        }

        /// <summary>
        /// Exceptions from PrepareXaml are not caught here, so they leave OnConnection.
        /// </summary>
        private void InitializeAndThrowIfCant()
        {
            // Only the Server and Database menus are prepared, so these two keys are the only ones
            // the object explorer receives.
            _dicenumStreamMenuXamls[EnumTorritixMenus.Server] = TorritixSubmenuItem.PrepareXaml(EnumTorritixMenus.Server, AddinEnvironment.AddinMenusPath);
            _dicenumStreamMenuXamls[EnumTorritixMenus.Database] = TorritixSubmenuItem.PrepareXaml(EnumTorritixMenus.Database, AddinEnvironment.AddinMenusPath);
        }

        private readonly string[] _anavigatableURNs_DB = { "Server/DatabasesFolder", "Server/SystemDatabasesFolder", "Server/DatabaseSnapshotsFolder" };
        private void OnContext_ItemsRefreshed(object sender, NodesChangedEventArgs args)
        {
        }

        private void OnContext_ItemsChanged(object sender, NodesChangedEventArgs args)
        {
        }

        private void OnContext_ItemsAdded(object sender, NodesChangedEventArgs args)
        {
        }

        private static void GetInternalTypesOfObjectExplorer()
        {
        }

        /// <summary>Implements the OnDisconnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being unloaded.</summary>
        /// <param term='disconnectMode'>Describes how the Add-in is being unloaded.</param>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom)
        {
            // Removes the Tools-bar button added in OnStartupComplete; _iaddinLoader is only
            // assigned in OnConnection.
            _iaddinLoader.UnloadSessionUI();
        }
        
        /// <summary>Implements the OnAddInsUpdate method of the IDTExtensibility2 interface. Receives notification when the collection of Add-ins has changed.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />		
        public void OnAddInsUpdate(ref Array custom)
        {
        }

        /// <summary>Implements the OnStartupComplete method of the IDTExtensibility2 interface. Receives notification that the host application has completed loading.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnStartupComplete(ref Array custom)
        {
            try
            {
                // The command and its button come first; the object explorer then receives the
                // menu streams that OnConnection prepared.
                _iaddinLoader.LoadSessionUI();

                IAddinObjectExplorer iaddinObjectExplorer = new AddinObjectExplorer(_enumSSMSAddinEdition);
                iaddinObjectExplorer.Initialize(_dicenumStreamMenuXamls);
            }
            catch (Exception excp)
            {
                // The exception is not rethrown. It is queued to the main dispatcher at Normal
                // priority and shown by ExceptionNotifier after this callback has returned.
                MainThreadHelper.BeginInvoke(new Action<Exception>((excPar) => { ExceptionNotifier.ShowMessage(excPar); })
                                           , System.Windows.Threading.DispatcherPriority.Normal, excp);
            }
        }

        /// <summary>Implements the OnBeginShutdown method of the IDTExtensibility2 interface. Receives notification that the host application is being unloaded.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnBeginShutdown(ref Array custom)
        {
        }
        
        private void WindowEvents_WindowCreated(EnvDTE.Window Window)
        {
            debug_message("WindowEvents_WindowCreated");
        }

        private void WindowEvents_WindowClosing(EnvDTE.Window Window)
        {
            debug_message("WindowEvents_WindowClosing");
        }

        private void WindowEvents_WindowActivated(EnvDTE.Window GotFocus, EnvDTE.Window LostFocus)
        {
            debug_message("WindowEvents_WindowActivated");
        }

        private void TextEditorEvents_LineChanged(EnvDTE.TextPoint StartPoint, EnvDTE.TextPoint EndPoint, int Hint)
        {
            debug_message("TextEditorEvents_LineChanged");
        }

        private void TaskListEvents_TaskRemoved(EnvDTE.TaskItem TaskItem)
        {
            debug_message("TaskListEvents_TaskRemoved");
        }

        private void TaskListEvents_TaskNavigated(EnvDTE.TaskItem TaskItem, ref bool NavigateHandled)
        {
            debug_message("TaskListEvents_TaskNavigated");
        }

        private void TaskListEvents_TaskModified(EnvDTE.TaskItem TaskItem, EnvDTE.vsTaskListColumn ColumnModified)
        {
            debug_message("TaskListEvents_TaskModified");
        }

        private void TaskListEvents_TaskAdded(EnvDTE.TaskItem TaskItem)
        {
            debug_message("TaskListEvents_TaskAdded");
        }

        private void FindEvents_FindDone(EnvDTE.vsFindResult Result, bool Cancelled)
        {
            debug_message("FindEvents_FindDone");
        }

        private void DTEEvents_OnStartupComplete()
        {
            debug_message("DTEEvents_OnStartupComplete");
        }

        private void DTEEvents_OnMacrosRuntimeReset()
        {
            debug_message("DTEEvents_OnMacrosRuntimeReset");
        }

        private void DTEEvents_OnBeginShutdown()
        {
            debug_message("DTEEvents_OnBeginShutdown");
        }

        private void DTEEvents_ModeChanged(EnvDTE.vsIDEMode LastMode)
        {
            debug_message("DTEEvents_ModeChanged");
        }

        private void DocumentEvents_DocumentSaved(EnvDTE.Document Document)
        {
            debug_message("DocumentEvents_DocumentSaved");
        }

        private void DocumentEvents_DocumentOpening(string DocumentPath, bool ReadOnly)
        {
            debug_message("DocumentEvents_DocumentOpening");
        }

        private void DocumentEvents_DocumentOpened(EnvDTE.Document Document)
        {
            debug_message("DocumentEvents_DocumentOpened");
        }

        private void DocumentEvents_DocumentClosing(EnvDTE.Document Document)
        {
            debug_message("DocumentEvents_DocumentClosing");
        }

        private void DebuggerEvents_OnExceptionThrown(string ExceptionType, string Name, int Code, string Description, ref EnvDTE.dbgExceptionAction ExceptionAction)
        {
            debug_message("DebuggerEvents_OnExceptionThrown");
        }

        private void DebuggerEvents_OnExceptionNotHandled(string ExceptionType, string Name, int Code, string Description, ref EnvDTE.dbgExceptionAction ExceptionAction)
        {
            debug_message("DebuggerEvents_OnExceptionNotHandled");
        }

        private void DebuggerEvents_OnEnterRunMode(EnvDTE.dbgEventReason Reason)
        {
            debug_message("DebuggerEvents_OnEnterRunMode");
        }

        private void DebuggerEvents_OnEnterDesignMode(EnvDTE.dbgEventReason Reason)
        {
            debug_message("DebuggerEvents_OnEnterDesignMode");
        }

        private void DebuggerEvents_OnEnterBreakMode(EnvDTE.dbgEventReason Reason, ref EnvDTE.dbgExecutionAction ExecutionAction)
        {
            debug_message("DebuggerEvents_OnEnterBreakMode");
        }

        private void DebuggerEvents_OnContextChanged(EnvDTE.Process NewProcess, EnvDTE.Program NewProgram, EnvDTE.Thread NewThread, EnvDTE.StackFrame NewStackFrame)
        {
            debug_message("DebuggerEvents_OnContextChanged");
        }

        private void MiscFilesEvents_ItemRenamed(EnvDTE.ProjectItem ProjectItem, string OldName)
        {
            debug_message("MiscFilesEvents_ItemRenamed");
        }

        private void CommandEvents_BeforeExecute(string Guid, int ID, Object CustomIn, Object CustomOut, ref bool CancelDefault)
        {
            debug_message("CommandEvents_BeforeExecute");
        }

        private void CommandEvents_AfterExecute(string Guid, int ID, Object CustomIn, Object CustomOut)
        {
            debug_message("CommandEvents_AfterExecute");
        }

        private void BuildEvents_OnBuildProjConfigDone(string Project, string ProjectConfig, string Platform, string SolutionConfig, bool Success)
        {
            debug_message("BuildEvents_OnBuildProjConfigDone");
        }

        private void BuildEvents_OnBuildProjConfigBegin(string Project, string ProjectConfig, string Platform, string SolutionConfig)
        {
            debug_message("BuildEvents_OnBuildProjConfigBegin");
        }

        private void BuildEvents_OnBuildDone(EnvDTE.vsBuildScope Scope, EnvDTE.vsBuildAction Action)
        {
            debug_message("BuildEvents_OnBuildDone");
        }

        private void BuildEvents_OnBuildBegin(EnvDTE.vsBuildScope Scope, EnvDTE.vsBuildAction Action)
        {
            debug_message("BuildEvents_OnBuildBegin");
        }

        private void MiscFilesEvents_ItemRemoved(EnvDTE.ProjectItem ProjectItem)
        {
            debug_message("MiscFilesEvents_ItemRemoved");
        }

        private void MiscFilesEvents_ItemAdded(EnvDTE.ProjectItem ProjectItem)
        {
            debug_message("MiscFilesEvents_ItemAdded");
        }

        private void SolutionItemsEvents_ItemRenamed(EnvDTE.ProjectItem ProjectItem, string OldName)
        {
            debug_message("SolutionItemsEvents_ItemRenamed");
        }

        private void SolutionItemsEvents_ItemRemoved(EnvDTE.ProjectItem ProjectItem)
        {
            debug_message("SolutionItemsEvents_ItemRemoved");
        }

        private void SolutionItemsEvents_ItemAdded(EnvDTE.ProjectItem ProjectItem)
        {
            debug_message("SolutionItemsEvents_ItemAdded");
        }

        private void SolutionEvents_ProjectAdded(EnvDTE.Project Project)
        {
            debug_message("SolutionEvents_ProjectAdded");
        }

        private void SolutionEvents_Opened()
        {
            debug_message("SolutionEvents_Opened");
        }

        private void SolutionEvents_BeforeClosing()
        {
            debug_message("SolutionEvents_BeforeClosing");
        }

        private void SolutionEvents_AfterClosing()
        {
            debug_message("SolutionEvents_AfterClosing");
        }

        private void SolutionEvents_Renamed(string OldName)
        {
            debug_message("SolutionEvents_Renamed");
        }

        private void SolutionEvents_QueryCloseSolution(ref bool fCancel)
        {
            debug_message("SolutionEvents_QueryCloseSolution");
        }

        private void SolutionEvents_ProjectRemoved(EnvDTE.Project Project)
        {
            debug_message("SolutionEvents_ProjectRemoved");
        }

        private void SelectionEvents_OnChange()
        {
            debug_message("SelectionEvents_OnChange");
        }

        private void OutputWindowEvents_PaneUpdated(EnvDTE.OutputWindowPane pPane)
        {
            debug_message("OutputWindowEvents_PaneUpdated");
        }

        private void OutputWindowEvents_PaneClearing(EnvDTE.OutputWindowPane pPane)
        {
            debug_message("OutputWindowEvents_PaneClearing");
        }

        private void OutputWindowEvents_PaneAdded(EnvDTE.OutputWindowPane pPane)
        {
            debug_message("OutputWindowEvents_PaneAdded");
        }

        /// <summary>
        /// Created empty in the constructor, filled with the Server and Database streams in
        /// OnConnection, and handed to AddinObjectExplorer.Initialize in OnStartupComplete.
        /// </summary>
        private readonly Dictionary<EnumTorritixMenus, Stream> _dicenumStreamMenuXamls;

        private void debug_message(string debug_string)
        {
        }


        #region IDTCommandTarget Members

        /// <summary>
        /// Built from the full type name plus the command name, e.g.
        /// Torritix.Toad.SSMSAddin.Connect.LaunchToad. The host passes names as ProgID.CommandName,
        /// and LoadSessionUI registers the command under the add-in's ProgID, so QueryStatus and
        /// Exec react only when that ProgID equals this type's full name.
        /// </summary>
        private static string FullCommandName_LaunchToad = string.Join(".", new string[] { typeof(Connect).ToString(), AddinLoader.CommandName_LaunchToad });
        private const string NavigatableURN_Server_Database = "Server/Database";

        /// <summary>
        /// Reports the command as supported and enabled only when the host asks for status with no
        /// text wanted. For other commands or for text requests, status is left as the host passed
        /// it. The two flags are separate bits, so adding them gives the same value as OR-ing them.
        /// </summary>
        public void QueryStatus(string commandName, vsCommandStatusTextWanted neededText, ref vsCommandStatus status, ref object commandText)
        {
            if (neededText == vsCommandStatusTextWanted.vsCommandStatusTextWantedNone
                && commandName == FullCommandName_LaunchToad)
                status = vsCommandStatus.vsCommandStatusEnabled + (int)vsCommandStatus.vsCommandStatusSupported;
        }

        public void Exec(string commandName, vsCommandExecOption executeOption, ref object varIn, ref object varOut, ref bool handled)
        {
            // Cleared first, so any other command or a non-default execute option is reported as
            // not handled. Only the default execution of the launch command starts the process and
            // sets this to true.
            handled = false;
            if (executeOption == vsCommandExecOption.vsCommandExecOptionDoDefault
                && commandName == FullCommandName_LaunchToad)
            {
                ToadStarter.StartToad();
                handled = true;
            }
        }

        #endregion


        #region Fields

        private EnumSSMSAddinEdition _enumSSMSAddinEdition;
        private IAddinLoader _iaddinLoader;

        #endregion // Fields
    }

    /// <summary>
    /// Owns the Tools-menu side of the add-in. InitSessionUI stores the DTE references,
    /// LoadSessionUI finds or creates the named command and adds its button, and UnloadSessionUI
    /// removes that button. LoadSessionUI dereferences _dte and _addInInstance, so InitSessionUI
    /// must run first.
    /// </summary>
    public class AddinLoader : IAddinLoader
    {
        /// <summary>
        /// The short command name; LoadSessionUI prefixes it with the ProgID, and
        /// Connect.FullCommandName_LaunchToad prefixes it with the Connect type name.
        /// </summary>
        public const string CommandName_LaunchToad = "LaunchToad";

        public void InitSessionUI(DTE dte, AddIn addInInstance, object oApplicationParam = null)
        {
            _dte = dte;
            _addInInstance = addInInstance;
            // A direct cast: a null argument stays null, while an application object that is not a
            // DTE2 throws InvalidCastException here.
            _applicationObject = (DTE2)oApplicationParam;
        }

        public void LoadSessionUI()
        {
            Command command_LaunchToad = null;
            try
            {
                // Commands.Item throws when no command of that name exists, so a failed lookup is
                // treated like a missing command and leads to registration below.
                command_LaunchToad = _dte.Commands.Item(_addInInstance.ProgID + '.' + CommandName_LaunchToad, -1);
            }
            catch (Exception)
            {
            }
            if (command_LaunchToad == null)
            {
                object[] akeywords = new object[] { };
                // Registers the command with no context GUIDs and with Supported plus Enabled as
                // its status value.
                command_LaunchToad = _dte.Commands.AddNamedCommand(_addInInstance, CommandName_LaunchToad, "Launch Toad", "Launch Toad process", true, 0, ref akeywords, (int)vsCommandStatus.vsCommandStatusEnabled + (int)vsCommandStatus.vsCommandStatusSupported);
            }

            CommandBars commandBars = (CommandBars)_dte.CommandBars;
            CommandBar commandBar_Tools=commandBars["Tools"];

            // The returned control is kept so UnloadSessionUI can delete it; its position comes
            // from FindIndexToEmbedCommand.
            _commandBarControl = (CommandBarControl)command_LaunchToad.AddControl(commandBar_Tools, this.FindIndexToEmbedCommand(commandBar_Tools.Controls));
        }

        public void UnloadSessionUI()
        {
            if (_commandBarControl != null)
            {
                // Type.Missing leaves Delete's optional argument unspecified. Clearing the field
                // afterwards makes a repeated unload do nothing.
                _commandBarControl.Delete(Type.Missing);
                _commandBarControl = null;
            }
        }

        /// <summary>
        /// Command bar controls are indexed from 1. The button goes right after the first control
        /// whose caption contains the Tuning Advisor text, matched case-sensitively. With that
        /// control at position 5 of 8 the result is 6. With no match among 8 controls the result is
        /// 9, which appends at the end.
        /// </summary>
        private int FindIndexToEmbedCommand(CommandBarControls commandBarControls)
        {
            for (int i = 1; i <= commandBarControls.Count; i++)
            {
                CommandBarControl commandBarControl = commandBarControls[i];
                if (commandBarControl.Caption.Contains("Database Engine Tuning Advisor"))
                {
                    return i + 1;
                }
            }

            return commandBarControls.Count + 1;
        }

        private EnvDTE.DTE _dte;
        private AddIn _addInInstance;
        private DTE2 _applicationObject;

        private CommandBarControl _commandBarControl;
    }
}

// Stand-in for SSMS's DTE objects (DTE2, AddIn, Commands, Command, CommandBars, the Tools bar and
// its controls): they keep the named commands and the Tools bar's controls that the add-in adds.
using System;
using System.Collections.Generic;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.CommandBars;

namespace Microsoft.SqlServer.Management.UI.VSIntegration
{
    public class StudioControl
    {
        public string Caption { get; set; }

        /// <summary>The full name of the command that the control runs; null for SSMS's own tools.</summary>
        public string CommandName { get; set; }
    }

    public class StudioDte
    {
        private readonly Dictionary<string, string> _commandButtonTexts = new Dictionary<string, string>();

        public StudioDte(params string[] toolsCaptions)
        {
            foreach (string caption in toolsCaptions)
                Tools.Add(new StudioControl { Caption = caption });

            var controls = new ComStandIn(typeof(CommandBarControls))
            {
                { "get_Count", a => Tools.Count },
                { "get_Item", a => Control(Tools[Convert.ToInt32(a[0]) - 1]) },
            };
            var toolsBar = new ComStandIn(typeof(CommandBar)) { { "get_Controls", a => controls.GetTransparentProxy() } };
            // Only the Tools bar is known here, and any other name throws, while SSMS's
            // CommandBars also returns its other bars.
            var commandBars = new ComStandIn(typeof(CommandBars))
            {
                { "get_Item", a => "Tools".Equals(a[0]) ? toolsBar.GetTransparentProxy() : throw new ArgumentException("No command bar " + a[0]) },
            };
            var commands = new ComStandIn(typeof(Commands))
            {
                { "Item", a => _commandButtonTexts.ContainsKey((string)a[0]) ? Command((string)a[0]) : throw new ArgumentException("No command " + a[0]) },
                { "AddNamedCommand", a => AddNamedCommand(((AddIn)a[0]).ProgID + "." + a[1], (string)a[2]) },
            };
            Application = new ComStandIn(typeof(DTE2))
            {
                { "get_Commands", a => commands.GetTransparentProxy() },
                { "get_CommandBars", a => commandBars.GetTransparentProxy() },
            }.GetTransparentProxy();
        }

        /// <summary>The Tools bar, in menu order.</summary>
        public List<StudioControl> Tools { get; } = new List<StudioControl>();

        /// <summary>The DTE2 that SSMS hands to an add-in.</summary>
        public object Application { get; }

        public AddIn CreateAddIn(string progId)
        {
            return (AddIn)new ComStandIn(typeof(AddIn))
            {
                { "get_ProgID", a => progId },
                { "get_DTE", a => Application },
            }.GetTransparentProxy();
        }

        /// <summary>
        /// Ignores the tooltip, picture, context and status arguments that Visual Studio's
        /// AddNamedCommand applies to the new command.
        /// </summary>
        private object AddNamedCommand(string fullName, string buttonText)
        {
            if (_commandButtonTexts.ContainsKey(fullName))
                throw new ArgumentException("The command " + fullName + " exists already");
            _commandButtonTexts.Add(fullName, buttonText);
            return Command(fullName);
        }

        private object Command(string fullName)
        {
            return new ComStandIn(typeof(Command))
            {
                { "AddControl", a =>
                    {
                        var control = new StudioControl { Caption = _commandButtonTexts[fullName], CommandName = fullName };
                        Tools.Insert(Convert.ToInt32(a[1]) - 1, control);
                        return Control(control);
                    }
                },
            }.GetTransparentProxy();
        }

        private object Control(StudioControl control)
        {
            return new ComStandIn(typeof(CommandBarControl))
            {
                { "get_Caption", a => control.Caption },
                { "Delete", a =>
                    {
                        Tools.Remove(control);
                        return null;
                    }
                },
            }.GetTransparentProxy();
        }
    }
}

// Stand-in for the installer engine: runs the add-in's custom actions as the installer does.
//   Setup.exe install <descriptor> <dll>  |  Setup.exe uninstall <installed descriptor>
using System;
using Torritix.Toad.SSMSAddin.Install;

static class Program
{
    static int Main(string[] args)
    {
        bool result = args[0] == "install"
            ? CustomActions.RegisterCustomAction(args[1], args[2])
            : CustomActions.UnregisterCustomAction(args[1]);
        Console.WriteLine(args[0] + ": " + result);
        return result ? 0 : 1;
    }
}

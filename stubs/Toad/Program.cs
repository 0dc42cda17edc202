// Stand-in for the Toad launcher: appends the command line it got to toad.log beside itself and prints it.
using System;
using System.IO;

static class Program
{
    static void Main(string[] args)
    {
        string commandLine = string.Join(" ", args);
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "toad.log"), commandLine + Environment.NewLine);
        Console.WriteLine(commandLine);
    }
}

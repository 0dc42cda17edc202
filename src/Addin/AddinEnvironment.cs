/*
 * Settable statics for the add-in's assembly name and install folder; the Menus folder is
 * recomputed from the install folder on each read.
 */
using System.IO;

namespace Torritix.Toad.SSMSAddin.Addin
{
    public static class AddinEnvironment
    {
        public static string AddinMainAssemblyName { get; set; }

        /// <summary>The folder of the add-in's dll.</summary>
        public static string AddinInstallPath { get; set; }

        public static string AddinMenusPath
        {
            get { return Path.Combine(AddinInstallPath, "Menus"); }
        }
    }
}

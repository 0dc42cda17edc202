/*
 * Launches the external Toad process only while ToadSingletonServicesHelper allows it; the static
 * ToadAppId must be set first, since a null one throws when the arguments are built.
 */
using System.Diagnostics;
using System.IO;
using Torritix.Common.Map;
using Torritix.Toad.Interprocess;
using Torritix.Toad.SSMSAddin.Addin;

namespace Torritix.Toad.SSMSAddin.Communication
{
    public static class ToadStarter
    {
        public const string ToadLauncherFileName = "Toad.exe";

        public static ToadAppId ToadAppId { get; set; }

        /// <summary>Starts the Toad launcher beside the add-in with the app id on its command line.</summary>
        public static void StartToad()
        {
            if (!ToadSingletonServicesHelper.AllowedToStartToadProcess)
                return;

            var startInfo = new ProcessStartInfo(Path.Combine(AddinEnvironment.AddinInstallPath, ToadLauncherFileName),
                string.Join(" ", ToadAppId.App, ToadAppId.Identity, ToadAppId.Version)) { UseShellExecute = false };
            Process.Start(startInfo);
        }
    }
}

/*
 * Checks the installer's register and unregister actions on a private copy of the shipped add-in
 * descriptor. xUnit builds a new instance for each test, so each test copies the descriptor into
 * its own temporary folder under a unique name, which also makes the installed path unique.
 * Dispose deletes that installed copy and the folder afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Torritix.Toad.SSMSAddin.Install;
using Xunit;

namespace Torritix.Toad.SSMSAddin.Tests
{
    public class CustomActionsTests : IDisposable
    {
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        /// <summary>A copy of the shipped descriptor, under a name of its own so that no real installation is touched.</summary>
        private readonly string _descriptor;

        private readonly string _installed;

        public CustomActionsTests()
        {
            _descriptor = Path.Combine(_folder, Guid.NewGuid() + ".AddIn");
            File.Copy(Path.Combine(Path.GetDirectoryName(typeof(Connect).Assembly.Location), "Torritix.Toad.SSMSAddin.AddIn"), _descriptor);
            // The installed copy is expected under the shared add-ins folder in common application
            // data, and it keeps the copy's unique file name.
            _installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Application Data", "Microsoft", "MSEnvShared", "AddIns", Path.GetFileName(_descriptor));
        }

        public void Dispose()
        {
            File.Delete(_installed);
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void Install_PointsTheDescriptorAtTheDll_OnlyOnce_AndUninstallRemovesIt()
        {
            const string dll = "/opt/toad/Torritix.Toad.SSMSAddin.dll";

            Assert.True(CustomActions.RegisterCustomAction(_descriptor, dll));
            // The Assembly element is looked up in the AutomationExtensibility namespace, and
            // Single also fails the test if the installed copy holds none or several.
            Assert.Equal(dll, XDocument.Load(_installed).Descendants("{http://schemas.microsoft.com/AutomationExtensibility}Assembly").Single().Value);
            Assert.False(CustomActions.RegisterCustomAction(_descriptor, dll));

            Assert.True(CustomActions.UnregisterCustomAction(_installed));
            Assert.False(File.Exists(_installed));
            // A second removal, with the file already gone, still reports success.
            Assert.True(CustomActions.UnregisterCustomAction(_installed));
        }

        [Fact]
        public void Install_Fails_ForADescriptorWithoutAssembly()
        {
            File.WriteAllText(_descriptor, "<Extensibility xmlns=\"http://schemas.microsoft.com/AutomationExtensibility\" />");

            Assert.False(CustomActions.RegisterCustomAction(_descriptor, "Torritix.Toad.SSMSAddin.dll"));
            Assert.False(File.Exists(_installed));
        }
    }
}

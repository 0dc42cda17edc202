/*
 * Install-time helpers that register and unregister the add-in's description file. Each returns
 * true on success and false if any exception is thrown, without propagating it. Registration
 * writes the DLL path into the file's Assembly element, saves the file in place, and copies it
 * into the shared AddIns folder under common application data. Unregistration deletes the
 * installed copy if it is present.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.IO;

namespace Torritix.Toad.SSMSAddin.Install
{
    public class CustomActions
    {
        public static bool RegisterCustomAction(string sAddinConfigSourceFileSpec, string sAddinDllTargetFileSpec)
        {
            bool result = false;
            try
            {
                XDocument addinDoc = XDocument.Load(sAddinConfigSourceFileSpec);
                // First() throws when no Assembly element exists in the automation extensibility
                // namespace, so the method returns false before anything is saved or copied.
                XElement addinCompNode = addinDoc.Descendants("{http://schemas.microsoft.com/AutomationExtensibility}Assembly").First();
                addinCompNode.SetValue(sAddinDllTargetFileSpec);
                addinDoc.Save(sAddinConfigSourceFileSpec, SaveOptions.None);

                DirectoryInfo daddinLocationToadSSMS2014 = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Application Data", "Microsoft", "MSEnvShared", "AddIns"));

                if (!daddinLocationToadSSMS2014.Exists)
                    daddinLocationToadSSMS2014.Create();

                // File.Copy without overwrite throws if the target already exists, so registering
                // again returns false, although the source file has already been updated.
                File.Copy(sAddinConfigSourceFileSpec, Path.Combine(daddinLocationToadSSMS2014.FullName, Path.GetFileName(sAddinConfigSourceFileSpec)));

                result = true;
            }
            catch (Exception)
            {
            }
            return result;
        }

        public static bool UnregisterCustomAction(string sAddinConfigInstalledFileSpec)
        {
            bool result = false;
            try
            {
                DirectoryInfo destDirectoryAddinIdInstalled = new DirectoryInfo(Path.GetDirectoryName(sAddinConfigInstalledFileSpec));
                if (destDirectoryAddinIdInstalled.Exists)
                {
                    FileInfo fileAddinIdInstalled = new FileInfo(Path.Combine(destDirectoryAddinIdInstalled.FullName, Path.GetFileName(sAddinConfigInstalledFileSpec)));
                    if (fileAddinIdInstalled.Exists)
                        File.Delete(fileAddinIdInstalled.FullName);
                }

                // A missing folder or a missing file still counts as success.
                result = true;
            }
            catch (Exception)
            {
            }
            return result;
        }
    }
}

/*
 * Resolves assemblies the runtime cannot find from the folder of the subclass's LoaderAssembly; a
 * subclass hooks an instance into the current AppDomain's AssemblyResolve through the protected
 * static method.
 */
using System;
using System.IO;
using System.Reflection;

namespace Torritix.Common.LiveTime
{
    /// <summary>Loads the assemblies that the host can't find from the loader assembly's folder.</summary>
    public abstract class BaseAssemblyLoader
    {
        public abstract Assembly LoaderAssembly { get; }

        protected static void AttachToDomain_AssemblyResolve(BaseAssemblyLoader loader)
        {
            AppDomain.CurrentDomain.AssemblyResolve += loader.OnAssemblyResolve;
        }

        private Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            string sPath = Path.Combine(Path.GetDirectoryName(LoaderAssembly.Location), new AssemblyName(args.Name).Name + ".dll");
            return File.Exists(sPath) ? Assembly.LoadFrom(sPath) : null;
        }
    }
}

/*
 * Installs one assembly-resolve handler for the AppDomain through BaseAssemblyLoader, reporting
 * this executing assembly as LoaderAssembly.
 */
using System;
using System.Reflection;
using Torritix.Common.LiveTime;

namespace Torritix.Toad.SSMSAddin.LiveTime
{
    class SSMSAddinAssemblyLoader : BaseAssemblyLoader
    {
        public static SSMSAddinAssemblyLoader AttachToDomain_AssemblyResolve()
        {
            // A static flag allows only one attach per AppDomain; a second call throws.
            if (_bAttached)
                throw new InvalidOperationException("The second call of AttachToDomain_AssemblyResolve() isn't supported");

            _bAttached = true;
            SSMSAddinAssemblyLoader loader = new SSMSAddinAssemblyLoader();
            AttachToDomain_AssemblyResolve(loader);
            return loader;
        }

        private static bool _bAttached = false;

        public override Assembly LoaderAssembly
        {
            get { return Assembly.GetExecutingAssembly(); }
        }
    }
}

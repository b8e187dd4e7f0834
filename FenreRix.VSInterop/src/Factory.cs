/*
 * Chooses an IVSInterop for the running Visual Studio from the DTE version string. Versions
 * starting with "17." get a type loaded by reflection, and all others get VSInterop15. The package
 * must be an IServiceProvider.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.IO;
using System.Reflection;

namespace FenreRix.VSInterop
{
    public class Factory
    {
        public static IVSInterop Create(Object package)
        {
            var dte = (package as IServiceProvider).GetService(typeof(SDTE)) as EnvDTE80.DTE2;
            if (dte.Version.StartsWith("17."))
                return Create17(package);
            else
                return new VSInterop15(package);
        }

        private static IVSInterop Create17(Object package)
        {
            // The 17 assembly is expected in the same folder as this assembly, whose disk path
            // comes from Location.
            var dllPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "FenreRix.VSInterop17.dll");
            return Activator.CreateInstance(Assembly.LoadFrom(dllPath).GetType("FenreRix.VSInterop.VSInterop17"), new object[] { package }) 
                as IVSInterop;
        }
    }
}

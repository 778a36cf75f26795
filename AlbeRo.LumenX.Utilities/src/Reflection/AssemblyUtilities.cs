using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;

namespace AlbeRo.LumenX.Utilities.Reflection
{
    public static class AssemblyUtilities
    {
        /// <summary>
        /// Changes the caller's AssemblyName, whose Version stays null afterwards. Throws if no
        /// matching assembly loads.
        /// </summary>
        public static Assembly VersionlessAssemblyResolver(AssemblyName assemblyName)
        {
            // Clear the version so that any version of the requested assembly is accepted.
            assemblyName.Version = null;
            return Assembly.Load(assemblyName);
        }
    }
}

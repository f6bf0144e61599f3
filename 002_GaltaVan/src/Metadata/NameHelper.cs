using System;
using System.Collections.Generic;
using System.Reflection;

namespace Metadata
{
    /// <summary>
    /// Shares one instance among equal type and assembly names.
    /// </summary>
    internal static class NameHelper
    {
        private static readonly Dictionary<String, AssemblyName> assemblyNames = new Dictionary<String, AssemblyName>();

        public static String InternName(String name)
        {
            // String.Intern keeps the string for the life of the process; equal names then share
            // one instance.
            return name != null ? String.Intern(name) : null;
        }

        public static AssemblyName InternAssemblyName(AssemblyName assemblyName)
        {
            // Keyed by full name, so names that differ only in fields outside FullName share the
            // first instance seen.
            String key = assemblyName.FullName;
            // The dictionary is static and shared by all callers, hence the lock.
            lock (assemblyNames)
            {
                AssemblyName interned;
                if (!assemblyNames.TryGetValue(key, out interned))
                {
                    interned = assemblyName;
                    assemblyNames.Add(key, interned);
                }
                return interned;
            }
        }
    }
}

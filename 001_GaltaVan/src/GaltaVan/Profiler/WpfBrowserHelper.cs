using System;
using System.IO;

namespace GaltaVan.Profiler
{
    /// <summary>
    /// Finds the host that runs WPF browser applications.
    /// </summary>
    public static class WpfBrowserHelper
    {
        /// <summary>
        /// The path of the WPF presentation host in the system folder, or null when it is not
        /// installed.
        /// </summary>
        public static string RetrieveWpfPresentationHost()
        {
            string path = Path.Combine(Environment.SystemDirectory, "PresentationHost.exe");
            return File.Exists(path) ? path : null;
        }
    }
}

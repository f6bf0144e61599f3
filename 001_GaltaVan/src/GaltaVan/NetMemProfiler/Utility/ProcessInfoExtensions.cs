using System;

using AppProcessInfo = GaltaVan.NetMemProfiler.Core.Serialization.ProcessInfo;

namespace GaltaVan.NetMemProfiler.Utility
{
    /// <summary>
    /// Describes a profiler process in the form sent over the out-of-process services.
    /// </summary>
    public static class ProcessInfoExtensions
    {
        /// <summary>
        /// Null in gives null out. MachineName is the machine this code runs on; it is not read
        /// from the process.
        /// </summary>
        public static AppProcessInfo ToAppProcessInfo( this GaltaVan.Diagnostics.ProcessInfo process )
        {
            if( process == null )
                return null;

            return new AppProcessInfo
                       {
                           Pid = process.Id,
                           ProcessName = process.Name,
                           ProcessPath = process.FileName,
                           MachineName = Environment.MachineName
                       };
        }
    }
}

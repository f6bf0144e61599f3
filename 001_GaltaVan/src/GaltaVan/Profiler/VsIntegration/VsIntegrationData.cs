using System.Runtime.Serialization;

using AppProcessInfo = GaltaVan.NetMemProfiler.Core.Serialization.ProcessInfo;

namespace GaltaVan.Profiler.VsIntegration
{
    /// <summary>
    /// A project of the solution loaded in Visual Studio, identified by its unique name there.
    /// </summary>
    [DataContract( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    public class VsProject
    {
        [DataMember]
        public string UniqueName { get; set; }
    }

    /// <summary>
    /// The outcome of a solution or project build Visual Studio ran for a profiler start.
    /// </summary>
    [DataContract( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    public enum BuildProjectResult
    {
        [EnumMember]
        Success = 0,
        [EnumMember]
        Failed = 1,
        [EnumMember]
        UnknownError = 2
    }

    /// <summary>
    /// How the Visual Studio debugger was involved in starting a profiled process.
    /// </summary>
    [DataContract( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    public enum DbgLaunchAction
    {
        [EnumMember]
        None = 0
    }

    /// <summary>
    /// A process Visual Studio started or attached its debugger to for the profiler: the process,
    /// the debugger's part in it, and the temporary files to release when it ends.
    /// </summary>
    [DataContract( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    public class StartedProcessInfo
    {
        [DataMember]
        public DbgLaunchAction LaunchAction { get; set; }

        [DataMember]
        public AppProcessInfo ProcessInfo { get; set; }

        [DataMember]
        public string[] TemporaryFiles { get; set; }
    }

    /// <summary>
    /// Converts the process description sent over the out-of-process services into the
    /// profiler's own.
    /// </summary>
    public static class ProcessInfoConverter
    {
        /// <summary>
        /// Null stays null.
        /// </summary>
        public static GaltaVan.Diagnostics.ProcessInfo Convert( AppProcessInfo processInfo )
        {
            if( processInfo == null )
                return null;

            return new GaltaVan.Diagnostics.ProcessInfo( processInfo.Pid, processInfo.ProcessName, processInfo.ProcessPath );
        }
    }
}

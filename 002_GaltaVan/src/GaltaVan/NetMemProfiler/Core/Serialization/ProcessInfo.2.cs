namespace GaltaVan.NetMemProfiler.Core.Serialization
{
    using System;
    using System.Xml.Serialization;

    /// <summary>
    /// Contains information about a profiled process.
    /// </summary>
    [Serializable]
    [XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    public sealed class ProcessInfo
    {
        /// <summary>
        /// Process identifier of the profiled process.
        /// </summary>
        public int Pid;

        /// <summary>
        /// Machine name of the process.
        /// </summary>
        public string? MachineName;

        /// <summary>
        /// Path of the process.
        /// </summary>
        public string? ProcessPath;

        /// <summary>
        /// Name of the process.
        /// </summary>
        public string? ProcessName;

        /// <summary>
        /// Contains <c>true</c> if the profiled process is a 64-bit process.
        /// </summary>
        public bool Is64Bit;

        /// <summary>
        /// Contains <c>true</c> if the profiled process is a managed .NET process.
        /// </summary>
        public bool IsDotNet;
    }
}

namespace GaltaVan.NetMemProfiler.Core.Serialization
{
    using System;
    using System.ComponentModel;
    using System.Xml.Serialization;

    /// <summary>
    /// Information about a profiled process.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = "http://schemas.galtavan.se/memprofiler")]
    public sealed class ProcessHeader
    {
        /// <summary>
        /// Index of the instance in the session. Zero indicates the main profiled process.
        /// </summary>
        public int ProcessNo;

        /// <summary>
        /// Contains true if the profiled process is a 64 bit process.
        /// </summary>
        public bool Is64Bit;

        /// <summary>
        /// Contains true if the resource tracker functionality is enabled in the profiled process.
        /// </summary>
        public bool ResourceTrackerEnabled;

        /// <summary>
        /// Contains true if the profiled process is a managed process (i.e. a .NET process).
        /// </summary>
        public bool IsDotNet;

        /// <summary>
        /// The machine name of the profiled process.
        /// </summary>
        public string? MachineName;

        /// <summary>
        /// Process identifier of the profiled process.
        /// </summary>
        public int Pid;

        /// <summary>
        /// Name of the profiled process.
        /// </summary>
        public string? ProcessName;

        /// <summary>
        /// A full path to the profiled process.
        /// </summary>
        public string? ProcessPath;

        /// <summary>
        /// Contains true if this is the primary process of the session.
        /// </summary>
        [DefaultValue(false)]
        public bool IsPrimaryProcess;

        /// <summary>
        /// Contains the start time of the profiled process (if available).
        /// </summary>
        [DefaultValue(null)]
        public string? ProcessStartTime;

        /// <summary>
        /// Type of profiling performed on the process.
        /// </summary>
        public ProfilingType ProfilingType;
    }
}

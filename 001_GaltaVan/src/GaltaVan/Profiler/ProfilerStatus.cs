namespace GaltaVan.Profiler
{
    /// <summary>
    /// The live statistics of a session's latest real-time data: instances and bytes with their
    /// change since the previous data, the instance data collected, and the peak bytes when a
    /// peak snapshot is tracked.
    /// </summary>
    public class ProfilerStatus
    {
        public long TotalInstances { get; set; }

        public long DeltaInstances { get; set; }

        public long TotalBytes { get; set; }

        public long DeltaBytes { get; set; }

        public long InstanceDataBytesCollected { get; set; }

        public long? PeakBytesCount { get; set; }
    }

    /// <summary>
    /// How a process of a session was classified when it connected; a Visual Studio start
    /// reclassifies helper host processes as other processes, which are not profiled.
    /// </summary>
    public enum ProcessClassification
    {
        OtherProcess = 0,
        NativeHostProcess = 1
    }
}

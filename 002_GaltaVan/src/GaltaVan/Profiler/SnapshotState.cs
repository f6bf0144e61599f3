namespace GaltaVan.Profiler
{
    /// <summary>
    /// State of a snapshot header: Empty only for SnapshotHeader.Empty, Normal for every
    /// collected or loaded snapshot.
    /// </summary>
    public enum SnapshotState
    {
        Normal = 0,
        Empty = 1
    }
}

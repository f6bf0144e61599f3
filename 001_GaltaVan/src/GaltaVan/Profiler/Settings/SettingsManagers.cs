namespace GaltaVan.Profiler.Remote.Client
{
    /// <summary>
    /// The application's remote profiling, handed to the project settings editor. Nothing in this
    /// program calls a member of it.
    /// </summary>
    public class RemoteProfilingManager
    {
    }
}

namespace GaltaVan.Profiler.RealTime
{
    /// <summary>
    /// The application's real-time series, handed to the project settings editor. Nothing in this
    /// program calls a member of it.
    /// </summary>
    public class RealTimeSeriesFactoryManager
    {
    }
}

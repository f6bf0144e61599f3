/*
 * Puts a view-rights check in front of the remote performance counter queries: each method asks
 * the shared RightsManager instance for view rights with a null argument, then returns what
 * PerfCounterCatalog gives.
 */
namespace App
{
    using GaltaVan.Profiler;
    using GaltaVan.Profiler.Remote;
    using GaltaVan.Profiler.Remote.Services;
    using GaltaVan.Profiler.Security;

    internal class SecuredPerfCountersService : GaltaVan.Profiler.Remote.Services.IPerfCountersService
    {
        private readonly RightsManager rightsManager;

        public SecuredPerfCountersService()
        {
            this.rightsManager = RightsManager.Instance;
        }

        public GaltaVan.Profiler.RealTime.PerfCounters.PerfCounterCategoryInfo[] GetPerfCounterCategories(GaltaVan.Profiler.SessionId sessionId)
        {
            // The session id is not used, and the rights check runs before the catalog is read.
            this.rightsManager.DemandView(null);
            return PerfCounterCatalog.GetCategories();
        }

        public GaltaVan.Profiler.RealTime.PerfCounters.PerformanceCounterInfo[] GetPerfCounters(GaltaVan.Profiler.SessionId sessionId, string category)
        {
            this.rightsManager.DemandView(null);
            return PerfCounterCatalog.GetCounters(category);
        }
    }
}

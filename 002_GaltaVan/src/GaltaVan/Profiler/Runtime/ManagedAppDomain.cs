namespace GaltaVan.Profiler.Runtime
{
	/// <summary>
	/// An AppDomain of a runtime in the profiled process.
	/// </summary>
	public class ManagedAppDomain
	{
	}
}

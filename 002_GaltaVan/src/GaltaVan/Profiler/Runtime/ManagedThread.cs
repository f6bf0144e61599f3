namespace GaltaVan.Profiler.Runtime
{
	/// <summary>
	/// A managed thread of the profiled process.
	/// </summary>
	public class ManagedThread
	{
	}
}

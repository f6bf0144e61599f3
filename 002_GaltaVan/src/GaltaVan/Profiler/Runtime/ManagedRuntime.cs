namespace GaltaVan.Profiler.Runtime
{
	/// <summary>
	/// A runtime loaded in the profiled process.
	/// </summary>
	public class ManagedRuntime
	{
	}
}

namespace GaltaVan.Profiler.RealTime
{
	/// <summary>
	/// Identifies a real-time buffer among the buffers of the session.
	/// </summary>
	public struct BufferId
	{
	}
}

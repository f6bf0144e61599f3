namespace GaltaVan.Profiler.Remote
{
	/// <summary>
	/// A session being profiled on a remote machine, as the discovery service lists it.
	/// </summary>
	public class SessionInfo
	{
	}
}

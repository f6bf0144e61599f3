namespace GaltaVan.Profiler.Remote.Client
{
	/// <summary>
	/// The remote agent a session connects to (its stored form is
	/// GaltaVan.NetMemProfiler.Core.Serialization.RemoteAgentConnectionInfo). Sessions here are
	/// local only, so none is created.
	/// </summary>
	public class RemoteAgentConnectionInfo
	{
		public RemoteAgentConnectionInfo(GaltaVan.NetMemProfiler.Core.Serialization.RemoteAgentConnectionInfo data)
		{
			Data = data;
		}

		public GaltaVan.NetMemProfiler.Core.Serialization.RemoteAgentConnectionInfo Data { get; }
	}
}

using System.Runtime.Serialization;

namespace GaltaVan.NetMemProfiler.Core.Networking.Services
{
	/// <summary>
	/// What IDirectRemoteClientService.GetRemoteAgent tells about the agent: the machine it runs
	/// on and its version.
	/// </summary>
	[DataContract(Namespace = "http://schemas.galtavan.se/memprofiler")]
	public class RemoteAgentInfo
	{
		[DataMember]
		public string MachineName { get; set; }

		[DataMember]
		public string Version { get; set; }
	}
}

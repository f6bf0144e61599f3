using System.Runtime.Serialization;

namespace GaltaVan.Profiler.Remote
{
	/// <summary>
	/// State part of SessionSyncData: the session's state and, once stopped, why.
	/// </summary>
	[DataContract(Namespace = "http://schemas.galtavan.se/memprofiler")]
	public class SessionStateInfo
	{
		[DataMember]
		public NetMemProfiler.Core.Serialization.ActiveSessionState State { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public string StopMessage { get; set; }

		[DataMember]
		public NetMemProfiler.Core.Serialization.ProfilerStopReason StopReason { get; set; }
	}
}

using System.Runtime.Serialization;

namespace GaltaVan.NetMemProfiler.Core.Networking.Services
{
	/// <summary>
	/// A process of the remote machine as IProcessRetrieverService.GetProcesses lists it.
	/// </summary>
	[DataContract(Namespace = "http://schemas.galtavan.se/memprofiler")]
	public class ExtendedProcessInfo
	{
		[DataMember]
		public int Id { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string FileName { get; set; }
	}
}

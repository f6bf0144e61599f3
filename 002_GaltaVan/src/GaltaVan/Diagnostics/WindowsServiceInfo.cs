using System.Runtime.Serialization;

namespace GaltaVan.Diagnostics
{
	/// <summary>
	/// A Windows service of the remote machine as IServicesRetrieverService.GetServices lists it.
	/// </summary>
	[DataContract(Namespace = "http://schemas.galtavan.se/memprofiler")]
	public class WindowsServiceInfo
	{
		[DataMember]
		public string ServiceName { get; set; }

		[DataMember]
		public string DisplayName { get; set; }
	}
}

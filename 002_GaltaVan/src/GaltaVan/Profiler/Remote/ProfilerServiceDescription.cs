using System;
using System.Runtime.Serialization;

namespace GaltaVan.Profiler.Remote
{
	/// <summary>
	/// What a server tells a discovering client about itself: its service id and address.
	/// </summary>
	[DataContract(Namespace = "http://schemas.galtavan.se/memprofiler")]
	public class ProfilerServiceDescription
	{
		[DataMember]
		public string ServiceId { get; set; }

		[DataMember]
		public Uri Address { get; set; }
	}
}

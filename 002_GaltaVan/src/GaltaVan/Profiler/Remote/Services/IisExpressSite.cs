using System.Runtime.Serialization;

namespace GaltaVan.Profiler.Remote.Services
{
	/// <summary>
	/// A site of an IIS Express configuration file, as IIisProviderService returns it.
	/// </summary>
	[DataContract(Namespace = "http://schemas.galtavan.se/memprofiler")]
	public class IisExpressSite
	{
		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public long Id { get; set; }
	}
}

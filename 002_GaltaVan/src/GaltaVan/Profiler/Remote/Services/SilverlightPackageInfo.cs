namespace GaltaVan.Profiler.Remote.Services
{
}

namespace GaltaVan.Profiler
{
	using System.Runtime.Serialization;

	/// <summary>
	/// What the remote Silverlight provider reads from a package's AppManifest.xaml (see
	/// SilverlightHelper.GetSilverlightPackageInfo).
	/// </summary>
	[DataContract(Namespace = "http://schemas.galtavan.se/memprofiler")]
	public class SilverlightPackageInfo
	{
		public SilverlightPackageInfo(bool hasDebugInfo)
		{
			this.HasDebugInfo = hasDebugInfo;
		}

		/// <summary>
		/// True when the manifest's Deployment.Resources holds a ResourceDictionary.
		/// </summary>
		[DataMember]
		public bool HasDebugInfo { get; private set; }
	}
}

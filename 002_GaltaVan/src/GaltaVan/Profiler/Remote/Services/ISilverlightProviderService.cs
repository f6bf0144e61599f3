using System.ServiceModel;
using GaltaVan.Profiler;

namespace GaltaVan.Profiler.Remote.Services
{
	/// <summary>
	/// The client interface below uses Name so that it maps onto this same contract. Its Begin/End
	/// pairs are client-side async forms of these two operations, not extra operations on the wire.
	/// Any change to an operation's name, parameters or return type here must be made on that
	/// interface too.
	/// </summary>
	[ServiceContract()]
	public interface ISilverlightProviderService
	{
		/// <summary>
		/// Check if Silverlight is installed on the remote machine.
		/// </summary>
		[OperationContract()]
		bool GetIsSilverlightInstalled();

		/// <summary>
		/// Get Silverlight package info.
		/// </summary>
		[OperationContract()]
		SilverlightPackageInfo GetSilverlightPackageInfo(string packagePath);
	}

	/// <summary>
	/// Service client interface for <see cref="ISilverlightProviderService"/>.
	/// </summary>
	[ServiceContract(Name="ISilverlightProviderService")]
	public interface ISilverlightProviderServiceClient
	{
		/// <summary>
		/// Check if Silverlight is installed on the remote machine.
		/// </summary>
		[OperationContract()]
		bool GetIsSilverlightInstalled();

		/// <summary>
		/// Async version of <see cref="ISilverlightProviderService.GetIsSilverlightInstalled"/>.
		/// </summary>
		[OperationContract(AsyncPattern = true)]
		System.IAsyncResult BeginGetIsSilverlightInstalled(System.AsyncCallback callback, object state);

		/// <summary>
		/// End method for <see cref="BeginGetIsSilverlightInstalled"/>.
		/// </summary>
		bool EndGetIsSilverlightInstalled(System.IAsyncResult res);

		/// <summary>
		/// Get Silverlight package info.
		/// </summary>
		[OperationContract()]
		SilverlightPackageInfo GetSilverlightPackageInfo(string packagePath);

		/// <summary>
		/// Async version of <see cref="GetSilverlightPackageInfo"/>.
		/// </summary>
		[OperationContract(AsyncPattern = true)]
		System.IAsyncResult BeginGetSilverlightPackageInfo(string packagePath, System.AsyncCallback callback, object state);

		/// <summary>
		/// End method for <see cref="BeginGetSilverlightPackageInfo"/>.
		/// </summary>
		SilverlightPackageInfo EndGetSilverlightPackageInfo(System.IAsyncResult res);
	}
}

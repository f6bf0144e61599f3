/*
 * Declares WCF contracts for remote profiling. Most service contracts come with a client twin that
 * carries the same Name, so both describe one contract on the wire. The twin repeats the
 * synchronous operations and adds Begin/End pairs, letting a caller use either form against the
 * same endpoint. Operations marked with FaultContract can report failures as typed ProfilerFault
 * faults. The session callback pair is duplex and requires a session: each of the two contracts
 * names the other side's contract as its callback, so calls run in both directions over one
 * connection.
 */
namespace GaltaVan.Profiler.Remote.Services 
{
    using System;
    using System.Linq;
    using System.IO;
    using System.ServiceModel;

    using GaltaVan.Diagnostics;
    using GaltaVan.Threading;
    using GaltaVan.NetMemProfiler.Core.IO;
	using GaltaVan.NetMemProfiler.Core.Networking.Services;
	using GaltaVan.Profiler.RealTime.PerfCounters;

    [ServiceContract]
    public interface IDirectRemoteClientService {
        [OperationContract]
        RemoteAgentInfo GetRemoteAgent();
    }

    /// <summary>
    /// Name sets the contract name to IDirectRemoteClientService, so this interface matches the
    /// service contract despite its own .NET name; without it, WCF would derive the name from the
    /// interface and the calls would not match the endpoint's actions.
    /// </summary>
    [ServiceContract(Name="IDirectRemoteClientService")]
    public interface IDirectRemoteClientServiceClient {
        [OperationContract]
        RemoteAgentInfo GetRemoteAgent();

        /// <summary>
        /// AsyncPattern makes WCF map BeginGetRemoteAgent onto the same GetRemoteAgent operation by
        /// dropping the Begin prefix, so the server side needs no Begin method of its own.
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginGetRemoteAgent(AsyncCallback callback, object asyncState);

        /// <summary>
        /// End carries no OperationContract because WCF finds it by name as the partner of the
        /// Begin method; it returns the reply or throws the failure of the call it completes.
        /// </summary>
        RemoteAgentInfo EndGetRemoteAgent(IAsyncResult result);
    }



	public interface IDummyService {
		[OperationContract]
		void Dummy(); 
	}

	/// <summary>
	/// Returns FileBrowserItem arrays for the roots and for one directory path filtered by
	/// searchPattern, plus checks for whether a path exists as a file or as a directory; each
	/// operation may fail with a ProfilerFault.
	/// </summary>
	[ServiceContract]
	public interface IFileBrowserService {
		[OperationContract]
		[FaultContract(typeof(ProfilerFault))]
		FileBrowserItem[] GetRootItems();

		[OperationContract]
		[FaultContract(typeof(ProfilerFault))]
		FileBrowserItem[] GetDirectoryItems(string path, string searchPattern);

		[OperationContract]
		[FaultContract(typeof(ProfilerFault))]
		bool FileExists(string path);

		[OperationContract]
		[FaultContract(typeof(ProfilerFault))]
		bool DirectoryExists(string path);
	}

	/// <summary>
	/// Client twin with the service's Name; each synchronous operation is followed by its Begin/End
	/// form.
	/// </summary>
	[ServiceContract(Name="IFileBrowserService")]
	public interface IFileBrowserServiceClient {
		[OperationContract]
		[FaultContract(typeof(ProfilerFault))]
		FileBrowserItem[] GetRootItems();

        /// <summary>
        /// Only callback and state are taken because GetRootItems has no parameters; WCF requires
        /// these two to be the last parameters of every Begin method.
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginGetRootItems(AsyncCallback callback, object state);

        FileBrowserItem[] EndGetRootItems(IAsyncResult res);

		[OperationContract]
		[FaultContract(typeof(ProfilerFault))]
		FileBrowserItem[] GetDirectoryItems(string path, string searchPattern);

        /// <summary>
        /// The operation's own parameters come first, in the same order as in GetDirectoryItems,
        /// then callback and state.
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginGetDirectoryItems(string path, string searchPattern, AsyncCallback callback, object state);

        /// <summary>
        /// Given the IAsyncResult from BeginGetDirectoryItems, returns the array the synchronous
        /// call would return, or throws the call's fault.
        /// </summary>
        FileBrowserItem[] EndGetDirectoryItems(IAsyncResult res);

		[OperationContract]
		[FaultContract(typeof(ProfilerFault))]
		bool FileExists(string path);

        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginFileExists(string path, AsyncCallback callback, object state);

        bool EndFileExists(IAsyncResult res);

		[OperationContract]
		[FaultContract(typeof(ProfilerFault))]
		bool DirectoryExists(string path);

        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginDirectoryExists(string path, AsyncCallback callback, object state);

        bool EndDirectoryExists(IAsyncResult res);
	}


	/// <summary>
	/// Service for downloading session streams from a remote process to a client.
	/// </summary>
	[ServiceContract(SessionMode = SessionMode.NotAllowed)]
	public interface IFileDownloadService {
		/// <summary>
		/// Downloads a stream from the remote process to the client.
		/// </summary>
		/// <param name="streamId">The id of the stream to download.</param>
		/// <param name="offset">The offset in the stream.</param>
		/// <returns></returns>
		[OperationContract]
		[FaultContract(typeof(ProfilerFault))]
		Stream DownloadStream(Guid streamId, long offset);
	}

	/// <summary>
	/// Service for downloading session streams from a remote process to a client.
	/// </summary>
	[ServiceContract(Name="IFileDownloadService", SessionMode=SessionMode.NotAllowed)]
    public interface IFileDownloadServiceClient {
		/// <summary>
		/// Downloads a stream from the remote process to the client.
		/// </summary>
		/// <param name="streamId">The id of the stream to download.</param>
		/// <param name="offset">The offset in the stream.</param>
		/// <returns></returns>
		[OperationContract]
		[FaultContract(typeof(ProfilerFault))]
		Stream DownloadStream(Guid streamId, long offset);

        /// <summary>
        /// Asynchronous form of DownloadStream, mapped by WCF to the same operation; streamId and
        /// offset come before callback and state.
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginDownloadStream(Guid streamId, long offset, AsyncCallback callback, object state);

		/// <summary>
		/// Returns the Stream of the call begun by BeginDownloadStream; the downloaded content is
		/// read from that stream.
		/// </summary>
		Stream EndDownloadStream(IAsyncResult res);
	}

	/// <summary>
	/// Service for uploading session streams from a remote process to a client.
	/// </summary>
	/// <remarks>Streams should normally be sent using a ProfilerSessionCallback</remarks>
	[ServiceContract(SessionMode = SessionMode.NotAllowed)]
	public interface IFileUploadService {
		/// <summary>
		/// Uploads a stream from the client to the remote process.
		/// </summary>
		[OperationContract]
		void UploadStream(SessionStreamData streamData);
	}

	/// <summary>
	/// Service for uploading session streams from a remote process to the client.
	/// </summary>
	/// <remarks>Streams should normally be sent using a ProfilerSessionCallback</remarks>
	[ServiceContract(Name="IFileUploadService", SessionMode = SessionMode.NotAllowed)]
	public interface IFileUploadServiceClient {
		/// <summary>
		/// Uploads a stream from the client to the remote process.
		/// </summary>
		[OperationContract]
		void UploadStream(SessionStreamData streamData);

        /// <summary>
        /// The contract has SessionMode.NotAllowed, so this form, like UploadStream, needs a
        /// binding without sessions and each upload is an independent call carrying one
        /// SessionStreamData.
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginUploadStream(SessionStreamData streamData, AsyncCallback callback, object asyncState);

        /// <summary>
        /// Returns nothing but throws if the upload failed, so a caller that never calls it does
        /// not learn of a failure.
        /// </summary>
        void EndUploadStream(IAsyncResult res);
	}

	/// <summary>
	/// Returns IIS Express sites, either the defaults or those read from a given config path, plus
	/// IIS virtual directories, app pools, state and installation info; no operation declares a
	/// FaultContract, so failures are not reported as ProfilerFault.
	/// </summary>
	[ServiceContract]
    public interface IIisProviderService {
        [OperationContract]
        bool GetIsIisExpressInstalled();

        [OperationContract]
        IisExpressSite[] GetDefaultIisExpressSites();

        [OperationContract]
        IisExpressSite[] GetIisExpressSites(string configPath);

        [OperationContract]
        string[] GetIisVirtualDirectories();

        [OperationContract]
        string[] GetIisAppPools();
        
        [OperationContract]
        IisState GetIisState();

        [OperationContract]
        InstalledIisExpress GetInstalledIisExpress();
    }

    /// <summary>
    /// Inherits the synchronous operations from IIisProviderService instead of redeclaring them and
    /// adds only Begin/End pairs; Name keeps the base's contract name.
    /// </summary>
    [ServiceContract(Name="IIisProviderService")]
    public interface IIisProviderServiceClient :IIisProviderService {
        /// <summary>
        /// The Begin methods take no arguments but callback and state, except
        /// BeginGetIisExpressSites, which passes configPath first.
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginGetIsIisExpressInstalled(AsyncCallback callback, object asyncState);

        bool EndGetIsIisExpressInstalled(IAsyncResult res);

        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginGetDefaultIisExpressSites(AsyncCallback callback, object asyncState);

        IisExpressSite[] EndGetDefaultIisExpressSites(IAsyncResult res);

        [OperationContract(AsyncPattern = true)]
		IAsyncResult BeginGetIisExpressSites(string configPath, AsyncCallback callback, object asyncState);

        IisExpressSite[] EndGetIisExpressSites(IAsyncResult res);

        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginGetIisVirtualDirectories(AsyncCallback callback, object asyncState);

        string[] EndGetIisVirtualDirectories(IAsyncResult res);

        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginGetIisAppPools(AsyncCallback callback, object asyncState);

        string[] EndGetIisAppPools(IAsyncResult res);

        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginGetIisState(AsyncCallback callback, object asyncState);

        IisState EndGetIisState(IAsyncResult res);

        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginGetInstalledIisExpress(AsyncCallback callback, object asyncState);

        InstalledIisExpress EndGetInstalledIisExpress(IAsyncResult res);
    }

    [ServiceContract]
    public interface IPerfCountersProviderService
    {
        PerfCounterCategoryInfo[] GetAvailableCategories();

        PerformanceCounterInfo[] GetAvailableCounters(string category);

        PerformanceCounterInfo GetPerfCounterInfo(string perfCounterPath);
    }


    /// <summary>
    /// Both operations are scoped by a SessionId: categories first, then counters in one category,
    /// and either may fail with a ProfilerFault.
    /// </summary>
    [ServiceContract]
    public interface IPerfCountersService {
        [OperationContract]
        [FaultContract(typeof(ProfilerFault))]
        PerfCounterCategoryInfo[] GetPerfCounterCategories(SessionId sessionId);

        /// <summary>
        /// Counters in the given category for the session; an unknown category is refused with a
        /// ProfilerFault.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(ProfilerFault))]
        PerformanceCounterInfo[] GetPerfCounters(SessionId sessionId, string category);
    }

    /// <summary>
    /// Like the IIS twin, inherits the synchronous operations and adds only the asynchronous pairs,
    /// each passing sessionId, and category where needed, before callback and state.
    /// </summary>
    [ServiceContract(Name="IPerfCountersService")]
    public interface IPerfCountersServiceClient :IPerfCountersService {
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginGetPerfCounterCategories(SessionId sessionId, AsyncCallback callback, object asyncState);

        PerfCounterCategoryInfo[] EndGetPerfCounterCategories(IAsyncResult res);

        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginGetPerfCounters(SessionId sessionId, string category, AsyncCallback callback, object asyncState);

        PerformanceCounterInfo[] EndGetPerfCounters(IAsyncResult res);
    }

    [ServiceContract]
    public interface IProcessRetrieverService {
        /// <summary>
        /// Gets an extended info for the profilable target processes running on the remote machine.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(ProfilerFault))]
		ExtendedProcessInfo[] GetProcesses(GaltaVan.NetMemProfiler.Core.Serialization.ProcessType processType);
    }

    /// <summary>
    /// Redeclares GetProcesses with its FaultContract instead of inheriting it, then adds the
    /// Begin/End pair for the same operation.
    /// </summary>
    [ServiceContract(Name = "IProcessRetrieverService")]
    public interface IProcessRetrieverServiceClient {
        [OperationContract]
        [FaultContract(typeof(ProfilerFault))]
        ExtendedProcessInfo[] GetProcesses(GaltaVan.NetMemProfiler.Core.Serialization.ProcessType processType);

        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginGetProcesses(GaltaVan.NetMemProfiler.Core.Serialization.ProcessType processType, AsyncCallback callback, object state);

        ExtendedProcessInfo[] EndGetProcesses(IAsyncResult res);
    }

	/// <summary>
	/// Requires a sessionful binding and names IProfilerSessionServiceClient as its callback, so
	/// the side implementing these operations can call back into the session service over the same
	/// duplex channel; the operations of IRemoteAsyncCallback are inherited as part of this
	/// contract.
	/// </summary>
	[ServiceContract(CallbackContract = typeof(IProfilerSessionServiceClient), SessionMode = SessionMode.Required)]
	public interface IProfilerSessionCallback: IRemoteAsyncCallback
	{
		/// <summary>
		/// Not one-way: the caller blocks until the receiver has returned from
		/// PrepareForBackgroundWork for this sessionId and asyncOp, unlike the one-way notices
		/// below.
		/// </summary>
		[OperationContract]
		void PrepareForBackgroundWork(SessionId sessionId, RemoteAsyncOp asyncOp);

		/// <summary>
		/// One-way, so it must return void and the sender gets neither a reply nor a fault back
		/// from the receiver.
		/// </summary>
		[OperationContract(IsOneWay = true)]
		void SessionSyncDataGenerated(SessionId sessionId, int syncDataChangeCount, int streamsChangeCount);

		/// <summary>
		/// One-way notice carrying a stream id for the session; the sender does not wait for the
		/// receiver to handle it.
		/// </summary>
		[OperationContract(IsOneWay = true)]
		void StreamUploaded(SessionId sessionId, Guid streamId);
	}

	/// <summary>
	/// Mirror of IProfilerSessionCallback with the same Name; the end that calls these operations
	/// through this contract implements IProfilerSessionService as its callback, which is how both
	/// contracts share one duplex connection.
	/// </summary>
	[ServiceContract(Name = "IProfilerSessionCallback", CallbackContract=typeof(IProfilerSessionService), SessionMode = SessionMode.Required)]
	public interface IProfilerSessionCallbackClient : IRemoteAsyncCallbackClient {
		[OperationContract]
		void PrepareForBackgroundWork(SessionId sessionId, RemoteAsyncOp asyncOp);

        [OperationContract(IsOneWay = true)]
        void SessionSyncDataGenerated(SessionId sessionId, int syncDataChangeCount, int streamsChangeCount);

        /// <summary>
        /// Both IsOneWay and AsyncPattern are set so this pair maps onto the same one-way
        /// SessionSyncDataGenerated; the call has no result, so End only completes it.
        /// </summary>
        [OperationContract(AsyncPattern = true, IsOneWay=true)]
        IAsyncResult BeginSessionSyncDataGenerated(SessionId sessionId, int syncDataChangeCount, int streamsChangeCount, AsyncCallback callback, object asyncState);

        void EndSessionSyncDataGenerated(IAsyncResult res);

        [OperationContract(IsOneWay = true)]
		void StreamUploaded(SessionId sessionId, Guid streamId);

        /// <summary>
        /// Same pairing for StreamUploaded; EndStreamUploaded must be given the IAsyncResult that
        /// BeginStreamUploaded returned.
        /// </summary>
        [OperationContract(AsyncPattern = true, IsOneWay=true)]
        IAsyncResult BeginStreamUploaded(SessionId sessionId, Guid streamId, AsyncCallback callback, object asyncState);

        void EndStreamUploaded(IAsyncResult res);
	}
}

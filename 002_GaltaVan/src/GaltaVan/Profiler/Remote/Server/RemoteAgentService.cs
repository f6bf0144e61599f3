using System;
using System.ServiceModel;

using GaltaVan.Profiler.RealTime.PerfCounters;
using GaltaVan.Profiler.Remote.Services;
using GaltaVan.Threading;

namespace GaltaVan.Profiler.Remote.Server
{
	/// <summary>
	/// The services of the remote agent as one service instance, so that a single host serves
	/// them all at one address (Mono's NetTcp transport cannot share a port between hosts). Each
	/// contract is handed on to its own implementation.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
	internal sealed class RemoteAgentService : IProfilerSessionService, ISilverlightProviderService, IPerfCountersService
	{
		/// <summary>
		/// This is the same instance RemoteProfilingProvider closes on Stop, so sessions created
		/// through this service are in its table.
		/// </summary>
		private readonly ProfilerSessionService sessionService;
		private readonly ISilverlightProviderService silverlightProvider;
		private readonly IPerfCountersService perfCountersService;

		/// <summary>
		/// One singleton instance is handed to the host, which InstanceContextMode.Single requires.
		/// UseSynchronizationContext is false, so calls are not marshalled onto a UI thread.
		/// </summary>
		internal RemoteAgentService(ProfilerSessionService sessionService, ISilverlightProviderService silverlightProvider, IPerfCountersService perfCountersService)
		{
			this.sessionService = sessionService;
			this.silverlightProvider = silverlightProvider;
			this.perfCountersService = perfCountersService;
		}

		/// <summary>
		/// Each operation is passed on unchanged. Rights checks and faults come from the
		/// implementation, so this class adds no checks of its own.
		/// </summary>
		public SessionId CreateSession(RemoteSessionCreateParams createParams)
		{
			return this.sessionService.CreateSession(createParams);
		}

		public void StartSession(SessionId sessionId)
		{
			this.sessionService.StartSession(sessionId);
		}

		public int CollectSnapshot(SessionId sessionId, SnapshotCollection collection)
		{
			return this.sessionService.CollectSnapshot(sessionId, collection);
		}

		public void StopSession(SessionId sessionId)
		{
			this.sessionService.StopSession(sessionId);
		}

		public SessionSyncData GetSessionSyncData(SessionId sessionId, int fromChangeCount)
		{
			return this.sessionService.GetSessionSyncData(sessionId, fromChangeCount);
		}

		public void CloseSession(SessionId sessionId)
		{
			this.sessionService.CloseSession(sessionId);
		}

		public void ConnectToAgent(Guid agentId)
		{
			this.sessionService.ConnectToAgent(agentId);
		}

		public void CancelRequested(RemoteAsyncOp asyncOp)
		{
			this.sessionService.CancelRequested(asyncOp);
		}

		public bool GetIsSilverlightInstalled()
		{
			return this.silverlightProvider.GetIsSilverlightInstalled();
		}

		public SilverlightPackageInfo GetSilverlightPackageInfo(string packagePath)
		{
			return this.silverlightProvider.GetSilverlightPackageInfo(packagePath);
		}

		public PerfCounterCategoryInfo[] GetPerfCounterCategories(SessionId sessionId)
		{
			return this.perfCountersService.GetPerfCounterCategories(sessionId);
		}

		public PerformanceCounterInfo[] GetPerfCounters(SessionId sessionId, string category)
		{
			return this.perfCountersService.GetPerfCounters(sessionId, category);
		}
	}
}

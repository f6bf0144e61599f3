using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using GaltaVan.Profiler;
using GaltaVan.Profiler.RealTime.PerfCounters;
using GaltaVan.Profiler.Remote;
using GaltaVan.Profiler.Remote.Server;
using GaltaVan.Profiler.Remote.Services;
using GaltaVan.Threading;
using Xunit;
using SerializationSessionFileHeader = GaltaVan.NetMemProfiler.Core.Serialization.SessionFileHeader;

namespace GaltaVan.Tests
{
	/// <summary>
	/// C7: the incremental session sync data; N5: the remote agent of the session host, reached
	/// by a WCF client over NetTcp on loopback.
	/// </summary>
	public class RemoteTests : IDisposable
	{
		private readonly string folder;

		public RemoteTests()
		{
			// A folder of its own per test instance; a deletion failing with IOException leaves it
			// behind instead of failing the test.
			this.folder = Path.Combine(Path.GetTempPath(), "RemoteTests_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(this.folder);
		}

		public void Dispose()
		{
			try
			{
				Directory.Delete(this.folder, true);
			}
			catch (IOException)
			{
			}
		}

		[Fact]
		public void SyncDataMergeTakesTheNewerPartsAndMergesTheStreams()
		{
			SessionId sessionId = SessionId.NewId();
			SessionSyncStreamsInfo firstStreams = new SessionSyncStreamsInfo(2);
			firstStreams.AddSnapshotStream(1, "Process1", false);
			SessionSyncData first = new SessionSyncData(sessionId, 2)
			{
				Header = new SerializationSessionFileHeader { SessionId = "first" },
				HeaderChangeCount = 1,
				StateInfo = new SessionStateInfo { State = NetMemProfiler.Core.Serialization.ActiveSessionState.Starting },
				StateInfoChangeCount = 1,
				StreamsInfo = firstStreams
			};

			SessionSyncStreamsInfo secondStreams = new SessionSyncStreamsInfo(5);
			secondStreams.AddSnapshotStream(2, "Process1", false);
			// No Header here, so the merge has to keep the first one's header and its count of 1.
			SessionSyncData second = new SessionSyncData(sessionId, 5)
			{
				StateInfo = new SessionStateInfo { State = NetMemProfiler.Core.Serialization.ActiveSessionState.Running },
				StateInfoChangeCount = 4,
				StreamsInfo = secondStreams
			};

			// Each part comes from the side with the higher change count (state 4 over 1), the
			// sync count is the larger (5 over 2), and the snapshot streams of both are joined (1
			// and 2).
			SessionSyncData merged = first.Merge(second);

			Assert.Equal(5, merged.SyncChangeCount);
			Assert.Equal("first", merged.Header.SessionId);
			Assert.Equal(1, merged.HeaderChangeCount);
			Assert.Equal(NetMemProfiler.Core.Serialization.ActiveSessionState.Running, merged.StateInfo.State);
			Assert.Equal(4, merged.StateInfoChangeCount);
			Assert.Equal(new[] { 1, 2 }, merged.StreamsInfo.SnapshotStreams.Select(s => s.SnapshotNo).ToArray());
			// Stale data changes nothing: the same instance comes back.
			Assert.Same(merged, merged.Merge(first));
			// Data of another session cannot be merged.
			Assert.Throws<InvalidOperationException>(() => merged.Merge(new SessionSyncData(SessionId.NewId(), 9)));
		}

		[Fact]
		public void ChangesSinceACountHoldOnlyThePartsChangedAtOrAfterIt()
		{
			SessionSyncStreamsInfo streams = new SessionSyncStreamsInfo(3);
			streams.AddFullStream("Early", false);
			// Set between the two adds, so the full stream dates from before 6 and the snapshot
			// stream from 6.
			streams.SyncChangeCount = 6;
			streams.AddSnapshotStream(1, "Process1", false);
			SessionSyncData data = new SessionSyncData(SessionId.NewId(), 7)
			{
				Header = new SerializationSessionFileHeader(),
				HeaderChangeCount = 6,
				StateInfo = new SessionStateInfo(),
				StateInfoChangeCount = 2,
				PeakSnapshots = new PeakSnapshotInfo[0],
				PeakSnapshotChangeCount = 6,
				CollectedPerfCounters = new CollectedPerformanceCountersData(),
				PerfCountersChangeCount = 7,
				StreamsInfo = streams
			};

			// Parts at or after 6 are kept: header (6) and perf counters (7); state (2) and the
			// full stream are dropped, and peak snapshots (6) need a count above 6.
			SessionSyncData changes = data.GetFromChangeCount(6);

			Assert.Equal(7, changes.SyncChangeCount);
			Assert.NotNull(changes.Header);
			Assert.Null(changes.StateInfo);
			// Peak snapshots are sent only when changed after the count.
			Assert.Null(changes.PeakSnapshots);
			// The kept part is the same instance, not a copy.
			Assert.Same(data.CollectedPerfCounters, changes.CollectedPerfCounters);
			Assert.Equal(7, changes.PerfCountersChangeCount);
			Assert.Null(changes.StreamsInfo.FullStreams);
			Assert.Equal(1, Assert.Single(changes.StreamsInfo.SnapshotStreams).SnapshotNo);
			// A second full stream with the same name is refused.
			Assert.Throws<ArgumentException>(() => streams.AddFullStream("Early", false));
		}

		[Fact]
		public void AgentAnswersTheServiceOperationsOnLoopbackAndRefusesAnUnknownCategory()
		{
			RemoteProfilingProvider provider = StartProvider();
			try
			{
				ChannelFactory<IPerfCountersServiceClient> perfCounters = provider.BindingInfo.CreateChannelFactory<IPerfCountersServiceClient>(RemoteProfilingProvider.PerfCountersAddress);
				ChannelFactory<ISilverlightProviderServiceClient> silverlight = provider.BindingInfo.CreateChannelFactory<ISilverlightProviderServiceClient>(RemoteProfilingProvider.SilverlightProviderAddress);
				try
				{
					IPerfCountersServiceClient client = perfCounters.CreateChannel();
					// The category query works with SessionId.Empty, without a session.
					PerfCounterCategoryInfo[] categories = client.GetPerfCounterCategories(SessionId.Empty);

					// Compared sorted, so the order the agent lists them in does not matter; on
					// loopback they are this machine's categories.
					Assert.Equal(
						PerformanceCounterCategory.GetCategories().Select(c => c.CategoryName).OrderBy(n => n).ToArray(),
						categories.Select(c => c.Name).OrderBy(n => n).ToArray());
					Assert.Equal(SilverlightHelper.IsSilverlightInstalled, silverlight.CreateChannel().GetIsSilverlightInstalled());

					FaultException<ProfilerFault> refused = Assert.Throws<FaultException<ProfilerFault>>(() => perfCounters.CreateChannel().GetPerfCounters(SessionId.Empty, "No Such Category"));
					Assert.Equal("Unknown performance counter category \"No Such Category\".", refused.Detail.Message);
					// The fault carries the full name of the exception type thrown in the agent.
					Assert.Equal(typeof(ProfilerException).FullName, refused.Detail.ExceptionType);
				}
				finally
				{
					// Abort does not wait on a closing exchange with the agent.
					perfCounters.Abort();
					silverlight.Abort();
				}
			}
			finally
			{
				provider.Stop();
			}
		}

		[Fact]
		public void ClientCreatesASessionCollectsASnapshotAndReadsTheSyncDataBack()
		{
			string program = SessionTests.CompileSleeper(this.folder);
			RemoteProfilingProvider provider = StartProvider();
			SessionCallback callback = new SessionCallback();
			DuplexChannelFactory<IProfilerSessionServiceClient> factory = provider.BindingInfo.CreateDuplexChannelFactory<IProfilerSessionServiceClient>(RemoteProfilingProvider.SessionServiceAddress, callback);
			try
			{
				IProfilerSessionServiceClient client = factory.CreateChannel();
				ProfileProcessStartInfo startInfo = new ProfileProcessStartInfo(ProfilingType.Application, program);
				startInfo.ProgramArguments = "30000";
				RemoteSessionCreateParams createParams = new RemoteSessionCreateParams();
				// Start infos go to the agent in their serialized form.
				createParams.StartInfos = new[] { startInfo.ToSerialized() };

				SessionId sessionId = client.CreateSession(createParams);
				client.StartSession(sessionId);
				// A session's first snapshot is number 1; the header below shows it named "#1".
				int snapshotNo = client.CollectSnapshot(sessionId, SnapshotCollection.FullGC);
				// A change count of 0 asks for all of the session's data.
				SessionSyncData syncData = client.GetSessionSyncData(sessionId, 0);

				Assert.Equal(1, snapshotNo);
				Assert.Equal(sessionId, syncData.SessionId);
				Assert.Equal(NetMemProfiler.Core.Serialization.ActiveSessionState.Running, syncData.StateInfo.State);
				Assert.Equal("#1", Assert.Single(syncData.Header.SnapshotHeaders).Name);
				Assert.Equal(1, Assert.Single(syncData.StreamsInfo.SnapshotStreams).SnapshotNo);
				Assert.Equal(program, Assert.Single(syncData.StartInfos).ProgramPath);
				// The agent told the client of the changes; the last package is the newest data.
				Assert.True(callback.WaitForChangeCount(syncData.SyncChangeCount));
				// Asking from a count beyond the newest still returns a package carrying the
				// newest count.
				Assert.Equal(syncData.SyncChangeCount, client.GetSessionSyncData(sessionId, syncData.SyncChangeCount + 1).SyncChangeCount);

				client.StopSession(sessionId);
				client.CloseSession(sessionId);
				// CloseSession removes the session from the service.
				Assert.Equal(0, provider.SessionService.SessionCount);
				// A session the agent no longer holds is refused with a ProfilerFault. Asked of the
				// service itself: Mono's duplex client channels can't read a fault (the call times
				// out), though the agent sends it.
				FaultException<ProfilerFault> refused = Assert.Throws<FaultException<ProfilerFault>>(() => provider.SessionService.GetSessionSyncData(sessionId, 0));
				Assert.Equal("Unknown session " + sessionId + ".", refused.Detail.Message);
			}
			finally
			{
				// Mono's duplex channels hang in Close; Abort ends them.
				factory.Abort();
				provider.Stop();
			}
		}

		/// <summary>
		/// The client's side of the session contract: records the sync change counts the agent
		/// reports.
		/// </summary>
		[CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
		private sealed class SessionCallback : IProfilerSessionCallback
		{
			/// <summary>
			/// Callbacks arrive on WCF threads (Multiple, no synchronization context) while the
			/// test thread may be waiting here; this lock guards lastChangeCount between them.
			/// </summary>
			private readonly object syncRoot = new object();
			private int lastChangeCount;

			public bool WaitForChangeCount(int changeCount)
			{
				// The deadline is fixed once, so repeated wake-ups never stretch the wait past 10
				// seconds.
				DateTime end = DateTime.UtcNow.AddSeconds(10);
				lock (this.syncRoot)
				{
					while (this.lastChangeCount < changeCount)
					{
						TimeSpan left = end - DateTime.UtcNow;
						// Monitor.Wait returns false on timeout; the count is checked once more,
						// since it may have been raised just then.
						if (left <= TimeSpan.Zero || !Monitor.Wait(this.syncRoot, left))
						{
							return this.lastChangeCount >= changeCount;
						}
					}
					return true;
				}
			}

			public void SessionSyncDataGenerated(SessionId sessionId, int syncDataChangeCount, int streamsChangeCount)
			{
				lock (this.syncRoot)
				{
					// Math.Max keeps a late notice with an older count from lowering it; PulseAll
					// wakes every waiter.
					this.lastChangeCount = Math.Max(this.lastChangeCount, syncDataChangeCount);
					Monitor.PulseAll(this.syncRoot);
				}
			}

			public void PrepareForBackgroundWork(SessionId sessionId, RemoteAsyncOp asyncOp)
			{
			}

			public void StreamUploaded(SessionId sessionId, Guid streamId)
			{
			}

			public void InitAgent(Guid agentId, string accessKey)
			{
			}

			public void ProgressChanged(RemoteAsyncOp op, OpProgress progressState)
			{
			}

			public void Completed(RemoteAsyncOp op, RemoteAsyncResult result)
			{
			}
		}

		[Fact]
		public void StoppingTheProviderClosesTheHost()
		{
			RemoteProfilingProvider provider = StartProvider();
			Assert.True(provider.IsRunning);
			// A call first, as a client makes: Mono's service host loses a Close that comes before
			// its listener loop has started, and then waits out its whole close timeout.
			ChannelFactory<ISilverlightProviderServiceClient> client = provider.BindingInfo.CreateChannelFactory<ISilverlightProviderServiceClient>(RemoteProfilingProvider.SilverlightProviderAddress);
			client.CreateChannel().GetIsSilverlightInstalled();
			client.Abort();

			provider.Stop();

			Assert.False(provider.IsRunning);
			ChannelFactory<ISilverlightProviderServiceClient> factory = provider.BindingInfo.CreateChannelFactory<ISilverlightProviderServiceClient>(RemoteProfilingProvider.SilverlightProviderAddress);
			try
			{
				// Nothing listens any more: the connection is refused (Mono hands the socket error on
				// as it is, .NET wraps it in an EndpointNotFoundException).
				Exception refused = Assert.ThrowsAny<Exception>(() => factory.CreateChannel().GetIsSilverlightInstalled());
				Assert.True(refused is CommunicationException || refused is SocketException, refused.ToString());
			}
			finally
			{
				factory.Abort();
			}
		}


		private static RemoteProfilingProvider StartProvider()
		{
			global::App.HostOptions options = new global::App.HostOptions();
			// RemoteMode gets a loopback port that was free a moment before.
			options.SetOption(global::App.SettingKeys.RemoteMode, FreePort());
			RemoteProfilingProvider provider = RemoteProfilingProvider.Create(options, new SessionFileTracker(null));
			// Create can return null, which would end the test here.
			Assert.NotNull(provider);
			provider.Start();
			return provider;
		}

		private static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			// Port 0 makes the system pick a free port, read back before Stop releases it.
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}
	}
}

/*
 * Declares the profiler's core vocabulary: session, attach, collection and profiling-mode enums,
 * delegates for session and status events, and interfaces through which a host starts or attaches
 * to processes, receives session callbacks, tracks session files and stores session-scoped items.
 * Many enums repeat the serialization namespace's enums with equal numbers, but AllowedProcess and
 * InstanceTracking are numbered differently, so conversions must be checked per enum.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Threading;

namespace GaltaVan.Profiler
{
	public enum ActiveSessionState
	{
		Idle = 0,
		Starting = 1,
		Running = 2,
		Stopping = 3,
		Stopped = 4
	}

	/// <summary>
	/// Convert to the serialization AllowedProcess by name: 0 and 1 mean the opposite there, and 3
	/// has no member at all.
	/// </summary>
	public enum AllowedProcess
	{
		OnlyStarted = 0,
		FirstManaged = 1,
		All = 2,
		AllWithMemoryProfiling = 3
	}

	public enum ApiAttachError
	{
		None = 0,
		ProfilerAlreadyAttached = 1,
		ProcessHasConcurrentGC = 2,
		ProcessNotFound = 3,
		RuntimeNotFound = 4,
		Timeout = 5,
		Other = 6
	}

	/// <summary>
	/// Same names and numbers as the serialization enum of this name, and so are AttachState,
	/// AttachType, FunctionVisibilityLevel, MemoryLeakAction, ProcessFilterType,
	/// ProfilerConnectAction, SessionEndAction, SnapshotCollection, SymbolLoad and WebDevVersion.
	/// </summary>
	public enum AppDomainThreadTracking
	{
		None = 0,
		AppDomainsOnly = 1,
		AppDomainsAndThreads = 2
	}

	public enum AttachState
	{
		NotAttached = 0,
		AttachedUsingAPI = 1,
		AttachedUsingAttacher = 2,
		AttachFailed = 3,
		Unknown = 4
	}

	public enum AttachType
	{
		UsingAPI = 0,
		NoAPI = 1
	}

	/// <summary>
	/// Stored in one byte; values run from 0 to 4.
	/// </summary>
	public enum CallContext : byte
	{
		Unknown = 0,
		Standard = 1,
		UnmanagedInterop = 2,
		InternalCall = 3,
		OtherUnmanaged = 4
	}

	public enum CollectionState
	{
		None = 0,
		Running = 1,
		Success = 2,
		FatalError = 3,
		RecoverableError = 4,
		Cancelled = 5
	}

	/// <summary>
	/// Numbers rise with the version in each name, so an ordered comparison such as &gt;= Fx20 also
	/// matches Fx30 and Fx35.
	/// </summary>
	public enum FrameworkVersion
	{
		Fx10 = 0,
		Fx11 = 1,
		Fx20 = 2,
		Fx30 = 3,
		Fx35 = 4
	}

	public enum FunctionVisibilityLevel
	{
		Source = 0,
		JustMyCode = 1,
		ExternalPublic = 2,
		ExternalPrivate = 3,
		All = 4
	}

	/// <summary>
	/// Hooks a host supplies for starting, launching or attaching to a process; the three return a
	/// ProcessInfo, and start and launch also take a ProcessInitializer.
	/// </summary>
	public interface ICustomProcessStarter
	{
		bool AllowDeclarativeAssertions
		{
			get;
		}

		GaltaVan.Diagnostics.ProcessInfo AttachProcess(GaltaVan.Diagnostics.ProcessInfo procInfo, GaltaVan.Diagnostics.ProcessType processType);

		void BeginCollectSnapshot(int processId);

		void EndCollectSnapshot();

		GaltaVan.Diagnostics.ProcessInfo LaunchAppPackage(WinStoreApp app, IDictionary<string, string> environment, ProcessInitializer processInitializer);

		void SessionConnected(GaltaVan.Diagnostics.ProcessInfo profiledProcess, long debuggerExchangeEntryPoint);

		void SessionDisconnected(GaltaVan.Diagnostics.ProcessInfo profiledProcess);

		GaltaVan.Diagnostics.ProcessInfo StartProcess(ProcessStartInfo startInfo, GaltaVan.Diagnostics.ProcessType processType, ProcessInitializer processInitializer);
	}

	public interface ISessionCallbacks
	{
		void MemoryLeaksDetected(ProfiledProcess process, GaltaVan.Profiler.Memory.MemoryLeak[] memoryLeaks);

		void BackgroundWorkBegin(GaltaVan.Threading.AsyncOp asyncOperation, ManualResetEvent waitHandle);

		void StartUIRequested();
	}

	public interface ISessionFileManager
	{
		event EventHandler ActiveSessionsChanged;

		ActiveSession GetActiveSession(SessionId sessionId);

		ActiveSession[] GetActiveSessions();

		ProfilerSession LoadSession(SessionFileHeader sessionFile);

		SessionFileHeader LookupSessionFile(string sessionFilePath);

		ProfilerSession LookupSession(SessionFileHeader sessionReference);
	}

	/// <summary>
	/// Adds the writing side to the manager's lookups: registering session files, adding and
	/// removing active sessions and temporary files, and releasing loaded sessions.
	/// </summary>
	public interface ISessionFileTracker : ISessionFileManager
	{
		SessionFileHeader RegisterSessionFile(SessionFileHeader file);

		void ReleaseSession(ProfilerSession releaseSession);

		void AddActiveSession(ActiveSession activeSession);

		void RemoveActiveSession(ActiveSession activeSession);

		void AddTemporarySessionFile(string fileName);

		void RemoveTemporarySessionFile(string fileName);
	}

	public interface ISessionStorableItem
	{
		string Name
		{
			get;
		}

		bool IsSessionSpecific
		{
			get;
		}
	}

	/// <summary>
	/// Items must expose a Name and whether they are session specific; Assign copies from another
	/// storage, Clone makes a new one, and a Changed event sits alongside SuspendChange and
	/// ResumeChange.
	/// </summary>
	public interface ISessionStorage<TStorable> where TStorable : ISessionStorableItem
	{
		void Assign(ISessionStorage<TStorable> other);

		ISessionStorage<TStorable> Clone();

		event EventHandler Changed;

		void SuspendChange();

		void ResumeChange();

		ICollection<TStorable> Collection
		{
			get;
		}
	}

	public enum IisState
	{
		NotInstalled = 0,
		Installed = 1,
		InstalledAndAdmin = 2
	}

	public enum IncludeAllocations
	{
		Direct = 0,
		Indirect = 1,
		Child = 2
	}

	/// <summary>
	/// Flags, so 3 means both IisExpress32 and IisExpress64 are installed and 0 means neither.
	/// </summary>
	[System.Flags]
	public enum InstalledIisExpress
	{
		None = 0,
		IisExpress32 = 1,
		IisExpress64 = 2
	}

	/// <summary>
	/// Here the number grows with the amount tracked, from None 0 to Full 2, so an ordered
	/// comparison reads as "at least this much"; the serialization enum has the ends reversed.
	/// </summary>
	public enum InstanceTracking
	{
		None = 0,
		Limited = 1,
		Full = 2
	}

	public enum MemoryLeakAction
	{
		AskUser = 0,
		PerformActions = 1
	}

	public enum ProcessFilterType
	{
		Include = 0,
		Exclude = 1
	}

	/// <summary>
	/// Passed to StartProcess and LaunchAppPackage; it receives a ProcessInfo.
	/// </summary>
	public delegate void ProcessInitializer(GaltaVan.Diagnostics.ProcessInfo procInfo);

	public enum ProfilerConnectAction
	{
		None = 0,
		RequestUrl = 1,
		RunProgram = 2
	}

	public enum ProfilerEdition
	{
		Standard = 0,
		Professional = 1,
		Enterprise = 2
	}

	public enum ProfilerStopReason
	{
		None = 0,
		Normal = 1,
		ApplicationTerminated = 2,
		ConnectionLost = 3,
		StartCanceled = 4,
		StartFailed = 5,
		OutOfMemory = 6,
		Unexpected = 7,
		AttachFailed = 8,
		Auto = 9,
		Quick = 10
	}

	public enum ProfilerStorageType
	{
		Default = 0,
		Session = 1,
		Project = 2,
		Single = 3
	}

	/// <summary>
	/// Custom = 4 comes after High, so a comparison such as level &gt;= High is also true for
	/// Custom.
	/// </summary>
	public enum ProfilingLevel
	{
		VeryLow = 0,
		Low = 1,
		Medium = 2,
		High = 3,
		Custom = 4
	}

	public enum ProfilingType
	{
		None = 0,
		Application = 1,
		Service = 2,
		IIS = 3,
		WebDevServer = 4,
		Silverlight = 5,
		Attach = 6,
		WpfBrowserApplication = 7,
		MemoryDumpImport = 8,
		StartupSolutionTarget = 9,
		SelectedSolutionTarget = 10,
		IISExpress = 11,
		WinStoreApp = 12,
		Remote = 13,
		TestRunner = 14,
		AzureComputeEmulator = 15
	}

	public delegate void RuntimeVersionMismatchEventHandler(object sender, RuntimeVersionMismatchEventArgs e);

	public enum SessionEndAction
	{
		AskUser = 0,
		SaveSession = 1,
		DiscardSession = 2
	}

	public delegate void SessionEventHandler(object sender, SessionEventArgs e);

	public delegate void SessionStateEventHandler(object sender, SessionStateEventArgs e);

	public enum SilverlightStartType
	{
		ApplicationPackage = 0,
		OutOfBrowserApplicationPackage = 1,
		WebDevServer = 2,
		RequestUrl = 3,
		IISExpress = 4,
		IIS = 5
	}

	public delegate void SingleProcessApplicationRunningEventHandler(object sender, SingleProcessApplicationRunningEventArgs e);

	public enum SnapShotHeaderType
	{
		Empty = 0,
		File = 1
	}

	public enum SnapshotCollection
	{
		Undefined = 0,
		None = 1,
		FullGC = 2,
		Gen0GC = 3,
		Peak = 4,
		SingleGC = 5,
		DebugSnapshot = 6
	}

	public delegate void StatusMessageEventHandler(object sender, StatusMessageEventArgs e);

	public enum SymbolLoad
	{
		Always = 0,
		WhenViewable = 1,
		Never = 2
	}

	public enum WebDevVersion
	{
		Version2 = 0,
		Version4 = 1
	}

	public enum WindowsFoundationLibrary
	{
		WCF = 0,
		WPF = 1,
		WF = 2,
		CardSpace = 3
	}
}

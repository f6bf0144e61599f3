namespace GaltaVan.NetMemProfiler.Core.Serialization
{
	/// <summary>
	/// Same numbers as GaltaVan.Profiler.ActiveSessionState, so a cast keeps the member.
	/// </summary>
	public enum ActiveSessionState
	{
		Idle = 0,
		Starting = 1,
		Running = 2,
		Stopping = 3,
		Stopped = 4
	}

	/// <summary>
	/// The numbering differs from GaltaVan.Profiler.AllowedProcess, where FirstManaged and
	/// OnlyStarted swap 0 and 1. A cast yields the other member, so convert by name.
	/// </summary>
	public enum AllowedProcess
	{
		FirstManaged = 0,
		OnlyStarted = 1,
		All = 2
	}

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

	public enum CodeInjection
	{
		Always = 0,
		OnlySafe = 1,
		Never = 2
	}

	public enum CollectionClassType
	{
		Normal = 0,
		Any = 1,
		Array = 2,
		ValueTypeArray = 3,
		ReferenceArray = 4,
		String = 5
	}

	public enum FunctionVisibilityLevel
	{
		Source = 0,
		JustMyCode = 1,
		ExternalPublic = 2,
		ExternalPrivate = 3,
		All = 4
	}

	public enum InstanceDataCollection
	{
		Always = 0,
		AlwaysIfSizeLess = 1,
		Never = 2,
		NeverIfSizeGreater = 3
	}

	/// <summary>
	/// XmlSerializer writes enum members by name, so renaming a member changes the stored form,
	/// while renumbering does not.
	/// </summary>
	[System.Serializable]
	[System.Xml.Serialization.XmlType(Namespace = "http://schemas.galtavan.se/memprofiler")]
	public enum InstanceTracking
	{
		/// <summary>
		/// Full and None are swapped relative to GaltaVan.Profiler.InstanceTracking (0 and 2), and
		/// only Limited = 1 survives a cast.
		/// </summary>
		Full = 0,
		Limited = 1,
		None = 2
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

	public enum ProcessType
	{
		Any = 0,
		Unmanaged = 1,
		Managed = 2,
		Silverlight = 3
	}

	public enum ProfilerConnectAction
	{
		None = 0,
		RequestUrl = 1,
		RunProgram = 2
	}

	/// <summary>
	/// Same numbers as GaltaVan.Profiler.ProfilerStopReason; keep the two lists in step.
	/// </summary>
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

	/// <summary>
	/// Same numbers as GaltaVan.Profiler.ProfilingType; keep the two lists in step.
	/// </summary>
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

	public enum RootFlags
	{
		None = 0,
		Pinning = 1,
		WeakRef = 2,
		Interior = 4,
		RefCounted = 8,
		Unknown = 128
	}

	public enum SessionEndAction
	{
		AskUser = 0,
		SaveSession = 1,
		DiscardSession = 2
	}

	public enum SnapshotCollection
	{
		/// <summary>
		/// Undefined = 0 is distinct from None = 1, so an unset value reads as Undefined, not as no
		/// collection.
		/// </summary>
		Undefined = 0,
		None = 1,
		FullGC = 2,
		Gen0GC = 3,
		Peak = 4,
		SingleGC = 5,
		DebugSnapshot = 6
	}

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
}

namespace GaltaVan.NetMemProfiler.Core.Serialization.RealTime
{
	public enum AxisAutoscale
	{
		/// <summary>
		/// Undefined = 0 is the default value; Max = 5 is an ordinary mode, not an upper bound.
		/// </summary>
		Undefined = 0,
		MinMax = 1,
		MinMaxAll = 2,
		MaxLockedRange = 3,
		LastPointLockedRange = 4,
		Max = 5,
		None = 6
	}
}

namespace GaltaVan.NetMemProfiler.Core.Serialization.RealTime.Series
{
	public enum SeriesPresentationType
	{
		None = 0,
		Value = 1,
		AveragingWindow = 2,
		AccumulatedOverInterval = 3,
		MinOverInterval = 4,
		MaxOverInterval = 5,
		MinMaxOverInterval = 6,
		Accumulated = 7,
		TotalAccumulated = 8,
		Text = 9
	}

	public enum ValueSeriesPresentationStyle
	{
		None = 0,
		Continuous = 1,
		Discrete = 2,
		ContinuousAndDiscrete = 3,
		Bar = 4,
		Mountain = 5,
		EventLine = 6
	}
}

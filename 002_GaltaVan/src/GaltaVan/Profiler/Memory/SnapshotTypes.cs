namespace GaltaVan.Profiler.Memory {
	/// <summary>
	/// Specifies what type of memory a memory region represents.
	/// </summary>
	public enum MemoryType
	{
		/// <summary>
		/// Marks a region whose type could not be determined. It is negative so that Gen0Reachable
		/// keeps the value zero and every later member keeps its implicit position.
		/// </summary>
		Unknown = -1,

		/// <summary>
		/// Memory is reachable and resides in generation 0.
		/// </summary>
		Gen0Reachable = 0,

		/// <summary>
		/// Memory is reachable and resides in generation 1.
		/// </summary>
		Gen1Reachable,

		/// <summary>
		/// Memory is reachable and resides in generation 2.
		/// </summary>
		Gen2Reachable,

		/// <summary>
		/// Memory is reachable and is allocated in the large object heap.
		/// </summary>
		LargeReachable,


		/// <summary>
		/// Memory overhead for the GC heaps. This includes any lost memory in the heap 
		/// caused by fragmentation, unused sync tables etc.
		/// </summary>
		ManagedOverhead,

		/// <summary>
		/// Memory overhead that Microsoft has not disclosed.
		/// </summary>
		ManagedExtra,

		/// <summary>
		/// Extra memory used in the gen 0 heap caused by fragmentation, unused sync tables etc.
		/// </summary>
		Gen0Overhead,

		/// <summary>
		/// Extra memory used in the gen 1 heap caused by fragmentation, unused sync tables etc.
		/// </summary>
		Gen1Overhead,

		/// <summary>
		/// Extra memory used in the gen 2 heap caused by fragmentation, unused sync tables etc.
		/// </summary>
		Gen2Overhead,

		/// <summary>
		/// Extra memory used in the large object heap due to fragmentation.
		/// </summary>
		LargeOverhead,

		/// <summary>
		/// All heap memory, including all all overhead, regardless of whether it is 
		/// managed or unmanaged.
		/// </summary>
		UnmanagedHeapRegion,

		/// <summary>
		/// Memory allocated in an unmanaged heap.
		/// </summary>
		UnmanagedData,

		/// <summary>
		/// Memory containing managed code.
		/// </summary>
		Code,

		/// <summary>
		/// System code and data.
		/// </summary>
		System,

		/// <summary>
		/// Memory allocated by the profiler itself to store snapshot data.
		/// </summary>
		ProfilerData,

		/// <summary>
		/// Memory is unreachable but still resides in generation 0.
		/// </summary>
		Gen0Unreachable,

		/// <summary>
		/// Memory is unreachable but still resides in generation 1.
		/// </summary>
		Gen1Unreachable,

		/// <summary>
		/// Memory is unreachable but still resides in generation 2. 
		/// Memory in generation 2 cannot be unreachable however, so 
		/// this is only for internal use.
		/// </summary>
		Gen2Unreachable,

		/// <summary>
		/// Memory is unreachable and is allocated in the large object heap.
		/// </summary>
		LargeUnreachable,

		/// <summary>
		/// Memory allocated by the Microsoft Just-in-Time (JIT) Compiler.
		/// </summary>
		Jit,

		/// <summary>
		/// All managed heap memory allocated by the managed environment. Used for backwards compatibility.
		/// </summary>
		RuntimeHeap,

		/// <summary>
		/// Memory allocated within unmanaged heaps.
		/// Used for backwards compatibility.
		/// </summary>
		UnmanagedHeapData,


		/// <summary>
		/// Overhead for unmanaged heaps due to heap design.
		/// Used for backwards compatibility.
		/// </summary>
		UnmanagedHeapOverhead,

		/// <summary>
		/// Memory is allocated from a tracked memory resource.
		/// </summary>
		/// <remarks>This memory type is only possible to use in 
		/// scripted asserts.</remarks>
		TrackedMemoryResource,

		/// <summary>
		/// Memory is allocated from memory resource associated to an  object in the snapshot
		/// using an IMemoryTracker.
		/// </summary>
		/// <remarks>This memory type is only possible to use in 
		/// scripted asserts.</remarks>
		TrackedAssociatedMemoryResource,

		/// <summary>
		/// Memory is stored in the managed part of a thread's stack.
		/// </summary>
		ManagedThreadStack,

		/// <summary>
		/// Memory is stored in the unmanaged part of a thread's stack.
		/// </summary>
		UnmanagedThreadStack,

		/// <summary>
		/// Memory is used internally by the profiler for other purposes.
		/// </summary>
		ProfilerInducedData,

		/// <summary>
		/// The members from here on have no documentation. Their values follow implicitly from
		/// ProfilerInducedData, so inserting a member above them shifts every value after it.
		/// </summary>
		Reserved,

		/// <summary>
		/// Reserved memory belonging to the generation 0 heap.
		/// </summary>
		Gen0Reserved,

		/// <summary>
		/// Reserved memory belonging to the generation 1 heap.
		/// </summary>
		Gen1Reserved,

		/// <summary>
		/// Reserved memory belonging to the generation 2 heap.
		/// </summary>
		Gen2Reserved,

		/// <summary>
		/// Reserved memory belonging to the large object heap.
		/// </summary>
		LargeReserved,

		/// <summary>
		/// Reserved memory that belongs to the managed heaps but is not attributed to a specific
		/// generation.
		/// </summary>
		ManagedReserved,

		/// <summary>
		/// Address space that is not allocated.
		/// </summary>
		Free,
		
		/// <summary>
		/// Combines Free and Reserved for callers that do not need to distinguish between them. It
		/// is the last member, so appending new types after it keeps all existing values stable.
		/// </summary>
		FreeOrReserved

	};



	/// <summary>
	/// Controls what type of references should be collected for the instances
	/// retrieved from a snapshot. 
	/// </summary>
	public enum ReferencesOption : int {

		/// <summary>
		/// Hidden reference data are those references reported as such by the .NET Memory Profiling API. 
		/// Data such as the <see cref="System.__TransparentProxy"/> real proxy
		/// references are reported as hidden references, because of this you will normally want to 
		/// include these.
		/// </summary>
		IncludeHidden      = 0x000001,

		/// <summary>
		/// Additional references are those that are not reported by the .NET Memory Profiling API, but 
		/// which are determined by the GaltaVan .NET Memory Profiler. Normally you want to include these as 
		/// they often contain information that would otherwise have been missing.
		/// </summary>
		IncludeAdditional  = 0x000002,

		/// <summary>
		/// Other references are determined by the GaltaVan .NET Memory Profiler, but is not definitive, i.e. in can't 
		/// be determined whether these references actually exist. 
		/// Other references are determined using pointer comparison, and can become a performance bottleneck if this option 
		/// is used for large memory snapshots.
		/// </summary>
		IncludeOther       = 0x000004,

		/// <summary>
		/// Include reference to unreachable instances. 
		/// </summary>
		/// <remarks>Unreachable instances release their references
		/// after the next GC, so including such references won't provide you with any information for 
		/// leak detection, but might be useful if you want to see all the references in the process being 
		/// profiled.</remarks>
		IncludeUnreachable = 0x000008,

		/// <summary>
		/// The default options when retrieving references. This is also the normal options to use when 
		/// retrieving references.
		/// </summary>
		Default = IncludeHidden | IncludeAdditional,


		/// <summary>
		/// Unlike Default, this omits the references the profiler adds itself (IncludeAdditional)
		/// and keeps hidden and unreachable references. The result is close to what the profiling
		/// API reports, plus the pointer-comparison references.
		/// </summary>
		Raw = IncludeHidden | IncludeOther | IncludeUnreachable,

		/// <summary>
		/// Every bit is set, so the value is 0x0F.
		/// </summary>
		All = IncludeHidden | IncludeAdditional | IncludeOther | IncludeUnreachable,
		/// <summary>
		/// Equals All without IncludeUnreachable, so the value is 0x07.
		/// </summary>
		AllReachable = IncludeHidden | IncludeAdditional | IncludeOther
	}

	/// <summary>
	/// Specifies how an instance will be treated by the memory profiler after it has been 
	/// garbage collected. 
	/// </summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	[System.Flags]
	public enum InstanceState : int {
		/// <summary>
		/// Instance has been pinned by another unmanaged process. This instance is 
		/// allowed to stay in memory until the owner of the pin unpins the resource.
		/// </summary>
		Pinned           = 0x0001,

		/// <summary>
		/// Instance has been hidden or obscured and will appear only once in the output. 
		/// It will be the first instance to survive.
		/// </summary>
		HiddenOrObscured = 0x0002,

		/// <summary>
		/// Instance is large or resides in generation 1. The exact meaning
		/// depends on how the snapshot was taken.
		/// </summary>
		LargeOrGen1      = 0x0004,

		/// <summary>
		/// Instance is reachable.
		/// </summary>
		Reachable        = 0x0008,

		/// <summary>
		/// Instance resides in generation 2.
		/// </summary>
		LargeOrGen2      = 0x0010,

		/// <summary>
		/// Instance resides in generation 2.
		/// </summary>
		/// <remarks>Same as <see cref="LargeOrGen2"/>.</remarks>
		LegacyLarge      = 0x0010,

		/// <summary>
		/// Instance has been disposed.
		/// </summary>
		Disposed         = 0x0020,

		/// <summary>
		/// Instance has been suspected to be a memory leak by 
		/// FindLeaks methods. These instances cannot be returned
		/// by regular FindInstances method calls. 
		/// </summary>
		MemoryLeak       = 0x0040, // Must be consistent with the MemoryManager::SnapshotInstanceState enum in the unmanaged code.

		/// <summary>
		/// Instance has been finalized and is the base finalized object.
		/// </summary>
		Finalized        = 0x0080, // Must be consistent with the MemoryManager::SnapshotInstanceState enum in the unmanaged code.

		/// <summary>
		/// Instance has been discovered during the most recent GC.
		/// </summary>
		New              = 0x008000, // Must be consistent with the MemoryManager::SnapshotInstanceState enum in the unmanaged code.
	};

	/// <summary>
	/// Kind of root that keeps an instance alive. None is -1 so that StaticField keeps zero and the
	/// later members keep their implicit values.
	/// </summary>
	public enum RootType
	{
		/// <summary>
		/// No root kind applies.
		/// </summary>
		None = -1,
		/// <summary>
		/// The remaining members take consecutive values: Argument is 1 and Other is 6.
		/// </summary>
		StaticField = 0,
		Argument,
		Local,
		Method,
		Finalizer,
		/// <summary>
		/// A root held through a GC handle. RootFlags describes how the handle holds the instance.
		/// </summary>
		GCHandle,
		Other
	};

	/// <summary>
	/// Flags that are added to roots (GCHandles etc).
	/// </summary>
	[System.Flags]
	public enum RootFlags
	{
		/// <summary>
		/// Bit flags can be combined, for example a pinning weak handle is 0x0003.
		/// </summary>
		None = 0x0000,
		Pinning = 0x0001,
		WeakRef = 0x0002,
		Interior = 0x0004,
		RefCounted = 0x0008,
		/// <summary>
		/// Uses a bit far above the others (0x80), which leaves room for new flags without moving
		/// this one.
		/// </summary>
		Unknown = 0x0080,
	};


	/// <summary>
	/// Describes whether a snapshot root is identified.
	/// </summary>
	[System.Flags]
	public enum RootClassification
	{
		/// <summary>
		/// Each of the four combinations of strong/weak and identified/unidentified has its own
		/// bit, so the combinations can be filtered independently.
		/// </summary>
		StrongIdentified = 0x0001,
		StrongUnidentified = 0x0002,
		WeakIdentified = 0x0004,
		WeakUnidentified = 0x0008,

		/// <summary>
		/// StrongIdentified | StrongUnidentified (0x1 | 0x2).
		/// </summary>
		AllStrong = 0x0003,

		/// <summary>
		/// Union of all four classification bits (0x1 | 0x2 | 0x4 | 0x8).
		/// </summary>
		All = 0x000F,
	};

	/// <summary>
	/// Specifies whether a memory region is considered shared by the memory profiler.
	/// </summary>
	public enum MemoryShare
	{
		/// <summary>
		/// Memory the profiled process cannot share with other processes.
		/// </summary>
		Private,

		/// <summary>
		/// Memory that may or may not be shared with other processes.
		/// </summary>
		PotentiallyShared,

		/// <summary>
		/// Memory that the profiled process will share with other processes. All code memory should be 
		/// in this category.
		/// </summary>
		Shared,
	};

	// These values must correspond directly to the constants in the 
	// unmanaged profiler code.
	public enum CollectionClassType {
		/// <summary>
		/// The values are explicit because they are matched against the unmanaged constants.
		/// Renumbering any of them breaks that correspondence.
		/// </summary>
		Normal = 0,
		Any = 1,
		Array = 2,
		ValueTypeArray = 3,
		ReferenceArray = 4,
		String = 5,
	}

	/// <summary>
	/// Controls whether instances of a certain type should have their instace data collected.
	/// </summary>
	public enum InstanceDataCollection {
		/// <summary>
		/// The instance data should always be collected.
		/// </summary>
		Always,

		/// <summary>
		/// The instance data should be collected for all instances that are smaller or 
		/// equal to the specified size.
		/// </summary>
		AlwaysIfSizeLess,

		/// <summary>
		/// The instance data should never be collected for instances.
		/// </summary>
		Never,

		/// <summary>
		/// The instance data should never be collected for instances that are larger than
		/// the specified size.
		/// </summary>
		NeverIfSizeGreater,
	};

	/// <summary>
	/// Constants used to specify what tyoe of 
	/// objects a memory resource assertion applies to.
	/// </summary>
	public enum AssertionType {
		/// <summary>
		/// The assertion type has not been set.
		/// </summary>
		Unknown = 0,
		/// <summary>
		/// Assertion applies to objects that have been added since the last assertion.
		/// </summary>
		NoNewInstances = 1,
		/// <summary>
		/// Assertion applies to all objects except the objects that have been added since the last assertion.
		/// </summary>
		AllowNewInstances = 2,
		/// <summary>
		/// Assertion applies to all objects.
		/// </summary>
		NoInstances = 3,
		/// <summary>
		/// Assertion doesn't apply to any objects.
		/// </summary>
		AllowInstances = 4,
		/// <summary>
		/// Assertion applies to all objects, with a maximum number of instances.
		/// </summary>
		MaxInstances = 5,
		/// <summary>
		/// Assertion applies to objects allocting a maximum number of bytes.
		/// </summary>
		MaxBytes = 6,
		/// <summary>
		/// Assertion applies to objects that have been added since the last assertion, with a maximum number of new 
		/// instances.
		/// </summary>
		MaxNewInstances = 7,
		/// <summary>
		/// Assertion applies to objects allocating a maximum numberof bytes, where at least some of the 
		/// bytes have been added by objects that have been added since the last assertion.
		/// </summary>
		MaxNewBytes = 8,

		/// <summary>
		/// Assertion applies to all objects, with a maximum number of allocations.
		/// </summary>
		MaxAllocations = 9,

		/// <summary>
		/// Assertion applies to all objects, consuming a maximum number of reserved bytes.
		/// </summary>
		/// <remarks>Byte units doesn't apply if the instance is not counted against the current 
		/// reserved memory.</remarks>
		MaxAllocatedBytes = 10,
	}
}

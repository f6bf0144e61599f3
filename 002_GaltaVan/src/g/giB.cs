/*
 * Builds a per-category byte tally of a process's virtual address space and working set. giB takes
 * a DR accessor plus optional map regions and module images, and turns the regions and images into
 * address-sorted create and destroy events. giZ is the DR implementation over Win32
 * VirtualQueryEx, QueryWorkingSet and module and mapped-file name lookups. The work is lazy: i, Y
 * and W first fetch and merge the working set. They then walk the address space once, split each
 * queried region against the active map regions in one forward sweep, and split it again at the
 * working set page runs. GetMemoryInfo finally sums region sizes per type, protect and extra
 * information, and the walk is skipped once committed regions exist.
 */
namespace g {
    using System;
    using System.Runtime.InteropServices;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using GaltaVan.WinInterop.Kernel;
    using System.Text;
    using KernelMethods = GaltaVan.WinInterop.Kernel.UnsafeNativeMethods;
    using PsApiMethods = GaltaVan.WinInterop.PsAPI.UnsafeNativeMethods;
    
    
    public partial class giB : System.IDisposable {

		public const int n = 1;

		public const int l = 2;

		public const int cjs = 4;

		public const int cjt = 16;

		public const int cju = 32;

		public const int cjv = 259;

		public const int q = 16;

		public const int G = 32;

		public const int m = 64;

		public const int w = 128;

		public const int cjw = 1;

		public const int cjx = 4096;

		public const int cjy = 8192;

		public const int t = 16384;

		public const int u = 32768;

		public const int f = 65536;

		public const int d = 131072;
		
		private static readonly gZ log = ii.p(typeof(giB));
		
		private bool is64Bit;
		
		private ulong maxAddress;
		
		/// <summary>
		/// Filled by access.v. Element 0 holds the entry count, and each later entry packs a page
		/// address above bit 12 with flags in the low 12 bits. After InitWorkingSet the entries are
		/// sorted and unique per page.
		/// </summary>
		private ulong[] workingSet;
		
		private bool workingSetInitialized;
		
		/// <summary>
		/// Counts slot 0 as well, so the meaningful entries are indices 1 to workingSetCount - 1.
		/// </summary>
		private int workingSetCount;

		/// <summary>
		/// Also the first address that InitCommittedRegions queries, so the lowest 64 KB (0x10000)
		/// is never walked.
		/// </summary>
		internal static readonly uint PageSize = ((uint)(0x00010000));

		/// <summary>
		/// The maximum address for 32bit processes
		/// </summary>
		internal static readonly ulong MaxAddress32 = ((ulong)(4294901760));

		/// <summary>
		/// The maximum address for 64bit processes (8TB).
		/// </summary>
		internal static readonly ulong MaxAddress64 = ((ulong)(8796092956672));

		private int version;

		private DR access;

		/// <summary>
		/// Set only by the public constructor, which creates its own giZ. The internal constructor
		/// leaves it false, so Dispose leaves an accessor supplied by the caller alone.
		/// </summary>
		private bool ownsAccess;

		private System.Text.StringBuilder buffer;

		/// <summary>
		/// Holds create and destroy events for map regions and module images, sorted by address;
		/// mapEventIndex is the next event not yet applied.
		/// </summary>
		private List<MapEvent> mapEvents;

		/// <summary>
		/// Holds the regions found by the address-space walk. While it is empty
		/// InitCommittedRegions runs, and ApplyWorkingSet replaces it with the split list.
		/// </summary>
		private List<giU> committedRegions;

		private bool hasMemoryMap;

		private gix statistics;

		private int mapEventIndex;

		/// <summary>
		/// The address of the next pending map event, where the active set changes next. It is
		/// ulong.MaxValue when no map region is active.
		/// </summary>
		private ulong nextMapAddress;

		/// <summary>
		/// The map regions that cover the current sweep address, added and removed by
		/// AdvanceMapEvents as the sweep moves up.
		/// </summary>
		private List<giU> activeRegions;

        /// <summary>
        /// Creates an instance from a process.
        /// </summary>
        /// <param name="processInfo">Target process.</param>
        public giB(cf processInfo, Sl ySession) {
			version = 1;
            this.buffer = new StringBuilder(256);
            this.committedRegions = new List<giU>();
            this.activeRegions = new List<giU>();
            if (processInfo == null)
            {
                throw new ArgumentNullException("processInfo");
            }
            // A fresh giZ over the process; because ownsAccess is set, Dispose will dispose it.
            DR processAccess = new giZ(processInfo);
            this.ownsAccess = true;
            giU[] memMapRegions = null;
            wl[] modules = null;
            if (ySession != null)
            {
                cf ySessionProcessInfo = ySession.W;
                // A session whose W differs in F from processInfo is rejected. A session with a
                // null W is accepted, and its regions and modules are used as they are.
                if (ySessionProcessInfo != null && ySessionProcessInfo.F != processInfo.F)
                {
                    throw new System.InvalidOperationException("The provided session is not profiling the specified process.");
                }
                memMapRegions = ySession.wC();
                modules = ySession.PP();
            }
            this.Initialize(processAccess, memMapRegions, modules);
		}
		
		internal giB(DR processAccess, giU[] memMapRegions, wl[] modules) {
			this.version = 1;
            this.buffer = new StringBuilder(256);
            this.committedRegions = new List<giU>();
            this.activeRegions = new List<giU>();
			this.Initialize(processAccess, memMapRegions, modules);
		}
		
		private void Initialize(DR processAccess, giU[] memMapRegions, wl[] modules) {
			giB.log.a("Initializing unmanaged memory tracker");
			this.access = processAccess;
			this.is64Bit = this.access.G();
			this.maxAddress = this.access.t();
			// Recorded before null arrays are replaced with empty ones, so an empty region array
			// counts the same as none.
			this.hasMemoryMap = memMapRegions != null && memMapRegions.Length > 0;
			if ((memMapRegions == null)) {
				memMapRegions = new giU[0];
			}
			
			if ((modules == null)) {
				modules = new wl[0];
			}
			
			// Reserves two events per entry; a module with several images makes the list grow past
			// this capacity.
			this.mapEvents = new List<MapEvent>(((memMapRegions.Length + modules.Length) * 2));
			foreach (giU memRegion in memMapRegions) {
				// Zero-size regions are dropped, so they never enter the active set.
				if ((memRegion.Y() > 0)) {
					this.mapEvents.Add(new MapEvent(memRegion, Te.UnsafeCreate));
					this.mapEvents.Add(new MapEvent(memRegion, Te.UnsafeDestroy));
				}
				
			}
			
			for (int j = 0; (j < modules.Length); j++) {
				wl module = modules[j];
				if ((module != null)) {
					// Fallback extra information for a module whose nested name is missing; every
					// image of the module carries the same name.
					string moduleName = "<Unknown module>";
					if (((module.n != null) 
								&& (module.n.v != null))) {
						moduleName = module.n.v.n;
					}
					
					wQ[] moduleImages = modules[j].i();
					if ((moduleImages != null)) {
						foreach (wQ moduleImage in moduleImages) {
							// Each image becomes a region of type giw.K and protect giT.M,
							// starting at B with size F and keyed by the module name.
							giU memRegion = new giU(giw.K, giT.M, ((ulong)(moduleImage.B)), ((ulong)(moduleImage.F)), moduleName, false);
							mapEvents.Add(new MapEvent(memRegion, Te.UnsafeCreate));
							mapEvents.Add(new MapEvent(memRegion, Te.UnsafeDestroy));
						}
						
					}
					
				}
				
			}
			
			// Sort all memory map creation and destruction
			this.mapEvents.Sort(new MapEventComparer());
			giB.log.a("Unmanaged memory tracker initialized");
		}
		
		
		private void InitWorkingSet() {
			giB.log.a("InitWorkingSet begin");
			// The working set is fetched and merged only once per instance; later calls return at
			// once.
			if (!this.workingSetInitialized) {
				this.workingSet = this.access.v();
				this.workingSetInitialized = true;
				if (this.workingSet != null) {
					int workingSetList32Count = ((int)(this.workingSet[0]));
					this.workingSetCount = (workingSetList32Count + 1);
					if ((workingSetList32Count > 0)) {
						// Sort the list
						Array.Sort(this.workingSet, 1, workingSetList32Count);
						// Remove duplicates - i.e. multiple page mappings
						int current = 1;
						// Compacts in place: current is the write slot and next the read slot.
						// Entries whose page address matches the current entry are OR-ed into it,
						// and workingSetCount drops by one for each. Example: sorted 0x5001,
						// 0x5003 and 0x7001 become 0x5003 and 0x7001 with workingSetCount 3, while
						// element 0 keeps the old count.
						int next = 1;
						while ((next < (workingSetList32Count + 1))) {
							this.workingSet[current] = this.workingSet[next++];
							while (((next < (workingSetList32Count + 1)) 
										&& ((this.workingSet[next] & 0xFFFFFFFFFFFFF000) == (this.workingSet[current] & 0xFFFFFFFFFFFFF000)))) {
								this.workingSet[current] |= this.workingSet[next++];
								this.workingSetCount--;
							}
							
							current++;
						}
						
					}
					
				}
				else {
					// With no working set, an empty array and a count of 1 (slot 0 only) make
					// BuildWorkingSetNodes produce a single node that is not in the set.
					this.workingSet = new ulong[0];
					this.workingSetCount = 1;
				}
				
			}
			
			giB.log.a("InitWorkingSet end");
		}
		
		private giU GetWorkingSetRegion(ulong beginRegion, ulong lastRegion) {
			// beginRegion must not decrease from call to call, since the event index only moves
			// forward.
			this.AdvanceMapEvents(beginRegion, lastRegion);
			if ((this.activeRegions.Count > 0)) {
				giU region;
				// Several overlapping regions are reduced pairwise with the newly iterated one
				// passed first, so the winner can depend on the order in which they were
				// activated.
				if ((this.activeRegions.Count > 1)) {
					region = null;
					foreach (giU workingSetRegion in this.activeRegions) {
						if ((region != null)) {
							region = SelectMostImportant(workingSetRegion, region);
						}
						else {
							region = workingSetRegion;
						}
						
					}
					
				}
				else {
					region = this.activeRegions[0];
				}
				
				// The chosen region is returned as it is only when it starts at beginRegion and
				// ends exactly where the active set next changes; otherwise a copy is clipped to
				// that window. Example: a region at 0x1000 of size 0x4000, with beginRegion 0x2000
				// and nextMapAddress 0x4000, gives start 0x2000 and size 0x2000.
				if (((region.T() == beginRegion) 
							&& ((region.T() + region.Y()) == this.nextMapAddress))) {
					return region;
				}
				else {
					ulong start = Math.Max(beginRegion, region.T());
					ulong size = (Math.Min(this.nextMapAddress, (region.T() + region.Y())) - start);
					return new giU(region.c(), region.V(), start, size, region.U(), region.Q());
				}
				
			}
			
			// Null tells AddCommittedRegion that no map region lies ahead below lastRegion.
			return null;
		}

		/// <summary>
		/// Selects which of two overlapping memory regions to report.
		/// </summary>
		/// <param name="memRegion">The first memory region.</param>
		/// <param name="workingSetRegion">The second memory region.</param>
		/// <returns>The selected region.</returns>
		private giU SelectMostImportant(giU memRegion, giU workingSetRegion) {
			// The first region's protect drives the choice. The second region wins only for giT.t,
			// for P or X against V, UG or P, for V against the kinds listed below, and for UG
			// against V.
			giT memRegionProtect = memRegion.V();
			switch (memRegionProtect) {
				case giT.U:
				case giT.G:
				case giT.I:
				case giT.Y:
				case giT.w:
				case giT.S:
				case giT.R:
				case giT.n:
				case giT.B:
				case giT.e:
				case giT.D:
				case giT.C:
				case giT.L:
				case giT.K:
					return memRegion;
				case giT.M:
					return memRegion;
				case giT.q:
					return memRegion;
				case giT.t:
					return workingSetRegion;
				case giT.P:
				case giT.X:
					if ((((workingSetRegion.V() == giT.V) 
								|| (workingSetRegion.V() == giT.UG)) 
								|| (workingSetRegion.V() == giT.P))) {
						return workingSetRegion;
					}
					
					return memRegion;
				case giT.O:
				case giT.H:
				case giT.F:
					return memRegion;
					// Profiler files
				case giT.a:
					return memRegion;
				case giT.V:
					switch (workingSetRegion.V()) {
						case giT.t:
						case giT.P:
						case giT.X:
							return memRegion;
						case giT.U:
						case giT.G:
						case giT.I:
						case giT.Y:
						case giT.w:
						case giT.S:
						case giT.R:
						case giT.n:
						case giT.B:
						case giT.e:
						case giT.D:
						case giT.C:
						case giT.L:
						case giT.K:
						case giT.M:
						case giT.q:
						case giT.Uj:
						case giT.UU:
							return workingSetRegion;
						case giT.V:
							// For two V regions whose g().q values differ, the second wins when
							// the first one's value is giv.X.
							if (((memRegion.g().q != workingSetRegion.g().q) 
										&& (memRegion.g().q == giv.X))) {
								return workingSetRegion;
							}
							
							return memRegion;
						case giT.a:
						case giT.UG:
							return memRegion;
						default:
							return memRegion;
					}
				case giT.Uj:
				case giT.UU:
					return memRegion;
				case giT.UG:
					if ((workingSetRegion.V() == giT.V)) {
						return workingSetRegion;
					}
					
					return memRegion;
				default:
					return memRegion;
			}
		}

		/// <summary>
		/// Updates the list of memory map regions that are active at the specified address.
		/// </summary>
		/// <param name="beginRegion">Current lower bound memory address.</param>
		/// <param name="lastRegion">Upper bound memory address.</param>
		private void AdvanceMapEvents(ulong beginRegion, ulong lastRegion) {
			// Applies every event at or below beginRegion: a create adds its region to the active
			// set and a destroy removes it.
			while ((this.mapEventIndex < this.mapEvents.Count)) {
				MapEvent map = this.mapEvents[this.mapEventIndex];
				if ((map.Address() > beginRegion)) {
					break;
				}
				
				giU memRegion = map.Region;
				if (map.Kind == Te.UnsafeCreate) {
					this.activeRegions.Add(memRegion);
				}
				else {
					this.activeRegions.Remove(memRegion);
				}
				
				this.mapEventIndex++;
			}
			
			// If nothing covers beginRegion, the sweep jumps to the next event below lastRegion,
			// activates its region and applies all other events at that same address. In that case
			// the returned region starts above beginRegion.
			if (((this.activeRegions.Count == 0) 
						&& (this.mapEventIndex < this.mapEvents.Count))) {
				MapEvent map = this.mapEvents[this.mapEventIndex];
				ulong addr = map.Address();
				if ((addr < lastRegion)) {
					this.activeRegions.Add(map.Region);
					this.mapEventIndex++;
					while ((this.mapEventIndex < this.mapEvents.Count)) {
						map = this.mapEvents[this.mapEventIndex];
						if ((map.Address() != addr)) {
							break;
						}
						
						if (map.Kind == Te.UnsafeCreate) {
							this.activeRegions.Add(map.Region);
						}
						else {
							this.activeRegions.Remove(map.Region);
						}
						
						this.mapEventIndex++;
					}
					
				}
				
			}
			
			// This boundary caps the end of the region that GetWorkingSetRegion returns.
			if ((this.activeRegions.Count > 0)) {
				this.nextMapAddress = this.mapEvents[this.mapEventIndex].Address();
			}
			else {
				this.nextMapAddress = ulong.MaxValue;
			}
			
		}

		private void AddCommittedRegion(gcH memInfo) {
			string fileName = null;
			giT unmanagedProtect;
			// o is the page state from VirtualQueryEx: 0x1000 is MEM_COMMIT, 0x2000 is MEM_RESERVE
			// and 0x10000 is MEM_FREE, while 0x12000 is handled as its own case.
			switch (memInfo.o) {
				case 0x1000:
					unmanagedProtect = giT.O;
					// Any of the four execute protections (0x10, 0x20, 0x40 and 0x80 in Q) turns
					// committed memory into giT.H.
					if ((((((memInfo.Q & 0x00000010) != 0) 
										|| ((memInfo.Q & 0x00000020) != 0)) 
										|| ((memInfo.Q & 0x00000040) != 0)) 
										|| ((memInfo.Q & 0x00000080) != 0))) {
						unmanagedProtect = giT.H;
					}
					
					// The name is looked up by the allocation base H, so every region of one
					// loaded module gets that module's file name.
					fileName = this.access.l(memInfo.H);
					if (!(string.IsNullOrEmpty(fileName))) {
						// A case-insensitive match on the whole string drops the name and files
						// the region under giT.a.
						if ((string.Compare(fileName, "ProfilerCallback.dll", true) == 0)) {
							fileName = null;
							unmanagedProtect = giT.a;
						}
						
					}
					else {
						// When no module lies at H, the mapped file name is tried instead; a
						// .symcache name is only logged.
						fileName = this.access.p(memInfo.H);
						if ((!(string.IsNullOrEmpty(fileName)) 
									&& fileName.EndsWith(".symcache"))) {
							giB.log.R(".symcache file found");
						}
						
					}
					
					if (string.IsNullOrEmpty(fileName)) {
						fileName = null;
					}
					
					break;
				case 0x2000:
					unmanagedProtect = giT.UI;
					break;
				case 0x10000:
					unmanagedProtect = giT.UB;
					break;
				case 0x12000:
					unmanagedProtect = giT.Ue;
					break;
				default:
					giB.log.F("Unexpected memory state");
					unmanagedProtect = giT.F;
					break;
			}
			// Private pages (0x20000, MEM_PRIVATE, in g) are giw.K and all others are giw.f. Both
			// pieces below use this type, not the map region's type.
			giw type = giw.f;
			if (((memInfo.g & 0x00020000) != 0)) {
				type = giw.K;
			}
			
			ulong beginRegion = memInfo.L;
			// Clamped to maxAddress, so nothing past the queryable range is recorded.
			ulong lastRegion = Math.Min(this.maxAddress, (memInfo.L + memInfo.a));
			giU mappedRegion = null;
			ulong mappedBegin = 0;
			ulong mappedEnd = 0;
			// Splits [beginRegion, lastRegion) into alternating unmapped and mapped pieces.
			// Example: committed memory 0x10000-0x30000 with a map region 0x18000-0x20000 gives
			// 0x10000-0x18000 with this region's protect and name, then 0x18000-0x20000 with the
			// mapped protect and extra information, then a new lookup from 0x20000.
			while ((beginRegion < lastRegion)) {
				// A new lookup is needed on the first pass (mappedEnd is 0) or when the last
				// mapped piece starts behind beginRegion. If that piece still reaches past
				// beginRegion, it is reused from beginRegion instead.
				if (((mappedEnd == 0) 
							|| (mappedBegin < beginRegion))) {
					if ((mappedEnd > beginRegion)) {
						mappedBegin = beginRegion;
					}
					else {
						mappedRegion = this.GetWorkingSetRegion(beginRegion, lastRegion);
						// With no map region both bounds become ulong.MaxValue, so the rest
						// becomes one unmapped piece and the mapped branch is skipped.
						mappedBegin = ((mappedRegion != null) ? mappedRegion.T() : ulong.MaxValue);
						mappedEnd = ((mappedRegion != null) ? (mappedRegion.T() + mappedRegion.Y()) : ulong.MaxValue);
					}
					
				}
				
				if ((mappedBegin > beginRegion)) {
					ulong regionEnd = Math.Min(mappedBegin, lastRegion);
					giU region = new giU(type, unmanagedProtect, beginRegion, (regionEnd - beginRegion), fileName, false);
					this.committedRegions.Add(region);
					beginRegion = regionEnd;
				}
				
				// Both branches can run in the same pass when a mapped piece starts inside the
				// region.
				if ((mappedBegin < lastRegion)) {
					ulong regionEnd = Math.Min(mappedEnd, lastRegion);
					giT mappedProtect = GetMappedProtect(mappedRegion, unmanagedProtect);
					this.committedRegions.Add(new giU(type, mappedProtect, mappedBegin, (regionEnd - mappedBegin), mappedRegion.U(), false));
					beginRegion = regionEnd;
				}
				
			}
		}
		
		private static giT GetMappedProtect(giU mappedRegion, giT unmanagedProtect) {
			// Reserved memory under a map region gets the reserve variant of the mapped protect: R
			// becomes UY, n becomes Uw, B becomes US, e becomes UR, and w or S becomes Un. Any
			// other mapped protect keeps UI.
			if ((unmanagedProtect == giT.UI)) {
				switch (mappedRegion.V()) {
					case giT.R:
						return giT.UY;
					case giT.n:
						return giT.Uw;
					case giT.B:
						return giT.US;
					case giT.e:
						return giT.UR;
					case giT.w:
					case giT.S:
						return giT.Un;
					default:
						return giT.UI;
				}
			}
			
			// Free memory under a map region is logged and keeps giT.UB.
			if ((unmanagedProtect == giT.UB)) {
				giB.log.F("Unexpected memory type for profiler region");
				return unmanagedProtect;
			}
			
			// Committed memory, and memory in the 0x12000 state, takes the map region's protect.
			return mappedRegion.V();
		}
		
		private void InitCommittedRegions() {
			giB.log.a("InitCommittedRegions begin");
			// Runs only while committedRegions is empty, so a walk that recorded regions is not
			// repeated.
			if ((this.committedRegions.Count == 0)) {
				giB.log.a("Initializing committed regions");
				ulong current = PageSize;
				// True after a failed or zero-size query, meaning the next successful query starts
				// a new stretch and may need realigning.
				bool uncommittedRegion = true;
				// The address just past the last failed probe; the rescan below starts here.
				ulong expectedCommittedRegionEnd = 0;
				gcH memInfo = new gcH();
				while ((current < this.maxAddress)) {
					if (this.access.h(current, memInfo)) {
						// A zero-size answer would stall the walk, so the walk moves on 64 KB and
						// marks the next region as new.
						if ((memInfo.a == 0)) {
							giB.log.F("A zero size memInfo was reported.");
							expectedCommittedRegionEnd = (current + 4096);
							current += 65536;
							uncommittedRegion = true;
							continue;
						}
						
						if (uncommittedRegion) {
							giB.log.R(string.Format("New region found: {0}", memInfo.L));
							// Handles a region that is not free and whose allocation base is not
							// the probed address, while the last failure lies below that address.
							// The walk then steps back to expectedCommittedRegionEnd and probes
							// every 4 KB up to the current address, resuming at the first address
							// that answers. If no address answers it throws giE; on the first hit
							// expectedCommittedRegionEnd is still 0, so the rescan starts at
							// address 0.
							if (((memInfo.o != 65536) 
										&& ((memInfo.H != current) 
										&& (expectedCommittedRegionEnd < current)))) {
								ulong temp = current;
								current = expectedCommittedRegionEnd;
								bool found = false;
								while ((current <= temp)) {
									if (this.access.h(current, memInfo)) {
										found = true;
										break;
									}
									
									current += 4096;
								}
								
								if ((found == false)) {
									throw new giE("Failed to identify region");
								}
								
							}
							
							uncommittedRegion = false;
						}
						
						// States 0x1000, 0x2000, 0x10000 and 0x12000 are recorded, and any other
						// state is stepped over without a region.
						if ((memInfo.o == 0x1000)) {
							this.AddCommittedRegion(memInfo);
						}
						else {
							if (((memInfo.o == 0x2000) 
										|| ((memInfo.o == 0x10000) 
										|| (memInfo.o == 0x12000)))) {
								this.AddCommittedRegion(memInfo);
							}
							
						}
						
						current += memInfo.a;
						continue;
					}
					
					// On a failed query the next probe comes from access.v. giZ returns its
					// argument, so the walk steps 4 KB past the failed address, and a result of 0
					// or below that step ends the walk.
					expectedCommittedRegionEnd = (current + 4096);
					ulong nextCommittedRegion = this.access.v(expectedCommittedRegionEnd);
					if (((nextCommittedRegion == 0) 
								|| (nextCommittedRegion < expectedCommittedRegionEnd))) {
						// We are done
						break;
					}
					
					expectedCommittedRegionEnd = nextCommittedRegion;
					// Set current to next
					current = nextCommittedRegion;
					uncommittedRegion = true;
				}
				
				this.H();
				// Runs last and replaces committedRegions with the list split at working set
				// boundaries.
				this.ApplyWorkingSet();
				giB.log.a("Committed regions Initialized");
			}
			
			giB.log.a("InitCommittedRegions end");
		}
		
		private void ApplyWorkingSet() {
			// Walks committed regions and working set nodes together. The node index only moves
			// forward, so regions must come in ascending address order. The last node ends at
			// maxAddress, the bound AddCommittedRegion clamps to.
			List<giU> adjustedMemRegions = new List<giU>(this.committedRegions.Count);
			WorkingSetNode[] wsNodes = this.BuildWorkingSetNodes(this.workingSet, this.workingSetCount);
			int wsNodesIndex = 0;
			WorkingSetNode wsNode = wsNodes[wsNodesIndex];
			foreach (giU memRegion in this.committedRegions) {
				ulong next;
				for (ulong current = memRegion.T(); (current < memRegion.i()); current = next) {
					while ((current >= wsNode.End)) {
						wsNode = wsNodes[++wsNodesIndex];
					}
					
					// Use the type from the working set when it exists
					giw new_type = ((wsNode.InWorkingSet && memRegion.c() != default(giw)) 
								? wsNode.Type 
								: memRegion.c());
					// Each piece ends at the region end or the node end, whichever comes first,
					// and takes the node's InWorkingSet flag.
					next = Math.Min(memRegion.i(), wsNode.End);
					giU newMemRegion = new giU(new_type, memRegion.V(), current, (next - current), memRegion.U(), wsNode.InWorkingSet);
					adjustedMemRegions.Add(newMemRegion);
				}
			}
			this.committedRegions = adjustedMemRegions;
		}
		
		private WorkingSetNode[] BuildWorkingSetNodes(ulong[] working_set_list, int working_set_list_count) {
			List<WorkingSetNode> res = new List<WorkingSetNode>();
			// ulong.MaxValue means that no in-set run is open yet.
			ulong currentAddress = ulong.MaxValue;
			uint currentProtect = 0;
			ulong nextAddress = 0;
			// Consecutive pages with equal flags form one in-set node, and a gap becomes a node
			// outside the set ending at the next page. Example: entries 0x5001, 0x6001 and 0x9101
			// give nodes ending at 0x5000 (out), 0x7000 (in, flags 0x001), 0x9000 (out) and 0xA000
			// (in, flags 0x101), then maxAddress (out).
			for (int i = 1; (i < working_set_list_count); i++) {
				ulong nextNode = working_set_list[i];
				ulong nextNodeAddress = (nextNode & 0xFFFFFFFFFFFFF000);
				ulong nextNodeEnd = (nextNodeAddress + 4096);
				uint nextNodeProtect = ((uint)((nextNode & 0x00000FFF)));
				if ((currentAddress != ulong.MaxValue)) {
					// A run closes when a page does not follow on from the previous one or its
					// flags differ. It is written before the gap node, so the End values stay
					// ascending.
					if (((nextNodeAddress > nextAddress) 
								|| (currentProtect != nextNodeProtect))) {
						AddWorkingSetNode(res, currentProtect, nextAddress);
						currentAddress = nextNodeAddress;
					}
					
				}
				else {
					currentAddress = nextNodeAddress;
				}
				
				// A gap before this working set page
				if ((nextNodeAddress > nextAddress)) {
					res.Add(new WorkingSetNode { End = nextNodeAddress, InWorkingSet = false });
				}
				
				// Advance to next
				nextAddress = nextNodeEnd;
				currentProtect = nextNodeProtect;
			}
			
			// Closes the last open run.
			if ((currentAddress < nextAddress)) {
				AddWorkingSetNode(res, currentProtect, nextAddress);
			}
			
			// A tail node outside the set runs to maxAddress, so ApplyWorkingSet never runs past
			// the last node.
			if ((this.maxAddress > nextAddress)) {
				res.Add(new WorkingSetNode { End = this.maxAddress, InWorkingSet = false });
			}
			
			return res.ToArray();
		}
		
		private static void AddWorkingSetNode(List<WorkingSetNode> result, uint currentProtect, ulong nextAddress) {
			giw type = giw.K;
			// In a QueryWorkingSet block, 0x100 is the shared flag and bits 5 to 7 are the share
			// count. Shared pages with a count above 1 are giw.y, other shared pages are giw.f and
			// unshared pages are giw.K. Example: flags 0x1A0 give a count of 5 and so giw.y.
			if (((currentProtect & 0x100) != 0)) {
				uint sectionType = ((currentProtect & 0xE0) >> 5);
				if ((sectionType > 1)) {
					type = giw.y;
				}
				else {
					type = giw.f;
				}
				
			}
			
			result.Add(new WorkingSetNode { End = nextAddress, InWorkingSet = true, Type = type });
		}
		
		/// <summary>
		/// Returns the memory map.
		/// </summary>
		/// <param name="onlyCountBytesInUse">Collects only information about memory
		/// in the working set.</param>
		/// <returns></returns>
		private gij[] GetMemoryInfo(bool onlyCountBytesInUse) {
			giB.log.a("GetMemoryInfo begin");
			this.InitWorkingSet();
			this.InitCommittedRegions();
			// For a working set query, an absent list gives an empty result.
			if ((onlyCountBytesInUse && (this.workingSet == null))) {
				return new gij[0];
			}
			
			gij tempMemPropStats = new gij();
			System.Collections.Hashtable statsDict = new System.Collections.Hashtable();
			for (int i = 0; (i < this.committedRegions.Count); i++) {
				giU region = this.committedRegions[i];
				// Filter out virtual types when the user don't want them
				if (onlyCountBytesInUse) {
					if ((region.Q() == false)) {
						continue;
					}
					
				}
				else {
					if ((giB.b(region.V()) == false)) {
						continue;
					}
					
				}
				
				// One probe gij is reset to the region's type, protect and extra information for
				// each lookup. A new gij is therefore allocated only for a key not yet seen, and
				// its i adds up the region sizes.
				tempMemPropStats.c(region.c(), region.V(), region.U());
				gij stats = ((gij)(statsDict[tempMemPropStats]));
				if ((stats == null)) {
					stats = new gij(region.c(), region.V(), region.U());
					statsDict[stats] = stats;
				}
				
				stats.i((long)region.Y());
			}
			
			// Copy the stats struct to the list of items used for returning the allocations
			gij[] result = new gij[statsDict.Values.Count];
			// Values are copied in Hashtable enumeration order, which is not sorted.
			statsDict.Values.CopyTo(result, 0);
			giB.log.a("GetMemoryInfo end");
			return result;
		}

		/// <summary>
		/// Returns whether the memory protect should be included when
		/// all committed memory is reported.
		/// </summary>
		/// <param name="protect">Type of virtual memory to query</param>
		/// <returns>Defines if the memory type should be included</returns>
		public static bool b(giT protect) {
			// The eight rejected values are exactly those that AddCommittedRegion and
			// GetMappedProtect give to reserved, free and 0x12000 memory.
			if ((((((((protect != giT.UI) 
							&& (protect != giT.UY)) 
							&& (protect != giT.Uw)) 
							&& (protect != giT.US)) 
							&& (protect != giT.UR)) 
							&& (protect != giT.Un)) 
							&& (protect != giT.UB)) 
							&& (protect != giT.Ue)) {
				return true;
			}
			else {
				return false;
			}
			
		}
		
		/// <summary>
		/// Returns the memory map of all committed memory.
		/// </summary>
		/// <returns>Returns the memory map of all committed memory.</returns>
		public gij[] i() {
			return GetMemoryInfo(false);
		}
		
		/// <summary>
		/// Returns the memory map of the memory in the working set.
		/// </summary>
		/// <returns>Returns the memory map of the memory in the working set.</returns>
		public gij[] Y() {
			return GetMemoryInfo(true);
		}
		
		/// <summary>
		/// Returns the statistics, after the committed regions have been initialized.
		/// </summary>
		public gix W {
			get {
				// Reading W triggers the same lazy working set fetch and address-space walk as i
				// and Y.
				this.InitWorkingSet();
				this.InitCommittedRegions();
				return this.statistics;
			}
		}

        public void Dispose() {
            // Only an accessor this instance created is disposed. access is then null, so a second
            // call does nothing.
            if ((this.ownsAccess && (this.access != null))) {
                this.access.Dispose();
                this.access = null;
            }
        }
		
        #region "Structs"
		// Orders memory map events by address
		private sealed class MapEventComparer : System.Collections.Generic.IComparer<MapEvent> {
			
			/// <summary>
			/// Events at the same address compare equal, and List.Sort is not stable, so the order
			/// among them is not fixed.
			/// </summary>
			public int Compare(MapEvent x, MapEvent y) {
				if ((x.Address() < y.Address())) {
					return -1;
				}
				
				if ((x.Address() > y.Address())) {
					return 1;
				}
				
				return 0;
			}
		}
		
		// Memory map event structure
		private struct MapEvent {
			
			internal giU Region;
			
			internal Te Kind;

			internal MapEvent(giU region, Te kind) {
				this.Region = region;
				this.Kind = kind;
			}
			
			/// <summary>
			/// A create event sorts at its region's start and a destroy event at its end, one past
			/// the last byte.
			/// </summary>
			internal ulong Address() {
				if ((this.Kind == Te.UnsafeCreate)) {
					return this.Region.T();
				}
				else {
					return (this.Region.T() + this.Region.Y());
				}
				
			}
		}
		
		/// <summary>
		/// Tracks address spans with regionBegin and committedRegionBegin, where ulong.MaxValue
		/// means not started, and adds byte counts into the gix it is given.
		/// </summary>
		private sealed class CommitTracker {
			
			private readonly gix statistics;
			
			private ulong committedBytesInCurrentRegion;
			
			private ulong usedBytes;
			
			internal ulong regionBegin = 18446744073709551615;
			
			internal ulong committedRegionBegin = 18446744073709551615;

			internal CommitTracker(gix statistics) {
				this.statistics = statistics;
			}
			
			/// <summary>
			/// Only the first call after a reset records its address; later calls keep the earlier
			/// start.
			/// </summary>
			internal void StartCommit(ulong currentUsage) {
				if ((this.regionBegin == ulong.MaxValue)) {
					this.regionBegin = currentUsage;
				}
				
				if ((this.committedRegionBegin == ulong.MaxValue)) {
					this.committedRegionBegin = currentUsage;
				}
				
			}
			
			/// <summary>
			/// Closes the committed span, raising p to the span length if that is larger, and
			/// resets committedRegionBegin; regionBegin stays open.
			/// </summary>
			internal void EndCommit(ulong currentUsage) {
				if ((this.regionBegin == ulong.MaxValue)) {
					this.regionBegin = currentUsage;
				}
				
				if ((this.committedRegionBegin != ulong.MaxValue)) {
					long delta = ((long)((currentUsage - this.committedRegionBegin)));
					this.statistics.p = new System.Nullable<long>(Math.Max(delta, this.statistics.p.Value));
					this.committedRegionBegin = ulong.MaxValue;
				}
				
			}
			
			/// <summary>
			/// Closes both spans, raising O and p to the span lengths if those are larger, then
			/// flushes the byte counts. Example: regionBegin 0x1000 and currentUsage 0x5000 give a
			/// delta of 0x4000.
			/// </summary>
			internal void UpdateCommitCharge(ulong currentUsage) {
				long delta;
				long delta_copy;
				if ((this.regionBegin != ulong.MaxValue)) {
					delta = ((long)((currentUsage - this.regionBegin)));
					this.statistics.O = new System.Nullable<long>(Math.Max(delta, this.statistics.O.GetValueOrDefault()));
					this.regionBegin = ulong.MaxValue;
				}
				
				if ((this.committedRegionBegin != ulong.MaxValue)) {
					delta_copy = ((long)((currentUsage - this.committedRegionBegin)));
					this.statistics.p = new System.Nullable<long>(Math.Max(delta_copy, this.statistics.p.Value));
					this.committedRegionBegin = ulong.MaxValue;
				}
				
				Flush();
			}
			
			/// <summary>
			/// Always adds to usedBytes, and adds to the committed count only when committed is
			/// true.
			/// </summary>
			internal void UpdateMemoryUsed(ulong currentUsage, bool committed) {
				this.usedBytes += currentUsage;
				if (committed) {
					this.committedBytesInCurrentRegion += currentUsage;
				}
				
			}
			
			internal void Flush() {
				// The counts go into A and i only when usedBytes lies between 1 and 84999, and
				// both counters reset either way.
				if (((this.usedBytes > 0) 
							&& (this.usedBytes < 85000))) {
					this.statistics.A = (this.statistics.A + ((long)(this.committedBytesInCurrentRegion)));
					this.statistics.i = (this.statistics.i + ((long)(this.usedBytes)));
				}
				
				this.usedBytes = 0;
				this.committedBytesInCurrentRegion = 0;
			}
		}
		
		// working set node structure
		private struct WorkingSetNode {
			
			/// <summary>
			/// An exclusive end address; each node starts where the previous one ended, and the
			/// first starts at 0.
			/// </summary>
			internal ulong End;
			
			internal bool InWorkingSet;
			
			internal giw Type;
		}
        #endregion
    }
	
	/// <summary>
	/// Memory map structure
	/// </summary>
	internal sealed class giU {
		
		private giT protect;
		
		private giw type;
		
		private ulong address;
		
		private ulong size;
		
		/// <summary>
		/// Holds the file or module name string for walked and module regions, or whatever the map
		/// source supplies; g() reads it as a gio.
		/// </summary>
		private object extraInformation;
		
		private bool existsInWorkingSet;

		/// <summary>
		/// The fields never change after construction, so the splitting code builds new instances
		/// instead.
		/// </summary>
		internal giU(giw type, giT protect, ulong beginAddress, ulong size, object extraInformation, bool existsInWorkingSet) {
			this.type = type;
			this.protect = protect;
			this.address = beginAddress;
			this.size = size;
			this.extraInformation = extraInformation;
			this.existsInWorkingSet = existsInWorkingSet;
		}

		/// <summary>
		/// Returns the type of this memory range.
		/// </summary>
		internal giw c() {
			return this.type;
		}

		/// <summary>
		/// Returns what memory protect this memory range has.
		/// </summary>
		internal giT V() {
			return this.protect;
		}

		/// <summary>
		/// Returns the begin address of the memory range.
		/// </summary>
		internal ulong T() {
			return this.address;
		}

		/// <summary>
		/// Returns one byte past the memory range.
		/// </summary>
		internal ulong i() {
			return (this.address + this.size);
		}

		/// <summary>
		/// Returns the number of bytes included in the memory range.
		/// </summary>
		internal ulong Y() {
			return this.size;
		}

		/// <summary>
		/// Returns optional extra information (currently dependent on protect)
		/// for this memory extent.
		/// </summary>
		internal object U() {
			return this.extraInformation;
		}

		/// <summary>
		/// Returns the managed heap extra information.
		/// </summary>
		internal gio g() {
			// Null when the extra information is not a gio.
			return (this.extraInformation as gio);
		}

		/// <summary>
		/// Returns true if this memory map is actually in the working set and was
		/// not just indirectly added.
		/// </summary>
		internal bool Q() {
			return this.existsInWorkingSet;
		}
	}
	
	/// <summary>
	/// Answers DR queries for one process through Win32 calls on processInfo.h; info32 and info64
	/// are buffers reused for every query.
	/// </summary>
	internal sealed class giZ : DR, System.IDisposable {
		
		private static readonly gZ log = ii.p(typeof(giZ));
		
		private MEMORY_BASIC_INFORMATION32 info32 = new MEMORY_BASIC_INFORMATION32();
		
		private MEMORY_BASIC_INFORMATION64 info64 = new MEMORY_BASIC_INFORMATION64();
		
		private cf processInfo;
		
		/// <summary>
		/// Set only through t(ulong[]); once it is set, v() returns it instead of querying.
		/// </summary>
		private ulong[] workingSet;
		
		internal giZ(cf processInfo) {
			this.processInfo = processInfo;
		}

		/// <summary>
		/// Checks if the process is 64bit.
		/// </summary>
		/// <returns>True if 64bit.</returns>
		public bool G() {
			return this.processInfo.K;
		}

		/// <summary>
		/// Returns the maximum address that can be queried in the virtual address space.
		/// </summary>
		public ulong t() {
			if (this.processInfo.K) {
				SYSTEM_INFO info = new SYSTEM_INFO();
				KernelMethods.GetSystemInfo(info);
				// One past the highest application address that GetSystemInfo reports in the
				// calling process; 32-bit targets use MaxAddress32 instead.
				return (((ulong)(((long)(info.lpMaximumApplicationAddress)))) + 1);
			}
			else {
				return giB.MaxAddress32;
			}
			
		}

		public ulong v(ulong start) {
			// Returns the probe address unchanged, which makes InitCommittedRegions step one 4 KB
			// page past each failed query.
			return start;
		}

		/// <summary>
		/// Returns memory information for the specific address
		/// </summary>
		/// <param name="addr">Address in the virtual address space</param>
		/// <param name="buffer">Buffer that will be filled with memory information</param>
		/// <returns>True if query succeeded</returns>
		public bool h(ulong addr, gcH buffer) {
			bool success;
			// The static cf.b, rather than processInfo.K, picks between the 64-bit and the 32-bit
			// VirtualQueryEx structure. The answer is copied into the caller's gcH only on
			// success.
			if (cf.b) {
				success = (KernelMethods.VirtualQueryEx64(this.processInfo.h, addr, this.info64, ((uint)(Marshal.SizeOf(typeof(MEMORY_BASIC_INFORMATION64))))) != 0);
				if (success) {
					buffer.e(this.info64);
				}
				
			}
			else {
				success = (KernelMethods.VirtualQueryEx32(this.processInfo.h, ((uint)(addr)), this.info32, ((uint)(Marshal.SizeOf(typeof(MEMORY_BASIC_INFORMATION32))))) != 0);
				if (success) {
					buffer.M(this.info32);
				}
				
			}
			
			return success;
		}

		/// <summary>
		/// Retrieves the working set.
		/// </summary>
		/// <returns>List of addresses in the working set.</returns>
		public ulong[] v() {
			if ((this.workingSet != null)) {
				return this.workingSet;
			}
			
			giZ.log.a("Initializing working set");
			// The starting buffer size, with element 0 receiving the count.
			const int MaxWorkingSetItems = 65536;
			ulong[] working_set_list;
			uint working_set_list_count;
			if (cf.b) {
				working_set_list = new ulong[MaxWorkingSetItems];
				try {
					while (true) {
						working_set_list[0] = 0;
						// The size argument is in bytes: 8 per entry here and 4 in the 32-bit
						// branch.
						bool success = PsApiMethods.QueryWorkingSet64(this.processInfo.h, working_set_list, ((int)((working_set_list.Length * 8))));
						working_set_list_count = ((uint)(working_set_list[0]));
						// A failed call that still wrote a nonzero count falls through to the size
						// check, which treats it as a buffer that is too small.
						if ((!(success) 
									&& (working_set_list_count == 0))) {
							throw new giE("Failed to retrieve working set.");
						}
						
						// Check if it is large enough
						working_set_list_count = ((uint)(working_set_list[0]));
						// A count that fills every slot but slot 0 means the list may be cut off,
						// so the buffer grows to the count plus 1000 and the query repeats.
						// Example: a count of 70000 in a 65536-entry buffer retries with 71000
						// entries; at 268435455 entries it gives up.
						if ((working_set_list_count >= (working_set_list.Length - 1))) {
							if ((working_set_list.Length < 268435455)) {
								working_set_list = null;
								working_set_list = new ulong[(working_set_list_count + 1000)];
							}
							else {
								throw new giE("Failed to retrieve working set.");
							}
							
						}
						else {
							break;
						}
						
					}
				}
				catch (System.Exception ex) {
					// Every failure in the loop, including the giE thrown there, is logged and
					// rethrown wrapped in a new giE.
					giZ.log.F("Working set initialization failed");
					throw new giE("Failed to retrieve working set.", ex);
				}
				
			}
			else {
				uint[] working_set_list32 = new uint[MaxWorkingSetItems];
				try {
					while (true) {
						working_set_list32[0] = 0;
						bool success = PsApiMethods.QueryWorkingSet32(this.processInfo.h, working_set_list32, ((int)((working_set_list32.Length * 4))));
						working_set_list_count = working_set_list32[0];
						if ((!(success) 
									&& (working_set_list_count == 0))) {
							throw new giE("Failed to retrieve working set.");
						}
						
						if ((working_set_list_count >= (working_set_list32.Length - 1))) {
							// The 32-bit buffer stops growing at 1048576 entries.
							if ((working_set_list32.Length < 1048576)) {
								working_set_list32 = null;
								working_set_list32 = new uint[(working_set_list_count + 1000)];
							}
							else {
								throw new giE("Failed to retrieve working set.");
							}
							
						}
						else {
							break;
						}
						
					}
				}
				catch (System.Exception ex) {
					giZ.log.F("Working set initialization failed");
					throw new giE("Failed to retrieve working set.", ex);
				}
				
				// Convert 32-bit working set list to 64-bit working set list.
				working_set_list = new ulong[(working_set_list_count + 1)];
				// Widens slot 0 and the entries after it. The 64-bit branch returns its whole
				// buffer, so callers must take the count from element 0.
				for (int i = 0; (i < working_set_list.Length); i++) {
					working_set_list[i] = working_set_list32[i];
				}
				
			}
			
			giZ.log.a("Working set initialized");
			return working_set_list;
		}

		public void t(ulong[] workingSetList) {
			this.workingSet = workingSetList;
		}

		/// <summary>
		/// Returns the file name of the module loaded at the specified address.
		/// </summary>
		/// <param name="beginRegion">The begin address of the memory.</param>
		/// <returns>The filename of the module, or null.</returns>
		public string l(ulong beginRegion) {
			// Looks up the module based at the address into a 16384-character buffer; a zero
			// return means there is no module there.
			StringBuilder sb = new StringBuilder(16384);
			// Fails if no file exists
			if ((PsApiMethods.GetModuleFileNameEx(this.processInfo.h, ((System.UIntPtr)(beginRegion)), sb, sb.Capacity) > 0)) {
				string fileName = sb.ToString();
				return fileName;
			}
			
			return null;
		}

		/// <summary>
		/// Returns the name of the file mapped to this address
		/// </summary>
		/// <param name="beginRegion">The begin address of the memory.</param>
		/// <returns>The name of the mapped file, or null.</returns>
		public string p(ulong beginRegion) {
			// Same pattern for a mapped file; a zero return means nothing is mapped there.
			StringBuilder sb = new StringBuilder(16384);
			// Fails if no file exists
			if ((PsApiMethods.GetMappedFileNameW(this.processInfo.h, ((System.UIntPtr)(beginRegion)), sb, sb.Capacity) > 0)) {
				string fileName = sb.ToString();
				return fileName;
			}
			
			return null;
		}

		/// <summary>
		/// Releases nothing; the handle it uses belongs to processInfo.
		/// </summary>
		public void Dispose() {
		}
	}
	
	/// <summary>
	/// Hold information about a specific memory extent.
	/// </summary>
	internal sealed class gcH {
		
		/// <summary>
		/// Base address of the region of pages.
		/// </summary>
		internal ulong L;

		/// <summary>
		/// The allocation base.
		/// Base address of a allocation.
		/// </summary>
		internal ulong H;

		/// <summary>
		/// The allocation Protect.
		/// Corresponding protects upon allocation.
		/// </summary>
		internal uint j;

		/// <summary>
		/// Size of the region.
		/// </summary>
		internal ulong a;

		/// <summary>
		/// State of the pages.
		/// </summary>
		internal uint o;

		/// <summary>
		/// The Protect.
		/// Access protection of the pages.
		/// </summary>
		internal uint Q;

		/// <summary>
		/// The memory type.
		/// Type of pages.
		/// </summary>
		internal uint g;
		
		/// <summary>
		/// This method extracts info from the 32-bit structure.
		/// </summary>
		internal void M(MEMORY_BASIC_INFORMATION32 VirtualQueryEx32Info) {
			// Copies the fields one to one: L from BaseAddress, H from AllocationBase, a from
			// RegionSize, o from State, Q from Protect and g from Type, the fields that
			// InitCommittedRegions and AddCommittedRegion read.
			this.L = VirtualQueryEx32Info.BaseAddress;
			this.H = VirtualQueryEx32Info.AllocationBase;
			this.j = VirtualQueryEx32Info.AllocationProtect;
			this.a = VirtualQueryEx32Info.RegionSize;
			this.o = VirtualQueryEx32Info.State;
			this.Q = VirtualQueryEx32Info.Protect;
			this.g = VirtualQueryEx32Info.Type;
		}

		/// <summary>
		/// This methods extracts info from the 64-bit structure.
		/// </summary>
		internal void e(MEMORY_BASIC_INFORMATION64 VirtualQueryEx64Info) {
			// The same one-to-one copy from the 64-bit structure.
			this.L = VirtualQueryEx64Info.BaseAddress;
			this.H = VirtualQueryEx64Info.AllocationBase;
			this.j = VirtualQueryEx64Info.AllocationProtect;
			this.a = VirtualQueryEx64Info.RegionSize;
			this.o = VirtualQueryEx64Info.State;
			this.Q = VirtualQueryEx64Info.Protect;
			this.g = VirtualQueryEx64Info.Type;
		}
	}
}

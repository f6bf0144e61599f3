/*
 * Wraps one SettingsStore of named values and exposes them as typed properties that read and write
 * the store by key. Each value is a bool, int or string registered with a default by
 * InitializeDefaults. Enum-valued settings are kept in the store as int and cast on the way in and
 * out. The store's change events are relayed as this object's Changed and PropertyChanged, and
 * ProfilerProject subscribes to Changed. Copy and Clone give a new store with each listed key
 * copied, and XML reading and writing go through the store under the section name SessionSettings.
 */
namespace Profiler
{
	using System;
	using System.ComponentModel;
	using System.Globalization;
	using System.Windows.Forms;
	using System.Xml;

	// The SessionSettings class stores profiler settings and preferences that can be
	// either configured for the duration of a profiling session, or globally.
	public class SessionSettings : ICloneable, INotifyPropertyChanged
	{
		/// <summary>
		/// The single backing store for every property. Its keys are the strings registered in
		/// InitializeDefaults and must be spelled the same everywhere they are used.
		/// </summary>
		private SettingsStore settings;
		/// <summary>
		/// Built over the same store, so it sees the values these properties set.
		/// </summary>
		private ProfilerCollector collector;

		// event to tell us to fire changed
		public event EventHandler Changed;

		// ctors
		public SessionSettings()
		{
			this.InitializeDefaults();
		}

		/// <summary>
		/// Wraps an existing store instead of creating one; InitializeDefaults then registers the
		/// defaults on it and attaches the relays.
		/// </summary>
		internal SessionSettings(SettingsStore ps)
		{
			settings = ps;
			this.InitializeDefaults();
		}

		/// <summary>
		/// Every stored value is copied from settings over the registered defaults. The filter
		/// built from targetApplications is not used.
		/// </summary>
		internal SessionSettings(SessionSettings settings, string[] targetApplications)
		{
			// Because the field is still null here, InitializeDefaults gives this instance a store
			// of its own. The parameter named settings is the source, so settings.settings below
			// is the source's store.
			this.InitializeDefaults();
			this.HasSameValuesAs(settings);
			// This key list has to mirror the defaults registered in InitializeDefaults; a key
			// added there but not here keeps its default in copies.
			foreach(string key in new string[]{
				"EnableDelayedObjectCleanup", "EnableRootIdentification", "CollectRealTime",
				"MaxCollectedMemory", "MaxUncollectedMemory", "EnableDisposeTracker", "DisableInlining",
				"EnableResourceTracker", "HookAllUnmanagedFunctions", "UseCodeInjection",
				"EnableNativeProfiling", "InstanceTracking", "TrackHeapUtilization", "SessionEndAction",
				"AutosaveFolder", "AutosaveFilePattern", "MemoryLeakAction", "EnableLowTrust2",
				"CollectFullSnapshot", "StartUI", "StopSession", "HaltThread", "EnableAllocationCallStacks",
				"AutomaticallySaveSnapShots", "IncludeInstanceData", "MaxTriggeredSnapShots",
				"SelectSaveSnapShots", "LoadSymbols", "AutoCollectSnapshots", "AutoCollectInterval",
				"AutoCollectStopCount", "AutoStopSession", "TrackPeakMemory", "PeakMemoryTreshold",
				"AppDomainThreadTracking"})
			{
				this.settings[key] = settings.settings[key];
			}

			if(targetApplications != null && targetApplications.Length > 0)
			{
				SettingsFilter filter = new SettingsFilter(targetApplications);
			}
		}

		/// <summary>
		/// Defaults come first, because InitializeDefaults creates the store that f then fills from
		/// the SessionSettings section.
		/// </summary>
		internal SessionSettings(XmlReader reader)
		{
			this.InitializeDefaults();
			settings.f(reader, "SessionSettings");
		}

		/// <summary>
		/// Uses the same section name as the XML constructor, so that constructor can read back
		/// what is written here.
		/// </summary>
		internal void WriteSettings(XmlWriter writer)
		{
			settings.N(writer, "SessionSettings");
		}

		/// <summary>
		/// Creates a store only when none was given, registers each setting with its default
		/// through J, then builds the collector and subscribes the relays. Each constructor calls
		/// this exactly once, so the handlers are attached once per instance.
		/// </summary>
		private void InitializeDefaults()
		{
			if(this.settings == null)
			{
				this.settings = new SettingsStore();
			}

			// The default autosave folder comes from PathUtilities.y for the user's personal
			// folder.
			string DCPath = PathUtilities.y(Environment.SpecialFolder.Personal);
			// Default types matter, because the getters cast with (bool), (int) or (string);
			// storing a value of another type under a key makes its getter throw
			// InvalidCastException. Enum settings use int defaults, such as InstanceTracking 2.
			// MaxCollectedMemory 1024 and MaxUncollectedMemory 2048 lie inside the 100 to 65536
			// range that their setters enforce.
			this.settings.J(new SettingsStore.SettingEntry[]{
				new SettingsStore.SettingEntry("EnableDelayedObjectCleanup", true),
				new SettingsStore.SettingEntry("EnableRootIdentification", true),
				new SettingsStore.SettingEntry("CollectRealTime", true),
				new SettingsStore.SettingEntry("MaxCollectedMemory", 1024),
				new SettingsStore.SettingEntry("MaxUncollectedMemory", 2048),
				new SettingsStore.SettingEntry("EnableDisposeTracker", true),
				new SettingsStore.SettingEntry("DisableInlining", true),
				new SettingsStore.SettingEntry("EnableResourceTracker", false),
				new SettingsStore.SettingEntry("HookAllUnmanagedFunctions", true),
				new SettingsStore.SettingEntry("UseCodeInjection", 0),
				new SettingsStore.SettingEntry("EnableNativeProfiling", false),
				new SettingsStore.SettingEntry("InstanceTracking", 2),
				new SettingsStore.SettingEntry("TrackHeapUtilization", false),
				new SettingsStore.SettingEntry("SessionEndAction", 0),
				new SettingsStore.SettingEntry("AutosaveFolder", DCPath),
				new SettingsStore.SettingEntry("AutosaveFilePattern", "Autosaved session (%DATE% %TIME%)"),
				new SettingsStore.SettingEntry("MemoryLeakAction", 0),
				new SettingsStore.SettingEntry("EnableLowTrust2", true),
				new SettingsStore.SettingEntry("CollectFullSnapshot", true),
				new SettingsStore.SettingEntry("StartUI", true),
				new SettingsStore.SettingEntry("StopSession", false),
				new SettingsStore.SettingEntry("HaltThread", false),
				new SettingsStore.SettingEntry("EnableAllocationCallStacks", true),
				new SettingsStore.SettingEntry("AutomaticallySaveSnapShots", true),
				new SettingsStore.SettingEntry("IncludeInstanceData", true),
				new SettingsStore.SettingEntry("MaxTriggeredSnapShots", 10),
				new SettingsStore.SettingEntry("SelectSaveSnapShots", true),
				new SettingsStore.SettingEntry("LoadSymbols", 1),
				new SettingsStore.SettingEntry("AutoCollectSnapshots", false),
				new SettingsStore.SettingEntry("AutoCollectInterval", 10),
				new SettingsStore.SettingEntry("AutoCollectStopCount", 1),
				new SettingsStore.SettingEntry("AutoStopSession", false),
				new SettingsStore.SettingEntry("TrackPeakMemory", false),
				new SettingsStore.SettingEntry("PeakMemoryTreshold", 10),
				new SettingsStore.SettingEntry("AppDomainThreadTracking", 0)
			});

			collector = new ProfilerCollector(settings);
			settings.A += new PropertyChangedEventHandler(this.OnStorePropertyChanged);
			settings.V += new EventHandler(this.OnStoreChanged);
		}

		/// <summary>
		/// Re-raises the store's per-setting event with this object as sender and the store's event
		/// arguments unchanged.
		/// </summary>
		private void OnStorePropertyChanged(object context, PropertyChangedEventArgs e)
		{
			if(PropertyChanged != null)
			{
				PropertyChanged(this, e);
			}
		}

		/// <summary>
		/// Relayed as Changed; ProfilerProject listens to it to mark its Settings property
		/// modified.
		/// </summary>
		private void OnStoreChanged(object context, EventArgs args)
		{
			if(Changed != null)
			{
				Changed(this, args);
			}
		}

		public bool HasSameValuesAs(SessionSettings other)
		{
			if(other == null)
			{
				// Null throws; otherwise the comparison is left to the store's t, run against the
				// other instance's store.
				throw new ArgumentNullException("other");
			}
			return settings.t(other.settings);
		}

		// settings that are still surfaced
		[Obsolete()]
		public bool EnableDelayedObjectCleanup
		{
			get
			{
				// Marked Obsolete, but it still reads and writes its key like the others.
				return (bool)settings["EnableDelayedObjectCleanup"];
			}
			set
			{
				settings["EnableDelayedObjectCleanup"] = value;
			}
		}
		
		public bool EnableRootIdentification
		{
			get
			{
				return (bool)settings["EnableRootIdentification"];
			}
			set
			{
				settings["EnableRootIdentification"] = value;
			}
		}
		
		public bool EnableDisposeTracker
		{
			get
			{
				return (bool)settings["EnableDisposeTracker"];
			}
			set
			{
				settings["EnableDisposeTracker"] = value;
			}
		}

		public bool EnableResourceTracker
		{
			// Write-only: the value goes into the store, but this class offers no getter.
			set
			{
				settings["EnableResourceTracker"] = value;
			}
		}
		
		public bool HookAllUnmanagedFunctions
		{
			get
			{
				return (bool)settings["HookAllUnmanagedFunctions"];
			}
			set
			{
				settings["HookAllUnmanagedFunctions"] = value;
			}
		}
		
		public CodeInjectionMode UseCodeInjection
		{
			get
			{
				// Stored as int to match the int default and cast back on read; the cast does not
				// check that the number is a defined CodeInjectionMode member.
				return (CodeInjectionMode)(int)settings["UseCodeInjection"];
			}
			set
			{
				settings["UseCodeInjection"] = (int)value;
			}
		}

		public bool EnableAllocationCallStacks
		{
			get
			{
				return (bool)settings["EnableAllocationCallStacks"];
			}
			set
			{
				settings["EnableAllocationCallStacks"] = value;
			}
		}
		
		public InstanceTrackingMode InstanceTracking
		{
			get
			{
				return (InstanceTrackingMode)(int)settings["InstanceTracking"];
			}
			set
			{
				settings["InstanceTracking"] = (int)value;
			}
		}

		public bool EnableNativeProfiling
		{
			get
			{
				return (bool)settings["EnableNativeProfiling"];
			}
			set
			{
				settings["EnableNativeProfiling"] = value;
			}
		}
		
		public bool DisableInlining
		{
			get
			{
				return (bool)settings["DisableInlining"];
			}
			set
			{
				settings["DisableInlining"] = value;
			}
		}

		public bool TrackHeapUtilization
		{
			get
			{
				return (bool)settings["TrackHeapUtilization"];
			}
			set
			{
				settings["TrackHeapUtilization"] = value;
			}
		}
		
		public bool CollectRealTime
		{
			get
			{
				return (bool)settings["CollectRealTime"];
			}
			set
			{
				settings["CollectRealTime"] = value;
			}
		}
		
		public int MaxCollectedMemory
		{
			get
			{
				return (int)settings["MaxCollectedMemory"];
			}
			set
			{
				// Accepts 100 through 65536 inclusive. For example, 99 or 65537 throws
				// ArgumentOutOfRangeException and leaves the stored value as it was, while 100 is
				// stored.
				if(value < 100 || value > 65536)
				{
					throw new ArgumentOutOfRangeException("MaxCollectedMemory", value, string.Format(CultureInfo.CurrentCulture, "Value should be between {0} and {1}.", 100, 65536));
				}
				else
				{
					settings["MaxCollectedMemory"] = value;
				}
			}
		}
		
		public int MaxUncollectedMemory
		{
			get
			{
				return (int)settings["MaxUncollectedMemory"];
			}
			set
			{
				// Same inclusive range as MaxCollectedMemory; the two are checked independently,
				// so nothing keeps one below the other.
				if(value < 100 || value > 65536)
				{
					throw new ArgumentOutOfRangeException("MaxUncollectedMemory", value, string.Format(CultureInfo.CurrentCulture, "Value should be between {0} and {1}.", 100, 65536));
				}
				else
				{
					settings["MaxUncollectedMemory"] = value;
				}
			}
		}
		
		public MemoryLeakMode MemoryLeakAction
		{
			get
			{
				return (MemoryLeakMode)(int)settings["MemoryLeakAction"];
			}
			set
			{
				settings["MemoryLeakAction"] = (int)value;
			}
		}

		public SessionEndMode SessionEndAction
		{
			get
			{
				return (SessionEndMode)(int)settings["SessionEndAction"];
			}
			set
			{
				settings["SessionEndAction"] = (int)value;
			}
		}

		public string AutosaveFolder
		{
			get
			{
				return (string)settings["AutosaveFolder"];
			}
			set
			{
				settings["AutosaveFolder"] = value;
			}
		}

		public string AutosaveFilePattern
		{
			get
			{
				return (string)settings["AutosaveFilePattern"];
			}
			set
			{
				settings["AutosaveFilePattern"] = value;
			}
		}
		
		public bool CollectFullSnapshot
		{
			get
			{
				return (bool)settings["CollectFullSnapshot"];
			}
			set
			{
				settings["CollectFullSnapshot"] = value;
			}
		}
		
		public bool StartUI
		{
			get
			{
				return (bool)settings["StartUI"];
			}
			set
			{
				settings["StartUI"] = value;
			}
		}
		
		public bool StopSession
		{
			get
			{
				return (bool)settings["StopSession"];
			}
			set
			{
				settings["StopSession"] = value;
			}
		}
		
		public bool HaltThread
		{
			get
			{
				return (bool)settings["HaltThread"];
			}
			set
			{
				settings["HaltThread"] = value;
			}
		}
		
		public bool AutomaticallySaveSnapShots
		{
			get
			{
				return (bool)settings["AutomaticallySaveSnapShots"];
			}
			set
			{
				settings["AutomaticallySaveSnapShots"] = value;
			}
		}
		
		public bool IncludeInstanceData
		{
			get
			{
				return (bool)settings["IncludeInstanceData"];
			}
			set
			{
				settings["IncludeInstanceData"] = value;
			}
		}
		
		public int MaxTriggeredSnapShots
		{
			get
			{
				return (int)settings["MaxTriggeredSnapShots"];
			}
			set
			{
				// No range check here, unlike the memory limits.
				settings["MaxTriggeredSnapShots"] = value;
			}
		}
		
		public bool SelectSaveSnapShots
		{
			get
			{
				return (bool)settings["SelectSaveSnapShots"];
			}
			set
			{
				settings["SelectSaveSnapShots"] = value;
			}
		}		
		
		public SnapshotModeKind LoadSymbols
		{
			get
			{
				// Returns SnapshotModeKind.p without reading the store, so the stored LoadSymbols
				// entry, whose default is 1, does not affect this getter.
				return SnapshotModeKind.p;
			}
		}
		
		public bool AutoCollectSnapshots
		{
			get
			{
				return (bool)settings["AutoCollectSnapshots"];
			}
			set
			{
				settings["AutoCollectSnapshots"] = value;
			}
		}
		
		public int AutoCollectInterval
		{
			get
			{
				return (int)settings["AutoCollectInterval"];
			}
			set
			{
				settings["AutoCollectInterval"] = value;
			}
		}
		
		public bool AutoStopSession
		{
			get
			{
				return (bool)settings["AutoStopSession"];
			}
			set
			{
				settings["AutoStopSession"] = value;
			}
		}
		
		public int AutoCollectStopCount
		{
			get
			{
				return (int)settings["AutoCollectStopCount"];
			}
			set
			{
				settings["AutoCollectStopCount"] = value;
			}
		}

		public AppDomainTrackingMode AppDomainThreadTracking
		{
			set
			{
				// Write-only, and stored as int like the other enum settings.
				settings["AppDomainThreadTracking"] = (int)value;
			}
		}

		public bool TrackPeakMemory
		{
			get
			{
				return (bool)settings["TrackPeakMemory"];
			}
			set
			{
				settings["TrackPeakMemory"] = value;
			}
		}

		public int PeakMemoryThreshold
		{
			get
			{
				// The store key is spelled PeakMemoryTreshold, as registered and as copied, while
				// the property is PeakMemoryThreshold; renaming only one side breaks the lookup.
				return (int)settings["PeakMemoryTreshold"];
			}
			set
			{
				settings["PeakMemoryTreshold"] = value;
			}
		}

		public ProfilerCollector Collector
		{
			get
			{
				// Shares this instance's store, so a copy made by Copy has its own collector over
				// its own store.
				return collector;
			}
		}

		#pragma warning disable 1744
		/// <summary>
		/// Shares the copy constructor with Copy, so a clone reproduces this instance's values.
		/// </summary>
		object ICloneable.Clone()
		{
			return new SessionSettings(this, null);
		}
		#pragma warning restore 1744

		public SessionSettings Copy()
		{
			// Returns an independent instance whose store is new and has each listed key copied
			// in. Changes to one object's settings are not seen by the other, and no event
			// subscribers carry over.
			return new SessionSettings(this, null);
		}


		// event for when those settings change
		public event PropertyChangedEventHandler PropertyChanged;
	}
}

using System;
using System.Linq;

namespace Profiling
{
	using System.ComponentModel;
	using Settings = ProfilerSettingsStore;

	public partial class ProfilerOptions : ICloneable, INotifyPropertyChanged
	{
		/// <summary>
		/// Single store for all options. The stack-walk options use the same store.
		/// </summary>
		private Settings settings;

		private StackWalkOptions stackWalkOptions;

		public event EventHandler Changed;

		public ProfilerOptions()
		{
			this.Initialize();
		}
		/// <summary>
		/// Defaults are built first, then values are taken from other through SameOptionsAs. Throws
		/// ArgumentNullException if other is null.
		/// </summary>
		internal ProfilerOptions(ProfilerOptions other, string[] resetOptions)
		{
			this.Initialize();
			this.SameOptionsAs(other);
			if (resetOptions != null && resetOptions.Length > 0)
			{
				ArgumentList resetOptionsHash = new ArgumentList(resetOptions);
				throw new NotImplementedException();
			}
		}
		private void Initialize()
		{
			if (this.settings == null)
			{
				this.settings = new Settings();
			}
			string autoSaveFolder = PathHelper.X(Environment.SpecialFolder.Personal);
			
			// Every key is registered here with its default. Getters cast the stored object, so
			// the registered type (bool, int or string) must match or the cast throws
			// InvalidCastException. Enum options are stored as int.
			this.settings.X(new Settings.SettingEntry[]  {
				new Settings.SettingEntry("EnableDelayedObjectCleanup", true),
				new Settings.SettingEntry("EnableRootIdentification", true),
				new Settings.SettingEntry("CollectRealTime", true),
				new Settings.SettingEntry("MaxCollectedMemory", 1024),
				new Settings.SettingEntry("MaxUncollectedMemory", 2048),
				new Settings.SettingEntry("EnableDisposeTracker", true),
				new Settings.SettingEntry("DisableInlining", false),
				new Settings.SettingEntry("EnableResourceTracker", false),
				new Settings.SettingEntry("HookAllUnmanagedFunctions", true),
				new Settings.SettingEntry("UseCodeInjection", 0),
				new Settings.SettingEntry("EnableNativeProfiling", false),
				new Settings.SettingEntry("InstanceTracking", 2),
				new Settings.SettingEntry("TrackHeapUtilization", false),
				new Settings.SettingEntry("SessionEndAction", 0),
				new Settings.SettingEntry("AutosaveFolder", autoSaveFolder),
				new Settings.SettingEntry("AutosaveFilePattern", "Autosaved session (%DATE% %TIME%)"),
				new Settings.SettingEntry("MemoryLeakAction", 0),
				new Settings.SettingEntry("EnableLowTrust2", true),
				new Settings.SettingEntry("CollectFullSnapshot", true),
				new Settings.SettingEntry("StartUI", true),
				new Settings.SettingEntry("StopSession", false),
				new Settings.SettingEntry("HaltThread", true),
				new Settings.SettingEntry("EnableAllocationCallStacks", true),
				new Settings.SettingEntry("AutomaticallySaveSnapShots", true),
				new Settings.SettingEntry("IncludeInstanceData", true),
				new Settings.SettingEntry("MaxTriggeredSnapShots", 10),
				new Settings.SettingEntry("SelectSaveSnapShots", true),
				new Settings.SettingEntry("LoadSymbols", 1),
				new Settings.SettingEntry("AutoCollectSnapshots", false),
				new Settings.SettingEntry("AutoCollectInterval", 10),
				new Settings.SettingEntry("AutoCollectStopCount", 1),
				new Settings.SettingEntry("AutoStopSession", false),
				new Settings.SettingEntry("IncludeInstanceAddress", false),
				new Settings.SettingEntry("TrackPeakMemory", false),
				new Settings.SettingEntry("PeakMemoryTreshold", 10),
				new Settings.SettingEntry("AppDomainThreadTracking", 0)
			});

			// Created after the keys are registered and on the same store, so stack-walk keys live
			// beside these.
			this.stackWalkOptions = new StackWalkOptions(this.settings);
			// Both store events are re-raised with this instance as sender.
			this.settings.V += new PropertyChangedEventHandler(this.OnSettingsPropertyChanged);
			this.settings.W += new EventHandler(this.OnSettingsChanged);
		}

		private void OnSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, e);
			}
		}

		private void OnSettingsChanged(object sender, EventArgs e)
		{
			if (this.Changed != null)
			{
				this.Changed(this, e);
			}
		}

		/// <summary>
		/// Throws ArgumentNullException for null. Otherwise it returns the store's result for
		/// other's store.
		/// </summary>
		public bool SameOptionsAs(ProfilerOptions other)
		{
			if (other == null)
			{
				throw new ArgumentNullException("other");
			}

			return this.settings.u(other.settings);
		}
	}

	public partial class ProfilerOptions
	{
		/// <summary>
		/// Derived from individual flags. Only the exact combinations below map to a preset, and
		/// anything else reads as Custom.
		/// </summary>
		public ProfilingMode ProfilingMode
		{
			get
			{
				if (this.InstanceTracking == InstanceTrackingMode.Disabled && !EnableAllocationCallStacks &&
					!EnableDisposeTracker && !CollectRealTime && !TrackHeapUtilization)
				{
					return ProfilingMode.VeryLow;
				}
				// Low and High ignore DisableInlining, so they match whatever its value is.
				// VeryLow ignores it as well.
				if (InstanceTracking == InstanceTrackingMode.Basic && EnableAllocationCallStacks &&
					!EnableDisposeTracker && CollectRealTime && !TrackHeapUtilization)
				{
					return ProfilingMode.Low;
				}
				if (InstanceTracking == InstanceTrackingMode.Full && EnableAllocationCallStacks &&
					EnableDisposeTracker && CollectRealTime && !TrackHeapUtilization)
				{
					return ProfilingMode.High;
				}
				// VeryHigh also requires DisableInlining. With full tracking, heap tracking on and
				// inlining enabled, no preset matches and Custom is returned.
				if (InstanceTracking == InstanceTrackingMode.Full && EnableAllocationCallStacks &&
					this.DisableInlining && EnableDisposeTracker && CollectRealTime && TrackHeapUtilization)
				{
					return ProfilingMode.VeryHigh;
				}
				return ProfilingMode.Custom;
			}

			// A preset writes each flag separately through the store. Custom or any other value
			// changes nothing.
			set
			{
				var val = value;
				switch (val)
				{
					case ProfilingMode.VeryLow:
						this.InstanceTracking = InstanceTrackingMode.Disabled;
						this.EnableAllocationCallStacks = false;
						this.DisableInlining = false;
						this.EnableDisposeTracker = false;
						this.CollectRealTime = false;
						this.TrackHeapUtilization = false;
						break;

					case ProfilingMode.Low:
						// Low and High leave DisableInlining unchanged. After VeryHigh, inlining
						// stays disabled, which is why the getter's Low and High checks ignore
						// that flag.
						this.InstanceTracking = InstanceTrackingMode.Basic;
						this.EnableAllocationCallStacks = true;
						this.EnableDisposeTracker = false;
						this.CollectRealTime = true;
						this.TrackHeapUtilization = false;
						break;

					case ProfilingMode.High:
						this.InstanceTracking = InstanceTrackingMode.Full;
						this.EnableAllocationCallStacks = true;
						this.EnableDisposeTracker = true;
						this.CollectRealTime = true;
						this.TrackHeapUtilization = false;
						break;

					case ProfilingMode.VeryHigh:
						this.InstanceTracking = InstanceTrackingMode.Full;
						this.EnableAllocationCallStacks = true;
						this.DisableInlining = true;
						this.EnableDisposeTracker = true;
						this.CollectRealTime = true;
						this.TrackHeapUtilization = true;
						break;
				}
			}
		}

		/// <summary>
		/// Gets or sets whether delayed object cleanup should be enabled or not for a session.
		/// </summary>
		[System.Obsolete]
		public bool EnableDelayedObjectCleanup
		{
			get
			{
				return (bool)this.settings[ "EnableDelayedObjectCleanup" ];
			}
			set
			{
				this.settings[ "EnableDelayedObjectCleanup" ] = value;
			}
		}

		/// <summary>
		/// Gets or sets whether GC Root identification is enabled or not.
		/// </summary>
		public bool EnableRootIdentification
		{
			get
			{
				return (bool)this.settings[ "EnableRootIdentification" ];
			}
			set
			{
				this.settings["EnableRootIdentification"] = value;
			}
		}

		/// <summary>
		/// Gets or sets whether dispose tracking is enabled or not.
		/// </summary>
		public bool EnableDisposeTracker
		{
			get
			{
				return (bool)settings[ "EnableDisposeTracker" ];
			}
			set
			{
				this.settings["EnableDisposeTracker"] = value;
			}
		}

		/// <summary>
		/// Gets or sets whether resource tracking should be enabled as well.
		/// </summary>
		public bool EnableResourceTracker
		{
			get
			{
				// Reads false whenever the environment checks fail, whatever the stored value. The
				// setter still stores the value.
				return ProfilerEnvironment.x != 0 && !ProfilerEnvironment.a &&
					(bool)this.settings[ "EnableResourceTracker" ];
			}
			set
			{
				this.settings["EnableResourceTracker"] = value;
			}
		}

		/// <summary>
		/// Gets or sets whether all unmanaged functions should be hooked at session start.
		/// </summary>
		public bool HookAllUnmanagedFunctions
		{
			get
			{
				return (bool)this.settings[ "HookAllUnmanagedFunctions" ];
			}
			set
			{
				this.settings["HookAllUnmanagedFunctions"] = value;
			}
		}

		/// <summary>
		/// Gets or sets whether to use code injection when starting profiling.
		/// </summary>
		public CodeInjectionMode UseCodeInjection
		{
			get
			{
				return (CodeInjectionMode)(int)this.settings[ "UseCodeInjection" ];
			}
			set
			{
				this.settings["UseCodeInjection"] = (int)value;
			}
		}

		/// <summary>
		/// Gets or sets whether call stacks should be tracked.
		/// </summary>
		public bool EnableAllocationCallStacks
		{
			get
			{
				return (bool)this.settings[ "EnableAllocationCallStacks" ];
			}
			set
			{
				this.settings["EnableAllocationCallStacks"] = value;
			}
		}

		/// <summary>
		/// Gets or sets the instance tracking mode.
		/// </summary>
		public InstanceTrackingMode InstanceTracking
		{
			get
			{
				return (InstanceTrackingMode)(int)this.settings[ "InstanceTracking" ];
			}
			set
			{
				this.settings["InstanceTracking"] = (int)value;
			}
		}

		/// <summary>
		/// Gets or sets whether native code should profiled as well.
		/// </summary>
		public bool EnableNativeProfiling
		{
			get
			{
				return (bool)this.settings[ "EnableNativeProfiling" ];
			}
			set
			{
				this.settings["EnableNativeProfiling"] = value;
			}
		}

		/// <summary>
		/// Gets or sets whether inlining should be disabled.
		/// </summary>
		public bool DisableInlining
		{
			get
			{
				return (bool)this.settings[ "DisableInlining" ];
			}
			set
			{
				this.settings["DisableInlining"] = value;
			}
		}

		/// <summary>
		/// Gets or sets whether heap utilization should be tracked as well.
		/// </summary>
		public bool TrackHeapUtilization
		{
			get
			{
				return (bool)this.settings[ "TrackHeapUtilization" ];
			}
			set
			{
				this.settings["TrackHeapUtilization"] = value;
			}
		}

		/// <summary>
		/// Gets or sets whether results (timing information) is collected in real-time.
		/// </summary>
		public bool CollectRealTime
		{
			get
			{
				return (bool)this.settings[ "CollectRealTime" ];
			}
			set
			{
				this.settings["CollectRealTime"] = value;
			}
		}

		/// <summary>
		/// Gets or sets the maximum memory used by a session collecting call results.
		/// </summary>
		public int MaxCollectedMemory
		{
			get
			{
				return (int)this.settings[ "MaxCollectedMemory" ];
			}
			set
			{
				// The range is 100 to P inclusive. Out-of-range values throw and the stored value
				// stays unchanged. The default is 1024.
				if (value < 100 || value > P)
				{
					throw new ArgumentOutOfRangeException("MaxCollectedMemory", value, String.Format(System.Globalization.CultureInfo.CurrentCulture, "Value should be between {0} and {1}.", 100, P));
				}
				this.settings["MaxCollectedMemory"] = value;
			}
		}

		/// <summary>
		/// Gets or sets the maximum items stored in memory before writing and retrieving from disk.
		/// </summary>
		public int MaxUncollectedMemory
		{
			get
			{
				return (int)this.settings[ "MaxUncollectedMemory" ];
			}
			set
			{
				// Same bounds as MaxCollectedMemory. The default is 2048.
				if (value < 100 || value > P)
				{
					throw new ArgumentOutOfRangeException("MaxUncollectedMemory", value, String.Format(System.Globalization.CultureInfo.CurrentCulture, "Value should be between {0} and {1}.", 100, P));
				}
				this.settings["MaxUncollectedMemory"] = value;
			}
		}


		/// <summary>
		/// Gets or sets the action that should be taken when a memory leak is detected.
		/// </summary>
		public MemoryLeakAction MemoryLeakAction
		{
			get
			{
				return (MemoryLeakAction)(int)this.settings[ "MemoryLeakAction" ];
			}
			set
			{
				this.settings["MemoryLeakAction"] = (int)value;
			}
		}

		/// <summary>
		/// Gets or sets the default action taken when a profiler session ends.
		/// </summary>
		public SessionEndAction SessionEndAction
		{
			get
			{
				return (SessionEndAction)(int)this.settings[ "SessionEndAction" ];
			}
			set
			{
				this.settings["SessionEndAction"] = (int)value;
			}
		}


		/// <summary>
		/// Gets or sets the folder where snapshots are automatically saved.
		/// </summary>
		public string AutosaveFolder
		{
			get
			{
				return (string)settings[ "AutosaveFolder" ];
			}
			set
			{
				this.settings["AutosaveFolder"] = value;
			}
		}

		/// <summary>
		/// Gets or sets the filename pattern to use for autosaved snapshots (works like AutosaveFolder property).
		/// </summary>
		public string AutosaveFilePattern
		{
			get
			{
				return (string)settings[ "AutosaveFilePattern" ];
			}
			set
			{
				this.settings["AutosaveFilePattern"] = value;
			}
		}

		/// <summary>
		/// Internal accessors only; this option has no public property.
		/// </summary>
		internal bool GetEnableLowTrust2()
		{
			return (bool)this.settings["EnableLowTrust2"];
		}

		internal void SetEnableLowTrust2(bool value)
		{
			this.settings["EnableLowTrust2"] = value;
		}

		/// <summary>
		/// Gets or sets if a full snapshot should be collected as well.
		/// </summary>
		public bool CollectFullSnapshot
		{
			get
			{
				return (bool)this.settings[ "CollectFullSnapshot" ];
			}
			set
			{
				this.settings["CollectFullSnapshot"] = value;
			}
		}

		/// <summary>
		/// Gets or sets whether to display the UI or not when a session starts.
		/// </summary>
		public bool StartUI
		{
			get
			{
				return (bool)this.settings[ "StartUI" ];
			}
			set
			{
				this.settings["StartUI"] = value;
			}
		}

		/// <summary>
		/// Gets or sets whether to stop the session.
		/// </summary>
		public bool StopSession
		{
			get
			{
				return (bool)this.settings[ "StopSession" ];
			}
			set
			{
				this.settings["StopSession"] = value;
			}
		}

		/// <summary>
		/// Gets or sets whether to halt the process until the snapshot is saved (stopping the
		/// profiling temporarily).
		/// </summary>
		public bool HaltThread
		{
			get
			{
				return (bool)this.settings[ "HaltThread" ];
			}
			set
			{
				this.settings["HaltThread"] = value;
			}
		}

		/// <summary>
		/// Gets or sets whether to automatically save snapshots.
		/// </summary>
		public bool AutomaticallySaveSnapshots
		{
			get
			{
				// The key text differs from the property name and must match the registration in
				// Initialize exactly.
				return (bool)this.settings[ "AutomaticallySaveSnapShots" ];
			}
			set
			{
				this.settings["AutomaticallySaveSnapShots"] = value;
			}
		}

		/// <summary>
		/// Gets or sets whether complete instance data should be included when automatically
		/// generating snapshots.
		/// </summary>
		public bool IncludeInstanceData
		{
			get
			{
				return (bool)this.settings[ "IncludeInstanceData" ];
			}
			set
			{
				this.settings["IncludeInstanceData"] = value;
			}
		}

		/// <summary>
		/// Gets or sets the maximum amount of snapshots that will be automatically collected in a
		/// session.
		/// </summary>
		public int MaxTriggeredSnapshots
		{
			get
			{
				return (int)this.settings[ "MaxTriggeredSnapShots" ];
			}
			set
			{
				this.settings["MaxTriggeredSnapShots"] = value;
			}
		}

		/// <summary>
		/// Gets or sets whether to ask the user what to do when saving automatically saved snapshots.
		/// </summary>
		public bool SelectSaveSnapshots
		{
			get
			{
				return ( bool )this.settings[ "SelectSaveSnapShots" ];
			}
			set
			{
				this.settings["SelectSaveSnapShots"] = value;
			}
		}

		/// <summary>
		/// Gets the edition of the profiler.
		/// </summary>
		public ProfilerEdition Edition
		{
			get
			{
				// Always Professional. It has no settings key.
				return ProfilerEdition.Professional;
			}
		}

		/// <summary>
		/// Gets or sets whether snapshots should be collected automatically (periodically) or not.
		/// </summary>
		public bool AutoCollectSnapshots
		{
			get
			{
				return (bool)this.settings[ "AutoCollectSnapshots" ];
			}
			set
			{
				this.settings["AutoCollectSnapshots"] = value;
			}
		}

		/// <summary>
		/// Gets or sets the interval in seconds used when collecting snapshots automatically.
		/// </summary>
		public int AutoCollectInterval
		{
			get
			{
				// No range check, so zero or negative values are stored as given.
				return (int)this.settings[ "AutoCollectInterval" ];
			}
			set
			{
				this.settings["AutoCollectInterval"] = value;
			}
		}

		/// <summary>
		/// Gets or sets whether to also automatically stop the session after the AutoCollectStopCount snapshot has been collected.
		/// </summary>
		public bool AutoStopSession
		{
			get
			{
				return (bool)this.settings[ "AutoStopSession" ];
			}
			set
			{
				this.settings["AutoStopSession"] = value;
			}
		}

		/// <summary>
		/// Gets or sets whether instance (memory address) information should be included when storing
		/// instance data.
		/// </summary>
		public bool IncludeInstanceAddress
		{
			get
			{
				return (bool)this.settings[ "IncludeInstanceAddress" ];
			}
			set
			{
				this.settings["IncludeInstanceAddress"] = value;
			}
		}

		public int AutoCollectStopCount
		{
			get
			{
				return (int)this.settings[ "AutoCollectStopCount" ];
			}
			set
			{
				this.settings["AutoCollectStopCount"] = value;
			}
		}

		/// <summary>
		/// Gets or sets the value indicating how to track managed threads.
		/// </summary>
		public ThreadTrackingMode AppDomainThreadTracking
		{
			get
			{
				// When ProfilerEnvironment.x is 0, the stored value is ignored and None is
				// reported.
				if (ProfilerEnvironment.x != 0)
					return (ThreadTrackingMode)(int)this.settings["AppDomainThreadTracking"];
				
				return ThreadTrackingMode.None;					
			}
			set
			{
				this.settings["AppDomainThreadTracking"] = (int)value;
			}
		}

		/// <summary>
		/// Gets or sets whether multi-threading profiling should be enabled or not.
		/// </summary>
		public bool AppDomainThreadTrackingEnabled
		{
			get
			{
				return AppDomainThreadTracking != ThreadTrackingMode.None;
			}
			set
			{
				// true stores mode value 1 and false stores 0, which is also the registered
				// default.
				AppDomainThreadTracking = (ThreadTrackingMode)(value ? 1 : 0);
			}
		}

		/// <summary>
		/// Gets or sets whether the peak memory usage should be tracked.
		/// </summary>
		public bool TrackPeakMemory
		{
			get
			{
				return (bool)this.settings[ "TrackPeakMemory" ];
			}
			set
			{
				this.settings["TrackPeakMemory"] = value;
			}
		}

		/// <summary>
		/// Gets or sets the percent the tracked process must use before considered a new peak by the peak memory tracker.
		/// </summary>
		public int PeakMemoryThreshold
		{
			get
			{
				// The key text must match the registration in Initialize exactly.
				return (int)this.settings[ "PeakMemoryTreshold" ];
			}
			set
			{
				this.settings["PeakMemoryTreshold"] = value;
			}
		}

		/// <summary>
		/// Same instance for this object's lifetime, built on this object's store.
		/// </summary>
		public StackWalkOptions StackWalkOptions
		{
			get
			{
				return this.stackWalkOptions;
			}
		}

		/// <summary>
		/// Clone and Duplicate both go through the copy constructor with no reset list.
		/// </summary>
		object ICloneable.Clone()
		{
			return new ProfilerOptions(this, null);
		}

		public ProfilerOptions Duplicate()
		{
			return new ProfilerOptions(this, null);
		}

		public event PropertyChangedEventHandler PropertyChanged;

	}
}

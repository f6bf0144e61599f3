/*
 * Exposes profiler session options as typed properties over one key-value store held in aqq, which
 * is handed its entries when the object is built. Each getter reads a key and casts it to bool,
 * int, string or an enum, and each setter writes under the same key, with enums kept as int.
 * Changes in the store are relayed outward. The store's property-change notifications come out as
 * this object's PropertyChanged, and its general change notification comes out as SettingsChanged,
 * each with this object as sender. A few getters also check outside conditions, so they can return
 * something other than what was last set.
 */
namespace ProfilerClient
{
    using GaltaVan;
    using GaltaVan.Profiler;
    using GaltaVan.NetMemProfiler.Core;
    using GaltaVan.NetMemProfiler.Core.Serialization;
    using System;
    using System.ComponentModel;
    using System.Globalization;
    using System.Runtime;
    using System.Threading;

    public partial class ProfilerSettings : ICloneable, INotifyPropertyChanged
    {
        /// <summary>
        /// Custom add and remove let handlers subscribe without a lock. The current delegate is
        /// read and a combined copy is built. Interlocked.CompareExchange stores the copy only if
        /// aqs still holds what was read. If another thread changed aqs meanwhile, CompareExchange
        /// returns the newer list and the loop retries with it, so neither subscription is lost.
        /// For example, thread A reads null, then thread B stores handler H first. A's exchange
        /// fails, so A rereads H and stores H plus its own handler.
        /// </summary>
        public event EventHandler SettingsChanged
        {
            add
            {
                EventHandler c = aqs;
                EventHandler c2;
                do
                {
                    c2 = c;
                    EventHandler value2 = (EventHandler)Delegate.Combine(c2, value);
                    c = Interlocked.CompareExchange<EventHandler>(ref aqs, value2, c2);
                }
                while (c != c2);
                
            }
            // Removal uses the same retry loop. Removing a handler that was never added leaves the
            // list as it was, because Delegate.Remove then returns its first argument.
            remove
            {
                EventHandler c = aqs;
                EventHandler c2;
                do
                {
                    c2 = c;
                    EventHandler value2 = (EventHandler)Delegate.Remove(c2, value);
                    c = Interlocked.CompareExchange<EventHandler>(ref aqs, value2, c2);
                }
                while (c != c2);
                
            }
        }
        
        /// <summary>
        /// Every instance built through this constructor gets the store entries and the event
        /// relays set up by Initialize.
        /// </summary>
        public ProfilerSettings()
        {
            this.Initialize();
        }

        private void Initialize()
        {
            // A new store is created only when aqq is still null, so a store assigned before this
            // runs is kept and is the one passed the entries below.
            if (aqq == null)
            {
                aqq = new SettingsStore();
            }
            // The default autosave folder is derived from the Personal special folder when the
            // object is constructed.
            string filePattern = PathHelper.Q(Environment.SpecialFolder.Personal);
            // Each entry pairs a key with its initial value. The key strings must match the
            // literals in the accessors below exactly, including the spelling PeakMemoryTreshold.
            // The value types must agree with the casts there: bool entries are read as bool, int
            // entries as int or as an enum through int, and the two autosave entries as string.
            // MaxCollectedMemory starts at 1024 and MaxUncollectedMemory at 2048.
            aqq.g(new SettingsStore.SettingEntry[] { 
                new SettingsStore.SettingEntry("EnableDelayedObjectCleanup", true), new SettingsStore.SettingEntry("EnableRootIdentification", true), new SettingsStore.SettingEntry("CollectRealTime", true), new SettingsStore.SettingEntry("MaxCollectedMemory", 0x400), new SettingsStore.SettingEntry("MaxUncollectedMemory", 0x800), new SettingsStore.SettingEntry("EnableDisposeTracker", true), new SettingsStore.SettingEntry("DisableInlining", false), new SettingsStore.SettingEntry("EnableResourceTracker", false), new SettingsStore.SettingEntry("HookAllUnmanagedFunctions", true), new SettingsStore.SettingEntry("UseCodeInjection", 0), new SettingsStore.SettingEntry("EnableNativeProfiling", false), new SettingsStore.SettingEntry("InstanceTracking", 2), new SettingsStore.SettingEntry("TrackHeapUtilization", false), new SettingsStore.SettingEntry("SessionEndAction", 0), new SettingsStore.SettingEntry("AutosaveFolder", filePattern), new SettingsStore.SettingEntry("AutosaveFilePattern", "Autosaved session (%DATE% %TIME%)"), 
                new SettingsStore.SettingEntry("MemoryLeakAction", 0), new SettingsStore.SettingEntry("EnableLowTrust2", true), new SettingsStore.SettingEntry("CollectFullSnapshot", true), new SettingsStore.SettingEntry("StartUI", true), new SettingsStore.SettingEntry("StopSession", false), new SettingsStore.SettingEntry("HaltThread", true), new SettingsStore.SettingEntry("EnableAllocationCallStacks", true), new SettingsStore.SettingEntry("AutomaticallySaveSnapShots", true), new SettingsStore.SettingEntry("IncludeInstanceData", true), new SettingsStore.SettingEntry("MaxTriggeredSnapShots", 10), new SettingsStore.SettingEntry("SelectSaveSnapShots", true), new SettingsStore.SettingEntry("LoadSymbols", 1), new SettingsStore.SettingEntry("AutoCollectSnapshots", false), new SettingsStore.SettingEntry("AutoCollectInterval", 10), new SettingsStore.SettingEntry("AutoCollectStopCount", 1), new SettingsStore.SettingEntry("AutoStopSession", false), new SettingsStore.SettingEntry("IncludeInstanceAddress", false), new SettingsStore.SettingEntry("TrackPeakMemory", false), new SettingsStore.SettingEntry("PeakMemoryTreshold", 10), new SettingsStore.SettingEntry("AppDomainThreadTracking", 0)
             });
            // The view is created after the entries are passed and wraps this same store object.
            this.aqr = new SettingsView(this.aqq);
            // The handlers are subscribed only after the entries are passed. Any change
            // notification the store raises while taking them is therefore not relayed to
            // listeners of this object.
            this.aqq.t += new PropertyChangedEventHandler(this.OnStorePropertyChanged);
            this.aqq.a += new EventHandler(this.OnStoreChanged);
        }

        /// <summary>
        /// Passes the store's event arguments on unchanged but names this object as sender. It does
        /// nothing when no one has subscribed.
        /// </summary>
        private void OnStorePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (this.aqt != null)
            {
                this.aqt(this, e);
            }
        }

        /// <summary>
        /// Same relay for the store's general change event, surfaced as SettingsChanged.
        /// ProjectDocument subscribes here to mark itself dirty.
        /// </summary>
        private void OnStoreChanged(object sender, EventArgs e)
        {
            if (this.aqs != null)
            {
                this.aqs(this, e);
            }
        }

        /// <summary>
        /// The comparison is left to the store's P, given both stores. A null argument throws
        /// ArgumentNullException rather than returning false.
        /// </summary>
        public bool IsEqualTo(ProfilerSettings other)
        {
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }
            return this.aqq.P(other.aqq);
        }

        /// <summary>
        /// Although marked obsolete, this property still reads and writes its store key like the
        /// others.
        /// </summary>
        [Obsolete]
        public bool DelayedObjectCleanup
        {
            get
            {
                return (bool) this.aqq["EnableDelayedObjectCleanup"];
            }
            set
            {
                this.aqq["EnableDelayedObjectCleanup"] = value;
            }
        }

        public bool RootIdentification
        {
            get
            {
                return (bool) this.aqq["EnableRootIdentification"];
            }
            set
            {
                this.aqq["EnableRootIdentification"] = value;
            }
        }

        public bool DisposeTracking
        {
            get
            {
                return (bool) this.aqq["EnableDisposeTracker"];
            }
            set
            {
                this.aqq["EnableDisposeTracker"] = value;
            }
        }

        public bool ResourceTracking
        {
            get
            {
                // Returns true only when the stored flag is true, FP.Y differs from ql.z and
                // FP.ay_ is false. The setter stores its value without checking these conditions.
                // So after setting true, the getter can still return false, for example while
                // FP.ay_ is true.
                return ((FP.Y != ql.z) && !FP.ay_) && ((bool) this.aqq["EnableResourceTracker"]);
            }
            set
            {
                this.aqq["EnableResourceTracker"] = value;
            }
        }

        public bool HookUnmanagedFunctions
        {
            get
            {
                return (bool) this.aqq["HookAllUnmanagedFunctions"];
            }
            set
            {
                this.aqq["HookAllUnmanagedFunctions"] = value;
            }
        }

        public CodeInjectionMode CodeInjection
        {
            get
            {
                // The store keeps the enum as its underlying int, so the numeric values of
                // CodeInjectionMode members are what gets stored. Renumbering the enum would
                // change how a stored number is read back. The same holds for every enum-backed
                // property here.
                return (CodeInjectionMode)((int) this.aqq["UseCodeInjection"]);
            }
            set
            {
                this.aqq["UseCodeInjection"] = (int) value;
            }
        }

        public bool AllocationCallStacks
        {
            get
            {
                return (bool) this.aqq["EnableAllocationCallStacks"];
            }
            set
            {
                this.aqq["EnableAllocationCallStacks"] = value;
            }
        }

        public InstanceTrackingMode InstanceTracking
        {
            get
            {
                return (InstanceTrackingMode)((int) this.aqq["InstanceTracking"]);
            }
            set
            {
                this.aqq["InstanceTracking"] = (int) value;
            }
        }

        public bool NativeProfiling
        {
            get
            {
                return (bool) this.aqq["EnableNativeProfiling"];
            }
            set
            {
                this.aqq["EnableNativeProfiling"] = value;
            }
        }

        public bool DisableInlining
        {
            get
            {
                return (bool) this.aqq["DisableInlining"];
            }
            set
            {
                this.aqq["DisableInlining"] = value;
            }
        }

        public bool HeapUtilizationTracking
        {
            get
            {
                return (bool) this.aqq["TrackHeapUtilization"];
            }
            set
            {
                this.aqq["TrackHeapUtilization"] = value;
            }
        }

        public bool RealTimeCollection
        {
            get
            {
                return (bool) this.aqq["CollectRealTime"];
            }
            set
            {
                this.aqq["CollectRealTime"] = value;
            }
        }

        public int MaxCollectedMemory
        {
            get
            {
                return (int) this.aqq["MaxCollectedMemory"];
            }
            set
            {
                // These two memory limits are the only range-checked settings. Allowed values run
                // from m to 0x10000 (65536) inclusive. A value of 0x10001 throws
                // ArgumentOutOfRangeException and leaves the stored value unchanged. Int settings
                // such as MaxTriggeredSnapShots accept any value.
                if ((value < m) || (value > 0x10000))
                {
                    throw new ArgumentOutOfRangeException("MaxCollectedMemory", value, string.Format(CultureInfo.CurrentCulture, "Value should be between {0} and {1}.", new object[] { m, 0x10000 }));
                }
                this.aqq["MaxCollectedMemory"] = value;
            }
        }

        public int MaxUncollectedMemory
        {
            get
            {
                return (int) this.aqq["MaxUncollectedMemory"];
            }
            set
            {
                // Same bounds as MaxCollectedMemory. Each limit is checked on its own, so nothing
                // here requires one to be smaller than the other.
                if ((value < m) || (value > 0x10000))
                {
                    throw new ArgumentOutOfRangeException("MaxUncollectedMemory", value, string.Format(CultureInfo.CurrentCulture, "Value should be between {0} and {1}.", new object[] { m, 0x10000 }));
                }
                this.aqq["MaxUncollectedMemory"] = value;
            }
        }

        public MemoryLeakMode MemoryLeakAction
        {
            get
            {
                return (MemoryLeakMode)((int) this.aqq["MemoryLeakAction"]);
            }
            set
            {
                this.aqq["MemoryLeakAction"] = (int) value;
            }
        }

        public SessionEndMode SessionEndAction
        {
            get
            {
                return (SessionEndMode)((int) this.aqq["SessionEndAction"]);
            }
            set
            {
                this.aqq["SessionEndAction"] = (int) value;
            }
        }

        public string AutosaveFolder
        {
            get
            {
                return (string)this.aqq["AutosaveFolder"];
            }
            set
            {
                this.aqq["AutosaveFolder"] = value;
            }
        }

        public string AutosaveFilePattern
        {
            get
            {
                return (string) this.aqq["AutosaveFilePattern"];
            }
            set
            {
                this.aqq["AutosaveFilePattern"] = value;
            }
        }


        /// <summary>
        /// The low-trust flag is reachable only through this internal get and set pair, under the
        /// key EnableLowTrust2.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        internal bool GetLowTrustEnabled()
        {
            return (bool) this.aqq["EnableLowTrust2"];
        }

        [System.Runtime.CompilerServices.SpecialName]
        internal void SetLowTrustEnabled(bool value)
        {
            this.aqq["EnableLowTrust2"] = value;
        }


		public bool CollectFullSnapshot
		{
			get
			{
				return (bool) this.aqq["CollectFullSnapshot"];
			}
			set
			{
				this.aqq["CollectFullSnapshot"] = value;
			}
		}

        public bool StartUI
        {
            get
            {
                return (bool) this.aqq["StartUI"];
            }
            set
            {
                this.aqq["StartUI"] = value;
            }
        }

        public bool StopSession
        {
            get
            {
                return (bool) this.aqq["StopSession"];
            }
            set
            {
                this.aqq["StopSession"] = value;
            }
        }

        public bool HaltThread
        {
            get
            {
                return (bool) this.aqq["HaltThread"];
            }
            set
            {
                this.aqq["HaltThread"] = value;
            }
        }

        public bool AutomaticallySaveSnapShots
        {
            get
            {
                return (bool) this.aqq["AutomaticallySaveSnapShots"];
            }
            set
            {
                this.aqq["AutomaticallySaveSnapShots"] = value;
            }
        }

        public bool IncludeInstanceData
        {
            get
            {
                return (bool) this.aqq["IncludeInstanceData"];
            }
            set
            {
                this.aqq["IncludeInstanceData"] = value;
            }
        }

        public int MaxTriggeredSnapShots
        {
            get
            {
                return (int) this.aqq["MaxTriggeredSnapShots"];
            }
            set
            {
                this.aqq["MaxTriggeredSnapShots"] = value;
            }
        }

        public bool SelectSaveSnapShots
        {
            get
            {
                return (bool) this.aqq["SelectSaveSnapShots"];
            }
            set
            {
                this.aqq["SelectSaveSnapShots"] = value;
            }
        }

        public ProfilingSource Source
        {
            get
            {
                // Not read from the store. The getter always returns ProfilingSource.p, and there
                // is no setter.
                return ProfilingSource.p;
            }
        }

        public bool AutoCollectSnapshots
        {
            get
            {
                return (bool) this.aqq["AutoCollectSnapshots"];
            }
            set
            {
                this.aqq["AutoCollectSnapshots"] = value;
            }
        }

        public int AutoCollectInterval
        {
            get
            {
                return (int) this.aqq["AutoCollectInterval"];
            }
            set
            {
                this.aqq["AutoCollectInterval"] = value;
            }
        }

        public bool AutoStopSession
        {
            get
            {
                return (bool) this.aqq["AutoStopSession"];
            }
            set
            {
                this.aqq["AutoStopSession"] = value;
            }
        }

        public bool IncludeInstanceAddress
        {
            get
            {
                return (bool) this.aqq["IncludeInstanceAddress"];
            }
            set
            {
                this.aqq["IncludeInstanceAddress"] = value;
            }
        }

        public int AutoCollectStopCount
        {
            get
            {
                return (int) this.aqq["AutoCollectStopCount"];
            }
            set
            {
                this.aqq["AutoCollectStopCount"] = value;
            }
        }

        public ThreadTrackingMode AppDomainThreadTracking
        {
            get
            {
                // When FP.Y equals ql.z, the stored mode is ignored and ThreadTrackingMode.p is
                // reported. The setter still writes whatever it is given, and that value would be
                // reported again once the condition no longer holds.
                if (FP.Y != ql.z)
                {
                    return (ThreadTrackingMode)((int) this.aqq["AppDomainThreadTracking"]);
                }
                return ThreadTrackingMode.p;
            }
            set
            {
                this.aqq["AppDomainThreadTracking"] = (int) value;
            }
        }

        public bool AppDomainThreadTrackingEnabled
        {
            get
            {
                // Any mode other than ThreadTrackingMode.p counts as enabled. Because this reads
                // the gated getter above, it is false whenever FP.Y equals ql.z.
                return (this.AppDomainThreadTracking != ThreadTrackingMode.p);
            }
            set
            {
                // Setting true always writes ThreadTrackingMode.z, and setting false writes p. A
                // stored mode other than p or z therefore reads as true, and writing that true
                // back replaces it with z.
                this.AppDomainThreadTracking = value ? ThreadTrackingMode.z : ThreadTrackingMode.p;
            }
        }

		public bool TrackPeakMemory
		{
			get
			{
				return (bool) this.aqq["TrackPeakMemory"];
			}
			set
			{
				this.aqq["TrackPeakMemory"] = value;
			}
		}

        public int PeakMemoryThreshold
        {
            get
            {
                // The key keeps the spelling PeakMemoryTreshold used in the entry table, which
                // differs from the property name. Both places must stay identical.
                return (int) this.aqq["PeakMemoryTreshold"];
            }
            set
            {
                this.aqq["PeakMemoryTreshold"] = value;
            }
        }

        /// <summary>
        /// The view was built in Initialize over the same store object that these properties read
        /// and write.
        /// </summary>
        public SettingsView View
        {
            get
            {
                return this.aqr;
            }
        }


        /// <summary>
        /// Clone and Duplicate both call the same two-argument constructor with null as the second
        /// argument, so they give equivalent results. Duplicate returns the typed object without a
        /// cast.
        /// </summary>
        object ICloneable.Clone()
        {
            return new ProfilerSettings(this, null);
        }

        public ProfilerSettings Duplicate()
        {
            return new ProfilerSettings(this, null);
        }

        /// <summary>
        /// Same compare-and-exchange subscription loop as SettingsChanged, over the aqt field that
        /// OnStorePropertyChanged invokes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
		{
	        add
	        {
                PropertyChangedEventHandler d = this.aqt;
		        PropertyChangedEventHandler d2;
		        do
		        {
			        d2 = d;
			        PropertyChangedEventHandler value2 = (PropertyChangedEventHandler)global::System.Delegate.Combine(d2, value);
			        d = global::System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(ref this.aqt, value2, d2);
		        }
		        while (d != d2);
	        }
	        remove
	        {
		        PropertyChangedEventHandler d = this.aqt;
		        PropertyChangedEventHandler d2;
		        do
		        {
			        d2 = d;
			        PropertyChangedEventHandler value2 = (PropertyChangedEventHandler)global::System.Delegate.Remove(d2, value);
			        d = global::System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(ref this.aqt, value2, d2);
		        }
		        while (d != d2);
	        }
        }
    }
}

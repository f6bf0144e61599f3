/*
 * Holds the profiler's option values in one SettingsStore. A default is registered for every key
 * at construction, and each key is exposed through a typed property: the getter casts the stored
 * object and the setter writes it back. Enum-valued options are stored as plain ints, which
 * matches their int defaults, and are converted back on each read. Change notifications from the
 * store are raised again as PropertyChanged and SettingsChanged with this instance as sender, so
 * subscribers attach here. A few getters also check ProductInfo and can report a value other than
 * the stored one.
 */
namespace Definitions
{
    using System;
    using System.ComponentModel;
    using System.Globalization;

    public partial class ProfilerOptions : ICloneable, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing store for every option. It comes from the internal constructor or is created in
        /// Initialize, and the same instance sits under settingsAccessor.
        /// </summary>
        private SettingsStore settings;
        /// <summary>
        /// Wrapper over the same store instance, created once in Initialize and returned unchanged
        /// by the Settings property.
        /// </summary>
        private SettingsAccessor settingsAccessor;

        /// <summary>
        /// Raised each time the store raises Changed; per-property names travel through
        /// PropertyChanged instead.
        /// </summary>
        public event EventHandler SettingsChanged;

        /// <summary>
        /// Starts from a new store, which Initialize fills with the defaults.
        /// </summary>
        public ProfilerOptions()
        {
            this.Initialize();
        }

        /// <summary>
        /// Uses the given store instead of a new one. Initialize still registers the defaults on it
        /// and attaches this instance's handlers to its events.
        /// </summary>
        internal ProfilerOptions(SettingsStore settings)
        {
            this.settings = settings;
            this.Initialize();
        }

        private void Initialize()
        {
            // Only the internal constructor can leave a store in place here; the public
            // constructor always reaches this branch.
            if (this.settings == null)
            {
                this.settings = new SettingsStore();
            }
            // The autosave default is the user's Personal folder, resolved when this instance is
            // built rather than when autosave runs.
            string autosaveFolder = KnownFolders.GetPath(Environment.SpecialFolder.Personal);
            // Every key the properties below read is given a default here. A new property needs
            // its key added with a value of the type its getter casts to. Enum options use int
            // literals: InstanceTracking defaults to 2 and reads back as (Rank)2, and
            // MaxUncollectedMemory defaults to 0x800, which is 2048.
            this.settings.RegisterDefaults(new SettingsStore.Entry[] { new SettingsStore.Entry("EnableDelayedObjectCleanup", true), new SettingsStore.Entry("EnableRootIdentification", true), new SettingsStore.Entry("CollectRealTime", true), new SettingsStore.Entry("MaxCollectedMemory", DefaultMaxCollectedMemory), new SettingsStore.Entry("MaxUncollectedMemory", 0x800), new SettingsStore.Entry("EnableDisposeTracker", true), new SettingsStore.Entry("DisableInlining", true), new SettingsStore.Entry("EnableResourceTracker", false), new SettingsStore.Entry("HookAllUnmanagedFunctions", true), new SettingsStore.Entry("UseCodeInjection", 0), new SettingsStore.Entry("EnableNativeProfiling", false), new SettingsStore.Entry("InstanceTracking", 2), new SettingsStore.Entry("TrackHeapUtilization", false), new SettingsStore.Entry("SessionEndAction", 0), new SettingsStore.Entry("AutosaveFolder", autosaveFolder), new SettingsStore.Entry("AutosaveFilePattern", DefaultAutosaveFilePattern), new SettingsStore.Entry("MemoryLeakAction", 0), new SettingsStore.Entry("EnableLowTrust2", true), new SettingsStore.Entry("CollectFullSnapshot", true), new SettingsStore.Entry("StartUI", true), new SettingsStore.Entry("StopSession", false), new SettingsStore.Entry("HaltThread", true), new SettingsStore.Entry("EnableAllocationCallStacks", true), new SettingsStore.Entry("AutomaticallySaveSnapShots", true), new SettingsStore.Entry("IncludeInstanceData", true), new SettingsStore.Entry("MaxTriggeredSnapShots", 10), new SettingsStore.Entry("SelectSaveSnapShots", true), new SettingsStore.Entry("LoadSymbols", 1), new SettingsStore.Entry("AutoCollectSnapshots", false), new SettingsStore.Entry("AutoCollectInterval", 10), new SettingsStore.Entry("AutoCollectStopCount", 1), new SettingsStore.Entry("AutoStopSession", false), new SettingsStore.Entry("IncludeInstanceAddress", false), new SettingsStore.Entry("TrackPeakMemory", false), new SettingsStore.Entry("PeakMemoryTreshold", 10), new SettingsStore.Entry("AppDomainThreadTracking", 0) });
            // Created after the defaults are registered, over the same store instance that the
            // properties use.
            this.settingsAccessor = new SettingsAccessor(this.settings);
            // Both store events are forwarded through the two handlers below, which replace the
            // sender with this instance.
            this.settings.PropertyChanged += new PropertyChangedEventHandler(this.OnSettingsPropertyChanged);
            this.settings.Changed += new EventHandler(this.OnSettingsChanged);
        }

        private void OnSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (this.PropertyChanged != null)
            {
                // Passes the store's event args through unchanged. The property name is whatever
                // the store reported; only the sender becomes this instance.
                this.PropertyChanged(this, e);
            }
        }

        private void OnSettingsChanged(object sender, EventArgs e)
        {
            if (this.SettingsChanged != null)
            {
                this.SettingsChanged(this, e);
            }
        }

        /// <summary>
        /// Copies the other instance's store into this one through SettingsStore.CopyFrom and
        /// returns that call's result. A null argument throws ArgumentNullException before the
        /// store is touched.
        /// </summary>
        public bool CollectRealTime(ProfilerOptions other)
        {
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }
            return this.settings.CopyFrom(other.settings);
        }

        [Obsolete]
        public bool EnableDelayedObjectCleanup
        {
            get
            {
                return (bool) this.settings["EnableDelayedObjectCleanup"];
            }
            set
            {
                this.settings["EnableDelayedObjectCleanup"] = value;
            }
        }

        public bool EnableRootIdentification
        {
            get
            {
                return (bool) this.settings["EnableRootIdentification"];
            }
            set
            {
                this.settings["EnableRootIdentification"] = value;
            }
        }

        public bool EnableDisposeTracker
        {
            get
            {
                return (bool) this.settings["EnableDisposeTracker"];
            }
            set
            {
                this.settings["EnableDisposeTracker"] = value;
            }
        }

        public bool EnableResourceTracker
        {
            get
            {
                // True only when the edition is Toggle.Value1, the product is not limited and the
                // stored flag is set. The && operators short-circuit, so the store is read only
                // after both product checks pass. The setter stores the value in every case, so
                // reading back after setting true can still give false.
                return ((ProductInfo.Edition == Toggle.Value1) && (!ProductInfo.IsLimited && ((bool) this.settings["EnableResourceTracker"])));
            }
            set
            {
                this.settings["EnableResourceTracker"] = value;
            }
        }

        public bool HookAllUnmanagedFunctions
        {
            get
            {
                return (bool) this.settings["HookAllUnmanagedFunctions"];
            }
            set
            {
                this.settings["HookAllUnmanagedFunctions"] = value;
            }
        }

        public CodeInjectionMode UseCodeInjection
        {
            get
            {
                // The setter casts to int, so the stored object is an int just like the registered
                // default of 0, and reading converts it back to the enum.
                return (CodeInjectionMode) this.settings["UseCodeInjection"];
            }
            set
            {
                this.settings["UseCodeInjection"] = (int) value;
            }
        }

        public bool EnableAllocationCallStacks
        {
            get
            {
                return (bool) this.settings["EnableAllocationCallStacks"];
            }
            set
            {
                this.settings["EnableAllocationCallStacks"] = value;
            }
        }

        public Rank InstanceTracking
        {
            get
            {
                return (Rank) this.settings["InstanceTracking"];
            }
            set
            {
                // Stored as int like every enum option in this class, so written values have the
                // same type as the default 2.
                this.settings["InstanceTracking"] = (int) value;
            }
        }

        public bool EnableNativeProfiling
        {
            get
            {
                return (bool) this.settings["EnableNativeProfiling"];
            }
            set
            {
                this.settings["EnableNativeProfiling"] = value;
            }
        }

        public bool DisableInlining
        {
            get
            {
                return (bool) this.settings["DisableInlining"];
            }
            set
            {
                this.settings["DisableInlining"] = value;
            }
        }

        public bool TrackHeapUtilization
        {
            get
            {
                return (bool) this.settings["TrackHeapUtilization"];
            }
            set
            {
                this.settings["TrackHeapUtilization"] = value;
            }
        }

        public bool CollectInRealTime
        {
            get
            {
                return (bool) this.settings["CollectRealTime"];
            }
            set
            {
                this.settings["CollectRealTime"] = value;
            }
        }

        public int MaxCollectedMemory
        {
            get
            {
                return (int) this.settings["MaxCollectedMemory"];
            }
            set
            {
                // The range check runs before the store is written, so an out-of-range value
                // throws and the previous value stays. Both limits are inclusive: exactly
                // MinMemoryLimit or MaxMemoryLimit is accepted.
                if ((value < MinMemoryLimit) || (value > MaxMemoryLimit))
                {
                    throw new ArgumentOutOfRangeException("MaxCollectedMemory", value, string.Format(CultureInfo.CurrentCulture, "Value should be between {0} and {1}.", new object[] { MinMemoryLimit, MaxMemoryLimit }));
                }
                this.settings["MaxCollectedMemory"] = value;
            }
        }

        public int MaxUncollectedMemory
        {
            get
            {
                return (int) this.settings["MaxUncollectedMemory"];
            }
            set
            {
                // Uses the same inclusive MinMemoryLimit to MaxMemoryLimit bounds as
                // MaxCollectedMemory; the value registered in Initialize is 0x800.
                if ((value < MinMemoryLimit) || (value > MaxMemoryLimit))
                {
                    throw new ArgumentOutOfRangeException("MaxCollectedMemory", value, string.Format(CultureInfo.CurrentCulture, "Value should be between {0} and {1}.", new object[] { MinMemoryLimit, MaxMemoryLimit }));
                }
                this.settings["MaxUncollectedMemory"] = value;
            }
        }

        public Choice MemoryLeakAction
        {
            get
            {
                return (Choice) this.settings["MemoryLeakAction"];
            }
            set
            {
                // Kept as int in the store; the default registered for this key is 0.
                this.settings["MemoryLeakAction"] = (int) value;
            }
        }

        public Level SessionEndAction
        {
            get
            {
                return (Level) this.settings["SessionEndAction"];
            }
            set
            {
                this.settings["SessionEndAction"] = (int) value;
            }
        }

        public string AutosaveFolder
        {
            get
            {
                // Default is the Personal folder captured in Initialize; the setter accepts any
                // string, including null, without checks.
                return (string) this.settings["AutosaveFolder"];
            }
            set
            {
                this.settings["AutosaveFolder"] = value;
            }
        }

        public string AutosaveFilePattern
        {
            get
            {
                return (string) this.settings["AutosaveFilePattern"];
            }
            set
            {
                this.settings["AutosaveFilePattern"] = value;
            }
        }

        /// <summary>
        /// The LowTrust2 flag is reached through this internal get and set pair rather than a
        /// public property, so only code in the same assembly can read or change it.
        /// </summary>
        internal bool GetEnableLowTrust2()
        {
            return (bool) this.settings["EnableLowTrust2"];
        }

        internal void SetEnableLowTrust2(bool enable)
        {
            this.settings["EnableLowTrust2"] = enable;
        }

        public bool CollectFullSnapshot
        {
            get
            {
                return (bool) this.settings["CollectFullSnapshot"];
            }
            set
            {
                this.settings["CollectFullSnapshot"] = value;
            }
        }

        public bool StartUI
        {
            get
            {
                return (bool) this.settings["StartUI"];
            }
            set
            {
                this.settings["StartUI"] = value;
            }
        }

        public bool StopSession
        {
            get
            {
                return (bool) this.settings["StopSession"];
            }
            set
            {
                this.settings["StopSession"] = value;
            }
        }

        public bool HaltThread
        {
            get
            {
                return (bool) this.settings["HaltThread"];
            }
            set
            {
                this.settings["HaltThread"] = value;
            }
        }

        public bool AutomaticallySaveSnapShots
        {
            get
            {
                return (bool) this.settings["AutomaticallySaveSnapShots"];
            }
            set
            {
                this.settings["AutomaticallySaveSnapShots"] = value;
            }
        }

        public bool IncludeInstanceData
        {
            get
            {
                return (bool) this.settings["IncludeInstanceData"];
            }
            set
            {
                this.settings["IncludeInstanceData"] = value;
            }
        }

        public int MaxTriggeredSnapShots
        {
            get
            {
                return (int) this.settings["MaxTriggeredSnapShots"];
            }
            set
            {
                // Stored with no range check, unlike the two memory limits; the registered default
                // is 10.
                this.settings["MaxTriggeredSnapShots"] = value;
            }
        }

        public bool SelectSaveSnapShots
        {
            get
            {
                return (bool) this.settings["SelectSaveSnapShots"];
            }
            set
            {
                this.settings["SelectSaveSnapShots"] = value;
            }
        }

        public Tier SymbolLoading
        {
            get
            {
                // Returns Tier.Value0 on every call; there is no setter, and the store is not
                // consulted.
                return Tier.Value0;
            }
        }

        public bool AutoCollectSnapshots
        {
            get
            {
                return (bool) this.settings["AutoCollectSnapshots"];
            }
            set
            {
                this.settings["AutoCollectSnapshots"] = value;
            }
        }

        public int AutoCollectInterval
        {
            get
            {
                return (int) this.settings["AutoCollectInterval"];
            }
            set
            {
                // No validation here: zero or a negative interval is stored as given. The default
                // is 10.
                this.settings["AutoCollectInterval"] = value;
            }
        }

        public bool AutoStopSession
        {
            get
            {
                return (bool) this.settings["AutoStopSession"];
            }
            set
            {
                this.settings["AutoStopSession"] = value;
            }
        }

        public bool IncludeInstanceAddress
        {
            get
            {
                return (bool) this.settings["IncludeInstanceAddress"];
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
                return (int) this.settings["AutoCollectStopCount"];
            }
            set
            {
                this.settings["AutoCollectStopCount"] = value;
            }
        }

        public Band AppDomainThreadTracking
        {
            get
            {
                // Outside the Toggle.Value1 edition, the getter reports Band.Value0 while the
                // setter still stores whatever it is given.
                if (ProductInfo.Edition == Toggle.Value1)
                {
                    return (Band) this.settings["AppDomainThreadTracking"];
                }
                return Band.Value0;
            }
            set
            {
                this.settings["AppDomainThreadTracking"] = (int) value;
            }
        }

        public bool TrackPeakMemory
        {
            get
            {
                return (bool) this.settings["TrackPeakMemory"];
            }
            set
            {
                this.settings["TrackPeakMemory"] = value;
            }
        }

        public int PeakMemoryTreshold
        {
            get
            {
                // The key string must match the one registered in Initialize letter for letter,
                // including its spelling.
                return (int) this.settings["PeakMemoryTreshold"];
            }
            set
            {
                this.settings["PeakMemoryTreshold"] = value;
            }
        }

        public SettingsAccessor Settings
        {
            get
            {
                // Always returns the accessor created in Initialize; nothing replaces it
                // afterwards.
                return this.settingsAccessor;
            }
        }

        object ICloneable.Clone()
        {
            // Clone and Copy make the same two-argument constructor call with this instance and
            // null, so they give equivalent results.
            return new ProfilerOptions(this, null);
        }

        public ProfilerOptions Copy()
        {
            return new ProfilerOptions(this, null);
        }

        /// <summary>
        /// Raised for each PropertyChanged of the store, carrying the store's property name.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }
}

/*
 * Gives typed properties over a SettingsStore of profiler settings keyed by string. Init registers
 * a default for every key, creates a StackWalkOptions over the same store, and re-raises the
 * store's PropertyChanged and OptionsSaved events with this instance as sender. Each property
 * reads or writes the store by key and casts; enum-typed settings are stored as int. Clone and
 * Duplicate both build a new instance whose store takes over this one's settings through
 * SameSettingsAs.
 */
using System;
using System.ComponentModel;

#pragma warning disable 0612,0618 // disable obsolete warning
namespace App.Remoting.Tcp
{
    public class ProfilerOptions : ICloneable, INotifyPropertyChanged
    {
        /// <summary>
        /// The same store instance is handed to stackTraceOptions, so both wrappers read and write
        /// the one set of values.
        /// </summary>
        private SettingsStore options;
        private StackWalkOptions stackTraceOptions;

        public event EventHandler OptionsSaved;

        public ProfilerOptions()
        {
            this.Init();
        }
        
        /// <summary>
        /// Init runs before SameSettingsAs so that every key is registered in the new store before
        /// other's values are taken over. A null or empty argument array is accepted, while a
        /// non-empty one ends in NotSupportedException.
        /// </summary>
        internal ProfilerOptions(ProfilerOptions other, string[] arguments)
        {
            Init();

            SameSettingsAs(other);

            if (arguments != null && arguments.Length > 0)
            {
				new CommandLineArguments(arguments);
				throw new NotSupportedException("Command line arguments are not supported.");
            }
        }

        private void Init()
        {
            if (this.options == null)
                this.options = new SettingsStore();

            // The autosave default is taken from the Personal folder each time an instance is
            // built.
            string autoSavePath = PersonalFolderHelper.GetFolderPath(Environment.SpecialFolder.Personal);

            SettingsStore store = this.options;
            // The properties unbox stored values with casts matching these defaults' types (bool,
            // int, string). A default registered with a different type, such as a long instead of
            // 1024, would make its getter throw InvalidCastException. Enum settings like
            // UseCodeInjection and InstanceTracking hold their int values here.
            store.Register(new SettingEntry[]
            {
                new SettingEntry("EnableDelayedObjectCleanup", true),
                new SettingEntry("EnableRootIdentification", true),
                new SettingEntry("CollectRealTime", true),
                new SettingEntry("MaxCollectedMemory", 1024),
                new SettingEntry("MaxUncollectedMemory", 2048),
                new SettingEntry("EnableDisposeTracker", true),
                new SettingEntry("DisableInlining", false),
                new SettingEntry("EnableResourceTracker", false),
                new SettingEntry("HookAllUnmanagedFunctions", true),
                new SettingEntry("UseCodeInjection", 0),
                new SettingEntry("EnableNativeProfiling", false),
                new SettingEntry("InstanceTracking", 2),
                new SettingEntry("TrackHeapUtilization", false),
                new SettingEntry("SessionEndAction", 0),
                new SettingEntry("AutosaveFolder", autoSavePath),
                new SettingEntry("AutosaveFilePattern", "Autosaved session (%DATE% %TIME%)"),
                new SettingEntry("MemoryLeakAction", 0),
                new SettingEntry("EnableLowTrust2", true),
                new SettingEntry("CollectFullSnapshot", true),
                new SettingEntry("StartUI", true),
                new SettingEntry("StopSession", false),
                new SettingEntry("HaltThread", true),
                new SettingEntry("EnableAllocationCallStacks", true),
                new SettingEntry("AutomaticallySaveSnapShots", true),
                new SettingEntry("IncludeInstanceData", true),
                new SettingEntry("MaxTriggeredSnapShots", 10),
                new SettingEntry("SelectSaveSnapShots", true),
                new SettingEntry("LoadSymbols", 1),
                new SettingEntry("AutoCollectSnapshots", false),
                new SettingEntry("AutoCollectInterval", 10),
                new SettingEntry("AutoCollectStopCount", 1),
                new SettingEntry("AutoStopSession", false),
                new SettingEntry("IncludeInstanceAddress", false),
                new SettingEntry("TrackPeakMemory", false),
                new SettingEntry("PeakMemoryTreshold", 10),
                new SettingEntry("AppDomainThreadTracking", 0)
            });

            // StackWalkOptions registers its own keys into this store, so stack-walk settings live
            // beside these ones.
            this.stackTraceOptions = new StackWalkOptions(this.options);

            this.options.PropertyChanged += options_PropertyChanged;
            options.OptionsSaved += options_OptionsSaved;
        }
        
        /// <summary>
        /// Re-raises store changes with this object as sender, so listeners see ProfilerOptions
        /// rather than the store; it does nothing when there are no subscribers.
        /// </summary>
        void options_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }

        void options_OptionsSaved(object sender, EventArgs e)
        {
            if (OptionsSaved != null)
                OptionsSaved(this, e);
        }

        /// <summary>
        /// Hands other's store to this store's Copy and returns Copy's result. A null other throws
        /// ArgumentNullException before the store is touched.
        /// </summary>
        public bool SameSettingsAs(ProfilerOptions other)
        {
            if (other == null)
                throw new ArgumentNullException("other");

            return this.options.Copy(other.options);
        }

        [Obsolete]
        public bool EnableDelayedObjectCleanup
        {
            get { return (bool)this.options["EnableDelayedObjectCleanup"]; }
            set { this.options["EnableDelayedObjectCleanup"] = value; }
        }

        public bool RootIdentification
        {
            get { return (bool)this.options["EnableRootIdentification"]; }
            set { this.options["EnableRootIdentification"] = value; }
        }

        public bool DisposeTracking
        {
            get { return (bool)this.options["EnableDisposeTracker"]; }
            set { this.options["EnableDisposeTracker"] = value; }
        }

        /// <summary>
        /// Write-only: the value can be set but no getter exposes it.
        /// </summary>
        public bool ResourceTracking
        {
            set { this.options["EnableResourceTracker"] = value; }
        }

        public bool HookUnmanagedFunctions
        {
            get { return (bool)this.options["HookAllUnmanagedFunctions"]; }
            set { this.options["HookAllUnmanagedFunctions"] = value; }
        }

        public CodeInjectionMode CodeInjectionMode 
        {
            // The stored object is a boxed int, so it must be unboxed to int before converting to
            // the enum; for example, a stored 0 reads back as CodeInjectionMode value 0.
            get { return (CodeInjectionMode)(int)this.options["UseCodeInjection"]; }
            set { this.options["UseCodeInjection"] = (int)value; }
        }


        public bool AllocationCallStacks
        {
            get { return (bool)this.options["EnableAllocationCallStacks"]; }
            set { this.options["EnableAllocationCallStacks"] = value; }
        }

        public InstanceTrackingMode InstanceTracking
        {
            get { return (InstanceTrackingMode)(int)this.options["InstanceTracking"]; }
            set { this.options["InstanceTracking"] = (int)value; }
        }

        public bool NativeProfiling
        {
            get { return (bool)this.options["EnableNativeProfiling"]; }
            set { this.options["EnableNativeProfiling"] = value; }
        }

        public bool DisableInlining
        {
            get { return (bool)this.options["DisableInlining"]; }
            set { this.options["DisableInlining"] = value; }
        }

        public bool HeapUtilizationTracking
        {
            get { return (bool)this.options["TrackHeapUtilization"]; }
            set { this.options["TrackHeapUtilization"] = value; }
        }

        public bool RealTimeCollection
        {
            get { return (bool)this.options["CollectRealTime"]; }
            set { this.options["CollectRealTime"] = value;}
        }

        public int MaxCollectedMemory
        {
            get { return (int)this.options["MaxCollectedMemory"]; }
            set
            {
                // The accepted range is 100 to 65536 inclusive: 99 throws, while 100 and 65536 are
                // stored. On a throw the stored value is left unchanged.
                if (value < 100 || value  > 65536)
                    throw new ArgumentOutOfRangeException("MaxCollectedMemory", value, 
                        string.Format(System.Globalization.CultureInfo.CurrentCulture, 
                        "Value should be between {0} and {1}.", 100, 65536));

                this.options["MaxCollectedMemory"] = value;
            }
        }

        public int MaxUncollectedMemory
        {
            get { return (int)this.options["MaxUncollectedMemory"]; }
            set
            {
                // Same inclusive 100 to 65536 check as MaxCollectedMemory; the two limits are
                // validated independently of each other.
                if (value < 100 || value > 65536)
                    throw new ArgumentOutOfRangeException("MaxUncollectedMemory", value,
                        string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        "Value should be between {0} and {1}.", 100, 65536));
                this.options["MaxUncollectedMemory"] = value;
            }
        }

        public MemoryLeakActionKind MemoryLeakAction
        {
            get { return (MemoryLeakActionKind)(int)this.options["MemoryLeakAction"]; }
            set { this.options["MemoryLeakAction"] = (int)value; }
        }

        public SessionEndActionKind SessionEndAction
        {
            get { return (SessionEndActionKind)(int)this.options["SessionEndAction"]; }
            set { this.options["SessionEndAction"] = (int)value; }
        }

        public string AutosaveFolder
        {
            get { return (string)this.options["AutosaveFolder"]; }
            set { this.options["AutosaveFolder"] = value; }
        }

        public string AutosaveFilePattern
        {
            get { return (string)this.options["AutosaveFilePattern"]; }
            set { this.options["AutosaveFilePattern"] = value; }
        }

        /// <summary>
        /// The low-trust flag is reached only through these internal methods, under the key
        /// "EnableLowTrust2".
        /// </summary>
        internal bool GetLowTrustEnabled()
        {
            return (bool)options["EnableLowTrust2"];
        }

        internal void SetLowTrustEnabled(bool value)
        {
            options["EnableLowTrust2"] = value;
        }

        public bool CollectFullSnapshot
        {
            get { return (bool)options["CollectFullSnapshot"]; }
            set { options["CollectFullSnapshot"] = value; }
        }


        public bool StartUserInterface
        {
            get { return (bool)options["StartUI"]; }
            set { options["StartUI"] = value; }
        }

        public bool StopSession
        {
            get { return (bool)this.options["StopSession"]; }
            set { this.options["StopSession"] = value; }
        }

        public bool HaltThread
        {
            get { return (bool)this.options["HaltThread"]; }
            set { this.options["HaltThread"] = value; }
        }

        public bool AutomaticallySaveSnapshots
        {
            get { return (bool)this.options["AutomaticallySaveSnapShots"]; }
            set { this.options["AutomaticallySaveSnapShots"] = value; }
        }

        public bool IncludeInstanceData
        {
            get { return (bool)this.options["IncludeInstanceData"]; }
            set { this.options["IncludeInstanceData"] = value; }
        }

        public int MaxTriggeredSnapshots
        {
            get { return (int)this.options["MaxTriggeredSnapShots"]; }
            // Unlike the memory limits, this setter stores any int without a range check.
            set { this.options["MaxTriggeredSnapShots"] = value; }
        }

        public bool SelectSaveSnapshots
        {
            get { return (bool)this.options["SelectSaveSnapShots"]; }
            set { this.options["SelectSaveSnapShots"] = value; }
        }


        public ProfilerPreset LoadSymbols
        {
            // Always returns OnDemand; the stored "LoadSymbols" value is neither read nor written
            // through this property.
            get { return ProfilerPreset.OnDemand; }
        }

        public bool AutoCollectSnapshots
        {
            get { return (bool)this.options["AutoCollectSnapshots"]; }
            set { this.options["AutoCollectSnapshots"] = value; }
        }

        public int AutoCollectInterval
        {
            get { return (int)this.options["AutoCollectInterval"]; }
            set { this.options["AutoCollectInterval"] = value; }
        }

        public bool AutoStopSession
        {
            get { return (bool)this.options["AutoStopSession"]; }
            set { this.options["AutoStopSession"] = value; }
        }

        public bool IncludeInstanceAddress
        {
            get { return (bool)this.options["IncludeInstanceAddress"]; }
            set { this.options["IncludeInstanceAddress"] = value; }
        }

        public int AutoCollectStopCount
        {
            get { return (int)this.options["AutoCollectStopCount"]; }
            set { this.options["AutoCollectStopCount"] = value; }
        }

        public AppDomainThreadTrackingMode AppDomainThreadTracking
        {
			// Write-only; the enum is stored as its int value.
			set { options["AppDomainThreadTracking"] = (int)value; }
		}

        public bool TrackPeakMemory
        {
            get { return (bool)this.options["TrackPeakMemory"]; }
            set { this.options["TrackPeakMemory"] = value; }
        }

        public int PeakMemoryTreshold
        {
            get { return (int)this.options["PeakMemoryTreshold"]; }
            set { this.options["PeakMemoryTreshold"] = value; }
        }

        public StackWalkOptions StackWalk
        {
            // Returns the same instance every time, backed by this object's store.
            get { return this.stackTraceOptions; }
        }

        #region ICloneable Members

        /// <summary>
        /// A clone gets its own store and its own event wiring; handlers subscribed to the original
        /// are not carried over.
        /// </summary>
        object ICloneable.Clone()
        {
            return new ProfilerOptions(this, null);
        }

        public ProfilerOptions Duplicate()
        {
            return new ProfilerOptions(this, null);
        }

        #endregion

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Raised only by forwarding from the store's own PropertyChanged.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }
}
#pragma warning restore 0612,0618 // restore obsolete warning

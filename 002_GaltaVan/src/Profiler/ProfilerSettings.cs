using System;
using System.Collections.Generic;
using System.Globalization;
using System.ComponentModel;

namespace Profiler {
    public partial class ProfilerSettings : ICloneable, INotifyPropertyChanged {
        /// <summary>
        /// Handlers added here go into the same field that relays the store's SettingsChanged, so
        /// subscribers hear every change in the underlying store.
        /// </summary>
        public event EventHandler SettingsChanged {
            add {
                // Use thread-safe atomic read and update using lock-free code.
                System.EventHandler event2;
                // Classic lock-free event accessor: build the combined delegate from a snapshot,
                // publish it only if the field still holds that snapshot, otherwise retry with the
                // value another thread wrote.
                System.EventHandler event1 = this.propertyChanged;
                do {
                    event2 = event1;
                    System.EventHandler handler3 = (System.EventHandler)System.Delegate.Combine(event2, value);
                    event1 = System.Threading.Interlocked.CompareExchange<System.EventHandler>(ref this.propertyChanged, handler3, event2);
                } while (event1 != event2);
            }
            // Mirrors the add accessor; removing a handler that was never added leaves the list
            // unchanged and the loop ends after one pass.
            remove {
                // Use thread-safe atomic read and update using lock-free code.
                System.EventHandler event2;
                System.EventHandler event1 = this.propertyChanged;
                do {
                    event2 = event1;
                    System.EventHandler handler3 = (System.EventHandler)System.Delegate.Remove(event2, value);
                    event1 = System.Threading.Interlocked.CompareExchange<System.EventHandler>(ref this.propertyChanged, handler3, event2);
                } while (event1 != event2);
            }
        }
        
        /// <summary>
        /// Creates a new ProfilerSettings instance containing the default settings.
        /// </summary>
        public ProfilerSettings() {
            Initialize();
        }
        
        /// <summary>
        /// Copy constructor used by Clone and Duplicate; it starts from defaults and then
        /// overwrites them with the other instance's values.
        /// </summary>
        internal ProfilerSettings(ProfilerSettings other, string[] configFiles) {
            Initialize();

            this.AppDomainThreadTracking(other);

            // Passing any config files ends in NotImplementedException, so only a null or empty
            // array yields an instance.
            if (configFiles != null && configFiles.Length > 0) {
                new ProfilerTargetList(configFiles);
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Runs for every constructor; defaults must be registered before the controller is built
        /// and before the store's events are relayed.
        /// </summary>
        private void Initialize() {
            // Keeps an existing store, so defaults are applied to it rather than to a fresh one.
            if (profilerSettings == null) {
                profilerSettings = new SettingsStore();
            }

            // The default autosave folder is resolved when the instance is created, so it follows
            // the current user's documents folder.
            string autoSaveFolderDefault =
                PathUtilities.GetFolderPath(System.Environment.SpecialFolder.Personal);

            // Each key here must match the string used by its property below; a key missing from
            // this list has no default, and the property's cast fails on read.
            profilerSettings.SetDefaultValues(new SettingsStore.SettingEntry[] {
                new SettingsStore.SettingEntry("EnableDelayedObjectCleanup", true),
                new SettingsStore.SettingEntry("EnableRootIdentification", true),
                new SettingsStore.SettingEntry("CollectRealTime", true),
                new SettingsStore.SettingEntry("MaxCollectedMemory", 1024),
                new SettingsStore.SettingEntry("MaxUncollectedMemory", 2048),
                new SettingsStore.SettingEntry("EnableDisposeTracker", true),
                new SettingsStore.SettingEntry("DisableInlining", false),
                new SettingsStore.SettingEntry("EnableResourceTracker", false),
                new SettingsStore.SettingEntry("HookAllUnmanagedFunctions", true),
                new SettingsStore.SettingEntry("UseCodeInjection", (int)CodeInjectionMode.Default),
                new SettingsStore.SettingEntry("EnableNativeProfiling", false),
                new SettingsStore.SettingEntry("InstanceTracking", (int)InstanceTrackingMode.All),
                new SettingsStore.SettingEntry("TrackHeapUtilization", false),
                new SettingsStore.SettingEntry("SessionEndAction", (int)SessionEndBehavior.InjectionOnly),
                new SettingsStore.SettingEntry("AutosaveFolder", autoSaveFolderDefault),
                new SettingsStore.SettingEntry("AutosaveFilePattern", "Autosaved session (%DATE% %TIME%)"),
                new SettingsStore.SettingEntry("MemoryLeakAction", (int)LeakResponse.Default),
                new SettingsStore.SettingEntry("EnableLowTrust2", true),
                new SettingsStore.SettingEntry("CollectFullSnapshot", true),
                new SettingsStore.SettingEntry("StartUI", true),
                new SettingsStore.SettingEntry("StopSession", false),
                new SettingsStore.SettingEntry("HaltThread", true),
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
                new SettingsStore.SettingEntry("IncludeInstanceAddress", false),
                new SettingsStore.SettingEntry("TrackPeakMemory", false),
                new SettingsStore.SettingEntry("PeakMemoryTreshold", 10),
                new SettingsStore.SettingEntry("AppDomainThreadTracking", (int)ThreadTrackingMode.None)
            });

            // The controller wraps the same store, so changes made through it are visible through
            // this instance and raise its events.
            settings = new ProfilerController(profilerSettings);

            // Store events are re-raised with this instance as sender, so listeners never see the
            // store itself.
            profilerSettings.PropertyChanged += ProfilerSettingsPropertyChanged;
            profilerSettings.SettingsChanged += ProfilerSettingsSettingsChanged;
        }

        /// <summary>
        /// Relays to the handlers registered through PropertyChanged; does nothing when none are
        /// registered.
        /// </summary>
        private void ProfilerSettingsPropertyChanged(object sender, PropertyChangedEventArgs e) {
            if (this.profilerSettingsPropertyChanged!=null)
                this.profilerSettingsPropertyChanged(this,e);
        }

        /// <summary>
        /// Relays to the handlers registered through SettingsChanged, keeping the event arguments
        /// from the store.
        /// </summary>
        private void ProfilerSettingsSettingsChanged(object sender, EventArgs e) {
            if(this.propertyChanged!=null)
                this.propertyChanged(this,e);
        }

        /// <summary>
        ///Copies all settings from the <paramref name="other"/> instance into the current instance 
        ///</summary>
        /// <param name="other">The instance to copy settings values from.</param> 
        /// <returns>True if any of the settins in this instance changed in value as a result of this assignment.</returns>
        public bool AppDomainThreadTracking(ProfilerSettings other) {
            // The copy goes through the store, so change notification is left to it and the result
            // says whether any value differed.
            if (other == null)
                throw new ArgumentNullException("other");
            return profilerSettings.CopyFrom(other.profilerSettings);
        }

        /// <summary>
        /// True if delayed object cleanup should be used.
        /// </summary>
        [Obsolete]
        public bool DelayedObjectCleanup {
            get {
                // Throws InvalidCastException if the store holds something other than a bool for
                // this key.
                return (bool)profilerSettings["EnableDelayedObjectCleanup"];
            }
            set {
                profilerSettings["EnableDelayedObjectCleanup"] = value;
            }
        }
        
        /// <summary>
        /// True if root indentification should be enabled.
        /// </summary>
        public bool RootIdentification {
            get {
                return (bool)profilerSettings["EnableRootIdentification"];
            }
            set {
                profilerSettings["EnableRootIdentification"] = value;
            }
        }

        /// <summary>
        /// True if dispose tracking should be enabled.
        /// </summary>
        public bool DisposeTracker {
            get {
                return (bool)profilerSettings["EnableDisposeTracker"];
            }
            set {
                profilerSettings["EnableDisposeTracker"] = value;
            }
        }

        /// <summary>
        /// True if resource tracker should be enabled.
        /// </summary>
        public bool ResourceTracker {
            // Write-only; the value can be read back only through the store or the controller.
            set {
                profilerSettings["EnableResourceTracker"] = value;
            }
        }
        
        public bool HookAllUnmanagedFunctions {
            get {
                return (bool)profilerSettings["HookAllUnmanagedFunctions"];
            }
            set {
                profilerSettings["HookAllUnmanagedFunctions"] = value;
            }
        }

        /// <summary>
        /// Gets or sets the code injection type used by the profiler.
        /// </summary>
        public CodeInjectionMode CodeInjection {
            get {
                // Values outside the enum's defined members are kept as they are, since the cast
                // does not validate.
                return (CodeInjectionMode)(int)profilerSettings["UseCodeInjection"];
            }
            set {
                profilerSettings["UseCodeInjection"] = (int)value;
            }
        }

        /// <summary>
        /// True if call stacks should be recorded for each memory allocation.
        /// </summary>
        public bool AllocationCallStacks {
            get {
                return (bool)profilerSettings["EnableAllocationCallStacks"];
            }
            set {
                profilerSettings["EnableAllocationCallStacks"] = value;
            }
        }

        /// <summary>
        /// Specifies how instances are tracked.
        /// </summary>
        public InstanceTrackingMode InstanceTracking {
            get {
                return (InstanceTrackingMode)(int)profilerSettings["InstanceTracking"];
            }
            set {
                profilerSettings["InstanceTracking"] = (int)value;
            }
        }

        /// <summary>
        /// True if native profiling API should be used.
        /// </summary>
        public bool NativeProfiling {
            get {
                return (bool)profilerSettings["EnableNativeProfiling"];
            }
            set {
                profilerSettings["EnableNativeProfiling"] = value;
            }
        }

        /// <summary>
        /// True if inlining of methods should be disabled.
        /// </summary>
        public bool DisableInlining {
            get {
                return (bool)profilerSettings["DisableInlining"];
            }
            set {
                profilerSettings["DisableInlining"] = value;
            }
        }

        /// <summary>
        /// True if heap utilization should be tracked and recorded.
        /// </summary>
        public bool TrackHeapUtilization {
            get {
                return (bool)profilerSettings["TrackHeapUtilization"];
            }
            set {
                profilerSettings["TrackHeapUtilization"] = value;
            }
        }

        public bool CollectRealTime {
            get {
                return (bool)profilerSettings["CollectRealTime"];
            }
            set {
                profilerSettings["CollectRealTime"] = value;
            }
        }

        public int MaxCollectedMemory {
            get {
                return (int)profilerSettings["MaxCollectedMemory"];
            }
            set {
                // Both limits accept 100 to 65536 inclusive; out-of-range values throw and leave
                // the stored value unchanged.
                if (value < 100 || value > 65536)
                    throw new ArgumentOutOfRangeException("MaxCollectedMemory", value, String.Format(CultureInfo.CurrentCulture, "Value should be between {0} and {1}.", 100, 65536));
                profilerSettings["MaxCollectedMemory"] = value;
            }
        }

        public int MaxUncollectedMemory {
            get {
                return (int)profilerSettings["MaxUncollectedMemory"];
            }
            set {
                // Checked independently of MaxCollectedMemory, so this limit may be set lower than
                // the collected limit.
                if (value < 100 || value > 65536)
                    throw new ArgumentOutOfRangeException("MaxUncollectedMemory", value, String.Format(CultureInfo.CurrentCulture, "Value should be between {0} and {1}.", 100, 65536));
                profilerSettings["MaxUncollectedMemory"] = value;
            }
        }

        /// <summary>
        /// Determines the action taken when a potential memory leak has been uncovered by the profiler.
        /// </summary>
        public LeakResponse MemoryLeakAction {
            get {
                return (LeakResponse)(int)profilerSettings["MemoryLeakAction"];
            }
            set {
                profilerSettings["MemoryLeakAction"] = (int)value;
            }
        }
        
        /// <summary>
        /// Can be used to specify action performed when profiler session ends.
        /// </summary>
        public SessionEndBehavior SessionEndAction {
            get {
                return (SessionEndBehavior)(int)profilerSettings["SessionEndAction"];
            }
            set {
                profilerSettings["SessionEndAction"] = (int)value;
            }
        }

        /// <summary>
        /// The folder where autosaved profiler sessions are stored.
        /// </summary>
        public string AutosaveFolder {
            get {
                return (string)profilerSettings["AutosaveFolder"];
            }
            set {
                profilerSettings["AutosaveFolder"] = value;
            }
        }

        /// <summary>
        /// The filename pattern used for saving autosaved sessions.
        /// The pattern can contain the following placeholders: %DATE% %TIME%
        /// </summary>
        public string AutosaveFilePattern {
            get {
                return (string)profilerSettings["AutosaveFilePattern"];
            }
            set {
                profilerSettings["AutosaveFilePattern"] = value;
            }
        }

        /// <summary>
        /// Reads the setting stored as EnableLowTrust2; the key name differs from the accessor
        /// names.
        /// </summary>
        internal bool GetLowTrustEnabled() {
            return (bool)profilerSettings["EnableLowTrust2"];
        }

        internal void SetLowTrustEnabled(bool value) {
            profilerSettings["EnableLowTrust2"] = value;
        }

        #region Settings for Reporting interface

        /// <summary>
        /// If this value is true, full snapshots will be collected when possible.
        /// </summary>
        public bool CollectFullSnapshot {
            get {
                return (bool)profilerSettings["CollectFullSnapshot"];
            }
            set {
                profilerSettings["CollectFullSnapshot"] = value;
            }
        }

        /// <summary>
        /// Determines if the profiler UI should be started.
        /// </summary>
        public bool StartUI {
            get {
                return (bool)profilerSettings["StartUI"];
            }
            set {
                profilerSettings["StartUI"] = value;
            }
        }

        /// <summary>
        /// Determines if the profiled session should be stopped.
        /// </summary>
        public bool StopSession {
            get {
                return (bool)profilerSettings["StopSession"];
            }
            set {
                profilerSettings["StopSession"] = value;
            }
        }

        /// <summary>
        /// Determines if the profiled thread should be halted.
        /// </summary>
        public bool HaltThread {
            get {
                return (bool)profilerSettings["HaltThread"];
            }
            set {
                profilerSettings["HaltThread"] = value;
            }
        }

        /// <summary>
        /// If true memory profiling snapshots will be automatically saved. The snapshot folder and filename patterns are determined by the 
        /// AutosaveFolder and AutosaveFilePattern settings.
        /// </summary>
        public bool AutomaticallySaveSnapShots {
            get {
                return (bool)profilerSettings["AutomaticallySaveSnapShots"];
            }
            set {
                profilerSettings["AutomaticallySaveSnapShots"] = value;
            }
        }

        /// <summary>
        /// If this setting is true, the snapshots will include instance data.
        /// </summary>
        public bool IncludeInstanceData {
            get {
                return (bool)profilerSettings["IncludeInstanceData"];
            }
            set {
                profilerSettings["IncludeInstanceData"] = value;
            }
        }

        /// <summary>
        /// The maximum number of triggered snapshots.
        /// </summary>
        public int MaxTriggeredSnapshots {
            // The property is spelled Snapshots but the key is MaxTriggeredSnapShots; the key must
            // match the default's spelling exactly.
            get {
                return (int)profilerSettings["MaxTriggeredSnapShots"];
            }
            set {
                // Unlike the memory limits, no range check is applied, so zero or negative values
                // are stored as given.
                profilerSettings["MaxTriggeredSnapShots"] = value;
            }
        }

        /// <summary>
        /// Determines if the snapshots to save should be selected.
        /// </summary>
        public bool SelectSaveSnapshots {
            get {
                return (bool)profilerSettings["SelectSaveSnapShots"];
            }
            set {
                profilerSettings["SelectSaveSnapShots"] = value;
            }
        }
        #endregion

        /// <summary>
        /// Gets the provider of default values.
        /// </summary>
        public DefaultsProvider Defaults {
            get {
                return DefaultsProvider.Instance;
            }
        }

        #region Automatic Collection
        /// <summary>
        /// If this settings is true, snapshots will be collected periodically.
        /// </summary>
        public bool AutoCollectSnapshots {
            get {
                return (bool)profilerSettings["AutoCollectSnapshots"];
            }
            set {
                profilerSettings["AutoCollectSnapshots"] = value;
            }
        }

        /// <summary>
        /// Determines how frequent to take snapshots, if AutoCollectSnapshots is true.
        /// </summary>
        public int AutoCollectInterval {
            get {
                return (int)profilerSettings["AutoCollectInterval"];
            }
            set {
                // No lower bound is enforced, so zero or a negative interval reaches whoever reads
                // this setting.
                profilerSettings["AutoCollectInterval"] = value;
            }
        }

        /// <summary>
        /// Determines if the session should be stopped automatically.
        /// </summary>
        public bool AutoStopSession {
            get {
                return (bool)profilerSettings["AutoStopSession"];
            }
            set {
                profilerSettings["AutoStopSession"] = value;
            }
        }

        /// <summary>
        /// Determines if instance addresses should be included.
        /// </summary>
        public bool IncludeInstanceAddress {
            get {
                return (bool)profilerSettings["IncludeInstanceAddress"];
            }
            set {
                profilerSettings["IncludeInstanceAddress"] = value;
            }
        }

        /// <summary>
        /// The number of automatic collections after which collection stops.
        /// </summary>
        public int AutoCollectStopCount {
            get {
                return (int)profilerSettings["AutoCollectStopCount"];
            }
            set {
                profilerSettings["AutoCollectStopCount"] = value;
            }
        }

        /// <summary>
        /// This value controls how AppDomains and Threads should be tracked by the profiler.
        /// </summary>
        public ThreadTrackingMode ThreadTracking {
            // Write-only; it stores under the AppDomainThreadTracking key, which shares its name
            // with the copy method.
            set {
                profilerSettings["AppDomainThreadTracking"] = (int)value;
            }
        }
        #endregion
        #region Peak memory usage
        /// <summary>
        /// Determines if contribution to peak memory usage should be tracked or not.
        /// </summary>
        public bool TrackPeakMemory {
            get {
                return (bool)profilerSettings["TrackPeakMemory"];
            }
            set {
                profilerSettings["TrackPeakMemory"] = value;
            }
        }

        /// <summary>
        /// The threshold used when tracking peak memory.
        /// </summary>
        public int PeakMemoryThreshold {
            get {
                // The key is spelled PeakMemoryTreshold to match its default; correcting the
                // spelling here alone would break reads.
                return (int)profilerSettings["PeakMemoryTreshold"];
            }
            set {
                profilerSettings["PeakMemoryTreshold"] = value;
            }
        }
        #endregion

        /// <summary>
        /// Gets the controller for the settings.
        /// </summary>
        public ProfilerController Controller {
            get { return settings; }
        }

        /// <summary>
        /// Clone and Duplicate share the copy constructor with no config files, so neither can
        /// reach the not-implemented path.
        /// </summary>
        object ICloneable.Clone() {
            return new ProfilerSettings(this, null);
        }
        
        /// <summary>
        /// Creates a copy of this config instance.
        /// </summary>
        /// <returns>The copied instance.</returns>
        public ProfilerSettings Duplicate() {
            return new ProfilerSettings(this, null);
        }

        /// <summary>
        /// Same lock-free accessor pattern as SettingsChanged, but backed by the field that relays
        /// the store's PropertyChanged.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged {
            add {
                // Use thread-safe atomic read and update using lock-free code.
                PropertyChangedEventHandler event2;
                PropertyChangedEventHandler event1 = this.profilerSettingsPropertyChanged;
                do {
                    event2 = event1;
                    PropertyChangedEventHandler handler3 = (PropertyChangedEventHandler)System.Delegate.Combine(event2, value);
                    event1 = System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(ref this.profilerSettingsPropertyChanged, handler3, event2);
                } while (event1 != event2);
            }
            remove {
                // Use thread-safe atomic read and update using lock-free code.
                PropertyChangedEventHandler event2;
                PropertyChangedEventHandler event1 = this.profilerSettingsPropertyChanged;
                do {
                    event2 = event1;
                    PropertyChangedEventHandler handler3 = (PropertyChangedEventHandler)System.Delegate.Remove(event2, value);
                    event1 = System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(ref this.profilerSettingsPropertyChanged, handler3, event2);
                } while (event1 != event2);
            }
        }
    }
}

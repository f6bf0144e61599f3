/*
 * Holds profiler session options as entries in one SettingsStore: each public property reads or
 * writes a single entry by its string key and casts the boxed value to bool, int, enum or string.
 * The parameterless constructor hands the store an initial value for every key the properties use,
 * builds a SettingsView over the same store for Trace, and attaches handlers to the store's l and
 * S events so they are re-raised from this object as PropertyChanged and Changed. Enum options are
 * kept as ints, the two memory limits are range-checked on set, and two getters also depend on WE.
 */
using System;
using System.ComponentModel;

namespace ProfilerProjects {

    public partial class ProfilerSettings : ICloneable, INotifyPropertyChanged
    {
        /// <summary>
        /// Inclusive upper bound shared by MaxCollectedMemory and MaxUncollectedMemory; for example
        /// 65536 is accepted and 65537 throws.
        /// </summary>
        private const int MaxMemoryLimit = 65536;

        /// <summary>
        /// Sole holder of option values; the properties keep no state of their own, and
        /// IsEquivalentTo compares only this store.
        /// </summary>
        private SettingsStore sessionProperties;
        /// <summary>
        /// Built over sessionProperties and exposed unchanged through Trace.
        /// </summary>
        private SettingsView traceSettings;

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler Changed;

        public ProfilerSettings()
        {
            initalizeSettings();
        }

        private void initalizeSettings()
        {
            // An existing store is kept and only given the initial entries; a new one is created
            // only when none exists yet.
            if (sessionProperties == null)
            {
                sessionProperties = new SettingsStore();
            }

            // The AutosaveFolder initial value is taken from xs.L for the Personal special folder
            // rather than being a literal like the other entries.
            string personalPath = xs.L(Environment.SpecialFolder.Personal);

            // Getters below unbox with exact casts, so each initial value's type fixes the type
            // its key must keep: bool keys take true or false, enum keys take plain ints such as 0
            // or 2, and the folder and pattern keys take strings.
            sessionProperties.e(new SettingsStore.SettingEntry[] {
                new SettingsStore.SettingEntry("EnableDelayedObjectCleanup", true),
                new SettingsStore.SettingEntry("EnableRootIdentification", true),
                new SettingsStore.SettingEntry("CollectRealTime", true),
                new SettingsStore.SettingEntry("MaxCollectedMemory", 1024),
                new SettingsStore.SettingEntry("MaxUncollectedMemory", 2048),
                new SettingsStore.SettingEntry("EnableDisposeTracker", true),
                new SettingsStore.SettingEntry("DisableInlining", false),
                new SettingsStore.SettingEntry("EnableResourceTracker", false),
                new SettingsStore.SettingEntry("HookAllUnmanagedFunctions", true),
                new SettingsStore.SettingEntry("UseCodeInjection", 0),
                new SettingsStore.SettingEntry("EnableNativeProfiling", false),
                new SettingsStore.SettingEntry("InstanceTracking", 2),
                new SettingsStore.SettingEntry("TrackHeapUtilization", false),
                new SettingsStore.SettingEntry("SessionEndAction", 0),
                new SettingsStore.SettingEntry("AutosaveFolder", personalPath),
                new SettingsStore.SettingEntry("AutosaveFilePattern", "Autosaved session (%DATE% %TIME%)"),
                new SettingsStore.SettingEntry("MemoryLeakAction", 0),
                new SettingsStore.SettingEntry("EnableLowTrust2", true),
                // Whether to generate a full snapshot from data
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
                new SettingsStore.SettingEntry("AppDomainThreadTracking", 0)
            });

            // Built after the entries are in place, over the same store instance.
            traceSettings = new SettingsView(sessionProperties);
            // Handlers are attached once per call of this method; they forward the store's l and S
            // events through the two methods below.
            sessionProperties.l += new PropertyChangedEventHandler(SessionPropertyPropertyChanged);
            sessionProperties.S += new EventHandler(SessionPropertyChanged);

        }

        /// <summary>
        /// Replaces only the sender; the original event arguments, including their PropertyName,
        /// reach subscribers unchanged.
        /// </summary>
        private void SessionPropertyPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, e);
            }
        }

        /// <summary>
        /// Same forwarding for the store's S event, surfaced as Changed with the original
        /// arguments.
        /// </summary>
        private void SessionPropertyChanged(object sender, EventArgs e)
        {
            if (this.Changed != null)
            {
                this.Changed(this, e);
            }
        }

        /// <summary>
        /// Equivalence is decided entirely by the store's D method on the two stores; a null
        /// argument throws ArgumentNullException before that.
        /// </summary>
        public bool IsEquivalentTo(ProfilerSettings copy)
        {
            if (copy == null)
            {
                throw new ArgumentNullException("other");
            }

            return sessionProperties.D(copy.sessionProperties);
        }

        /// <summary>
        /// Still backed by the EnableDelayedObjectCleanup entry; the attribute only flags callers
        /// with a warning.
        /// </summary>
        [Obsolete]
        public bool DelayedObjectCleanup
        {
            get
            {
                return (bool)sessionProperties["EnableDelayedObjectCleanup"];
            }
            set
            {
                sessionProperties["EnableDelayedObjectCleanup"] = value;
            }
        }

        /// <summary>
        /// Like every bool property here, the getter unboxes with (bool); storing a value of
        /// another type under this key through the store's indexer would make the getter throw
        /// InvalidCastException.
        /// </summary>
        public bool RootIdentification
        {
            get
            {
                return (bool)sessionProperties["EnableRootIdentification"];
            }
            set
            {
                sessionProperties["EnableRootIdentification"] = value;
            }
        }

        public bool DisposeTracking
        {
            get
            {
                return (bool)sessionProperties["EnableDisposeTracker"];
            }
            set
            {
                sessionProperties["EnableDisposeTracker"] = value;
            }
        }

        /// <summary>
        /// The getter is true only when WE.T is nonzero, WE.c is false and the stored flag is true,
        /// while the setter always writes the flag; for example, with WE.T equal to 0, setting true
        /// and reading back gives false.
        /// </summary>
        public bool ResourceTracking
        {
            get
            {
                return WE.T != 0 &&
                       !WE.c && (bool)sessionProperties["EnableResourceTracker"];
            }
            set
            {
                sessionProperties["EnableResourceTracker"] = value;
            }
        }

        public bool HookUnmanagedFunctions
        {
            get
            {
                return (bool)sessionProperties["HookAllUnmanagedFunctions"];
            }
            set
            {
                sessionProperties["HookAllUnmanagedFunctions"] = value;
            }
        }

        /// <summary>
        /// Stored as int through the cast in the setter, matching the int 0 supplied in
        /// initalizeSettings, so the entry keeps one boxed type whichever path wrote it.
        /// </summary>
        public CodeInjectionMode CodeInjection
        {
            get
            {
                return (CodeInjectionMode)(int)sessionProperties["UseCodeInjection"];
            }
            set
            {
                sessionProperties["UseCodeInjection"] = (int)value;
            }
        }

        public bool AllocationCallStacks
        {
            get
            {
                return (bool)sessionProperties["EnableAllocationCallStacks"];
            }
            set
            {
                sessionProperties["EnableAllocationCallStacks"] = value;
            }
        }

        /// <summary>
        /// The initial entry is the int 2; the getter casts whatever int is stored, so a value with
        /// no named InstanceTrackingMode member comes back as that raw number.
        /// </summary>
        public InstanceTrackingMode InstanceTracking
        {
            get
            {
                return (InstanceTrackingMode)(int)sessionProperties["InstanceTracking"];
            }
            set
            {
                sessionProperties["InstanceTracking"] = (int)value;
            }
        }

        public bool EnableNativeProfiling
        {
            get
            {
                return (bool)sessionProperties["EnableNativeProfiling"];
            }
            set
            {
                sessionProperties["EnableNativeProfiling"] = value;
            }
        }

        public bool InliningDisabled
        {
            get
            {
                return (bool)sessionProperties["DisableInlining"];
            }
            set
            {
                sessionProperties["DisableInlining"] = value;
            }
        }

        public bool TrackHeapUtilization
        {
            get
            {
                return (bool)sessionProperties["TrackHeapUtilization"];
            }
            set
            {
                sessionProperties["TrackHeapUtilization"] = value;
            }
        }

        public bool CollectRealTime
        {
            get
            {
                return (bool)sessionProperties["CollectRealTime"];
            }
            set
            {
                sessionProperties["CollectRealTime"] = value;
            }
        }

        /// <summary>
        /// The setter throws ArgumentOutOfRangeException unless P &lt;= value &lt;= MaxMemoryLimit
        /// and leaves the entry untouched on failure; with MaxMemoryLimit at 65536, setting 70000
        /// throws and the previous value stays.
        /// </summary>
        public int MaxCollectedMemory
        {
            get
            {
                return (int)sessionProperties["MaxCollectedMemory"];
            }
            set
            {
                if (value < P || value > MaxMemoryLimit)
                {
                    throw new ArgumentOutOfRangeException("MaxCollectedMemory", value, string.Format(System.Globalization.CultureInfo.CurrentCulture, "Value should be between {0} and {1}.", P, MaxMemoryLimit));
                }

                sessionProperties["MaxCollectedMemory"] = value;
            }
        }

        /// <summary>
        /// Checked against the same bounds as MaxCollectedMemory but independently of it, so 4096
        /// there and 2048 here are both accepted as long as P allows them.
        /// </summary>
        public int MaxUncollectedMemory
        {
            get
            {
                return (int)sessionProperties["MaxUncollectedMemory"];
            }
            set
            {
                if (value < P || value > MaxMemoryLimit)
                {
                    throw new ArgumentOutOfRangeException("MaxUncollectedMemory", value, string.Format(System.Globalization.CultureInfo.CurrentCulture, "Value should be between {0} and {1}.", P, MaxMemoryLimit));
                }

                sessionProperties["MaxUncollectedMemory"] = value;
            }
        }

        /// <summary>
        /// Like the other enum options, converted to int on write and cast back on read, with no
        /// check that the int names a defined member.
        /// </summary>
        public MemoryLeakAction MemoryLeakAction
        {
            get
            {
                return (MemoryLeakAction)(int)sessionProperties["MemoryLeakAction"];
            }
            set
            {
                sessionProperties["MemoryLeakAction"] = (int)value;
            }
        }

        /// <summary>
        /// Its initial value is the int 0, so a fresh instance returns (SessionEndAction)0 whether
        /// or not that value has a named member.
        /// </summary>
        public SessionEndAction SessionEndAction
        {
            get
            {
                return (SessionEndAction)(int)sessionProperties["SessionEndAction"];
            }
            set
            {
                sessionProperties["SessionEndAction"] = (int)value;
            }
        }

        /// <summary>
        /// Gets or sets the auto save folder.
        /// </summary>
        public string AutosaveFolder
        {
            // The string cast passes a null entry through as null; the setter stores any string,
            // null included, without checking that the folder exists.
            get
            {
                return (string)sessionProperties["AutosaveFolder"];
            }
            set
            {
                sessionProperties["AutosaveFolder"] = value;
            }
        }

        /// <summary>
        /// Gets or sets the auto save file pattern.
        /// </summary>
        public string AutosaveFilePattern
        {
            // The pattern is stored verbatim; nothing here expands the %DATE% and %TIME%
            // placeholders found in the initial value.
            get
            {
                return (string)sessionProperties["AutosaveFilePattern"];
            }
            set
            {
                sessionProperties["AutosaveFilePattern"] = value;
            }
        }

        /// <summary>
        /// Internal methods rather than a property; both read and write the EnableLowTrust2 entry.
        /// </summary>
        internal bool IsLowTrustEnabled()
        {
            return (bool)sessionProperties["EnableLowTrust2"];
        }

        internal void SetLowTrustEnabled(bool enabled)
        {
            sessionProperties["EnableLowTrust2"] = enabled;
        }

        /// <summary>
        /// Gets or sets a value indicating whether to collect a full snapshot from data.
        /// </summary>
        public bool CollectFullSnapshot
        {
            get { return (bool)sessionProperties["CollectFullSnapshot"]; }
            set { sessionProperties["CollectFullSnapshot"] = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the profiler UI should start when profing starts.
        /// </summary>
        public bool StartUI
        {
            get
            {
                return (bool)sessionProperties["StartUI"];
            }
            set
            {
                sessionProperties["StartUI"] = value;
            }
        }

        public bool StopSession
        {
            get
            {
                return (bool)sessionProperties["StopSession"];
            }
            set
            {
                sessionProperties["StopSession"] = value;
            }
        }

        public bool HaltThread
        {
            get
            {
                return (bool)sessionProperties["HaltThread"];
            }
            set
            {
                sessionProperties["HaltThread"] = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether SnapShots triggered by the profiler should automatically
        /// be saved to files.
        /// <para>
        /// If this property is set to true,  SnapShots will be saved in the folder
        /// given by <see cref="AutosaveFolder"/>. Filenames will
        /// be generated based on <see cref="AutosaveFilePattern"/>.
        /// </para>
        /// </summary>
        public bool AutomaticallySaveSnapshots
        {
            // The key is spelled AutomaticallySaveSnapShots, with a capital S, exactly as
            // registered in initalizeSettings; key strings must match that spelling, not the
            // property name.
            get
            {
                return (bool)sessionProperties["AutomaticallySaveSnapShots"];
            }
            set
            {
                sessionProperties["AutomaticallySaveSnapShots"] = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether instance data should be included in snapshots.
        /// </summary>
        public bool IncludeInstanceData
        {
            get
            {
                return (bool)sessionProperties["IncludeInstanceData"];
            }
            set
            {
                sessionProperties["IncludeInstanceData"] = value;
            }
        }

        /// <summary>
        /// Gets or sets the maximum number of snapshots to trigger.
        /// <para>
        /// The default value is 10.
        /// </para>
        /// </summary>
        public int MaxTriggeredSnapShots
        {
            // Unlike the memory limits, no range check is made, so zero or negative counts are
            // stored as given.
            get
            {
                return (int)sessionProperties["MaxTriggeredSnapShots"];
            }
            set
            {
                sessionProperties["MaxTriggeredSnapShots"] = value;
            }
        }

        public bool SelectSaveSnapShots
        {
            get
            {
                return (bool)sessionProperties["SelectSaveSnapShots"];
            }
            set
            {
                sessionProperties["SelectSaveSnapShots"] = value;
            }
        }

        /// <summary>
        /// Read-only and returns ExportFormat.E on every call; the LoadSymbols entry, initially the
        /// int 1, is not read here.
        /// </summary>
        public ExportFormat LoadSymbols
        {
            get
            {
                return ExportFormat.E;
            }
        }


        public bool AutoCollectSnapshots
        {
            get
            {
                return (bool)sessionProperties["AutoCollectSnapshots"];
            }
            set
            {
                sessionProperties["AutoCollectSnapshots"] = value;
            }
        }

        /// <summary>
        /// No range check; the initial entry is 10, and any int, including zero or negative, is
        /// stored as given.
        /// </summary>
        public int AutoCollectInterval
        {
            get
            {
                return (int)sessionProperties["AutoCollectInterval"];
            }
            set
            {
                sessionProperties["AutoCollectInterval"] = value;
            }
        }

        public bool AutoStopSession
        {
            get
            {
                return (bool)sessionProperties["AutoStopSession"];
            }
            set
            {
                sessionProperties["AutoStopSession"] = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether instance debugging information
        /// should include the instance address.
        /// </summary>
        public bool IncludeInstanceAddress
        {
            get
            {
                return (bool)sessionProperties["IncludeInstanceAddress"];
            }
            set
            {
                sessionProperties["IncludeInstanceAddress"] = value;
            }
        }

        /// <summary>
        /// Initial value 1; like AutoCollectInterval, stored without any range check.
        /// </summary>
        public int AutoCollectStopCount
        {
            get
            {
                return (int)sessionProperties["AutoCollectStopCount"];
            }
            set
            {
                sessionProperties["AutoCollectStopCount"] = value;
            }
        }

        /// <summary>
        /// When WE.T is 0 the stored entry is ignored and ThreadTrackingMode.M is returned, though
        /// the setter still writes the entry; a stored value becomes visible only while WE.T is
        /// nonzero.
        /// </summary>
        public ThreadTrackingMode AppDomainThreadTracking
        {
            get
            {
                if (WE.T != 0)
                {
                    return (ThreadTrackingMode)(int)sessionProperties["AppDomainThreadTracking"];
                }

                return ThreadTrackingMode.M;
            }
            set
            {
                sessionProperties["AppDomainThreadTracking"] = (int)value;
            }
        }

        public bool TrackPeakMemory
        {
            get
            {
                return (bool)sessionProperties["TrackPeakMemory"];
            }
            set
            {
                sessionProperties["TrackPeakMemory"] = value;
            }
        }

        /// <summary>
        /// The key keeps the Treshold spelling so that it matches the entry registered in
        /// initalizeSettings; initial value 10, stored without a range check.
        /// </summary>
        public int PeakMemoryTreshold
        {
            get
            {
                return (int)sessionProperties["PeakMemoryTreshold"];
            }
            set
            {
                sessionProperties["PeakMemoryTreshold"] = value;
            }
        }

        /// <summary>
        /// Gets the project-level trace settings.
        /// </summary>
        public SettingsView Trace
        {
            // Returns the same view instance on every call, created in initalizeSettings.
            get
            {
                return traceSettings;
            }
        }

        /// <summary>
        /// Both clone paths call the same constructor overload; the string array cast fixes which
        /// overload receives the null.
        /// </summary>
        object ICloneable.Clone()
        {
            return new ProfilerSettings(this, (string[])null);
        }

        public ProfilerSettings CloneSettings()
        {
            return new ProfilerSettings(this, (string[])null);
        }
    }
}

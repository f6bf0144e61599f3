using System;
using System.ComponentModel;
namespace Metadata {
    /// <summary>
    /// A class to represent client API preferences.
    /// </summary>
    public class StackWalkSettings : INotifyPropertyChanged {
        private static readonly SettingsStore.fi[] defaults;
        private SettingsStore settings;

        public StackWalkSettings() {
            Initialize();
        }
        internal StackWalkSettings(SettingsStore settings) {
            this.settings = settings;
            Initialize();
        }
        private void Initialize() {
            if (settings == null) {
                settings = new SettingsStore();
            }
            ProfilerHost.p(System.Environment.SpecialFolder.Personal);
            settings.O(defaults);
            settings.P += new PropertyChangedEventHandler(OnSettingsChanged);
        }
        private void OnSettingsChanged(object sender, PropertyChangedEventArgs e) {
            if (PropertyChanged != null) {
                PropertyChanged(this, e);
            }
        }
        public bool HasSameSettings(StackWalkSettings other) {
            if (other == null) {
                throw new System.ArgumentNullException("other");
            }
            return settings.g(other.settings, defaults);
        }

        #region Properties

        /// <summary>
        /// Identifies whether you need native call stack for the events. Without native stack,
        /// the time spent by your client in native code may look biased (showing less).
        /// </summary>
        public bool PerformNativeStackWalk {
            get {
                return (bool)settings["PerformNativeStackWalk"];
            }
            set {
                settings["PerformNativeStackWalk"] = value;
            }
        }

        /// <summary>
        /// Identifies if you want to include native stack frames for all the native functions
        /// in the callstack as opposed to only exported functions.
        /// </summary>
        public bool HookAllExportedFunctions {
            get {
                return (bool)settings["HookAllExportedFunctions"];
            }
            set {
                settings["HookAllExportedFunctions"] = value;
            }
        }

        /// <summary>
        /// Identifies the maximum number of frames we will look back to find a managed
        /// frame if no suitable managed frame is available.
        /// </summary>
        public System.Nullable<int> MaxStackWalkDepth {
            get {
                int depth = (int)settings["MaxStackWalkDepth"];
                if (depth == int.MaxValue) {
                    return default(System.Nullable<int>);
                }
                return new System.Nullable<int>(depth);
            }
            set {
                settings["MaxStackWalkDepth"] = value.HasValue ? value.Value : int.MaxValue;
            }
        }

        /// <summary>
        /// Identifies the maximum number of native frames we're interested in.
        /// </summary>
        public System.Nullable<int> MaxNativeFrames {
            get {
                int frames = (int)settings["MaxNativeFrames"];
                if (frames == int.MaxValue) {
                    return default(System.Nullable<int>);
                }
                return new System.Nullable<int>(frames);
            }
            set {
                settings["MaxNativeFrames"] = value.HasValue ? value.Value : int.MaxValue;
            }
        }

        /// <summary>
        /// Identifies the maximum stack depth (total of both managed and native).
        /// </summary>
        public System.Nullable<int> MaxStackDepth {
            get {
                int depth = (int)settings["MaxStackDepth"];
                if (depth == int.MaxValue) {
                    return default(System.Nullable<int>);
                }
                return new System.Nullable<int>(depth);
            }
            set {
                settings["MaxStackDepth"] = value.HasValue ? value.Value : int.MaxValue;
            }
        }

        /// <summary>
        /// Identifies whether or not we are going to include frames that are called from managed
        /// framework.
        /// </summary>
        public bool PerformManagedEntryStackWalk {
            get {
                return (bool)settings["PerformManagedEntryStackWalk"];
            }
            set {
                settings["PerformManagedEntryStackWalk"] = value;
            }
        }

        /// <summary>
        /// Identifies the level on which to keep assembly & function details for managed code.
        /// </summary>
        public FunctionVisibilityLevel ManagedFramesLevel {
            get {
                return (FunctionVisibilityLevel)(int)settings["ManagedFramesLevel"];
            }
            set {
                settings["ManagedFramesLevel"] = (int)value;
            }
        }

        /// <summary>
        /// Identifies the level on which to keep details like module & function details for
        /// native code.
        /// </summary>
        public FunctionVisibilityLevel NativeFramesLevel {
            get {
                return (FunctionVisibilityLevel)(int)settings["NativeFramesLevel"];
            }
            set {
                settings["NativeFramesLevel"] = (int)value;
            }
        }

        /// <summary>
        /// Identifies whether we are going to enable the stack reducer.
        /// </summary>
        public bool EnableStackReducer {
            get {
                return (bool)settings["EnableStackReducer"];
            }
            set {
                settings["EnableStackReducer"] = value;
            }
        }

        /// <summary>
        /// Identifies the max skippable frames.
        /// </summary>
        public int MaxSkippableFrames {
            get {
                return (int)settings["MaxSkippableFrames"];
            }
            set {
                settings["MaxSkippableFrames"] = value;
            }
        }

        /// <summary>
        /// Identifies whether we want to skip recursive functions in the stack.
        /// </summary>
        public bool SkipRecursiveFunctions {
            get {
                return (bool)settings["SkipRecursiveFunctions"];
            }
            set {
                settings["SkipRecursiveFunctions"] = value;
            }
        }

        #endregion
        /// <summary>
        /// Notifies clients that values for the properties of the underlying configuration
        /// constants have been changed either in-process or out-of-process.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        static StackWalkSettings() {
            defaults = new SettingsStore.fi[]{new SettingsStore.fi("PerformNativeStackWalk", true), new SettingsStore.fi("HookAllExportedFunctions", false), new SettingsStore.fi("MaxStackWalkDepth", int.MaxValue), new SettingsStore.fi("MaxNativeFrames", int.MaxValue), new SettingsStore.fi("MaxStackDepth", 25), new SettingsStore.fi("PerformManagedEntryStackWalk", false), new SettingsStore.fi("ManagedFramesLevel", 4), new SettingsStore.fi("NativeFramesLevel", 4), new SettingsStore.fi("EnableStackReducer", true), new SettingsStore.fi("MaxSkippableFrames", 5000000), new SettingsStore.fi("SkipRecursiveFunctions", false)};
        }
    }
}

/*
 * Gives typed stack-walk settings over a SettingsStore, either created here or shared from
 * ProfilerOptions. Init registers the defaults table into the store and re-raises its
 * PropertyChanged events with this instance as sender. Nullable depth limits are stored as
 * int.MaxValue to mean no limit, and frame levels are stored as ints.
 */
using System;
using System.ComponentModel;

namespace App.Remoting.Tcp
{
    public class StackWalkOptions : INotifyPropertyChanged
    {
        /// <summary>
        /// This static table is shared by every instance and is also passed to Copy in
        /// SameSettingsAs. A default of int.MaxValue makes the matching nullable property read as
        /// null, while MaxStackDepth's 25 reads as 25.
        /// </summary>
        private static readonly SettingEntry[] DefaultOptions = new SettingEntry[]
        {
            new SettingEntry("PerformNativeStackWalk", true),
            new SettingEntry("HookAllExportedFunctions", false),
            new SettingEntry("MaxStackWalkDepth", int.MaxValue),
            new SettingEntry("MaxNativeFrames", int.MaxValue),
            new SettingEntry("MaxStackDepth", 25),
            new SettingEntry("PerformManagedEntryStackWalk", false),
            new SettingEntry("ManagedFramesLevel", 4),
            new SettingEntry("NativeFramesLevel", 4),
            new SettingEntry("EnableStackReducer", true),
            new SettingEntry("MaxSkippableFrames", 5000000),
            new SettingEntry("SkipRecursiveFunctions", false)
        };

        private SettingsStore options;

        public StackWalkOptions()
        {
            Init();
        }

        /// <summary>
        /// With a store passed in, these keys are registered into that store instead of a new one.
        /// </summary>
        internal StackWalkOptions(SettingsStore options)
        {
            this.options = options;
            Init();
        }

		private void Init()
        {
            if (this.options == null)
                this.options = new SettingsStore();

            PersonalFolderHelper.GetFolderPath(Environment.SpecialFolder.Personal);

            this.options.Register(DefaultOptions);
            // The handler does not filter by key, so with a shared store this instance also
            // forwards changes to non-stack-walk settings.
            this.options.PropertyChanged += options_PropertyChanged;
        }

        void options_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }

        public bool SameSettingsAs(StackWalkOptions other)
        {
            if (other == null)
                throw new ArgumentNullException("other");

            // Passes DefaultOptions along with other's store to Copy and returns its result; a
            // null other throws ArgumentNullException.
            return this.options.Copy(other.options, DefaultOptions);
        }

        public bool PerformNativeStackWalk
        {
            get { return (bool)this.options["PerformNativeStackWalk"]; }
            set { this.options["PerformNativeStackWalk"] = value; }
        }

        public bool HookAllExportedFunctions
        {
            get { return (bool)this.options["HookAllExportedFunctions"];}
            set { this.options["HookAllExportedFunctions"] = value; }
        }


        public int? MaxStackWalkDepth
        {
            get
            {
                // int.MaxValue is the no-limit marker. Setting null stores int.MaxValue and reads
                // back as null, and setting int.MaxValue explicitly also reads back as null.
                int value = (int)this.options["MaxStackWalkDepth"];
                if (value == int.MaxValue)
                    return null;
                return value;
            }
            set { this.options["MaxStackWalkDepth"] = value.HasValue ? value.Value : int.MaxValue; }
        }

        public int? MaxNativeFrames
        {
            get
            {
                int value = (int)this.options["MaxNativeFrames"];
                if (value == int.MaxValue)
                    return null;
                return value;
            }
            set { this.options["MaxNativeFrames"] = value.HasValue ? value.Value : int.MaxValue; }
        }

        public int? MaxStackDepth
        {
            get
            {
                int value = (int)this.options["MaxStackDepth"];
                if (value == int.MaxValue)
                    return null;
                return value;
            }
            set { this.options["MaxStackDepth"] = value.HasValue ? value.Value : int.MaxValue; }
        }

        public bool PerformManagedEntryStackWalk
        {
            get { return (bool)this.options["PerformManagedEntryStackWalk"];  }
            set { this.options["PerformManagedEntryStackWalk"] = value; }
        }
        
        public StackFramesLevel ManagedFramesLevel
        {
            // Unboxed as int first, then converted; for example, the default 4 reads as
            // StackFramesLevel value 4.
            get { return (StackFramesLevel)(int)this.options["ManagedFramesLevel"]; }
            set { this.options["ManagedFramesLevel"] = (int)value; }
        }

        public StackFramesLevel NativeFramesLevel
        {
            get { return (StackFramesLevel)(int)this.options["NativeFramesLevel"]; }
            set { this.options["NativeFramesLevel"] = (int)value; }
        }

        public bool EnableStackReducer
        {
            get { return (bool)this.options["EnableStackReducer"]; }
            set { this.options["EnableStackReducer"] = value; }
        }

        public int MaxSkippableFrames
        {
            get { return (int)this.options["MaxSkippableFrames"]; }
            // Any int is stored; there is no range check.
            set { this.options["MaxSkippableFrames"] = value; }
        }

        public bool SkipRecursiveFunctions
        {
            get { return (bool)this.options["SkipRecursiveFunctions"]; }
            set { this.options["SkipRecursiveFunctions"] = value; }
        }

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Raised only by forwarding from the store's PropertyChanged.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }
}

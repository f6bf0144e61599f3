using System;
using System.Linq;
using System.ComponentModel;

namespace Profiling
{
	using Settings = GaltaVan.Profiler.ProfilerSettingsProvider;


	/// <summary>
	/// Stack-walk settings kept in a settings provider that may be shared with an owning options
	/// object. Property changes are re-raised with this instance as sender.
	/// </summary>
	public class StackWalkOptions : INotifyPropertyChanged
	{
		/// <summary>
		/// These defaults are registered with the provider on construction. int.MaxValue is the
		/// stored form of "no limit" for the nullable depth properties.
		/// </summary>
		private static readonly Settings.Entry[] DefaultSettings = new Settings.Entry[]
		{
			new Settings.Entry("PerformNativeStackWalk", true),
			new Settings.Entry("HookAllExportedFunctions", false),
			new Settings.Entry("MaxStackWalkDepth", int.MaxValue),
			new Settings.Entry("MaxNativeFrames", int.MaxValue),
			new Settings.Entry("MaxStackDepth", 25),
			new Settings.Entry("PerformManagedEntryStackWalk", false),
			new Settings.Entry("ManagedFramesLevel", 4),
			new Settings.Entry("NativeFramesLevel", 4),
			new Settings.Entry("EnableStackReducer", true),
			new Settings.Entry("MaxSkippableFrames", 5000000),
			new Settings.Entry("SkipRecursiveFunctions", false)
		};

		private Settings settings;

		public StackWalkOptions()
		{
			this.Initialize();
		}

		/// <summary>
		/// The given provider is shared, so both owners see the same values. A null argument gets a
		/// private provider.
		/// </summary>
		internal StackWalkOptions(Settings settings)
		{
			this.settings = settings;
			this.Initialize();
		}

		private void Initialize()
		{
			if (this.settings == null)
			{
				this.settings = new Settings();
			}
			string autoSaveFolder = GaltaVan.Profiler.FolderPaths.GetFolderPath(Environment.SpecialFolder.Personal);

			// Defaults are registered on every construction, including on a shared provider.
			this.settings.Initialize(DefaultSettings);
			// This subscription keeps the instance reachable for as long as the provider is.
			this.settings.PropertyChanged += this.OnSettingsPropertyChanged;
		}

		private void OnSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// The original event args are passed through unchanged. Only the sender is replaced.
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, e);
			}
		}

		/// <summary>
		/// Throws ArgumentNullException for null. Otherwise it returns the result of CopyFrom,
		/// limited to the default keys.
		/// </summary>
		public bool SameSettingsAs(StackWalkOptions other)
		{
			if (other == null)
			{
				throw new ArgumentNullException("other");
			}

			return this.settings.CopyFrom(other.settings, DefaultSettings);
		}

		/// <summary>
		/// Gets or sets whether to use the native stackwalk capabilities of the dotNETMemoryProfiler.
		/// It is recommended to keep this option enabled, and disable only in rare cases when constant
		/// stack walk errors are seen, or too much processor time are used by the dotNETMemoryProfiler.
		/// During a native stack walk the dotNETMemoryProfiler will collect managed entry points, so if
		/// native stack walk is disabled managed entrypoints must also be disabled in order to get complete
		/// stacks.
		/// </summary>
		public bool PerformNativeStackWalk
		{
			get
			{
				return (bool)this.settings["PerformNativeStackWalk"];
			}
			set
			{
				this.settings["PerformNativeStackWalk"] = value;
			}
		}

		/// <summary>
		/// Gets or sets whether it's valid to hook unmanaged functions from other frameworks than the standard
		/// CLR, such as kernel functions. Enabling this option allows .NET frameworks that builds on top of CLR
		/// such as WPF to be included in snapshots and analysis, as well as special allocating functions in the kernel
		/// if CLR code is calling them.
		/// </summary>
		public bool HookAllExportedFunctions
		{
			get
			{
				return (bool)this.settings[ "HookAllExportedFunctions" ];
			}
			set
			{
				this.settings["HookAllExportedFunctions"] = value;
			}
		}

		/// <summary>
		/// Gets or sets the maximum stack depth that will be collected by the native stack walker (the
		/// entire callstack will not be collected if not all native frames will be shown - see MaxStackDepth
		/// for larger stacks).
		/// </summary>
		public int? MaxStackWalkDepth
		{
			get
			{
				// A stored int.MaxValue reads as null (no limit), and the setter maps null back to
				// it. An explicit int.MaxValue therefore also reads back as null.
				int value = (int)this.settings[ "MaxStackWalkDepth" ];
				if (value == int.MaxValue)
					return null;
				return value;
			}
			set
			{
				this.settings["MaxStackWalkDepth"] = value.HasValue ? value.Value : int.MaxValue;
			}
		}

		/// <summary>
		/// Gets or sets the maximum stack depth of native frames that will be shown (the
		/// entire callstack will not collected, which may lead to native frames showing
		/// up in the results as simple frames - see MaxStackWalkDepth to collect more
		/// stack data).
		/// </summary>
		public int? MaxNativeFrames
		{
			get
			{
				// Same int.MaxValue-as-null mapping as MaxStackWalkDepth.
				int value = (int)this.settings[ "MaxNativeFrames" ];
				if (value == int.MaxValue)
					return null;
				return value;
			}
			set
			{
				this.settings["MaxNativeFrames"] = value.HasValue ? value.Value : int.MaxValue;
			}
		}

		/// <summary>
		/// Gets or sets the maximum function depth displayed (callstack) at a time here, i.e. how many functions
		/// called a function), just like in the New allocations/New
		/// releases view in snapshots.
		/// </summary>
		/// <remarks>Use null to indicate infinity.</remarks>
		public int? MaxStackDepth
		{
			get
			{
				// Same mapping as above. The default of 25 reads as 25, and setting null stores
				// int.MaxValue.
				int value = (int)this.settings[ "MaxStackDepth" ];
				if (value == int.MaxValue)
					return null;
				return value;
			}
			set
			{
				this.settings["MaxStackDepth"] = value.HasValue ? value.Value : int.MaxValue;
			}
		}

		/// <summary>
		/// Gets or sets whether to use the managed stackwalk capabilities. If disabled all candidate memory allocating
		/// functions that leads up to native stackwalks will be displayed, which means that they may appear on several
		/// different places in the results. If not disabled it will be possible to combine managed entry points and native
		/// stackwalks (all managed and all native frames aren't accessible by the dotNETMemoryProfiler).
		/// </summary>
		public bool PerformManagedEntryStackWalk
		{
			get
			{
				return (bool)this.settings[ "PerformManagedEntryStackWalk" ];
			}
			set
			{
				this.settings["PerformManagedEntryStackWalk"] = value;
			}
		}

		/// <summary>
		/// Gets or sets the detail level of the shown managed stack frames.
		/// </summary>
		public StackFrameLevel ManagedFramesLevel
		{
			get
			{
				// The stored int is cast to the enum without a range check, so unknown stored
				// numbers pass through as they are.
				return (StackFrameLevel)(int)this.settings[ "ManagedFramesLevel" ];
			}
			set
			{
				this.settings["ManagedFramesLevel"] = (int)value;
			}
		}

		/// <summary>
		/// Gets or sets the detail level of the shown native stack frames. The native stack is displayed on
		/// the lower levels of the stack (higher numbers).
		/// </summary>
		public StackFrameLevel NativeFramesLevel
		{
			get
			{
				return (StackFrameLevel)(int)this.settings[ "NativeFramesLevel" ];
			}
			set
			{
				this.settings["NativeFramesLevel"] = (int)value;
			}
		}

		/// <summary>
		/// Gets or sets whether tracked call stack frames that appear multiple places in the results should be combined (where the actual stack still is displayed, but
		/// the amount of allocated memory is only associated with the top most function).
		/// </summary>
		public bool EnableStackReducer
		{
			get
			{
				return (bool)this.settings[ "EnableStackReducer" ];
			}
			set
			{
				this.settings["EnableStackReducer"] = value;
			}
		}

		/// <summary>
		/// Gets or sets the maximum skippable frames that will reduced into the previous callstack.
		/// </summary>
		public int MaxSkippableFrames
		{
			get
			{
				return (int)this.settings[ "MaxSkippableFrames" ];
			}
			set
			{
				this.settings["MaxSkippableFrames"] = value;
			}
		}

		/// <summary>
		/// Gets or sets whether functions that calls themselves should be combined into one call stack entry if possible when creating displayable results.
		/// </summary>
		public bool SkipRecursiveFunctions
		{
			get
			{
				return (bool)this.settings[ "SkipRecursiveFunctions" ];
			}
			set
			{
				this.settings["SkipRecursiveFunctions"] = value;
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
	}
}

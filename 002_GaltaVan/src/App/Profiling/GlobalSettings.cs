using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Security;
using System.Threading;

using GaltaVan;
using GaltaVan.NetMemProfiler;

namespace App.Profiling {
	/// <summary>
	/// Class that holds the profiler session settings.
	/// </summary>
	public partial class SessionSettings : ICloneable, INotifyPropertyChanged {
		/// <summary>
		/// Add and remove use a lock-free compare-and-swap loop. The loop retries if another thread
		/// changed the handler list between the read and the exchange.
		/// </summary>
		public event EventHandler SettingsChanged {
			add {
				EventHandler prevHandler;
				EventHandler newHandler;
				do {
					prevHandler = settingsChanged;
					newHandler = (EventHandler)Delegate.Combine(prevHandler, value);
				} while (Interlocked.CompareExchange<EventHandler>(
					ref settingsChanged, newHandler, prevHandler) != prevHandler);
			}

			remove {
				EventHandler prevHandler;
				EventHandler newHandler;
				do {
					prevHandler = settingsChanged;
					newHandler = (EventHandler)Delegate.Remove(prevHandler, value);
				} while (Interlocked.CompareExchange<EventHandler>(
					ref settingsChanged, newHandler, prevHandler) != prevHandler);
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SessionSettings "/> class.
		/// </summary>
		public SessionSettings() : base() {
			InitializeSettings();
		}

		/// <summary>
		/// Registers every setting key with its default value. The properties below index by these
		/// exact names, and each property casts to the type of its default, so a changed default
		/// type breaks that property's cast.
		/// </summary>
		private void InitializeSettings() {
			if (globalSettings == null) {
				globalSettings = new SettingsBase();
			}

			// Initialize global settings.
			// By default the autosave folder is the personal folder, e.g. 
			// C:\Documents and Settings\[username]\My Documents (since 
			// that normally works in IIS and DCOM).

			string personalFolder = PathHelper.GetSpecialFolder(Environment.SpecialFolder.Personal);

			globalSettings.Initialize(new SettingsBase.SettingEntry[] {
				new SettingsBase.SettingEntry("EnableDelayedObjectCleanup", true),
				new SettingsBase.SettingEntry("EnableRootIdentification", true),
				new SettingsBase.SettingEntry("CollectRealTime", true),
				new SettingsBase.SettingEntry("MaxCollectedMemory", 1024),
				new SettingsBase.SettingEntry("MaxUncollectedMemory", MaxUncollectedMemoryDefault),
				new SettingsBase.SettingEntry("EnableDisposeTracker", true),
				new SettingsBase.SettingEntry("DisableInlining", false),
				new SettingsBase.SettingEntry("EnableResourceTracker", false),
				new SettingsBase.SettingEntry("HookAllUnmanagedFunctions", true),
				new SettingsBase.SettingEntry("UseCodeInjection", (int)CodeInjectionMode.Default),
				new SettingsBase.SettingEntry("EnableNativeProfiling", false),
				new SettingsBase.SettingEntry("InstanceTracking", (int)InstanceTrackingMode.InclusiveForceTrackNonRooted),
				new SettingsBase.SettingEntry("TrackHeapUtilization", false),
				new SettingsBase.SettingEntry("SessionEndAction", (int)SessionEndActionType.Normal),
				new SettingsBase.SettingEntry("AutosaveFolder", personalFolder),
				new SettingsBase.SettingEntry("AutosaveFilePattern", "Autosaved session (%DATE% %TIME%)"),
				new SettingsBase.SettingEntry("MemoryLeakAction", (int)MemoryLeakActionType.ShowMessage),
				new SettingsBase.SettingEntry("EnableLowTrust2", true),
				new SettingsBase.SettingEntry("CollectFullSnapshot", true),
				new SettingsBase.SettingEntry("StartUI", true),
				new SettingsBase.SettingEntry("StopSession", false),
				new SettingsBase.SettingEntry("HaltThread", true),
				new SettingsBase.SettingEntry("EnableAllocationCallStacks", true),
				new SettingsBase.SettingEntry("AutomaticallySaveSnapShots", true),
				new SettingsBase.SettingEntry("IncludeInstanceData", true),
				new SettingsBase.SettingEntry("MaxTriggeredSnapShots", 10),
				new SettingsBase.SettingEntry("SelectSaveSnapShots", true),
				new SettingsBase.SettingEntry("LoadSymbols", (int)SymbolLoadMode.Auto),
				new SettingsBase.SettingEntry("AutoCollectSnapshots", false),
				new SettingsBase.SettingEntry("AutoCollectInterval", 10),
				new SettingsBase.SettingEntry("AutoCollectStopCount", 1),
				new SettingsBase.SettingEntry("AutoStopSession", false),
				new SettingsBase.SettingEntry("IncludeInstanceAddress", false),
				new SettingsBase.SettingEntry("TrackPeakMemory", false),
				new SettingsBase.SettingEntry("PeakMemoryTreshold", 10),
				new SettingsBase.SettingEntry("AppDomainThreadTracking", (int)AppDomainThreadMode.None)
			});

			// Changes in the underlying store are forwarded with this instance as the sender.
			this.persistence = new SettingsView(globalSettings);
			globalSettings.PropertyChanged += new PropertyChangedEventHandler(OnSettingsPropertyChanged);
			globalSettings.SettingsChanged += new EventHandler(OnSettingChanged);
		}

		private void OnSettingsPropertyChanged(object sender, PropertyChangedEventArgs e) {
			if (propertyChanged != null) {
				propertyChanged(this, e);
			}
		}

		private void OnSettingChanged(object sender, EventArgs e) {
			if (settingsChanged != null) {
				settingsChanged(this, e);
			}
		}

		/// <summary>
		/// Compares the values of two settings sets and returns a value indicating if they are the same.
		/// </summary>
		/// <param name="other">The settings set to compare to.</param>
		public bool SettingsEqual(SessionSettings other) {
			if (other == null) {
				throw new ArgumentNullException("other");
			}

			return globalSettings.Equals(other.globalSettings);
		}

		#region Properties

		[Obsolete]
		public bool EnableDelayedObjectCleanup {
			get { return (bool)globalSettings["EnableDelayedObjectCleanup"]; }
			set { globalSettings["EnableDelayedObjectCleanup"] = value; }
		}

		public bool EnableRootIdentification {
			get { return (bool)globalSettings["EnableRootIdentification"]; }
			set { globalSettings["EnableRootIdentification"] = value; }
		}

		public bool EnableDisposeTracker {
			get { return (bool)globalSettings["EnableDisposeTracker"]; }
			set { globalSettings["EnableDisposeTracker"] = value; }
		}

		public bool EnableResourceTracker {
			// Reported as false when ClrVersion is 0 or another COR profiler is attached, whatever
			// value is stored.
			get { return RuntimeContext.ClrVersion != 0 && !RuntimeContext.CorProfilerAttached && (bool)globalSettings["EnableResourceTracker"]; }
			set { globalSettings["EnableResourceTracker"] = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating if all unmanaged functions should be hooked.
		/// </summary>
		public bool HookAllUnmanagedFunctions {
			get { return (bool)globalSettings["HookAllUnmanagedFunctions"]; }
			set { globalSettings["HookAllUnmanagedFunctions"] = value; }
		}

		public CodeInjectionMode UseCodeInjection {
			get { return (CodeInjectionMode)(int)globalSettings["UseCodeInjection"]; }
			set { globalSettings["UseCodeInjection"] = (int)value; }
		}

		public bool EnableAllocationCallStacks {
			get { return (bool)globalSettings["EnableAllocationCallStacks"]; }
			set { globalSettings["EnableAllocationCallStacks"] = value; }
		}

		public InstanceTrackingMode InstanceTracking {
			get { return (InstanceTrackingMode)(int)globalSettings["InstanceTracking"]; }
			set { globalSettings["InstanceTracking"] = (int)value; }
		}

		public bool EnableNativeProfiling {
			get {
				return (bool)globalSettings["EnableNativeProfiling"];
			}

			set {
				globalSettings["EnableNativeProfiling"] = value;
			}
		}

		public bool DisableInlining {
			get {
				return (bool)globalSettings["DisableInlining"];
			}

			set {
				this.globalSettings["DisableInlining"] = value;
			}
		}

		public bool TrackHeapUtilization {
			get { return (bool)globalSettings["TrackHeapUtilization"]; }
			set { globalSettings["TrackHeapUtilization"] = value; }
		}

		public bool CollectRealTime {
			get { return (bool)globalSettings["CollectRealTime"]; }
			set { globalSettings["CollectRealTime"] = value; }
		}

		public int MaxCollectedMemory {
			get { return (int)globalSettings["MaxCollectedMemory"]; }
			set {
				// Accepted range is 100 to 65536 inclusive. For example, 99 throws and 100 is
				// stored.
				if (value < 100 || value > 65536) {
					throw new ArgumentOutOfRangeException("MaxCollectedMemory", value, string.Format(
						System.Globalization.CultureInfo.CurrentCulture,
						"Value should be between {0} and {1}.", 100, 65536));
				}
				globalSettings["MaxCollectedMemory"] = value;
			}
		}

		public int MaxUncollectedMemory {
			get { return (int)globalSettings["MaxUncollectedMemory"]; }
			set {
				// Same 100 to 65536 range as MaxCollectedMemory.
				if (value < 100 || value > 65536) {
					throw new ArgumentOutOfRangeException("MaxCollectedMemory", value, string.Format(
						System.Globalization.CultureInfo.CurrentCulture,
						"Value should be between {0} and {1}.", 100, 65536));
				}

				globalSettings["MaxUncollectedMemory"] = value;
			}
		}

		public MemoryLeakActionType MemoryLeakAction {
			get { return (MemoryLeakActionType)(int)globalSettings["MemoryLeakAction"]; }
			set { globalSettings["MemoryLeakAction"] = (int)value; }
		}

		public SessionEndActionType SessionEndAction {
			get { return (SessionEndActionType)(int)globalSettings["SessionEndAction"]; }
			set { globalSettings["SessionEndAction"] = (int)value; }
		}

		public string AutosaveFolder {
			get { return (string)globalSettings["AutosaveFolder"]; }
			set { globalSettings["AutosaveFolder"] = value; }
		}

		public string AutosaveFilePattern {
			get { return (string)globalSettings["AutosaveFilePattern"]; }
			set { globalSettings["AutosaveFilePattern"] = value; }
		}

		internal bool GetEnableLowTrust2() {
			return (bool)globalSettings["EnableLowTrust2"];
		}

		internal void SetEnableLowTrust2(bool value) {
			globalSettings["EnableLowTrust2"] = value;
		}

		public bool CollectFullSnapshot {
			get { return (bool)globalSettings["CollectFullSnapshot"]; }
			set { globalSettings["CollectFullSnapshot"] = value; }
		}

		public bool StartUI {
			get { return (bool)globalSettings["StartUI"]; }
			set { globalSettings["StartUI"] = value; }
		}

		public bool StopSession {
			get { return (bool)globalSettings["StopSession"]; }
			set { globalSettings["StopSession"] = value; }
		}

		public bool HaltThread {
			get { return (bool)globalSettings["HaltThread"]; }
			set { globalSettings["HaltThread"] = value; }
		}

		public bool AutomaticallySaveSnapShots {
			get { return (bool)globalSettings["AutomaticallySaveSnapShots"]; }
			set { globalSettings["AutomaticallySaveSnapShots"] = value; }
		}

		public bool IncludeInstanceData {
			get { return (bool)globalSettings["IncludeInstanceData"]; }
			set { globalSettings["IncludeInstanceData"] = value; }
		}

		public int MaxTriggeredSnapShots {
			get { return (int)globalSettings["MaxTriggeredSnapShots"]; }
			set { globalSettings["MaxTriggeredSnapShots"] = value; }
		}

		public bool SelectSaveSnapShots {
			get { return (bool)globalSettings["SelectSaveSnapShots"]; }
			set { globalSettings["SelectSaveSnapShots"] = value; }
		}

		/// <summary>
		/// Always returns SymbolStore. The stored LoadSymbols value is never read here.
		/// </summary>
		public SymbolLoadMode LoadSymbols {
			get { return SymbolLoadMode.SymbolStore; }
		}

		public bool AutoCollectSnapshots {
			get { return (bool)globalSettings["AutoCollectSnapshots"]; }
			set { globalSettings["AutoCollectSnapshots"] = value; }
		}

		public int AutoCollectInterval {
			get { return (int)globalSettings["AutoCollectInterval"]; }
			set { globalSettings["AutoCollectInterval"] = value; }
		}

		public bool AutoStopSession {
			get { return (bool)globalSettings["AutoStopSession"]; }
			set { globalSettings["AutoStopSession"] = value; }
		}

		public bool IncludeInstanceAddress {
			get { return (bool)globalSettings["IncludeInstanceAddress"]; }
			set { globalSettings["IncludeInstanceAddress"] = value; }
		}

		public int AutoCollectStopCount {
			get { return (int)globalSettings["AutoCollectStopCount"]; }
			set { globalSettings["AutoCollectStopCount"] = value; }
		}

		public AppDomainThreadMode AppDomainThreadTracking {
			get {
				// When ClrVersion is 0 this reports None, whatever value is stored.
				if (RuntimeContext.ClrVersion != 0) {
					return (AppDomainThreadMode)(int)globalSettings["AppDomainThreadTracking"];
				}

				return AppDomainThreadMode.None;
			}
			set { globalSettings["AppDomainThreadTracking"] = (int)value; }
		}

		public bool TrackPeakMemory {
			get { return (bool)globalSettings["TrackPeakMemory"]; }
			set { globalSettings["TrackPeakMemory"] = value; }
		}

		public int PeakMemoryTreshold {
			get { return (int)globalSettings["PeakMemoryTreshold"]; }
			set { globalSettings["PeakMemoryTreshold"] = value; }
		}

		public SettingsView Settings {
			get { return this.persistence; }
		}

		#endregion

		#region ICloneable Members

		object ICloneable.Clone() {
			return new SessionSettings(this, null);
		}

		/// <summary>
		/// Returns a copy of this instance
		/// </summary>
		public SessionSettings CreateCopy() {
			return new SessionSettings(this, null);
		}

		#endregion

		#region INotifyPropertyChanged Members

		/// <summary>
		/// Occurs when a property value changes.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged {
			add {
				PropertyChangedEventHandler prevHandler;
				PropertyChangedEventHandler newHandler;
				do {
					prevHandler = propertyChanged;
					newHandler = (PropertyChangedEventHandler)Delegate.Combine(prevHandler, value);
				} while (Interlocked.CompareExchange<PropertyChangedEventHandler>(
					ref propertyChanged, newHandler, prevHandler) != prevHandler);
			}

			remove {
				PropertyChangedEventHandler prevHandler;
				PropertyChangedEventHandler newHandler;
				do {
					prevHandler = propertyChanged;
					newHandler = (PropertyChangedEventHandler)Delegate.Remove(prevHandler, value);
				} while (Interlocked.CompareExchange<PropertyChangedEventHandler>(
					ref propertyChanged, newHandler, prevHandler) != prevHandler);
			}
		}

		#endregion

		private SettingsBase globalSettings;
		private SettingsView persistence;
		private EventHandler settingsChanged;
		private PropertyChangedEventHandler propertyChanged;
	}

	/// <summary>
	/// Holds symbol-store options and extra symbol search paths. Path arrays are copied both on the
	/// way in and on the way out, so callers cannot change the internal list.
	/// </summary>
	public class SymbolSettings : INotifyPropertyChanged {
		public SymbolSettings() {
		}

		public SymbolSettings(bool useMicrosoftSymbolStore, string symbolStoreCacheFolder, string[] symbolPaths) {
			loadFromSymbolStore_ = useMicrosoftSymbolStore;
			symbolStoreCacheFolder_ = symbolStoreCacheFolder ?? "";
			symbolPath_ = symbolPaths != null ? (string[])symbolPaths.Clone() : new string[0];
		}

		public bool UseMicrosoftSymbolStore {
			get { return loadFromSymbolStore_; }
			set {
				if (loadFromSymbolStore_ != value) {
					loadFromSymbolStore_ = value;
					onSettingsChanged("UseMicrosoftSymbolStore");
				}
			}
		}

		public string SymbolStoreCacheFolder {
			get {
				if (symbolStoreCacheFolder_ == null) {
					return "";
				}
				return symbolStoreCacheFolder_;
			}
			set {
				if (symbolStoreCacheFolder_ != value) {
					symbolStoreCacheFolder_ = value;
					onSettingsChanged("SymbolStoreCacheFolder");
				}
			}
		}

		/// <summary>
		/// An empty or null folder defaults to a Symbols folder under local application data. If
		/// the folder cannot be created, the empty string is returned.
		/// </summary>
		internal static string ResolveCacheFolder(string defaultFolder) {
			string persistedFolder = defaultFolder;
			if (persistedFolder == null || persistedFolder.Length == 0) {
				persistedFolder = PathHelper.GetSpecialFolder(Environment.SpecialFolder.LocalApplicationData);
				persistedFolder = Path.Combine(persistedFolder, @"GaltaVan\MemProfiler4\Symbols");
			}

			try {
				Directory.CreateDirectory(persistedFolder);
			} catch (Exception) {
				persistedFolder = String.Empty;
			}

			return persistedFolder;
		}

		internal static string BuildSymbolServerPath(string defaultFolder) {
			string persistedFolder = ResolveCacheFolder(defaultFolder);
			return "SRV*" + persistedFolder + "*http://msdl.microsoft.com/download/symbols";
		}

		/// <summary>
		/// With the store enabled, useSymbolStore picks between the full server path and the local
		/// cache folder only. The user paths follow, separated by semicolons.
		/// </summary>
		public string BuildSearchPath(bool useSymbolStore) {
			System.Text.StringBuilder searchPath = new System.Text.StringBuilder();

			if (loadFromSymbolStore_ && useSymbolStore != false) {
				searchPath.Append(BuildSymbolServerPath(symbolStoreCacheFolder_));
			} else if (loadFromSymbolStore_) {
				string persistedFolder = ResolveCacheFolder(symbolStoreCacheFolder_);
				searchPath.Append(persistedFolder);
			}

			foreach (string path in symbolPath_) {
				if (searchPath.Length > 0) {
					searchPath.Append(";");
				}
				searchPath.Append(path);
			}

			return searchPath.ToString();
		}

		public string[] GetSymbolPaths() {
			return (string[])symbolPath_.Clone();
		}

		/// <summary>
		/// Replaces the symbol path list. Null becomes an empty list, and no change event is
		/// raised.
		/// </summary>
		public void PropertyChanged(string[] value) {
			if (value == null) {
				symbolPath_ = new string[0];
			} else {
				symbolPath_ = (string[])value.Clone();
			}
		}

		private void onSettingsChanged(string propertyName) {
			if (propertyChanged != null) {
				propertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged {
			add {
				PropertyChangedEventHandler prevHandler;
				PropertyChangedEventHandler newHandler;
				do {
					prevHandler = propertyChanged;
					newHandler = (PropertyChangedEventHandler)Delegate.Combine(prevHandler, value);
				} while (Interlocked.CompareExchange<PropertyChangedEventHandler>(
					ref propertyChanged, newHandler, prevHandler) != prevHandler);
			}

			remove {
				PropertyChangedEventHandler prevHandler;
				PropertyChangedEventHandler newHandler;
				do {
					prevHandler = propertyChanged;
					newHandler = (PropertyChangedEventHandler)Delegate.Remove(prevHandler, value);
				} while (Interlocked.CompareExchange<PropertyChangedEventHandler>(
					ref propertyChanged, newHandler, prevHandler) != prevHandler);
			}
		}

		private bool loadFromSymbolStore_;
		private string symbolStoreCacheFolder_;

		private string[] symbolPath_ = new string[0];

		private PropertyChangedEventHandler propertyChanged;
	}
}

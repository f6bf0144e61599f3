using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Security;
using System.Threading;

using GaltaVan;
using GaltaVan.NetMemProfiler;
using GaltaVan.Profiler.Memory.ResourceTracker;

namespace GaltaVan.Profiler {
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
					// Delegates are immutable, so Combine builds a new list. The exchange stores
					// it only if the field still holds prevHandler. When two adds race, the loser
					// loops and combines onto the winner's list, so neither handler is lost.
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
					// Removing a handler that was never added gives back the same list, and the
					// exchange stores it unchanged.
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
		/// Initializes settings kept in <paramref name="settingsStore"/>: keys it does not hold yet
		/// get their defaults, and every change is written to it.
		/// </summary>
		internal SessionSettings(ProfilerSettingsProvider settingsStore) {
			// Set before InitializeSettings, whose null check then keeps this store instead of
			// creating a new one, and hooks its events.
			globalSettings = settingsStore;
			InitializeSettings();
		}

		/// <summary>
		/// Initializes a copy of <paramref name="other"/>'s values.
		/// </summary>
		internal SessionSettings(SessionSettings other) {
			if (other == null) {
				throw new ArgumentNullException("other");
			}

			// globalSettings is still null here, so a fresh store with defaults is made, and
			// other's values are copied into it. The copy shares neither the store nor other's
			// handlers.
			InitializeSettings();
			globalSettings.CopyFrom(other.globalSettings);
		}

		/// <summary>
		/// Initializes the settings from their serialized form, where enum-valued keys are
		/// numbers. Null gives the defaults.
		/// </summary>
		internal SessionSettings(GaltaVan.NetMemProfiler.Core.Serialization.SessionSettings settings) {
			// Defaults and event hookup come first, so a null argument still gives a complete set
			// of keys.
			InitializeSettings();
			if (settings == null) {
				return;
			}

			globalSettings["EnableDelayedObjectCleanup"] = settings.EnableDelayedObjectCleanup;
			globalSettings["EnableRootIdentification"] = settings.EnableRootIdentification;
			globalSettings["CollectRealTime"] = settings.CollectRealTime;
			globalSettings["MaxCollectedMemory"] = settings.MaxCollectedMemory;
			globalSettings["MaxUncollectedMemory"] = settings.MaxUncollectedMemory;
			globalSettings["EnableDisposeTracker"] = settings.EnableDisposeTracker;
			globalSettings["DisableInlining"] = settings.DisableInlining;
			globalSettings["EnableResourceTracker"] = settings.EnableResourceTracker;
			globalSettings["HookAllUnmanagedFunctions"] = settings.HookAllUnmanagedFunctions;
			globalSettings["UseCodeInjection"] = settings.UseCodeInjection;
			globalSettings["EnableNativeProfiling"] = settings.EnableNativeProfiling;
			globalSettings["InstanceTracking"] = settings.InstanceTracking;
			globalSettings["TrackHeapUtilization"] = settings.TrackHeapUtilization;
			// Enum-valued keys hold ints, which is what the int-cast getters and ToSerializable
			// expect.
			globalSettings["SessionEndAction"] = settings.SessionEndAction;
			// Null folder or pattern is stored as an empty string, so the string keys never
			// receive null from this path.
			globalSettings["AutosaveFolder"] = settings.AutosaveFolder ?? "";
			globalSettings["AutosaveFilePattern"] = settings.AutosaveFilePattern ?? "";
			globalSettings["MemoryLeakAction"] = settings.MemoryLeakAction;
			globalSettings["EnableLowTrust2"] = settings.EnableLowTrust2;
			globalSettings["CollectFullSnapshot"] = settings.CollectFullSnapshot;
			globalSettings["StartUI"] = settings.StartUI;
			globalSettings["StopSession"] = settings.StopSession;
			globalSettings["HaltThread"] = settings.HaltThread;
			globalSettings["EnableAllocationCallStacks"] = settings.EnableAllocationCallStacks;
			globalSettings["AutomaticallySaveSnapShots"] = settings.AutomaticallySaveSnapShots;
			globalSettings["IncludeInstanceData"] = settings.IncludeInstanceData;
			globalSettings["MaxTriggeredSnapShots"] = settings.MaxTriggeredSnapShots;
			globalSettings["SelectSaveSnapShots"] = settings.SelectSaveSnapShots;
			globalSettings["LoadSymbols"] = settings.LoadSymbols;
			globalSettings["AutoCollectSnapshots"] = settings.AutoCollectSnapshots;
			globalSettings["AutoCollectInterval"] = settings.AutoCollectInterval;
			globalSettings["AutoCollectStopCount"] = settings.AutoCollectStopCount;
			globalSettings["AutoStopSession"] = settings.AutoStopSession;
			globalSettings["IncludeInstanceAddress"] = settings.IncludeInstanceAddress;
			globalSettings["TrackPeakMemory"] = settings.TrackPeakMemory;
			globalSettings["PeakMemoryTreshold"] = settings.PeakMemoryTreshold;
			globalSettings["AppDomainThreadTracking"] = settings.AppDomainThreadTracking;
		}

		/// <summary>
		/// Returns the serialized form of the stored values (edition gates apply when the values
		/// are read back, not here).
		/// </summary>
		internal GaltaVan.NetMemProfiler.Core.Serialization.SessionSettings ToSerializable() {
			// Each unboxing cast must match the type the key holds. For example, an int stored
			// under a bool key throws InvalidCastException. Values are read raw, so LoadSymbols is
			// written as stored, not as the property reports.
			return new GaltaVan.NetMemProfiler.Core.Serialization.SessionSettings {
				EnableDelayedObjectCleanup = (bool)globalSettings["EnableDelayedObjectCleanup"],
				EnableRootIdentification = (bool)globalSettings["EnableRootIdentification"],
				CollectRealTime = (bool)globalSettings["CollectRealTime"],
				MaxCollectedMemory = (int)globalSettings["MaxCollectedMemory"],
				MaxUncollectedMemory = (int)globalSettings["MaxUncollectedMemory"],
				EnableDisposeTracker = (bool)globalSettings["EnableDisposeTracker"],
				DisableInlining = (bool)globalSettings["DisableInlining"],
				EnableResourceTracker = (bool)globalSettings["EnableResourceTracker"],
				HookAllUnmanagedFunctions = (bool)globalSettings["HookAllUnmanagedFunctions"],
				UseCodeInjection = (int)globalSettings["UseCodeInjection"],
				EnableNativeProfiling = (bool)globalSettings["EnableNativeProfiling"],
				InstanceTracking = (int)globalSettings["InstanceTracking"],
				TrackHeapUtilization = (bool)globalSettings["TrackHeapUtilization"],
				SessionEndAction = (int)globalSettings["SessionEndAction"],
				AutosaveFolder = (string)globalSettings["AutosaveFolder"],
				AutosaveFilePattern = (string)globalSettings["AutosaveFilePattern"],
				MemoryLeakAction = (int)globalSettings["MemoryLeakAction"],
				EnableLowTrust2 = (bool)globalSettings["EnableLowTrust2"],
				CollectFullSnapshot = (bool)globalSettings["CollectFullSnapshot"],
				StartUI = (bool)globalSettings["StartUI"],
				StopSession = (bool)globalSettings["StopSession"],
				HaltThread = (bool)globalSettings["HaltThread"],
				EnableAllocationCallStacks = (bool)globalSettings["EnableAllocationCallStacks"],
				AutomaticallySaveSnapShots = (bool)globalSettings["AutomaticallySaveSnapShots"],
				IncludeInstanceData = (bool)globalSettings["IncludeInstanceData"],
				MaxTriggeredSnapShots = (int)globalSettings["MaxTriggeredSnapShots"],
				SelectSaveSnapShots = (bool)globalSettings["SelectSaveSnapShots"],
				LoadSymbols = (int)globalSettings["LoadSymbols"],
				AutoCollectSnapshots = (bool)globalSettings["AutoCollectSnapshots"],
				AutoCollectInterval = (int)globalSettings["AutoCollectInterval"],
				AutoCollectStopCount = (int)globalSettings["AutoCollectStopCount"],
				AutoStopSession = (bool)globalSettings["AutoStopSession"],
				IncludeInstanceAddress = (bool)globalSettings["IncludeInstanceAddress"],
				TrackPeakMemory = (bool)globalSettings["TrackPeakMemory"],
				PeakMemoryTreshold = (int)globalSettings["PeakMemoryTreshold"],
				AppDomainThreadTracking = (int)globalSettings["AppDomainThreadTracking"]
			};
		}

		/// <summary>
		/// Registers every setting key with its default value. The properties below index by these
		/// exact names, and each property casts to the type of its default, so a changed default
		/// type breaks that property's cast.
		/// </summary>
		private void InitializeSettings() {
			// Only the parameterless and copy constructors reach this with null.
			if (globalSettings == null) {
				globalSettings = new ProfilerSettingsProvider();
			}

			// Initialize global settings.
			// By default the autosave folder is the personal folder, e.g. 
			// C:\Documents and Settings\[username]\My Documents (since 
			// that normally works in IIS and DCOM).

			string personalFolder = InternalUtilities.GetSpecialFolder(Environment.SpecialFolder.Personal);

			// Both memory defaults, 1024 and 2048, lie inside the 100 to 65536 range the setters
			// enforce. Defaults do not pass through those setters.
			globalSettings.Initialize(new ProfilerSettingsProvider.Entry[] {
				new ProfilerSettingsProvider.Entry("EnableDelayedObjectCleanup", true),
				new ProfilerSettingsProvider.Entry("EnableRootIdentification", true),
				new ProfilerSettingsProvider.Entry("CollectRealTime", true),
				new ProfilerSettingsProvider.Entry("MaxCollectedMemory", 1024),
				new ProfilerSettingsProvider.Entry("MaxUncollectedMemory", MaxUncollectedMemoryDefault),
				new ProfilerSettingsProvider.Entry("EnableDisposeTracker", true),
				new ProfilerSettingsProvider.Entry("DisableInlining", false),
				new ProfilerSettingsProvider.Entry("EnableResourceTracker", false),
				new ProfilerSettingsProvider.Entry("HookAllUnmanagedFunctions", true),
				new ProfilerSettingsProvider.Entry("UseCodeInjection", (int)CodeInjection.Always),
				new ProfilerSettingsProvider.Entry("EnableNativeProfiling", false),
				new ProfilerSettingsProvider.Entry("InstanceTracking", (int)GaltaVan.Profiler.InstanceTracking.Full),
				new ProfilerSettingsProvider.Entry("TrackHeapUtilization", false),
				new ProfilerSettingsProvider.Entry("SessionEndAction", (int)GaltaVan.Profiler.SessionEndAction.AskUser),
				new ProfilerSettingsProvider.Entry("AutosaveFolder", personalFolder),
				new ProfilerSettingsProvider.Entry("AutosaveFilePattern", "Autosaved session (%DATE% %TIME%)"),
				new ProfilerSettingsProvider.Entry("MemoryLeakAction", (int)GaltaVan.Profiler.MemoryLeakAction.AskUser),
				new ProfilerSettingsProvider.Entry("EnableLowTrust2", true),
				new ProfilerSettingsProvider.Entry("CollectFullSnapshot", true),
				new ProfilerSettingsProvider.Entry("StartUI", true),
				new ProfilerSettingsProvider.Entry("StopSession", false),
				new ProfilerSettingsProvider.Entry("HaltThread", true),
				new ProfilerSettingsProvider.Entry("EnableAllocationCallStacks", true),
				new ProfilerSettingsProvider.Entry("AutomaticallySaveSnapShots", true),
				new ProfilerSettingsProvider.Entry("IncludeInstanceData", true),
				new ProfilerSettingsProvider.Entry("MaxTriggeredSnapShots", 10),
				new ProfilerSettingsProvider.Entry("SelectSaveSnapShots", true),
				new ProfilerSettingsProvider.Entry("LoadSymbols", (int)SymbolLoad.WhenViewable),
				new ProfilerSettingsProvider.Entry("AutoCollectSnapshots", false),
				new ProfilerSettingsProvider.Entry("AutoCollectInterval", 10),
				new ProfilerSettingsProvider.Entry("AutoCollectStopCount", 1),
				new ProfilerSettingsProvider.Entry("AutoStopSession", false),
				new ProfilerSettingsProvider.Entry("IncludeInstanceAddress", false),
				new ProfilerSettingsProvider.Entry("TrackPeakMemory", false),
				new ProfilerSettingsProvider.Entry("PeakMemoryTreshold", 10),
				new ProfilerSettingsProvider.Entry("AppDomainThreadTracking", (int)GaltaVan.Profiler.AppDomainThreadTracking.None)
			});

			// Changes in the underlying store are forwarded with this instance as the sender.
			globalSettings.PropertyChanged += new PropertyChangedEventHandler(OnSettingsPropertyChanged);
			// Hooked once per store. A store passed in from outside keeps this instance subscribed
			// for as long as the store lives.
			globalSettings.SettingsChanged += new EventHandler(OnSettingChanged);
		}

		private void OnSettingsPropertyChanged(object sender, PropertyChangedEventArgs e) {
			// The sender is replaced with this instance, so subscribers see the settings object
			// and never the store.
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

			// The stores are compared, not the instances or their handlers, so a clone compares
			// equal until one side changes. A null argument throws instead of returning false.
			return globalSettings.Equals(other.globalSettings);
		}

		#region Properties

		[Obsolete]
		public bool EnableDelayedObjectCleanup {
			// Still stored, copied and serialized like every other key.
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
			// Reported as false in the lowest edition, whatever value is stored.
			get { return ProfilerSettings.Edition != ProfilerEdition.Standard && (bool)globalSettings["EnableResourceTracker"]; }
			set { globalSettings["EnableResourceTracker"] = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating if all unmanaged functions should be hooked.
		/// </summary>
		public bool HookAllUnmanagedFunctions {
			get { return (bool)globalSettings["HookAllUnmanagedFunctions"]; }
			set { globalSettings["HookAllUnmanagedFunctions"] = value; }
		}

		public CodeInjection UseCodeInjection {
			// Any stored int converts without a check, including one with no named member, e.g. 99
			// gives (CodeInjection)99.
			get { return (CodeInjection)(int)globalSettings["UseCodeInjection"]; }
			set { globalSettings["UseCodeInjection"] = (int)value; }
		}

		public bool EnableAllocationCallStacks {
			get { return (bool)globalSettings["EnableAllocationCallStacks"]; }
			set { globalSettings["EnableAllocationCallStacks"] = value; }
		}

		public InstanceTracking InstanceTracking {
			get { return (InstanceTracking)(int)globalSettings["InstanceTracking"]; }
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
				// Only this setter checks the range. The serialized constructor and CopyFrom write
				// the key directly, so a serialized 50 is kept as 50.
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

		public MemoryLeakAction MemoryLeakAction {
			get { return (MemoryLeakAction)(int)globalSettings["MemoryLeakAction"]; }
			set { globalSettings["MemoryLeakAction"] = (int)value; }
		}

		public SessionEndAction SessionEndAction {
			get { return (SessionEndAction)(int)globalSettings["SessionEndAction"]; }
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

		/// <summary>
		/// A method pair instead of a property, and internal, so outside code neither reads nor
		/// writes this key.
		/// </summary>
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
			// No range check here, unlike the memory limits, so 0 or negative values are stored as
			// given.
			set { globalSettings["MaxTriggeredSnapShots"] = value; }
		}

		public bool SelectSaveSnapShots {
			get { return (bool)globalSettings["SelectSaveSnapShots"]; }
			set { globalSettings["SelectSaveSnapShots"] = value; }
		}

		/// <summary>
		/// Always returns Always. The stored LoadSymbols value is never read here.
		/// </summary>
		public SymbolLoad LoadSymbols {
			// There is no setter. The key is written only by the constructors, and ToSerializable
			// still writes the stored value, so the serialized form can differ from what this
			// property reports.
			get { return SymbolLoad.Always; }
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

		public AppDomainThreadTracking AppDomainThreadTracking {
			get {
				// In the lowest edition this reports None, whatever value is stored.
				if (ProfilerSettings.Edition != ProfilerEdition.Standard) {
					// The setter stores a value in every edition, so the stored value survives
					// serialization even while this getter reports None.
					return (AppDomainThreadTracking)(int)globalSettings["AppDomainThreadTracking"];
				}

				return GaltaVan.Profiler.AppDomainThreadTracking.None;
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

		#endregion

		#region ICloneable Members

		object ICloneable.Clone() {
			// Both Clone methods copy values into a new store. Subscribers of this instance are
			// not carried over to the copy.
			return new SessionSettings(this);
		}

		/// <summary>
		/// Returns a copy of this instance
		/// </summary>
		public SessionSettings Clone() {
			return new SessionSettings(this);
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
					// Same lock-free loop as SettingsChanged: a lost race retries on the newer
					// list, so no handler is dropped.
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

		/// <summary>
		/// Default of MaxUncollectedMemory, in MB.
		/// </summary>
		private const int MaxUncollectedMemoryDefault = 2048;

		/// <summary>
		/// Assigned only from the constructors, and never null once InitializeSettings has run.
		/// </summary>
		private ProfilerSettingsProvider globalSettings;
		/// <summary>
		/// Written only through the compare-and-swap loops in the event accessors.
		/// </summary>
		private EventHandler settingsChanged;
		private PropertyChangedEventHandler propertyChanged;
	}
}

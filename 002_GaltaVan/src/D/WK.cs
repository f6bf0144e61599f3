/*
 * Holds profiler settings as named values in an FT store (aqc) rather than in fields. Initialize
 * registers every key with its default, and each property reads or writes the store by key,
 * casting enums to and from int. Store notifications are re-raised with this object as sender
 * through Changed and PropertyChanged, whose add and remove use lock-free compare-and-swap loops.
 * Copies start from a new instance with defaults, then take the other store's values through
 * CopyFrom. A few getters override the stored value depending on pz, and LoadSymbols ignores the
 * store entirely.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading;

namespace D
{
    public partial class WK : ICloneable, INotifyPropertyChanged
    {
        /// <summary>
        /// Retries whenever another thread changed aqe between the read and the CompareExchange, so
        /// no concurrent subscription is lost. If two threads add at once, one exchange fails, sees
        /// the other's delegate as current, and combines onto it.
        /// </summary>
        public event EventHandler Changed
        {
            add
            {
                EventHandler current = this.aqe;
                EventHandler expected;
                do
                {
                    expected = current;
                    EventHandler combined = ( EventHandler )Delegate.Combine( ( Delegate )expected, ( Delegate )value );
                    current = Interlocked.CompareExchange<EventHandler>( ref this.aqe, combined, expected );
                }
                while ( (object)current != (object)expected );
            }
            // Same retry loop for removal. Removing a handler that is not subscribed leaves the
            // list unchanged.
            remove
            {
                EventHandler current = this.aqe;
                EventHandler expected;
                do
                {
                    expected = current;
                    EventHandler removed = ( EventHandler )Delegate.Remove( ( Delegate )expected, ( Delegate )value );
                    current = Interlocked.CompareExchange<EventHandler>( ref this.aqe, removed, expected );
                }
                while ( (object)current != (object)expected );
            }
        }

        public WK()
        {
            this.Initialize();
        }

        /// <summary>
        /// Defaults are registered first and then overwritten from copy. A null or empty extFiles
        /// returns right after the copy.
        /// </summary>
        internal WK( WK copy, string[] extFiles )
        {
            this.Initialize();
            this.CopyFrom( copy );
            if (extFiles == null || extFiles.Length <= 0)
                return;
            new TR(extFiles);
        }

        private void Initialize()
        {
            // The store is created only if it is not yet set, and the defaults below are then
            // applied to it through d.
            if (aqc == null)
                aqc = new FT();
            string specialFolder = gg.n( Environment.SpecialFolder.Personal );
            // These keys must match the strings in the accessors character for character,
            // including "PeakMemoryTreshold" and "EnableLowTrust2". Enum-valued settings are
            // stored as int, so their defaults are plain numbers.
            aqc.d( new FT.sE[] { new FT.sE( "EnableDelayedObjectCleanup", true ), new FT.sE( "EnableRootIdentification", true ), new FT.sE( "CollectRealTime", true ), new FT.sE( "MaxCollectedMemory", 1024 ), new FT.sE( "MaxUncollectedMemory", J ), new FT.sE( "EnableDisposeTracker", true ), new FT.sE( "DisableInlining", false ), new FT.sE( "EnableResourceTracker", false ), new FT.sE( "HookAllUnmanagedFunctions", true ), new FT.sE( "UseCodeInjection", 0 ), new FT.sE( "EnableNativeProfiling", false ), new FT.sE( "InstanceTracking", 2 ), new FT.sE( "TrackHeapUtilization", false ), new FT.sE( "SessionEndAction", 0 ), new FT.sE( "AutosaveFolder", (object) specialFolder ), new FT.sE( "AutosaveFilePattern", "Autosaved session (%DATE% %TIME%)" ), new FT.sE( "MemoryLeakAction", 0 ), new FT.sE( "EnableLowTrust2", true ), new FT.sE( "CollectFullSnapshot", true ), new FT.sE( "StartUI", true ), new FT.sE( "StopSession", false ), new FT.sE( "HaltThread", true ), new FT.sE( "EnableAllocationCallStacks", true ), new FT.sE( "AutomaticallySaveSnapShots", true ), new FT.sE( "IncludeInstanceData", true ), new FT.sE( "MaxTriggeredSnapShots", 10 ), new FT.sE( "SelectSaveSnapShots", true ), new FT.sE( "LoadSymbols", 1 ), new FT.sE( "AutoCollectSnapshots", false ), new FT.sE( "AutoCollectInterval", 10 ), new FT.sE( "AutoCollectStopCount", 1 ), new FT.sE( "AutoStopSession", false ), new FT.sE( "IncludeInstanceAddress", false ), new FT.sE( "TrackPeakMemory", false ), new FT.sE( "PeakMemoryTreshold", 10 ), new FT.sE( "AppDomainThreadTracking", 0 ) } );
            // aqd wraps the same store and is what the Settings property exposes.
            this.aqd = new WI(this.aqc);
            // Doing this in Initialize gives every instance, including one built by the copy
            // constructor, its own forwarding from its store.
            this.aqc.g += new PropertyChangedEventHandler( this.OnSettingPropertyChanged );
            this.aqc.h += new EventHandler( this.OnSettingsChanged );
        }

        /// <summary>
        /// Does nothing when there are no subscribers; otherwise re-raises e with this WK as
        /// sender.
        /// </summary>
        private void OnSettingPropertyChanged( object sender, PropertyChangedEventArgs e )
        {
            if( this.aqf == null)
                return;
            this.aqf((object)this, e );
        }

        private void OnSettingsChanged( object sender, EventArgs e )
        {
            if (this.aqe == null)
                return;
            this.aqe((object)this, e );
        }

        /// <summary>
        /// Throws on null. The bool result is whatever the store's t returns for the copy.
        /// </summary>
        public bool CopyFrom( WK other )
        {
            if( other == null )
                throw new ArgumentNullException( "other" );
            else
                return this.aqc.t( other.aqc );
        }

        [Obsolete]
        public bool EnableDelayedObjectCleanup
        {
            get
            {
                // Marked obsolete but still backed by the key registered in Initialize.
                return (bool)this.aqc["EnableDelayedObjectCleanup"];
            }
            set
            {
                this.aqc["EnableDelayedObjectCleanup"] = value;
            }
        }

        public bool EnableRootIdentification
        {
            get
            {
                return (bool)this.aqc["EnableRootIdentification"];
            }
            set
            {
                this.aqc["EnableRootIdentification"] = value;
            }
        }

        public bool EnableDisposeTracker
        {
            get
            {
                return (bool)this.aqc["EnableDisposeTracker"];
            }
            set
            {
                this.aqc["EnableDisposeTracker"] = value;
            }
        }

        public bool EnableResourceTracker
        {
            get
            {
                // Reports false when pz.i is zero or pz.c is set, whatever was stored. The setter
                // still stores the given value.
                if ((int)pz.i == 0 || pz.c)
                    return false;
                else
                    return (bool)this.aqc["EnableResourceTracker"];
            }
            set
            {
                this.aqc["EnableResourceTracker"] = value;
            }
        }

        public bool HookAllUnmanagedFunctions
        {
            get
            {
                return (bool)this.aqc["HookAllUnmanagedFunctions"];
            }
            set
            {
                this.aqc["HookAllUnmanagedFunctions"] = value;
            }
        }

        public qB UseCodeInjection
        {
            get
            {
                // Stored as int, so the getter casts back to qB. The registered default is 0.
                return (qB)(int)this.aqc["UseCodeInjection"];
            }
            set
            {
                this.aqc["UseCodeInjection"] = (object)(int)value;
            }
        }

        public bool EnableAllocationCallStacks
        {
            get
            {
                return (bool)this.aqc["EnableAllocationCallStacks"];
            }
            set
            {
                this.aqc["EnableAllocationCallStacks"] = value;
            }
        }

        public Wq InstanceTracking
        {
            get
            {
                // Same int round trip; the registered default is 2.
                return (Wq)(int)this.aqc["InstanceTracking"];
            }
            set
            {
                this.aqc["InstanceTracking"] = (object)(int)value;
            }
        }

        public bool EnableNativeProfiling
        {
            get
            {
                return (bool)this.aqc["EnableNativeProfiling"];
            }
            set
            {
                this.aqc["EnableNativeProfiling"] = value;
            }
        }

        public bool DisableInlining
        {
            get
            {
                return (bool)this.aqc["DisableInlining"];
            }
            set
            {
                this.aqc["DisableInlining"] = value;
            }
        }

        public bool TrackHeapUtilization
        {
            get
            {
                return (bool)this.aqc["TrackHeapUtilization"];
            }
            set
            {
                this.aqc["TrackHeapUtilization"] = value;
            }
        }

        public bool CollectRealTime
        {
            get
            {
                return (bool)this.aqc["CollectRealTime"];
            }
            set
            {
                this.aqc["CollectRealTime"] = value;
            }
        }

        public int MaxCollectedMemory
        {
            get
            {
                return (int)this.aqc["MaxCollectedMemory"];
            }
            set
            {
                // Accepts 100 through a, inclusive. For example, 99 throws
                // ArgumentOutOfRangeException stating both bounds and leaves the store unchanged.
                // The default of 1024 is registered without this check.
                if ( value < 100 || value > a )
                    throw new ArgumentOutOfRangeException( "MaxCollectedMemory", (object)value, string.Format( (IFormatProvider)CultureInfo.CurrentCulture, "Value should be between {0} and {1}.", new object[2]
        {
          (object) 100,
          (object) a
                    } ) );
                this.aqc["MaxCollectedMemory"] = value;
            }
        }

        public int MaxUncollectedMemory
        {
            get
            {
                return (int)this.aqc["MaxUncollectedMemory"];
            }
            set
            {
                // Same range as MaxCollectedMemory. The default J is registered without passing
                // through this check.
                if ( value < 100 || value > a )
                    throw new ArgumentOutOfRangeException( "MaxUncollectedMemory", (object)value, string.Format( (IFormatProvider)CultureInfo.CurrentCulture, "Value should be between {0} and {1}.", new object[2]
        {
          (object) 100,
          (object) a
                    } ) );
                this.aqc["MaxUncollectedMemory"] = value;
            }
        }

        public WD MemoryLeakAction
        {
            get
            {
                return (WD)(int)this.aqc["MemoryLeakAction"];
            }
            set
            {
                this.aqc["MemoryLeakAction"] = (object)(int)value;
            }
        }

        public Wp SessionEndAction
        {
            get
            {
                return (Wp)(int)this.aqc["SessionEndAction"];
            }
            set
            {
                this.aqc["SessionEndAction"] = (object)(int)value;
            }
        }

        public string AutosaveFolder
        {
            get
            {
                // The default is the Personal special folder, as resolved by gg.n when the
                // instance was initialized.
                return (string)this.aqc["AutosaveFolder"];
            }
            set
            {
                this.aqc["AutosaveFolder"] = value;
            }
        }

        public string AutosaveFilePattern
        {
            get
            {
                // The default pattern holds the %DATE% and %TIME% tokens as literal text.
                return (string)this.aqc["AutosaveFilePattern"];
            }
            set
            {
                this.aqc["AutosaveFilePattern"] = value;
            }
        }

        internal bool IsLowTrustEnabled()
        {
            // The low-trust flag is kept under the key EnableLowTrust2 and exposed through methods
            // rather than a property.
            return (bool)this.aqc["EnableLowTrust2"];
        }

        internal void SetLowTrustEnabled( bool value )
        {
            this.aqc["EnableLowTrust2"] = value;
        }

        public bool CollectFullSnapshot
        {
            get
            {
                return (bool)this.aqc["CollectFullSnapshot"];
            }
            set
            {
                this.aqc["CollectFullSnapshot"] = value;
            }
        }

        public bool StartUI
        {
            get
            {
                return (bool)this.aqc["StartUI"];
            }
            set
            {
                this.aqc["StartUI"] = value;
            }
        }

        public bool StopSession
        {
            get
            {
                return (bool)this.aqc["StopSession"];
            }
            set
            {
                this.aqc["StopSession"] = value;
            }
        }

        public bool HaltThread
        {
            get
            {
                return (bool)this.aqc["HaltThread"];
            }
            set
            {
                this.aqc["HaltThread"] = value;
            }
        }

        public bool AutomaticallySaveSnapShots
        {
            get
            {
                return (bool)this.aqc["AutomaticallySaveSnapShots"];
            }
            set
            {
                this.aqc["AutomaticallySaveSnapShots"] = value;
            }
        }

        public bool IncludeInstanceData
        {
            get
            {
                return (bool)this.aqc["IncludeInstanceData"];
            }
            set
            {
                this.aqc["IncludeInstanceData"] = value;
            }
        }

        public int MaxTriggeredSnapShots
        {
            get
            {
                return (int)this.aqc["MaxTriggeredSnapShots"];
            }
            set
            {
                // No range check here: zero and negative values are stored as given.
                this.aqc["MaxTriggeredSnapShots"] = value;
            }
        }

        public bool SelectSaveSnapShots
        {
            get
            {
                return (bool)this.aqc["SelectSaveSnapShots"];
            }
            set
            {
                this.aqc["SelectSaveSnapShots"] = value;
            }
        }

        public pU LoadSymbols
        {
            get
            {
                // Always returns pU.i. The stored "LoadSymbols" value is never read.
                return pU.i;
            }
        }

        public bool AutoCollectSnapshots
        {
            get
            {
                return (bool)this.aqc["AutoCollectSnapshots"];
            }
            set
            {
                this.aqc["AutoCollectSnapshots"] = value;
            }
        }

        public int AutoCollectInterval
        {
            get
            {
                return (int)this.aqc["AutoCollectInterval"];
            }
            set
            {
                // Unchecked as well; the default is 10.
                this.aqc["AutoCollectInterval"] = value;
            }
        }

        public bool AutoStopSession
        {
            get
            {
                return (bool)this.aqc["AutoStopSession"];
            }
            set
            {
                this.aqc["AutoStopSession"] = value;
            }
        }

        public bool IncludeInstanceAddress
        {
            get
            {
                return (bool)this.aqc["IncludeInstanceAddress"];
            }
            set
            {
                this.aqc["IncludeInstanceAddress"] = value;
            }
        }

        public int AutoCollectStopCount
        {
            get
            {
                return (int)this.aqc["AutoCollectStopCount"];
            }
            set
            {
                this.aqc["AutoCollectStopCount"] = value;
            }
        }

        public WR AppDomainThreadTracking
        {
            get
            {
                // When pz.i is zero, the stored choice is ignored and WR.h is returned.
                if ((int)pz.i == 0)
                    return WR.h;
                else
                    return (WR)(int)this.aqc["AppDomainThreadTracking"];
            }
            set
            {
                this.aqc["AppDomainThreadTracking"] = (object)(int)value;
            }
        }

        public bool TrackPeakMemory
        {
            get
            {
                return (bool)this.aqc["TrackPeakMemory"];
            }
            set
            {
                this.aqc["TrackPeakMemory"] = value;
            }
        }

        public int PeakMemoryThreshold
        {
            get
            {
                // The key is spelled "PeakMemoryTreshold" to match the default registered in
                // Initialize, even though the property name differs.
                return (int)this.aqc["PeakMemoryTreshold"];
            }
            set
            {
                this.aqc["PeakMemoryTreshold"] = value;
            }
        }

        public WI Settings
        {
            get
            {
                return this.aqd;
            }
        }

        object ICloneable.Clone()
        {
            // Both clone paths build a fresh instance with its own store. Handlers subscribed to
            // this instance are not carried over.
            return ( object )new WK( this, ( string[] )null );
        }

        public WK Clone()
        {
            return new WK( this, ( string[] )null );
        }

        /// <summary>
        /// Same compare-and-swap retry as Changed, applied to aqf.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                PropertyChangedEventHandler expected;
                PropertyChangedEventHandler current = this.aqf;
                do
                {
                    expected = current;
                    PropertyChangedEventHandler combined = (PropertyChangedEventHandler) Delegate.Combine((Delegate) expected, (Delegate) value);
                    current = Interlocked.CompareExchange<PropertyChangedEventHandler>(ref this.aqf, combined, expected);
                }
                while ((object)current != (object)expected);
            }
            remove
            {
                PropertyChangedEventHandler expected;
                PropertyChangedEventHandler current = this.aqf;
                do
                {
                    expected = current;
                    PropertyChangedEventHandler removed = (PropertyChangedEventHandler) Delegate.Remove((Delegate) expected, (Delegate) value);
                    current = Interlocked.CompareExchange<PropertyChangedEventHandler>(ref this.aqf, removed, expected);
                }
                while ((object)current != (object)expected);
            }
        }
    }
}

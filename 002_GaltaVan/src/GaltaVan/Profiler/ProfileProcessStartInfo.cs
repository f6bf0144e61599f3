/*
 * Holds the settings that describe how a profiling session finds or starts its target process,
 * keeps a display name for them, and converts them to and from the serialized form in
 * GaltaVan.NetMemProfiler.Core.Serialization. Each constructor sets the fields for one kind of
 * target and then calls UpdateProfilingName. The setters of the properties the name is built from
 * call it again before raising PropertyChanged, so ProfilingName is a cached string that is only
 * as fresh as the last such call. Assign copies the target settings from another instance and
 * backs both the copy constructor and Clone. ToSerialized and the internal constructor that takes
 * the serialized type form a round trip, with FromSerialized and ToSerialized mapping
 * AllowedProcess by name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

using App;
using GaltaVan.NetMemProfiler.Core.Serialization;

namespace GaltaVan.Profiler
{
    /// <summary>
    /// Implements INotifyPropertyChanged so bound views can follow edits, and ICloneable through
    /// the protected copy constructor.
    /// </summary>
    public class ProfileProcessStartInfo : ICloneable, System.ComponentModel.INotifyPropertyChanged
    {
        public const string WebDevPrefix = "http://<webdev>/";

        /// <summary>
        /// May be null. The AttachRuntimeVersion getter substitutes an empty Version, which prints
        /// as 0.0, when this is null.
        /// </summary>
        private Version attachRuntimeVersion;
        private AttachType attachType;
        private ProfilerConnectAction connectAction;
        /// <summary>
        /// Assign builds a fresh ProcessStartInfo for this field, but the ConnectStartInfo setter
        /// stores the caller's object as given.
        /// </summary>
        private ProcessStartInfo connectStartInfo;
        private int processId;
        private string processName;
        private ProfilingType profilingType;
        private SilverlightStartType silverlightStartType;
        private bool useDumpFile;
        private WebDevVersion webDevVersion;
        private int webPort;
        private WinStoreApp winStoreApp;
        /// <summary>
        /// Not read by Assign or ToSerialized, so clones and saved settings do not carry it.
        /// </summary>
        private ProcessFilter processFilter;

        private string profilingName = String.Empty;
        private string programArguments = String.Empty;
        private string programPath = String.Empty;
        private string requestUrl = String.Empty;
        private string serviceName = String.Empty;
        private string siteName = String.Empty;
        private string virtualPath = String.Empty;
        private string workingDirectory = String.Empty;
        private string winStorePackageId = String.Empty;
        private string iisExpressAppPool = String.Empty;
        private string iisExpressConfig = String.Empty;
        private bool runAs64Bit = false;
        /// <summary>
        /// Starts at FirstManaged. Only the (ProfilingType, string) constructor widens it for IIS,
        /// IISExpress and AzureComputeEmulator targets.
        /// </summary>
        private AllowedProcess allowedProcesses = AllowedProcess.FirstManaged;
        /// <summary>
        /// Left null by default, unlike the string fields above, and passed through unchanged by
        /// Assign and by serialization.
        /// </summary>
        private string allowedAppPoolNames;

        #region [Constructors]
        /// <summary>
        /// Leaves profilingType at its default and profilingName empty. UpdateProfilingName is not
        /// called, so the name stays empty until a setter refreshes it.
        /// </summary>
        public ProfileProcessStartInfo()
        {
        }

        public ProfileProcessStartInfo( ProfilingType profilingType, string name )
        {
            this.profilingType = profilingType;
            // The name goes to programPath for the six types listed and to serviceName for
            // Service, and is dropped for all other types; for example ProfilingType.IIS with name
            // "Site" keeps both programPath and serviceName empty. A null name becomes an empty
            // string.
            if( profilingType == ProfilingType.Application || 
                profilingType == ProfilingType.WebDevServer ||
                profilingType == ProfilingType.WpfBrowserApplication || 
                profilingType == ProfilingType.Silverlight ||
                profilingType == ProfilingType.WinStoreApp ||
                profilingType == ProfilingType.MemoryDumpImport )
                this.programPath = name ?? String.Empty;
            else if( profilingType == ProfilingType.Service )
                this.serviceName = name ?? String.Empty;

            // IIS and IISExpress targets get AllWithMemoryProfiling in the Enterprise edition and
            // All otherwise, emulator targets get All, and every other type keeps the FirstManaged
            // default.
            switch ( this.profilingType )
            {
                case ProfilingType.IIS:
                case ProfilingType.IISExpress:
                    this.allowedProcesses = ProfilerSettings.Edition == ProfilerEdition.Enterprise ? AllowedProcess.AllWithMemoryProfiling : AllowedProcess.All;
                    break;
                case ProfilingType.AzureComputeEmulator:
                    this.allowedProcesses = AllowedProcess.All;
                    break;
            } 

            // Runs last so the name sees the final profilingType and path.
            UpdateProfilingName();
        }

        /// <summary>
        /// Attach target. processName is stored as given, so null stays null here, unlike the
        /// ProcessName setter which turns null into an empty string.
        /// </summary>
        public ProfileProcessStartInfo( string processName, int processId, bool useDumpFile )
        {
            this.profilingType = GaltaVan.Profiler.ProfilingType.Attach;
            this.processId = processId;
            this.processName = processName;
            this.useDumpFile = useDumpFile;

            UpdateProfilingName();
        }

        /// <summary>
        /// WebDevServer target. Fields are written directly, so the RequestUrl setter's switch of
        /// connectAction to RequestUrl does not happen and connectAction keeps its default value;
        /// null arguments are also stored as null.
        /// </summary>
        public ProfileProcessStartInfo( string programPath, string virtualPath, string requestUrl )
        {
            this.profilingType = GaltaVan.Profiler.ProfilingType.WebDevServer;
            this.programPath = programPath;
            this.requestUrl = requestUrl;
            this.virtualPath = virtualPath;

            UpdateProfilingName();
        }

        /// <summary>
        /// winStoreApp may be null, in which case GetProfilingName yields the select-prompt
        /// resource string.
        /// </summary>
        public ProfileProcessStartInfo(WinStoreApp winStoreApp)
        {
            this.profilingType = GaltaVan.Profiler.ProfilingType.WinStoreApp;
            this.winStoreApp = winStoreApp;

            UpdateProfilingName();
        }
        #endregion

        /// <summary>
        /// Rebuilds the settings from the serialized form by writing fields directly, so no
        /// PropertyChanged events fire and setter side effects such as the RequestUrl switch of
        /// connectAction are skipped.
        /// </summary>
        internal ProfileProcessStartInfo( GaltaVan.NetMemProfiler.Core.Serialization.ProfileProcessStartInfo info )
        {
            this.profilingType = (ProfilingType)info.ProfilingType;
            this.programPath = info.ProgramPath;
            this.programArguments = info.ProgramArguments;
            this.workingDirectory = info.WorkingDirectory;

            this.serviceName = info.ServiceName;
            this.webPort = info.WebPort;

            this.processId = info.ProcessId;
            this.attachType = (AttachType)info.AttachType;
            this.processName = info.ProcessName;
            // Null or empty text means no version. Any other text goes through new
            // Version(string), which throws on malformed input. A file written by ToSerialized
            // with no version set holds "0.0", which comes back as Version 0.0 rather than null.
            this.attachRuntimeVersion = string.IsNullOrEmpty( info.AttachRuntimeVersion ) ? null : new Version( info.AttachRuntimeVersion );

            // When the serialized value is absent, webDevVersion keeps its default enum value.
            if( info.WebDevVersion.HasValue )
                this.webDevVersion = (WebDevVersion)info.WebDevVersion.Value;

            this.virtualPath = info.VirtualPath;
            this.requestUrl = info.RequestUrl;

            this.connectAction = (ProfilerConnectAction)info.ConnectAction;

            // A null site becomes empty. The program, argument, directory, path and URL strings
            // above are taken as they are and may be null.
            this.siteName = info.Site ?? String.Empty;

            // The app object is looked up only for WinStoreApp targets. For other types the stored
            // ids are ignored and winStoreApp stays null.
            if( this.profilingType == ProfilingType.WinStoreApp )
                this.winStoreApp = WinStoreHelper.GetAppFromId( info.WinStorePackageId, info.WinStoreAppUserModelId );

            this.iisExpressAppPool = info.IISExpressAppPool ?? "";
            this.iisExpressConfig = info.IISExpressConfig ?? "";

            // A missing value is read as false.
            this.runAs64Bit = info.RunAs64Bit ?? false;

            // Only the four members the serialized form carries are restored. Everything else on
            // the new ProcessStartInfo keeps its defaults.
            if( info.ConnectStartInfo != null )
            {
                this.connectStartInfo = new System.Diagnostics.ProcessStartInfo();
                this.connectStartInfo.FileName = info.ConnectStartInfo.FileName;
                this.connectStartInfo.Arguments = info.ConnectStartInfo.Arguments;
                this.connectStartInfo.WorkingDirectory = info.ConnectStartInfo.WorkingDirectory;
                this.connectStartInfo.UseShellExecute = info.ConnectStartInfo.UseShellExecute;
            }

            // Throws ArgumentOutOfRangeException for a value FromSerialized does not know.
            this.allowedProcesses = FromSerialized( info.AllowedProcesses );
            this.allowedAppPoolNames = info.AllowedAppPoolNames;

            
            // Runs after all fields are set, since the name can depend on the type, path, connect
            // action, URL, service, process and app together.
            this.UpdateProfilingName();
        }

        /// <summary>
        /// Assign is virtual, so an override in a derived class runs here, before that class's own
        /// constructor body.
        /// </summary>
        protected ProfileProcessStartInfo( ProfileProcessStartInfo other )
        {
            Assign( other );
        }

        /// <summary>
        /// Raised with a property name by each notifying setter, and with a null name by Assign.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        #region [Properties]
        public Version AttachRuntimeVersion
        {
            get
            {
                // Never returns null: a null field reads as new Version(), which is 0.0.
                Version attachRuntimeVersion = this.attachRuntimeVersion;
                if( attachRuntimeVersion == null )
                    attachRuntimeVersion = new Version();

                return attachRuntimeVersion;
            }
            set
            {
                // Object.Equals compares Version by value and handles null on either side, so
                // assigning an equal version raises nothing and keeps the cached name.
                if( !Object.Equals( this.attachRuntimeVersion, value ) )
                {
                    this.attachRuntimeVersion = value;
                    UpdateProfilingName();
                    NotifyPropertyChanged( "AttachRuntimeVersion" );
                }
            }
        }

        public AttachType AttachType
        {
            get
            {
                // MemoryDumpImport targets always report NoAPI, whatever the field holds. The
                // setter still writes the field, so the stored value shows again if the type
                // changes.
                return this.profilingType == ProfilingType.MemoryDumpImport ? AttachType.NoAPI : this.attachType;
            }
            set
            {
                if( this.attachType != value )
                {
                    this.attachType = value;
                    NotifyPropertyChanged( "AttachType" );
                }
            }
        }

        public ProfilerConnectAction ConnectAction
        {
            get { return this.connectAction; }
            set
            {
                // Refreshes the name because the IIS, IISExpress and WebDevServer names depend on
                // whether the action is RequestUrl.
                if( this.connectAction != value )
                {
                    this.connectAction = value;
                    UpdateProfilingName();
                    NotifyPropertyChanged( "ConnectAction" );
                }
            }
        }

        public System.Diagnostics.ProcessStartInfo ConnectStartInfo
        {
            get { return this.connectStartInfo; }
            set 
            {
                // Compared by reference. A non-null start info also switches connectAction to
                // RunProgram, but without UpdateProfilingName or a ConnectAction notification, so
                // a cached request-URL name stays until another setter refreshes it. Assigning
                // null leaves connectAction as it was.
                if( this.connectStartInfo != value )
                {
                    this.connectStartInfo = value;

                    if( this.connectStartInfo != null )
                        this.connectAction = ProfilerConnectAction.RunProgram;
                    NotifyPropertyChanged( "ConnectStartInfo" );
                }
            }
        }


        public int ProcessId
        {
            get { return this.processId; }
            set
            {
                if( this.processId != value )
                {
                    this.processId = value;
                    UpdateProfilingName();
                    NotifyPropertyChanged( "ProcessId" );
                }
            }
        }

        public string ProcessName
        {
            get { return this.processName; }
            set
            {
                // Null is stored as empty, so clearing the name and setting it to an empty string
                // count as the same value and raise at most one change.
                if( value == null )
                    value = String.Empty;

                if( value != this.processName )
                {
                    this.processName = value;
                    UpdateProfilingName();
                    NotifyPropertyChanged( "ProcessName" );
                }
            }
        }

        /// <summary>
        /// Cached by UpdateProfilingName. It has no setter and no PropertyChanged of its own, so
        /// listeners re-read it when the property they edited reports a change; the name is
        /// refreshed before that event fires.
        /// </summary>
        public string ProfilingName
        {
            get { return this.profilingName; }
        }

        public ProfilingType ProfilingType
        {
            get
            {
                return this.profilingType;
            }
            set
            {
                // Changing the type refreshes the name but leaves allowedProcesses as it is; only
                // the (ProfilingType, string) constructor picks a per-type default.
                if( this.profilingType != value )
                {
                    this.profilingType = value;
                    UpdateProfilingName();
                    NotifyPropertyChanged( "ProfilingType" );
                }
            }
        }

        public string ProgramArguments
        {
            get { return this.programArguments; }
            set
            {
                // Null is stored as empty. The arguments appear in no name GetProfilingName
                // builds, but the name is still refreshed.
                if( value == null )
                    value = string.Empty;

                if( this.programArguments != value )
                {
                    this.programArguments = value ?? String.Empty;
                    UpdateProfilingName();
                    NotifyPropertyChanged( "ProgramArguments" );
                }
            }
        }

        public string ProgramPath
        {
            get { return this.programPath; }
            set
            {
                if( value == null )
                    value = String.Empty;

                if( this.programPath != value )
                {
                    this.programPath = value;
                    UpdateProfilingName();
                    NotifyPropertyChanged( "ProgramPath" );
                }
            }
        }

        public string RequestUrl
        {
            get { return this.requestUrl; }
            set
            {
                if( value == null )
                    value = String.Empty;
                
                if( value != this.requestUrl )
                {
                    this.requestUrl = value;

                    // A non-empty URL switches connectAction to RequestUrl, without a
                    // ConnectAction notification, before the name is refreshed, so an IIS target
                    // takes the URL form of its name at once. An empty URL leaves the action
                    // unchanged, and the name falls back to the default form.
                    if( this.requestUrl.Length > 0 )
                        this.connectAction = ProfilerConnectAction.RequestUrl;
                    UpdateProfilingName();
                    NotifyPropertyChanged( "RequestUrl" );
                }
            }
        }

        public string ServiceName
        {
            get { return this.serviceName; }
            set
            {
                // Null is stored as empty; the Service name is formatted from this value.
                if( value == null )
                    value = String.Empty;
                if( value != this.serviceName )
                {
                    this.serviceName = value;
                    UpdateProfilingName();
                    NotifyPropertyChanged( "ServiceName" );
                }
            }
        }

        public SilverlightStartType SilverlightStartType
        {
            get { return this.silverlightStartType; }
            set
            {
                // Refreshes the name, since Silverlight targets pick their name form by start
                // type.
                if( this.silverlightStartType != value )
                {
                    this.silverlightStartType = value;
                    UpdateProfilingName();
                    NotifyPropertyChanged( "SilverlightStartType" );
                }
            }
        }

        public string Site
        {
            get { return this.siteName; }
            set
            {
                // A null site is stored as empty. The site is not part of the profiling name, so
                // there is no refresh.
                if( this.siteName != value )
                {
                    this.siteName = value ?? String.Empty;
                    NotifyPropertyChanged( "Site" );
                }
            }
        }

        public bool RunAs64Bit
        {
            get { return this.runAs64Bit; }
            set
            {
                // Not part of the name; only notifies.
                if( this.runAs64Bit != value )
                {
                    this.runAs64Bit = value;
                    NotifyPropertyChanged( "RunAs64Bit" );
                }
            }
        }

        public bool UseDumpFile
        {
            get { return this.useDumpFile; }
            set
            {
                if( this.useDumpFile != value )
                {
                    this.useDumpFile = value;
                    NotifyPropertyChanged( "UseDumpFile" );
                }
            }
        }

        public string VirtualPath
        {
            get { return this.virtualPath; }
            set
            {
                // Null is stored as empty. The virtual path is not part of the name, so there is
                // no refresh.
                if( value == null )
                    value = String.Empty;

                if( this.virtualPath != value )
                {
                    this.virtualPath = value;
                    NotifyPropertyChanged( "VirtualPath" );
                }
            }
        }

        public WebDevVersion WebDevVersion
        {
            get { return this.webDevVersion; }
            set
            {
                if( this.webDevVersion != value )
                {
                    // Debug.Assert only fires in debug builds; release builds store any value
                    // without a check.
                    Debug.Assert( value == WebDevVersion.Version2 || value == WebDevVersion.Version4, "Only WebDevVersion.Version2 (the default) and WebDevVersion.Version4 can be currently be chosen in the GUI." );
                    this.webDevVersion = value;
                    NotifyPropertyChanged( "WebDevVersion" );
                }
            }
        }

        public int WebPort
        {
            get { return this.webPort; }
            set
            {
                // Plain change check and notification; the port is not part of the name.
                if( this.webPort != value )
                {
                    this.webPort = value;
                    NotifyPropertyChanged( "WebPort" );
                }
            }
        }

        public string IISExpressConfig
        {
            get { return this.iisExpressConfig; }
            set
            {
                // No null check here, so null is stored and serialized as null; the deserializing
                // constructor turns it back into an empty string.
                if( this.iisExpressConfig != value )
                {
                    this.iisExpressConfig = value;
                    NotifyPropertyChanged( "IISExpressConfig" );
                }
            }
        }

        public string IISExpressAppPool
        {
            get { return this.iisExpressAppPool; }
            set
            {
                // Same handling as IISExpressConfig: null is kept here and read back from a file
                // as an empty string.
                if( this.iisExpressAppPool != value )
                {
                    this.iisExpressAppPool = value;
                    NotifyPropertyChanged( "IISExpressAppPool" );
                }
            }
        }
        public WinStoreApp WinStoreApp
        {
            get
            {
                return this.winStoreApp;
            }
            set
            {
                // Refreshes the name, which shows the app's DisplayName, or the select-prompt
                // resource string when the app is null.
                if( this.winStoreApp != value )
                {
                    this.winStoreApp = value;
                    UpdateProfilingName();
                    NotifyPropertyChanged( "WinStoreApp" );
                }
            }
        }

        public string WorkingDirectory
        {
            get { return this.workingDirectory; }
            set
            {
                if( value == null )
                    value = String.Empty;
                // Null is stored as empty; the directory is not part of the name.
                if( this.workingDirectory != value )
                {
                    this.workingDirectory = value;
                    NotifyPropertyChanged( "WorkingDirectory" );
                }
            }
        }

        public AllowedProcess AllowedProcesses
        {
            get { return this.allowedProcesses; }
            // Plain setter with no change check, no PropertyChanged and no name refresh.
            set
            {
                this.allowedProcesses = value;
            }
        }

        public string AllowedAppPoolNames
        {
            get { return this.allowedAppPoolNames; }
            // Plain setter with no change check, no PropertyChanged and no name refresh; null is
            // kept.
            set
            {
                this.allowedAppPoolNames = value;
            }
        }

        public ProcessFilter ProcessFilter
        {
            get { return this.processFilter; }
            // Plain setter with no change check, no PropertyChanged and no name refresh.
            set
            {
                this.processFilter = value;
            }
        }
        #endregion


        /// <summary>
        /// Copies the target settings from other field by field, without going through setters,
        /// then raises a single PropertyChanged with a null name, which by the
        /// INotifyPropertyChanged convention means all properties may have changed. profilingName
        /// is copied rather than recomputed. Always returns true; derived classes can override to
        /// copy their own state.
        /// </summary>
        public virtual bool Assign( ProfileProcessStartInfo other )
        {
            if( other == null )
                throw new ArgumentNullException( "other" );
            profilingType = other.profilingType;
            profilingName = other.profilingName;

            allowedProcesses = other.allowedProcesses;
            allowedAppPoolNames = other.allowedAppPoolNames;

            programPath = other.programPath;
            programArguments = other.programArguments;
            workingDirectory = other.workingDirectory;

            serviceName = other.serviceName;
            webPort = other.webPort;

            virtualPath = other.virtualPath;
            webDevVersion = other.webDevVersion;
            siteName = other.siteName;

            iisExpressAppPool = other.iisExpressAppPool;
            iisExpressConfig = other.iisExpressConfig;

            runAs64Bit = other.runAs64Bit;

            connectAction = other.connectAction;
            // A fresh ProcessStartInfo is built so the two instances do not share one start info
            // object. Reference-typed members such as Password and the encodings are assigned, so
            // both copies point to the same objects.
            if( other.connectStartInfo != null )
            {
                System.Diagnostics.ProcessStartInfo otherConnectStartInfo = other.connectStartInfo;
                connectStartInfo = new ProcessStartInfo();
                connectStartInfo.Arguments = otherConnectStartInfo.Arguments;
                connectStartInfo.CreateNoWindow = otherConnectStartInfo.CreateNoWindow;
                // EnvironmentVariables on a new ProcessStartInfo fills itself from the current
                // process environment on first access, so it is cleared first. Without the Clear,
                // the copy would also hold this process's variables, and Add would throw on any
                // key both sides share.
                if( connectStartInfo.EnvironmentVariables != null )
                {
                    connectStartInfo.EnvironmentVariables.Clear();
                    if( otherConnectStartInfo.EnvironmentVariables != null )
                    {
                        // Each entry has a string key and value, since EnvironmentVariables is a
                        // StringDictionary.
                        foreach( DictionaryEntry de in otherConnectStartInfo.EnvironmentVariables as System.Collections.IEnumerable )
                        {
                            connectStartInfo.EnvironmentVariables.Add( (string)de.Key, (string)de.Value );
                        }
                    }
                }
                connectStartInfo.ErrorDialog = otherConnectStartInfo.ErrorDialog;
                connectStartInfo.ErrorDialogParentHandle = otherConnectStartInfo.ErrorDialogParentHandle;
                connectStartInfo.FileName = otherConnectStartInfo.FileName;
                connectStartInfo.RedirectStandardError = otherConnectStartInfo.RedirectStandardError;
                connectStartInfo.RedirectStandardInput = otherConnectStartInfo.RedirectStandardInput;
                connectStartInfo.RedirectStandardOutput = otherConnectStartInfo.RedirectStandardOutput;
                connectStartInfo.UseShellExecute = otherConnectStartInfo.UseShellExecute;
                connectStartInfo.Verb = otherConnectStartInfo.Verb;
                connectStartInfo.WindowStyle = otherConnectStartInfo.WindowStyle;
                connectStartInfo.WorkingDirectory = otherConnectStartInfo.WorkingDirectory;
                connectStartInfo.Domain = otherConnectStartInfo.Domain;
                connectStartInfo.LoadUserProfile = otherConnectStartInfo.LoadUserProfile;
                connectStartInfo.Password = otherConnectStartInfo.Password;
                connectStartInfo.StandardErrorEncoding = otherConnectStartInfo.StandardErrorEncoding;
                connectStartInfo.StandardOutputEncoding = otherConnectStartInfo.StandardOutputEncoding;
                connectStartInfo.UserName = otherConnectStartInfo.UserName;
            }
            else
                connectStartInfo = null;
            requestUrl = other.requestUrl;

            silverlightStartType = other.silverlightStartType;

            processId = other.processId;
            processName = other.processName;
            attachRuntimeVersion = other.attachRuntimeVersion;
            useDumpFile = other.useDumpFile;
            attachType = other.attachType;

            // Both instances point to the same WinStoreApp object after this.
            winStoreApp = other.winStoreApp;

            NotifyPropertyChanged( null );
            return true;
        }

        /// <summary>
        /// Derived classes override this to return their own type; the base copy constructor only
        /// builds a ProfileProcessStartInfo.
        /// </summary>
        public virtual ProfileProcessStartInfo Clone()
        {
            return new ProfileProcessStartInfo( this );
        }

        #region ICloneable Members

        /// <summary>
        /// Builds a base-class copy directly rather than calling the virtual Clone, so a derived
        /// instance cloned through ICloneable comes back as ProfileProcessStartInfo.
        /// </summary>
        object ICloneable.Clone()
        {
            return new ProfileProcessStartInfo( this );
        }

        #endregion

        internal virtual GaltaVan.NetMemProfiler.Core.Serialization.ProfileProcessStartInfo ToSerialized()
        {
            // ProcessName, AttachType, AttachRuntimeVersion and ProcessId are read through their
            // properties. A MemoryDumpImport target is therefore written with AttachType NoAPI,
            // and an unset runtime version is written as "0.0", because the getter never returns
            // null. WebDevVersion is always written as a value, even when it was absent on load.
            // Only four ConnectStartInfo members are kept, so environment variables and the other
            // start options that Assign copies are not saved.
            var result = new GaltaVan.NetMemProfiler.Core.Serialization.ProfileProcessStartInfo
            {
                ProfilingType = (GaltaVan.NetMemProfiler.Core.Serialization.ProfilingType)this.profilingType,
                ProgramPath = this.programPath,
                ProgramArguments = this.programArguments,
                WorkingDirectory = this.workingDirectory,
                ProcessName = this.ProcessName ?? "",
                AttachType = (GaltaVan.NetMemProfiler.Core.Serialization.AttachType)this.AttachType,
                AttachRuntimeVersion = ( this.AttachRuntimeVersion != null ) ? this.AttachRuntimeVersion.ToString() : string.Empty,
                ProcessId = this.ProcessId,
                ServiceName = this.serviceName,
                WebPort = this.webPort,
                WebDevVersion = new GaltaVan.NetMemProfiler.Core.Serialization.WebDevVersion?( (GaltaVan.NetMemProfiler.Core.Serialization.WebDevVersion)this.webDevVersion ),
                VirtualPath = this.virtualPath,
                RequestUrl = this.requestUrl,
                Site = this.siteName,

                IISExpressAppPool = this.iisExpressAppPool,
                IISExpressConfig = this.iisExpressConfig,

                RunAs64Bit = this.runAs64Bit,
                WinStorePackageId = this.winStoreApp != null ? this.winStoreApp.Package.Id : "",
                WinStoreAppUserModelId = this.winStoreApp != null ? this.winStoreApp.UserModelId : "",

                ConnectAction = (GaltaVan.NetMemProfiler.Core.Serialization.ProfilerConnectAction)this.connectAction,
                ConnectStartInfo = this.connectStartInfo == null ? null : new GaltaVan.NetMemProfiler.Core.Serialization.ConnectStartInfo
                {
                    FileName = this.connectStartInfo.FileName,
                    Arguments = this.connectStartInfo.Arguments,
                    WorkingDirectory = this.connectStartInfo.WorkingDirectory,
                    UseShellExecute = this.connectStartInfo.UseShellExecute
                },

                AllowedProcesses = ToSerialized( this.allowedProcesses ),
                AllowedAppPoolNames = this.allowedAppPoolNames
            };
            
            return result;
        }

        /// <summary>
        /// The file format numbers AllowedProcess in another order (FirstManaged = 0,
        /// OnlyStarted = 1), so the members are mapped by name, not by number.
        /// </summary>
        internal static AllowedProcess FromSerialized( GaltaVan.NetMemProfiler.Core.Serialization.AllowedProcess allowedProcess )
        {
            switch( allowedProcess )
            {
                case GaltaVan.NetMemProfiler.Core.Serialization.AllowedProcess.FirstManaged:
                    return AllowedProcess.FirstManaged;
                case GaltaVan.NetMemProfiler.Core.Serialization.AllowedProcess.OnlyStarted:
                    return AllowedProcess.OnlyStarted;
                case GaltaVan.NetMemProfiler.Core.Serialization.AllowedProcess.All:
                    return AllowedProcess.All;
                default:
                    throw new ArgumentOutOfRangeException( "allowedProcess", allowedProcess, "Unknown allowed process kind." );
            }
        }

        /// <summary>
        /// Maps by name, as <see cref="FromSerialized"/>. The file format has no member for
        /// AllWithMemoryProfiling, so it is written as All.
        /// </summary>
        internal static GaltaVan.NetMemProfiler.Core.Serialization.AllowedProcess ToSerialized( AllowedProcess allowedProcess )
        {
            switch( allowedProcess )
            {
                case AllowedProcess.FirstManaged:
                    return GaltaVan.NetMemProfiler.Core.Serialization.AllowedProcess.FirstManaged;
                case AllowedProcess.OnlyStarted:
                    return GaltaVan.NetMemProfiler.Core.Serialization.AllowedProcess.OnlyStarted;
                case AllowedProcess.All:
                case AllowedProcess.AllWithMemoryProfiling:
                    return GaltaVan.NetMemProfiler.Core.Serialization.AllowedProcess.All;
                default:
                    throw new ArgumentOutOfRangeException( "allowedProcess", allowedProcess, "Unknown allowed process kind." );
            }
        }

        protected void NotifyPropertyChanged( string propertyName )
        {
            // Does nothing when no handler is attached, as during construction.
            if( this.PropertyChanged != null )
                this.PropertyChanged( this, new System.ComponentModel.PropertyChangedEventArgs( propertyName ) );
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage( "Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "WebDev" )]
        protected virtual string GetProfilingName()
        {
            // Builds the display name for the current type from resource strings;
            // UpdateProfilingName caches the result. Types without a case, including None, give an
            // empty string, and a derived class can override this to name its own types.
            switch ( this.profilingType )
            {
                case ProfilingType.None:
                    return String.Empty;
                case ProfilingType.Application:
                case ProfilingType.WpfBrowserApplication:
                    try
                    {
                        // For example, a program path of C:\Apps\Tool.exe gives Tool.exe.
                        return Path.GetFileName( this.programPath );
                    }
                    catch( ArgumentException )
                    {
                        // The program path may e.g. be a Url, which cannot be used to extract file name.
                        return String.Empty;
                    }
                case ProfilingType.Attach:
                    // A null processName formats as empty text.
                    return String.Format( CultureInfo.CurrentCulture, Strings.ProfileProcessStartInfo_AttachProfilingName, processName, processId );
                case ProfilingType.MemoryDumpImport:
                    return Strings.MemoryDumpTarget;
                case ProfilingType.IIS:
                    // The URL form is used only when the action is RequestUrl and the URL is
                    // non-empty. An IIS target with RunProgram, or with an empty URL, gets the
                    // default name.
                    if( this.ConnectAction == ProfilerConnectAction.RequestUrl )
                    {
                        if( this.RequestUrl.Length > 0 )
                        {
                            return String.Format( CultureInfo.CurrentCulture, Strings.IISy_ProfilingName, RequestUrl );
                        }
                    }

                    return String.Format( CultureInfo.CurrentCulture, Strings.IISyD_ProfilingName ); 
                case ProfilingType.IISExpress:
                    if ( this.ConnectAction == ProfilerConnectAction.RequestUrl )
                    {
                        if ( this.RequestUrl.Length > 0 )
                        {
                            return String.Format( CultureInfo.CurrentCulture, Strings.IISExpressy_ProfilingName, RequestUrl );
                        }
                    }

                    return String.Format( CultureInfo.CurrentCulture, Strings.IISExpressyD_ProfilingName );
                case ProfilingType.WebDevServer:
                    // Same rule as IIS: the URL form requires both the RequestUrl action and a
                    // non-empty URL.
                    if( this.ConnectAction == ProfilerConnectAction.RequestUrl && this.RequestUrl.Length > 0 )
                    {
                        return String.Format( CultureInfo.CurrentCulture, Strings.WebDevServery_ProfilingName, RequestUrl );
                    }

                    return String.Format( CultureInfo.CurrentCulture, Strings.WebDevServeryD_ProfilingName );
                case ProfilingType.Service:
                    return String.Format( CultureInfo.CurrentCulture, Strings.ServicexD_ProfilingName, serviceName );
                case ProfilingType.Silverlight:
                    {
                        // Package starts name the file from programPath, which is left empty when
                        // GetFileName rejects the path. WebDevServer and RequestUrl starts name
                        // the request URL, and any other start type gives an empty name.
                        switch ( this.silverlightStartType )
                        {
                            case SilverlightStartType.ApplicationPackage:
                            case SilverlightStartType.OutOfBrowserApplicationPackage:
                                string packageFileName = String.Empty;
                                try
                                {
                                    packageFileName = Path.GetFileName( programPath );
                                }
                                catch( ArgumentException )
                                {
                                }

                                string desc;
                                if( this.silverlightStartType == SilverlightStartType.OutOfBrowserApplicationPackage )
                                    desc = Strings.SilverlightOOBy_ProfilingName;
                                else
                                    desc = Strings.Silverlighty_ProfilingName;

                                return String.Format( CultureInfo.CurrentCulture, desc, packageFileName );
                            case SilverlightStartType.WebDevServer:
                            case SilverlightStartType.RequestUrl:
                                return String.Format( CultureInfo.CurrentCulture, Strings.SilverlightRequesty_ProfilingName, this.requestUrl );
                            default:
                                return String.Empty;
                        }
                    }
                case ProfilingType.WinStoreApp:
                    // A null app gives the select-prompt resource string instead of a formatted
                    // name.
                    if( winStoreApp != null )
                        return String.Format( CultureInfo.CurrentCulture, Strings.WinStoreAppy_ProfilingName, winStoreApp.DisplayName );
                    else
                        return Strings.WinStoreAppySelect_ProfilingName;
                case ProfilingType.TestRunner:
                    return Strings.TestRunner_ProfilingName;
                default:
                    return String.Empty;
            }
        }

        protected void UpdateProfilingName()
        {
            // Every constructor except the parameterless one calls this, as does each setter for a
            // name input. Code that writes the fields directly must call it too, or ProfilingName
            // keeps showing the old name.
            this.profilingName = this.GetProfilingName();
        }
    }
}

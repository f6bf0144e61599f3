using System;
using System.IO;
using System.Globalization;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;

using GaltaVan;
using GaltaVan.Diagnostics;
using GaltaVan.Internal.Collections;
using GaltaVan.NetMemProfiler.Core.WinStore;
using GaltaVan.NetMemProfiler.Core.Serialization;


namespace GaltaVan.NetMemProfiler
{
    /// <summary>
    /// Represents profiler project properties. Can be serialized/deserialized as XML.
    /// </summary>
    public sealed class ProfilerProjectSettings : ICloneable, INotifyPropertyChanged
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ProfilerProjectSettings"/> class.
        /// </summary>
        public ProfilerProjectSettings()
        {
        }

        /// <summary>
        /// Builds settings from the deserialized start info; enum values are cast across, so both
        /// enum sets must keep matching numeric values.
        /// </summary>
        internal ProfilerProjectSettings( ProfileProcessStartInfo profileStartInfo )
        {
            this.profilingType = (ProfilingType)profileStartInfo.ProfilingType;
            this.programPath = profileStartInfo.ProgramPath;
            this.programArguments = profileStartInfo.ProgramArguments;
            this.workingDirectory = profileStartInfo.WorkingDirectory;
            this.serviceName = profileStartInfo.ServiceName;
            this.webPort = profileStartInfo.WebPort;
            // A null WebDevVersion leaves the field at its default instead of casting null.
            if( profileStartInfo.WebDevVersion != null )
                this.webDevVersion = (WebDevVersion)profileStartInfo.WebDevVersion;
            this.virtualPath = profileStartInfo.VirtualPath;
            this.requestUrl = profileStartInfo.RequestUrl;
            this.connectAction = (ProfilerConnectAction)profileStartInfo.ConnectAction;
            // Site is never left null, since the Site setter and serialization treat it as a
            // string.
            this.site = profileStartInfo.Site ?? "";
            // Only a store-app profiling type gets a WinStoreAppReference; for other types the
            // package and model ids are ignored.
            if( this.profilingType == ProfilingType.WindowsStoreApp )
            {
                this.winStoreApp = new WinStoreAppReference( profileStartInfo.WinStorePackageId,
                    profileStartInfo.WinStoreAppUserModelId );
            }

            // Only file name, arguments, working directory and shell-execute survive a save and
            // load; all other ProcessStartInfo fields come back as defaults.
            if( profileStartInfo.ConnectStartInfo != null )
            {
                this.connectStartInfo = new ProcessStartInfo();
                this.connectStartInfo.FileName = profileStartInfo.ConnectStartInfo.FileName;
                this.connectStartInfo.Arguments = profileStartInfo.ConnectStartInfo.Arguments;
                this.connectStartInfo.WorkingDirectory = profileStartInfo.ConnectStartInfo.WorkingDirectory;
                this.connectStartInfo.UseShellExecute = profileStartInfo.ConnectStartInfo.UseShellExecute;
            }

            // The target name is derived data and is never read from the file, so it has to be
            // rebuilt after every field is set.
            this.InitializeProfilingType();
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="ProfilerProjectSettings"/> class.
        /// </summary>
        /// <param name="profilingType">The profiling type.</param>
        /// <param name="path">The path.</param>
        public ProfilerProjectSettings( ProfilingType profilingType, string path )
        {
            this.profilingType = profilingType;
            // Path goes to ProgramPath or ServiceName depending on type; the other types ignore
            // it, and null becomes an empty string.
            switch( profilingType )
            {
                case ProfilingType.Executable:
                case ProfilingType.Silverlight4OutOfBrowser:
                case ProfilingType.Silverlight:
                case ProfilingType.WebDev:
                case ProfilingType.WindowsStoreApp:
                case ProfilingType.MemoryDump:
                    this.programPath = path ?? "";
                    break;
                case ProfilingType.WindowsService:
                    this.serviceName = path ?? "";
                    break;
            }

            InitializeProfilingType();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProfilerProjectSettings"/> class.
        /// </summary>
        /// <param name="processName">Name of the process.</param>
        /// <param name="processId">The process id.</param>
        /// <param name="useDumpFile">if set to <c>true</c> a full dump is used to acquire snapshots.</param>
        public ProfilerProjectSettings( string processName, int processId, bool useDumpFile )
        {
            // Process settings keep processName as given, so a null name shows as " (PID=n)" in
            // the target name.
            this.profilingType = ProfilingType.Process;
            this.processId = processId;
            this.processName = processName;
            this.useDumpFile = useDumpFile;
            InitializeProfilingType();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProfilerProjectSettings"/> class.
        /// </summary>
        /// <param name="programPath">The program path.</param>
        /// <param name="virtualPath">The virtual path.</param>
        /// <param name="requestUrl">The request URL.</param>
        public ProfilerProjectSettings( string programPath, string virtualPath, string requestUrl )
        {
            // These strings are stored as given, so nulls bypass the setters' empty-string rule;
            // TargetName reads requestUrl.Length only after AttachToProcess, which this
            // constructor does not set.
            this.profilingType = ProfilingType.WebDev;
            this.programPath = programPath;
            this.requestUrl = requestUrl;
            this.virtualPath = virtualPath;
            InitializeProfilingType();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProfilerProjectSettings"/> class.
        /// </summary>
        /// <param name="winStoreApp">Information about the Windows Store app to profile.</param>
        public ProfilerProjectSettings( WinStoreAppReference winStoreApp )
        {
            this.profilingType = ProfilingType.WindowsStoreApp;
            this.winStoreApp = winStoreApp;
            InitializeProfilingType();
        }

        /// <summary>
        /// Performs a "deep" copy constructor of all mutable data of the another instance of the <see cref="ProfilerProjectSettings"/> class.
        /// </summary>
        /// <param name="other">The instance to copy.</param>
        private ProfilerProjectSettings( ProfilerProjectSettings other )
        {
            // Copy raises PropertyChanged, but a new instance has no subscribers yet, so nothing
            // is notified.
            this.Copy( other );
        }

        #endregion

        #region Public members

        /// <summary>
        /// Copies the specified <see cref="ProfilerProjectSettings"/> instance into the current instance.
        /// </summary>
        /// <param name="other">The other instance.</param>
        /// <returns>Always true.</returns>
        [SuppressMessage( "Microsoft.Maintainability", "MP003:AvoidMemberAccessOnStaticData",
            Justification = "Parameter not validated as standard Copy method only." )]
        public bool Copy( ProfilerProjectSettings other )
        {
            if( other == null )
                throw new ArgumentNullException( "other" );

            // Every field must be listed here; a field added to the class but not copied would be
            // lost in Clone and Copy.
            this.profilingType = other.profilingType;
            this.targetName = other.targetName;
            this.programPath = other.programPath;
            this.programArguments = other.programArguments;
            this.workingDirectory = other.workingDirectory;
            this.serviceName = other.serviceName;
            this.webPort = other.webPort;
            this.virtualPath = other.virtualPath;
            this.webDevVersion = other.webDevVersion;
            this.site = other.site;
            this.connectAction = other.connectAction;
            // A null source ConnectStartInfo clears the target's current ConnectStartInfo.
            if( other.connectStartInfo != null )
            {
                ProcessStartInfo otherConnectStartInfo = other.connectStartInfo;
                // A fresh ProcessStartInfo is built so the copy never shares a mutable start info
                // with the source.
                this.connectStartInfo = new ProcessStartInfo();
                this.connectStartInfo.Arguments = otherConnectStartInfo.Arguments;
                this.connectStartInfo.CreateNoWindow = otherConnectStartInfo.CreateNoWindow;
                // The environment block is emptied and refilled so the copy holds exactly the
                // source's variables, not those inherited from the current process.
                if( this.connectStartInfo.EnvironmentVariables != null )
                {
                    this.connectStartInfo.EnvironmentVariables.Clear();
                    if( otherConnectStartInfo.EnvironmentVariables != null )
                    {
                        // Keys and values are cast to string; the environment dictionary holds
                        // only strings.
                        foreach( DictionaryEntry kp in otherConnectStartInfo.EnvironmentVariables )
                            this.connectStartInfo.EnvironmentVariables.Add( (string)kp.Key, (string)kp.Value );
                    }
                }
                this.connectStartInfo.ErrorDialog = otherConnectStartInfo.ErrorDialog;
                this.connectStartInfo.ErrorDialogParentHandle = otherConnectStartInfo.ErrorDialogParentHandle;
                this.connectStartInfo.FileName = otherConnectStartInfo.FileName;
                this.connectStartInfo.RedirectStandardError = otherConnectStartInfo.RedirectStandardError;
                this.connectStartInfo.RedirectStandardInput = otherConnectStartInfo.RedirectStandardInput;
                this.connectStartInfo.RedirectStandardOutput = otherConnectStartInfo.RedirectStandardOutput;
                this.connectStartInfo.UseShellExecute = otherConnectStartInfo.UseShellExecute;
                this.connectStartInfo.Verb = otherConnectStartInfo.Verb;
                this.connectStartInfo.WindowStyle = otherConnectStartInfo.WindowStyle;
                this.connectStartInfo.WorkingDirectory = otherConnectStartInfo.WorkingDirectory;
                this.connectStartInfo.Domain = otherConnectStartInfo.Domain;
                this.connectStartInfo.LoadUserProfile = otherConnectStartInfo.LoadUserProfile;
                // Password is a SecureString, so this shares the same object instead of
                // duplicating it.
                this.connectStartInfo.Password = otherConnectStartInfo.Password;
                this.connectStartInfo.StandardErrorEncoding = otherConnectStartInfo.StandardErrorEncoding;
                this.connectStartInfo.StandardOutputEncoding = otherConnectStartInfo.StandardOutputEncoding;
                this.connectStartInfo.UserName = otherConnectStartInfo.UserName;
            }
            else
                this.connectStartInfo = null;

            this.requestUrl = other.requestUrl;
            this.silverlightStartType = other.silverlightStartType;
            this.processId = other.processId;
            this.attachRuntimeVersion = other.attachRuntimeVersion;
            this.processName = other.processName;
            this.useDumpFile = other.useDumpFile;
            this.attachType = other.attachType;
            // WinStoreAppReference is shared by reference, not copied.
            this.winStoreApp = other.winStoreApp;

            // An empty property name tells listeners that all properties may have changed.
            this.OnPropertyChanged( "" );
            return true;
        }

        /// <summary>
        /// Gets the name of the profiling target.
        /// </summary>
        /// <value>The name of the profiling target.</value>
        public string TargetName
        {
            get { return this.targetName; }
        }

        /// <summary>
        /// Rebuilds targetName from the current type and fields; each setter that affects the
        /// display name must call it after storing its value.
        /// </summary>
        private void InitializeProfilingType()
        {
            switch( this.profilingType )
            {
                // ProfilingType values not listed below leave targetName unchanged.
                case ProfilingType.None:
                    this.targetName = "";
                    break;
                case ProfilingType.Executable:
                case ProfilingType.Silverlight4OutOfBrowser:
                    // GetFileName throws ArgumentException for paths with invalid characters; the
                    // old targetName is then kept.
                    try
                    {
                        this.targetName = System.IO.Path.GetFileName( this.programPath );
                    }
                    catch( ArgumentException )
                    { }
                    break;
                case ProfilingType.Process:
                    // Example: processName "app" with id 1234 gives "app (PID=1234)".
                    this.targetName = string.Format( CultureInfo.CurrentCulture, "{0} (PID={1})", this.processName, this.processId );
                    break;
                case ProfilingType.MemoryDump:
                    this.targetName = "MemoryDump";
                    break;
                case ProfilingType.Web:
                    // The URL appears in the name only when attaching and a URL is set; otherwise
                    // the fixed server label is used.
                    if( this.connectAction == ProfilerConnectAction.AttachToProcess
                        && this.requestUrl.Length > 0 )
                        this.targetName = string.Format( CultureInfo.CurrentCulture, "{0} (ASP.NET using IIS)", this.requestUrl );
                    else
                        this.targetName = string.Format( CultureInfo.CurrentCulture, "ASP.NET using IIS" );
                    break;
                case ProfilingType.WebIISExpress:
                    if( this.connectAction == ProfilerConnectAction.AttachToProcess
                        && this.requestUrl.Length > 0 )
                        this.targetName = string.Format( CultureInfo.CurrentCulture, "{0} (ASP.NET using IIS Express)", this.requestUrl );
                    else
                        this.targetName = string.Format( CultureInfo.CurrentCulture, "ASP.NET using IIS Express" );
                    break;
                case ProfilingType.WebDev:
                    if( this.connectAction == ProfilerConnectAction.AttachToProcess
                        && this.requestUrl.Length > 0 )
                        this.targetName = string.Format( CultureInfo.CurrentCulture, "{0} (ASP.NET using WebDev.WebServer)", this.requestUrl );
                    else
                        this.targetName = string.Format( CultureInfo.CurrentCulture, "ASP.NET using WebDev.WebServer" );
                    break;
                case ProfilingType.WindowsService:
                    this.targetName = string.Format( CultureInfo.CurrentCulture, "{0} (Windows Service)", this.serviceName );
                    break;
                case ProfilingType.Silverlight:
                    // Cleared first so an unlisted start type gives an empty name rather than a
                    // stale one.
                    this.targetName = "";
                    switch( this.silverlightStartType )
                    {
                        case SilverlightStartType.Web:
                        case SilverlightStartType.OutOfBrowser:
                            // Starts empty so an invalid path still yields " (Silverlight)"
                            // instead of failing.
                            string fileName = "";
                            try
                            {
                                fileName = System.IO.Path.GetFileName( this.programPath );
                            }
                            catch( ArgumentException )
                            { }

                            if( this.silverlightStartType == SilverlightStartType.OutOfBrowser )
                                this.targetName = string.Format( CultureInfo.CurrentCulture, "{0} (Out-of-browser Silverlight)", fileName );
                            else
                                this.targetName = string.Format( CultureInfo.CurrentCulture, "{0} (Silverlight)", fileName );
                            break;
                        case SilverlightStartType.Custom:
                        case SilverlightStartType.WebInvalid:
                            try
                            {
                                 // The result is discarded; the name below always uses the full
                                 // request URL.
                                 System.IO.Path.GetFileName( this.requestUrl );
                            }
                            catch( ArgumentException )
                            { }

                            this.targetName = string.Format( CultureInfo.CurrentCulture, "Silverlight {0}", this.requestUrl );
                            break;
                    }
                    break;
                case ProfilingType.WindowsStoreApp:
                    // With no app reference the name falls back to a fixed label rather than
                    // failing on null.
                    if( this.winStoreApp != null )
                        this.targetName = string.Format( CultureInfo.CurrentCulture, "{0} (Windows Store app)", this.winStoreApp.PackageName );
                    else
                        this.targetName = "Unknown Windows Store app";
                    break;
            }

        }

        /// <summary>
        /// Gets or sets the type of the profiling.
        /// </summary>
        /// <value>The type of the profiling.</value>
        public ProfilingType ProfilingType
        {
            get { return profilingType; }
            set
            {
                // Assigning the same value does nothing and raises no event.
                if( this.profilingType != value )
                {
                    this.profilingType = value;
                    this.InitializeProfilingType();
                    this.OnPropertyChanged( "ProfilingType" );
                }
            }
        }

        /// <summary>
        /// Gets or sets the type of the silver light start.
        /// </summary>
        /// <value>The type of the silver light start.</value>
        public SilverlightStartType SilverlightStartType
        {
            get { return silverlightStartType; }
            set
            {
                if( silverlightStartType != value )
                {
                    silverlightStartType = value;
                    this.InitializeProfilingType();
                    this.OnPropertyChanged( "SilverlightStartType" );
                }
            }
        }

        /// <summary>
        /// Gets or sets the Windows Store app to profile.
        /// </summary>
        /// <value>The information about the Windows Store app.</value>
        public WinStoreAppReference WinStoreApp
        {
            get { return this.winStoreApp; }
            set
            {
                if( this.winStoreApp != value )
                {
                    this.winStoreApp = value;
                    this.InitializeProfilingType();
                    this.OnPropertyChanged( "WinStoreApp" );
                }
            }
        }

        /// <summary>
        /// Unknown and VS2010 are rejected by the setter, although the loading constructor and Copy
        /// can still store them.
        /// </summary>
        public WebDevVersion WebDevVersion
        {
            get { return this.webDevVersion; }
            set
            {
                if( this.webDevVersion != value )
                {
                    // Checked only after the equality test, so reassigning the current value never
                    // throws, even for these values.
                    if( value == WebDevVersion.Unknown
                        || value == WebDevVersion.VS2010 )
                    {
                        throw new ArgumentOutOfRangeException( "value" );
                    }

                    this.webDevVersion = value;
                    OnPropertyChanged( "WebDevVersion" );
                }
            }
        }

        /// <summary>
        /// Gets or sets the program path used when <see cref="ProfilingType"/> is <see cref="ProfilingType.Executable"/> or <see cref="ProfilingType.Silverlight4OutOfBrowser"/>.
        /// </summary>
        /// <value>The program path.</value>
        public string ProgramPath
        {
            get { return this.programPath; }
            set
            {
                // Null becomes an empty string so later Length and GetFileName calls never see
                // null.
                if( value == null )
                    value = "";

                if( this.programPath != value )
                {
                    this.programPath = ( value != null ? value : "" );
                    this.InitializeProfilingType();
                    this.OnPropertyChanged( "ProgramPath" );
                }
            }
        }

        /// <summary>
        /// Gets or sets program arguments for the Executable or Silverlight.
        /// </summary>
        /// <value>The program arguments.</value>
        public string ProgramArguments
        {
            get { return this.programArguments; }
            set
            {
                if( value == null )
                    value = "";

                if( this.programArguments != value )
                {
                    // Refreshes the target name even though arguments are not used by any of its
                    // branches.
                    this.programArguments = ( value != null ? value : "" );
                    this.InitializeProfilingType();
                    this.OnPropertyChanged( "ProgramArguments" );
                }
            }
        }

        /// <summary>
        /// Gets or sets the working directory used when launching a process.
        /// </summary>
        /// <value>The working directory.</value>
        public string WorkingDirectory
        {
            get { return this.workingDirectory; }
            set
            {
                if( value == null )
                    value = "";

                if( this.workingDirectory != value )
                {
                    // Does not refresh the target name, since none of its branches use the working
                    // directory.
                    this.workingDirectory = value;
                    this.OnPropertyChanged( "WorkingDirectory" );
                }
            }
        }

        /// <summary>
        /// Gets or sets the name of the service used when <see cref="ProfilingType"/> is <see cref="ProfilingType.WindowsService"/>.
        /// </summary>
        /// <value>The name of the service.</value>
        public string ServiceName
        {
            get { return this.serviceName; }
            set
            {
                if( value == null )
                    value = "";

                if( value != this.serviceName )
                {
                    this.serviceName = value;
                    this.InitializeProfilingType();
                    this.OnPropertyChanged( "ServiceName" );
                }
            }
        }

        /// <summary>
        /// Gets or sets the virtual path used when profiling a web application.
        /// </summary>
        /// <value>The virtual path.</value>
        public string VirtualPath
        {
            get { return this.virtualPath; }
            set
            {
                if( value == null )
                    value = "";

                if( this.virtualPath != value )
                {
                    this.virtualPath = value;
                    this.OnPropertyChanged( "VirtualPath" );
                }
            }
        }

        /// <summary>
        /// Gets or sets the web port used when profiling a web application.
        /// </summary>
        /// <value>The web port.</value>
        public int WebPort
        {
            get { return this.webPort; }
            set
            {
                if( this.webPort != value )
                {
                    this.webPort = value;
                    this.OnPropertyChanged( "WebPort" );
                }
            }
        }

        public string Site
        {
            get { return this.site; }
            set
            {
                if( this.site != value )
                {
                    // The inequality test runs before the null mapping, so setting null while site
                    // is "" still raises a change event.
                    this.site = value ?? "";
                    this.OnPropertyChanged( "Site" );
                }
            }
        }

        /// <summary>
        /// Gets or sets the connect action.
        /// </summary>
        /// <value>The connect action.</value>
        public ProfilerConnectAction ConnectAction
        {
            get { return this.connectAction; }
            set
            {
                if( this.connectAction != value )
                {
                    this.connectAction = value;
                    InitializeProfilingType();
                    this.OnPropertyChanged( "ConnectAction" );
                }
            }
        }

        /// <summary>
        /// Gets or sets information about the process startup.
        /// </summary>
        /// <value>The process start info.</value>
        public ProcessStartInfo ConnectStartInfo
        {
            get { return this.connectStartInfo; }
            set
            {
                if( this.connectStartInfo != value )
                {
                    // The given ProcessStartInfo is stored by reference, so later outside changes
                    // to it show up here without an event.
                    this.connectStartInfo = value;

                    // A non-null start info forces LaunchExecutable without a separate
                    // ConnectAction event and without refreshing the target name.
                    if( this.connectStartInfo != null )
                        this.connectAction = ProfilerConnectAction.LaunchExecutable;

                    this.OnPropertyChanged( "ConnectStartInfo" );
                }
            }
        }


        /// <summary>
        /// Gets or sets the request URL used when profiling a web application
        /// or <see cref="ProfilingType.Silverlight"/>.
        /// </summary>
        /// <value>The request URL.</value>
        /// <remarks>The request URL is also used for attaching to some running web-applications.</remarks>
        public string RequestUrl
        {
            get { return this.requestUrl; }
            set
            {
                if( value == null )
                    value = "";

                if( value != this.requestUrl )
                {
                    this.requestUrl = value;
                    // A non-empty URL switches to AttachToProcess, so TargetName will then include
                    // the URL for the web types.
                    if( this.requestUrl.Length > 0 )
                        this.connectAction = ProfilerConnectAction.AttachToProcess;
                    this.InitializeProfilingType();
                    this.OnPropertyChanged( "RequestUrl" );
                }
            }
        }

        /// <summary>
        /// Gets or sets the ID of the process to profile when <see cref="ProfilingType"/> is <see cref="ProfilingType.Process"/>.
        /// </summary>
        /// <value>The id of the process.</value>
        public int ProcessId
        {
            get { return processId; }
            set
            {
                if( processId != value )
                {
                    processId = value;
                    this.InitializeProfilingType();
                    this.OnPropertyChanged( "ProcessId" );
                }
            }
        }


        /// <summary>
        /// Gets or sets the attached runtime version, for platforms that support multiple CLR implementations like
        /// .NET Framework and .NET Compact Framework.
        /// </summary>
        /// <value>The runtime version.</value>
        /// <remarks>For .NET Framework versions 2-4 this is either 2.0.xxxx or 4.0.xxxx, where xxxx is the build number.
        /// There's currently no way to select which sub-version of the .NET Framework to attach to.</remarks>
        public Version AttachRuntimeVersion
        {
            // Never returns null; when unset it returns Version(), that is 0.0.
            get { return attachRuntimeVersion ?? new Version(); }
            set
            {
                // object.Equals compares Version values and copes with null on either side.
                if( !object.Equals( this.attachRuntimeVersion, value ) )
                {
                    attachRuntimeVersion = value;
                    InitializeProfilingType();
                    this.OnPropertyChanged( "AttachRuntimeVersion" );
                }
            }
        }

        /// <summary>
        /// Gets or sets the name of the process to profile when <see cref="ProfilingType"/> is <see cref="ProfilingType.Process"/>.
        /// </summary>
        /// <value>The name of the process.</value>
        public string ProcessName
        {
            get { return this.processName; }
            set
            {
                if( value == null )
                    value = "";

                if( value != this.processName )
                {
                    this.processName = value;
                    this.InitializeProfilingType();
                    this.OnPropertyChanged( "ProcessName" );
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether a full dump should be used to acquire snapshots.
        /// </summary>
        public bool UseDumpFile
        {
            get { return useDumpFile; }
            set
            {
                if( useDumpFile != value )
                {
                    useDumpFile = value;
                    this.OnPropertyChanged( "UseDumpFile" );
                }
            }
        }

        /// <summary>
        /// Gets or sets the type of the attach.
        /// </summary>
        /// <value>The type of the attach.</value>
        /// <remarks>The attach type controls whether the profiler should only
        /// connect to the specified process or whether child processes should
        /// also be included in the profiling. Simple attach is currently only
        /// supported when using the Profiler IP API.</remarks>
        public ProfilingAttachType AttachType
        {
            get { return attachType; }
            set
            {
                if( attachType != value )
                {
                    attachType = value;
                    this.OnPropertyChanged( "AttachType" );
                }
            }
        }


        /// <summary>
        /// Clones the <see cref="ProfilerProjectSettings"/> instance.
        /// </summary>
        /// <remarks>
        /// Does a "deep" copy of all mutable properties.
        /// </remarks>
        /// <returns>The cloned instance</returns>
        object ICloneable.Clone()
        {
            return new ProfilerProjectSettings( this );
        }

        /// <summary>
        /// Clones the <see cref="ProfilerProjectSettings"/> instance.
        /// </summary>
        /// <remarks>
        /// Does a "deep" copy of all mutable properties.
        /// </remarks>
        /// <returns>The cloned instance</returns>
        public ProfilerProjectSettings Clone()
        {
            return new ProfilerProjectSettings( this );
        }

        #endregion

        #region Private members

        /// <summary>
        /// Strings start as empty, not null, so Length checks and serialization work on a freshly
        /// built instance.
        /// </summary>
        private ProfilingType profilingType;
        private string targetName = "";
        private string programPath = "";
        private string programArguments = "";
        private string workingDirectory = "";
        private string serviceName = "";
        private string virtualPath = "";
        private string site = "";
        private string requestUrl = "";
        private int webPort;
        private WebDevVersion webDevVersion;
        private ProfilerConnectAction connectAction;
        private ProcessStartInfo connectStartInfo;
        private SilverlightStartType silverlightStartType;
        private int processId;
        private Version attachRuntimeVersion;
        /// <summary>
        /// Starts as null, unlike the other strings; the setter maps null to "".
        /// </summary>
        private string processName;
        private bool useDumpFile;
        private ProfilingAttachType attachType;
        private WinStoreAppReference winStoreApp;
        private PropertyChangedEventHandler propertyChanged;

        /// <summary>
        /// Reads the delegate into a local so a handler removed on another thread cannot cause a
        /// null call between the check and the invoke.
        /// </summary>
        private void OnPropertyChanged( string property )
        {
            PropertyChangedEventHandler handler = this.propertyChanged;
            if( handler != null )
            {
                handler( this, new PropertyChangedEventArgs( property ) );
            }
        }

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            // Lock-free subscribe: retry the combine until no other thread has swapped the
            // delegate in between.
            add
            {
                PropertyChangedEventHandler handler = this.propertyChanged;
                PropertyChangedEventHandler prev;
                do
                {
                    prev = handler;
                    PropertyChangedEventHandler next = (PropertyChangedEventHandler)Delegate.Combine( prev, value );
                    handler = System.Threading.Interlocked.CompareExchange( ref this.propertyChanged, next, prev );
                }
                while( handler != prev );

            }
            // Same compare-and-swap loop as add, with removal in place of combine.
            remove
            {
                PropertyChangedEventHandler handler = this.propertyChanged;
                PropertyChangedEventHandler prev;
                do
                {
                    prev = handler;
                    PropertyChangedEventHandler next = (PropertyChangedEventHandler)Delegate.Remove( prev, value );
                    handler = System.Threading.Interlocked.CompareExchange( ref this.propertyChanged, next, prev );
                }
                while( handler != prev );
            }
        }

        #endregion

        #region Internal methods

        /// <summary>
        /// Maps onto the serialization type with enum casts, so the two enum sets must stay
        /// numerically aligned; only four ConnectStartInfo fields are kept.
        /// </summary>
        internal ProfileProcessStartInfo ToProcessStartInfo()
        {
            return new ProfileProcessStartInfo
            {
                ProfilingType = (Core.Serialization.ProfilingType)this.profilingType,
                ProgramPath = this.programPath,
                ProgramArguments = this.programArguments,
                WorkingDirectory = this.workingDirectory,
                ServiceName = this.serviceName,
                WebPort = this.webPort,
                WebDevVersion = (Core.Serialization.WebDevVersion)this.webDevVersion,
                VirtualPath = this.virtualPath,
                RequestUrl = this.requestUrl,
                Site = this.site,
                WinStorePackageId = this.winStoreApp != null ? this.winStoreApp.PackageId : "",
                WinStoreAppUserModelId = this.winStoreApp != null ? this.winStoreApp.AppUserModelId : "",
                ConnectAction = (Core.Serialization.ProfilerConnectAction)this.connectAction,
                ConnectStartInfo = this.connectStartInfo != null ? new Core.Serialization.ConnectStartInfo
                {
                    FileName = this.connectStartInfo.FileName,
                    Arguments = this.connectStartInfo.Arguments,
                    WorkingDirectory = this.connectStartInfo.WorkingDirectory,
                    UseShellExecute = this.connectStartInfo.UseShellExecute
                } : null,
            };
        }
        #endregion
    }
}

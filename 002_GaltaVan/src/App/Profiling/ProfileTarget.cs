/*
 * Holds the settings for one profiling session: the kind of target, what to start or attach to,
 * and the web, service and store-app details for it. It also keeps a display text in
 * m_FriendlyName. Each constructor first sets every string field to empty and AllowedProcesses to
 * O, then fills in what its kind needs, and most finish with RefreshDescription, which stores the
 * result of the virtual BuildDescription. Setters ignore writes of the current value, and most
 * raise PropertyChanged with their name. CopyFrom writes every field straight across without
 * events, and both Clone paths use the protected copy constructor that calls it.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace App.Profiling
{
    /// <summary>
    /// A lightweight description of what to profile and how to start or
    /// attach to it. The class is cloneable.
    /// </summary>
    public class ProfileTarget : ICloneable, INotifyPropertyChanged
    {
        /// <summary>
        /// Unlike the other constructors, this one never calls RefreshDescription, so FriendlyName
        /// stays empty and ProfilingType keeps the enum's default value until a refreshing setter
        /// runs.
        /// </summary>
        public ProfileTarget()
        {
            m_FriendlyName = string.Empty;
            m_ProgramArguments = string.Empty;
            m_RequestPath = string.Empty;
            m_RequestUrl = string.Empty;
            m_serviceName = string.Empty;

            m_Site = string.Empty;

            m_VirtualPath = string.Empty;

            m_IISExpressConfig = string.Empty;
            m_IISExpressAppPool = string.Empty;

            m_WorkingDirectory = string.Empty;

            m_AllowedProcesses = AllowedProcessKind.O;
        }

        /// <summary>
        /// The single path argument is routed by kind. For T, y, A, B, j and E it becomes the
        /// program path; for C it becomes the service name; for any other kind it is dropped. For
        /// example, (C, "MySvc") leaves ProgramPath empty and ServiceName "MySvc", and a null path
        /// becomes empty.
        /// </summary>
        public ProfileTarget(
            ProfilingKind profilingType,
            string path)
        {
            m_FriendlyName = string.Empty;
            m_ProgramArguments = string.Empty;
            m_RequestPath = string.Empty;
            m_RequestUrl = string.Empty;
            m_serviceName = string.Empty;

            m_Site = string.Empty;

            m_VirtualPath = string.Empty;

            m_IISExpressConfig = string.Empty;
            m_IISExpressAppPool = string.Empty;

            m_WorkingDirectory = string.Empty;

            m_AllowedProcesses = AllowedProcessKind.O;

            m_ProfilingType = profilingType;

            switch( profilingType )
            {
                case ProfilingKind.T:
                case ProfilingKind.y:
                case ProfilingKind.A:
                case ProfilingKind.B:
                case ProfilingKind.j:
                case ProfilingKind.E:
                    m_RequestPath = path ?? string.Empty;
                    break;

                case ProfilingKind.C:
                    m_serviceName = path ?? string.Empty;
                    break;
            }

            // A second switch sets the default allowed-process kind. V and Q pick P when
            // RuntimeContext.U equals RuntimeKind.F and O otherwise, L picks w, and any other kind
            // keeps the O set above.
            switch( m_ProfilingType )
            {
                case ProfilingKind.V:
                case ProfilingKind.Q:
                    m_AllowedProcesses = RuntimeContext.U == RuntimeKind.F ? AllowedProcessKind.P : AllowedProcessKind.O;
                    break;
                case ProfilingKind.L:
                    m_AllowedProcesses = AllowedProcessKind.w;
                    break;
            }


            // This runs last so that BuildDescription sees the kind, the path and the service name
            // already in place.
            this.RefreshDescription();
        }

        /// <summary>
        /// Builds a target of kind s, for which BuildDescription gives "name (PID=id)". For
        /// example, ("worker", 42, false) gives "worker (PID=42)".
        /// </summary>
        public ProfileTarget(string processName, int processId, bool useDumpFile)
        {
            m_FriendlyName = string.Empty;
            m_ProgramArguments = string.Empty;
            m_RequestPath = string.Empty;
            m_RequestUrl = string.Empty;
            m_serviceName = string.Empty;

            m_Site = string.Empty;

            m_VirtualPath = string.Empty;

            m_IISExpressConfig = string.Empty;
            m_IISExpressAppPool = string.Empty;

            m_WorkingDirectory = string.Empty;

            m_AllowedProcesses = AllowedProcessKind.O;

            m_ProfilingType = ProfilingKind.s;
            m_ProcessId = processId;
            m_ProcessName = processName;
            m_UseDumpFile = useDumpFile;

            this.RefreshDescription();
        }

        /// <summary>
        /// Always kind B. The three strings are stored as passed, without the null-to-empty step
        /// the setters apply.
        /// </summary>
        public ProfileTarget(string programPath, string virtualPath, string requestUrl)
        {
            m_FriendlyName = string.Empty;
            m_ProgramArguments = string.Empty;
            m_RequestPath = string.Empty;
            m_RequestUrl = string.Empty;
            m_serviceName = string.Empty;

            m_Site = string.Empty;

            m_VirtualPath = string.Empty;

            m_IISExpressConfig = string.Empty;
            m_IISExpressAppPool = string.Empty;

            m_WorkingDirectory = string.Empty;

            m_AllowedProcesses = AllowedProcessKind.O;

            m_ProfilingType = ProfilingKind.B;

            m_RequestPath = programPath;
            m_RequestUrl = requestUrl;
            m_VirtualPath = virtualPath;

            this.RefreshDescription();
        }

        /// <summary>
        /// Always kind j. BuildDescription reads the app's DisplayName, or gives a fixed text when
        /// winStoreApp is null.
        /// </summary>
        public ProfileTarget(GaltaVan.Profiler.WinStoreApp winStoreApp)
        {
            m_FriendlyName = string.Empty;
            m_ProgramArguments = string.Empty;
            m_RequestPath = string.Empty;
            m_RequestUrl = string.Empty;
            m_serviceName = string.Empty;

            m_Site = string.Empty;

            m_VirtualPath = string.Empty;

            m_IISExpressConfig = string.Empty;
            m_IISExpressAppPool = string.Empty;

            m_WorkingDirectory = string.Empty;

            m_AllowedProcesses = AllowedProcessKind.O;

            m_ProfilingType = ProfilingKind.j;
            m_WinStoreApp = winStoreApp;

            this.RefreshDescription();
        }

        /// <summary>
        /// Rebuilds a target from its serialized form. The integer enum values are cast back
        /// directly, and a C# enum cast does not check that the number matches a defined member.
        /// </summary>
        internal ProfileTarget(GaltaVan.NetMemProfiler.Core.Serialization.ProfileProcessStartInfo profileStartInfo)
        {
            m_FriendlyName = string.Empty;
            m_ProgramArguments = string.Empty;
            m_RequestPath = string.Empty;
            m_RequestUrl = string.Empty;
            m_serviceName = string.Empty;

            m_Site = string.Empty;

            m_VirtualPath = string.Empty;

            m_IISExpressConfig = string.Empty;
            m_IISExpressAppPool = string.Empty;

            m_WorkingDirectory = string.Empty;

            m_AllowedProcesses = AllowedProcessKind.O;

            m_ProfilingType = (ProfilingKind) profileStartInfo.ProfilingType;
            m_RequestPath = profileStartInfo.ProgramPath;
            m_ProgramArguments = profileStartInfo.ProgramArguments;
            m_WorkingDirectory = profileStartInfo.WorkingDirectory;
            m_serviceName = profileStartInfo.ServiceName;
            m_web_port = profileStartInfo.WebPort;
            m_ProcessId = profileStartInfo.ProcessId;
            m_AttachType = (AttachKind) profileStartInfo.AttachType;
            m_ProcessName = profileStartInfo.ProcessName;
            // An empty or null version string leaves the field null, and the getter then reports
            // 0.0. A non-empty string that Version cannot parse makes this constructor throw.
            m_AttachRuntimeVersion = !string.IsNullOrEmpty(profileStartInfo.AttachRuntimeVersion) ?
                            new Version(profileStartInfo.AttachRuntimeVersion) : null;
            // A null WebDevVersion leaves the field at the enum's default instead of casting from
            // a missing value.
            if(profileStartInfo.WebDevVersion != null)
            {
                m_WebDevVersion = (WebDevVersionKind) profileStartInfo.WebDevVersion.Value;
            }
            m_VirtualPath = profileStartInfo.VirtualPath;
            m_RequestUrl = profileStartInfo.RequestUrl;
            m_ConnectAction = (ConnectKind) profileStartInfo.ConnectAction;
            m_Site = profileStartInfo.Site ?? string.Empty;
            // The store app is resolved only for kind j; every other kind leaves m_WinStoreApp
            // null.
            if(m_ProfilingType == ProfilingKind.j)
            {
                m_WinStoreApp = WinStoreAppResolver.C(profileStartInfo.WinStorePackageId, profileStartInfo.WinStoreAppUserModelId);
            }

            m_IISExpressAppPool = profileStartInfo.IISExpressAppPool ?? "";
            m_IISExpressConfig = profileStartInfo.IISExpressConfig ?? "";

            m_RunAs64 = profileStartInfo.RunAs64Bit;

            // Only FileName, Arguments, WorkingDirectory and UseShellExecute are restored from the
            // serialized start info. The remaining ProcessStartInfo settings keep the defaults of
            // a new instance.
            if(profileStartInfo.ConnectStartInfo != null)
            {
                m_processStartInfo = new ProcessStartInfo();
                m_processStartInfo.FileName = profileStartInfo.ConnectStartInfo.FileName;
                m_processStartInfo.Arguments = profileStartInfo.ConnectStartInfo.Arguments;
                m_processStartInfo.WorkingDirectory = profileStartInfo.ConnectStartInfo.WorkingDirectory;
                m_processStartInfo.UseShellExecute = profileStartInfo.ConnectStartInfo.UseShellExecute;
            }
            // This replaces the O default set at the top of the constructor. Unlike the (kind,
            // path) constructor, no kind-based default is worked out here.
            m_AllowedProcesses = (AllowedProcessKind) profileStartInfo.AllowedProcesses;
            m_AllowedAppPoolNames = profileStartInfo.AllowedAppPoolNames;
            this.RefreshDescription();
        }

        /// <summary>
        /// The defaults set here are then overwritten by CopyFrom, which assigns every field. They
        /// matter only if a subclass override of CopyFrom skips some fields.
        /// </summary>
        protected ProfileTarget(ProfileTarget other)
        {
            m_FriendlyName = string.Empty;
            m_ProgramArguments = string.Empty;
            m_RequestPath = string.Empty;
            m_RequestUrl = string.Empty;
            m_serviceName = string.Empty;

            m_Site = string.Empty;

            m_VirtualPath = string.Empty;

            m_IISExpressConfig = string.Empty;
            m_IISExpressAppPool = string.Empty;

            m_WorkingDirectory = string.Empty;

            m_AllowedProcesses = AllowedProcessKind.O;

            this.CopyFrom(other);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The version of the .NET runtime that is used for attach profiling.
        /// </summary>
        public Version AttachRuntimeVersion
        {
            // When no version has been set, a new 0.0 Version is returned instead of null. The
            // stored field itself stays null.
            get { return m_AttachRuntimeVersion ?? new Version();}
            set
            {
                // The static object.Equals accepts null on either side. Setting null when the
                // field is already null therefore raises no event.
                if (!Equals(m_AttachRuntimeVersion, value))
                {
                    m_AttachRuntimeVersion = value;
                    this.RefreshDescription();
                    RaisePropertyChanged("AttachRuntimeVersion");
                }
            }
        }

        /// <summary>
        /// Returns the attach type to use for attaching.
        /// </summary>
        public AttachKind AttachType
        {
            get
            {
                // For kind E this getter reports M whatever was stored, but the setter still
                // changes and keeps m_AttachType. That stored value shows again once the kind
                // changes.
                return ProfilingType == ProfilingKind.E ? AttachKind.M : m_AttachType;
            }
            set
            {
                if (m_AttachType != value)
                {
                    m_AttachType = value;
                    RaisePropertyChanged("AttachType");
                }
            }
        }

        /// <summary>
        /// Gets or sets the action to perform after the profiled process
        /// has been connected to.
        /// </summary>
        public ConnectKind ConnectAction
        {
            get{ return m_ConnectAction;}
            set
            {
                if(m_ConnectAction != value)
                {
                    m_ConnectAction = value;
                    // The description is refreshed because the texts for kinds V, Q and B include
                    // the URL only when ConnectAction is U.
                    this.RefreshDescription();
                    RaisePropertyChanged("ConnectAction");
                }
            }
        }

        public System.Diagnostics.ProcessStartInfo ConnectStartInfo
        {
            // The caller's ProcessStartInfo instance itself is kept and returned, so later changes
            // to it show through this target.
            get { return m_processStartInfo; }
            set
            {
                if(m_processStartInfo != value)
                {
                    m_processStartInfo = value;
                    // A non-null start info forces ConnectAction to d by writing the field
                    // directly. That raises no ConnectAction event and does not refresh the
                    // description. Setting null leaves ConnectAction unchanged.
                    if(m_processStartInfo != null)
                        m_ConnectAction = ConnectKind.d;
                    
                    RaisePropertyChanged("ConnectStartInfo");
                }
            }
        }

        /// <summary>
        /// Gets or sets the process id used if the profiling type is
        /// an attach profiling type.
        /// </summary>
        public int ProcessId
        {
            get{ return m_ProcessId;}

            set
            {
                if(m_ProcessId != value)
                {
                    m_ProcessId = value;
                    this.RefreshDescription();
                    RaisePropertyChanged("ProcessId");
                }
            }
        }

        /// <summary>
        /// Gets or sets the process name used if the profiling type is
        /// MemoryDump or attach profiling.
        /// </summary>
        public string ProcessName
        {
            get{return m_ProcessName;}
            set
            {
                // Null is turned into empty before the comparison, so the field never holds null
                // after a set. Assigning null while the name is already empty raises no event.
                if (value == null) 
                    value = string.Empty;

                if (value != m_ProcessName)
                {
                    m_ProcessName = value;
                    this.RefreshDescription();
                    RaisePropertyChanged("ProcessName");
                }
            }
        }
        /// <summary>
        /// Read-only; it returns whatever the last RefreshDescription stored, so it can lag behind
        /// fields changed without a refresh.
        /// </summary>
        public string FriendlyName
        {
            get { return m_FriendlyName; }
        }

        /// <summary>
        /// Gets or sets the profiling type to use.
        /// </summary>
        public ProfilingKind ProfilingType
        {
            get{ return m_ProfilingType;}

            set
            {
                // Changing the kind only refreshes the description. It does not move the program
                // path into the service name or re-derive AllowedProcesses, as the (kind, path)
                // constructor does.
                if(m_ProfilingType != value)
                {
                    m_ProfilingType = value;
                    this.RefreshDescription();
                    RaisePropertyChanged("ProfilingType");
                }
            }
        }

        /// <summary>
        /// Gets or sets the program arguments to use when starting a new executable
        /// to profile.
        /// </summary>
        public string ProgramArguments
        {
            get{ return m_ProgramArguments;}

            set
            {
                if (value == null) 
                    value = string.Empty;

                if (m_ProgramArguments != value)
                {
                    m_ProgramArguments = value != null ? value : string.Empty;
                    this.RefreshDescription();
                    RaisePropertyChanged("ProgramArguments");
                }
            }
        }

        /// <summary>
        /// Gets or sets the program path to use when starting a new executable
        /// to profile.
        /// </summary>
        public string ProgramPath
        {
            // ProgramPath is backed by m_RequestPath, the same field the (kind, path) constructor
            // fills for the program-path kinds.
            get{ return m_RequestPath;}

            set
            {
                if (value == null) 
                    value = string.Empty;

                if (m_RequestPath != value)
                {
                    m_RequestPath = value;
                    this.RefreshDescription();
                    RaisePropertyChanged("ProgramPath");
                }
            }
        }

        public string RequestUrl
        {
            get { return m_RequestUrl; }
            set
            {
                if(value == null)
                    value = string.Empty;

                if(value != m_RequestUrl)
                {
                    m_RequestUrl = value;
                    // Any non-empty URL switches ConnectAction to U directly, without a
                    // ConnectAction event. The refresh after it then yields "url (ASP.NET using
                    // IIS)" style texts for V, Q and B. Clearing the URL leaves ConnectAction as
                    // it was.
                    if(m_RequestUrl.Length > 0)
                        m_ConnectAction = ConnectKind.U;
                    this.RefreshDescription();
                    RaisePropertyChanged("RequestUrl");
                }
            }
        }

        public string ServiceName
        {
            get { return m_serviceName; }
            set
            {
                if(value == null)
                    value = string.Empty;

                if(value != m_serviceName)
                {
                    m_serviceName = value;
                    // Only kind C uses the service name in its description, as "name (Windows
                    // Service)".
                    this.RefreshDescription();
                    RaisePropertyChanged("ServiceName");
                }
            }
        }

        /// <summary>
        /// The type of Silverlight profiling to use
        /// </summary>
        public SilverlightStartKind SilverlightStartType
        {
            get { return m_silverLightStartType; }
            set
            {
                if(m_silverLightStartType != value)
                {
                    m_silverLightStartType = value;
                    // Only kind y reads the start type: q and B use the program path's file name,
                    // u and A use the URL.
                    this.RefreshDescription();
                    RaisePropertyChanged("SilverlightStartType");
                }
            }
        }

        public string Site
        {
            get { return m_Site; }
            set
            {
                if(m_Site != value)
                {
                    m_Site = value ?? string.Empty;
                    RaisePropertyChanged("Site");
                }
            }
        }

        /// <summary>
        /// Indicates that the the attached process should be a specifically a 64-bit process.
        /// </summary>
        public bool RunAs64Bit
        {
            get { return m_RunAs64; }
            set
            {
                if(m_RunAs64 != value)
                {
                    m_RunAs64 = value;
                    RaisePropertyChanged("RunAs64Bit");
                }
            }
        }

        public bool UseDumpFile
        {
            get { return m_UseDumpFile; }
            set
            {
                if(m_UseDumpFile != value)
                {
                    m_UseDumpFile = value;
                    RaisePropertyChanged("UseDumpFile");
                }
            }
        }

        public string VirtualPath
        {
            get { return m_VirtualPath; }
            set {
                if(value == null)
                    value = string.Empty;

                if(m_VirtualPath != value)
                {
                    m_VirtualPath = value;
                    RaisePropertyChanged("VirtualPath");
                }
            }
        }

        public WebDevVersionKind WebDevVersion
        {
            get { return m_WebDevVersion; }
            set
            {
                if (m_WebDevVersion != value)
                {
                    // The value is checked through ArgumentGuard.M with the condition that it is
                    // neither U nor V. The check runs only when the value differs from the stored
                    // one.
                    ArgumentGuard.M(value != WebDevVersionKind.U && value != WebDevVersionKind.V,"value");
                    m_WebDevVersion = value;
                    RaisePropertyChanged("WebDevVersion");
                }
            }
        }

        public int WebPort
        {
            get { return m_web_port; }
            set
            {
                if(m_web_port != value)
                {
                    m_web_port = value;
                    RaisePropertyChanged("WebPort");
                }
            }
        }

        public string IisExpressConfig
        {
            get {return m_IISExpressConfig;}
            set
            {
                if(m_IISExpressConfig != value)
                {
                    m_IISExpressConfig = value;
                    RaisePropertyChanged("IISExpressConfig");
                }
            }
        }

        public string IisExpressAppPool
        {
            get {return m_IISExpressAppPool;}
            set
            {
                if(m_IISExpressAppPool != value)
                {
                    m_IISExpressAppPool = value;
                    RaisePropertyChanged("IISExpressAppPool");
                }
            }
        }

        public GaltaVan.Profiler.WinStoreApp WinStoreApp
        {
            get { return m_WinStoreApp; }
            set
            {
                if(m_WinStoreApp != value)
                {
                    m_WinStoreApp = value;
                    this.RefreshDescription();
                    RaisePropertyChanged("WinStoreApp");
                }
            }
        }

        public string WorkingDirectory
        {
            get {return m_WorkingDirectory;}
            set
            {
                if(value == null)
                    value = string.Empty;

                if(m_WorkingDirectory != value)
                {
                    m_WorkingDirectory = value;
                    RaisePropertyChanged("WorkingDirectory");
                }
            }
        }


        /// <summary>
        /// Gets or sets the allowed process types. By default all processes are allowed.
        /// </summary>
        public AllowedProcessKind AllowedProcesses
        {
            get {return m_AllowedProcesses;}
            set
            {
                // Stores without a change check, an event or a refresh, so bound listeners are not
                // told of this change.
                m_AllowedProcesses = value;
            }
        }

        /// <summary>
        /// A semi-colon separated list of the app pool names
        /// that are allowed for connection.
        /// </summary>
        public string AllowedAppPoolNames
        {
            get { return m_AllowedAppPoolNames; }
            set
            {
                // Stored as given; no parsing of the semicolon-separated list happens in this
                // class.
                m_AllowedAppPoolNames = value;
            }
        }

        public ProfileOptions WebServerKind
        {
            get { return m_webServerKind; }
            set
            {
                m_webServerKind = value;
            }
        }

        /// <summary>
        /// Copies by direct field writes, so no PropertyChanged event fires and RefreshDescription
        /// is not called. The description text is copied instead. A null argument throws before any
        /// field changes, and the result is always true.
        /// </summary>
        public virtual bool CopyFrom(ProfileTarget other)
        {
            if(other == null)
                throw new ArgumentNullException("other");

            this.m_ProfilingType = other.m_ProfilingType;
            this.m_FriendlyName = other.m_FriendlyName;
            this.m_AllowedProcesses = other.m_AllowedProcesses;
            this.m_AllowedAppPoolNames = other.m_AllowedAppPoolNames;
            this.m_webServerKind = other.m_webServerKind;

            this.m_RequestPath = other.m_RequestPath;
            this.m_ProgramArguments = other.m_ProgramArguments;

            this.m_WorkingDirectory = other.m_WorkingDirectory;

            this.m_serviceName = other.m_serviceName;
            this.m_web_port = other.m_web_port;
            this.m_VirtualPath = other.m_VirtualPath;
            this.m_WebDevVersion = other.m_WebDevVersion;

            this.m_Site = other.m_Site;

            this.m_IISExpressAppPool = other.m_IISExpressAppPool;
            this.m_IISExpressConfig = other.m_IISExpressConfig;

            this.m_RunAs64 = other.m_RunAs64;

            this.m_ConnectAction = other.m_ConnectAction;
            // When the source has no start info, the target's existing start info is cleared.
            if(other.m_processStartInfo != null)
            {
                ProcessStartInfo otherInfo = other.m_processStartInfo;
                // A fresh ProcessStartInfo is built, so that the two targets do not share one
                // mutable instance.
                m_processStartInfo = new ProcessStartInfo();
                this.m_processStartInfo.Arguments = otherInfo.Arguments;
                this.m_processStartInfo.CreateNoWindow = otherInfo.CreateNoWindow;

                // The EnvironmentVariables getter fills a new ProcessStartInfo with the current
                // process's environment on first access. The Clear is therefore needed: without it
                // the copy would mix in this process's variables, and Add would throw on a key
                // already present.
                if (m_processStartInfo.EnvironmentVariables != null)
                {
                    this.m_processStartInfo.EnvironmentVariables.Clear();
                    if (otherInfo.EnvironmentVariables != null)
                    {
                        foreach (DictionaryEntry entry in otherInfo.EnvironmentVariables)
                        {
                            // Entries from the StringDictionary come out as DictionaryEntry pairs,
                            // so the key and value are cast back to string for Add.
                            this.m_processStartInfo.EnvironmentVariables.Add((string)entry.Key, (string)entry.Value);
                        }
                    }
                }

                this.m_processStartInfo.ErrorDialog = otherInfo.ErrorDialog;
                this.m_processStartInfo.ErrorDialogParentHandle = otherInfo.ErrorDialogParentHandle;

                this.m_processStartInfo.FileName = otherInfo.FileName;

                this.m_processStartInfo.RedirectStandardError = otherInfo.RedirectStandardError;
                this.m_processStartInfo.RedirectStandardInput = otherInfo.RedirectStandardInput;
                this.m_processStartInfo.RedirectStandardOutput = otherInfo.RedirectStandardOutput;

                this.m_processStartInfo.UseShellExecute = otherInfo.UseShellExecute;
                this.m_processStartInfo.Verb = otherInfo.Verb;
                this.m_processStartInfo.WindowStyle = otherInfo.WindowStyle;
                this.m_processStartInfo.WorkingDirectory = otherInfo.WorkingDirectory;

                this.m_processStartInfo.Domain = otherInfo.Domain;
                this.m_processStartInfo.LoadUserProfile = otherInfo.LoadUserProfile;
                this.m_processStartInfo.Password = otherInfo.Password;
                this.m_processStartInfo.StandardErrorEncoding = otherInfo.StandardErrorEncoding;
                this.m_processStartInfo.StandardOutputEncoding = otherInfo.StandardOutputEncoding;
                this.m_processStartInfo.UserName = otherInfo.UserName;
            }
            else
                this.m_processStartInfo = null;

            this.m_RequestUrl = other.m_RequestUrl;

            this.m_silverLightStartType = other.m_silverLightStartType;

            this.m_ProcessId = other.m_ProcessId;
            this.m_ProcessName = other.m_ProcessName;

            // Version instances are immutable, so sharing the reference between the two targets is
            // enough.
            this.m_AttachRuntimeVersion = other.m_AttachRuntimeVersion;
            this.m_UseDumpFile = other.m_UseDumpFile;

            this.m_AttachType = other.m_AttachType;

            // The store app reference is shared with the source, not duplicated.
            this.m_WinStoreApp = other.m_WinStoreApp;

            return true;
        }

        /// <summary>
        /// Virtual so that a subclass can return its own type. The base version goes through the
        /// copy constructor, and so through CopyFrom.
        /// </summary>
        public virtual ProfileTarget Clone()
        {
            return new ProfileTarget(this);
        }

        #region ICloneable Members

        /// <summary>
        /// The explicit ICloneable version builds a ProfileTarget through the copy constructor
        /// directly, not through the virtual Clone.
        /// </summary>
        object ICloneable.Clone()
        {
            return new ProfileTarget(this); 
        }

        #endregion // ICloneable Members

        #region Implementation
        /// <summary>
        /// With no subscribers PropertyChanged is null and nothing happens. The name passed is the
        /// one listeners receive.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }


        /// <summary>
        /// Maps the kind, plus the path, URL, connect action or app the kind depends on, to a
        /// display text. Kinds without a case, and an invalid path for T and A, fall through to an
        /// empty string.
        /// </summary>
        protected virtual string BuildDescription()
        {
            switch(m_ProfilingType)
            {
                case ProfilingKind.I:
                    return string.Empty;
                case ProfilingKind.T:
                case ProfilingKind.A:
                    string fileName;
                    try
                    {
                        // Path.GetFileName keeps only the last segment; for example, bin\tool.exe
                        // gives tool.exe. An ArgumentException for a malformed path breaks out of
                        // the switch to the empty result at the end.
                        fileName = Path.GetFileName(m_RequestPath);
                    }
                    catch(ArgumentException)
                    {
                        break;
                    }
                    return fileName;
                case ProfilingKind.s:
                    return string.Format(CultureInfo.CurrentCulture, "{0} (PID={1})", 
                        ProcessName, ProcessId);
                case ProfilingKind.E:
                    return "MemoryDump";
                case ProfilingKind.V:
                    // A URL is shown only when ConnectAction is U and the URL is non-empty;
                    // otherwise the fixed server text is returned.
                    if (ConnectAction == ConnectKind.U && RequestUrl.Length > 0)
                    {
                        return string.Format(CultureInfo.CurrentCulture, "{0} (ASP.NET using IIS)", RequestUrl);
                    }
                    else
                    {
                        return string.Format(CultureInfo.CurrentCulture, "ASP.NET using IIS", RequestUrl);
                    }
                case ProfilingKind.Q:
                    if (ConnectAction == ConnectKind.U && RequestUrl.Length > 0)
                    {
                        return string.Format(CultureInfo.CurrentCulture, "{0} (ASP.NET using IIS Express)", RequestUrl);
                    }
                    else
                    {
                        return string.Format(CultureInfo.CurrentCulture, "ASP.NET using IIS Express", RequestUrl);
                    }
                case ProfilingKind.B:
                    if (ConnectAction == ConnectKind.U && RequestUrl.Length > 0)
                    {
                        return string.Format(CultureInfo.CurrentCulture, "{0} (ASP.NET using WebDev.WebServer)", RequestUrl);
                    }
                    else
                    {
                        return string.Format(CultureInfo.CurrentCulture, "ASP.NET using WebDev.WebServer", RequestUrl);
                    }
                case ProfilingKind.C:
                    return string.Format(CultureInfo.CurrentCulture, "{0} (Windows Service)",m_serviceName);
                case ProfilingKind.y:
                    string desc = string.Empty;
                    // Start kinds other than q, B, u and A leave desc empty, so kind y then
                    // describes itself as an empty string.
                    switch (m_silverLightStartType)
                    {
                        case SilverlightStartKind.q:
                        case SilverlightStartKind.B:
                            string serverFile = string.Empty;
                            try
                            {
                                serverFile = Path.GetFileName(m_RequestPath);
                            }
                            catch (ArgumentException)
                            {
                            }
                            // Both q and B show the program path's file name; only the suffix
                            // differs, with B marked out-of-browser. A malformed path leaves
                            // serverFile empty, so the text then starts with a blank before the
                            // suffix.
                            if (m_silverLightStartType == SilverlightStartKind.B)
                            {
                                desc = string.Format(CultureInfo.CurrentCulture, "{0} (Out-of-browser Silverlight)", serverFile);
                            }
                            else
                            {
                                desc = string.Format(CultureInfo.CurrentCulture, "{0} (Silverlight)", serverFile);
                            }
                            break;
                        case SilverlightStartKind.u:
                        case SilverlightStartKind.A:
                            string xapFile = string.Empty;
                            try
                            {
                                xapFile = Path.GetFileName(RequestUrl);
                            }
                            catch (ArgumentException)
                            {
                            }
                            // The full URL, not the file name taken above, goes into the text; for
                            // example, a URL u gives "Silverlight u".
                            desc = string.Format(CultureInfo.CurrentCulture, "Silverlight {0}", RequestUrl);
                            break;
                    }
                    return desc;
                case ProfilingKind.j:
                    if(m_WinStoreApp != null)
                    {
                        return string.Format(CultureInfo.CurrentCulture, "{0} (Windows Store app)", m_WinStoreApp.DisplayName);
                    }
                    else
                    {
                        return "Unknown Windows Store app";
                    }
                case ProfilingKind.G:
                    return "Unit Tests";
            }
            return string.Empty;
        }


        /// <summary>
        /// Must run after any change to a field BuildDescription reads. Since BuildDescription is
        /// virtual and this is called from the constructors, a subclass override runs before that
        /// subclass's own constructor body.
        /// </summary>
        protected void RefreshDescription()
        {
            m_FriendlyName = BuildDescription();
        }

        #endregion Implementation

        #region Fields
        /// <summary>
        /// Cached display text, written only by RefreshDescription and CopyFrom.
        /// </summary>
        private string m_FriendlyName;
        private string m_ProgramArguments;
        /// <summary>
        /// Holds the program path for both ProgramPath and the constructors; the name does not
        /// limit it to web requests.
        /// </summary>
        private string m_RequestPath;
        private string m_RequestUrl;
        private string m_serviceName;
        private string m_Site;
        private string m_VirtualPath;
        private string m_IISExpressConfig;
        private string m_IISExpressAppPool;
        private string m_WorkingDirectory;
        /// <summary>
        /// Defaults to O in every constructor, then is changed by kind in the (kind, path)
        /// constructor or taken from serialized data.
        /// </summary>
        private AllowedProcessKind m_AllowedProcesses;
        private string m_AllowedAppPoolNames;
        private ProfilingKind m_ProfilingType;
        private int m_ProcessId;
        private string m_ProcessName;
        private bool m_UseDumpFile;
        private GaltaVan.Profiler.WinStoreApp m_WinStoreApp;
        private int m_web_port;
        private AttachKind m_AttachType;
        private Version m_AttachRuntimeVersion;
        private WebDevVersionKind m_WebDevVersion;
        private ConnectKind m_ConnectAction;
        private bool m_RunAs64;
        /// <summary>
        /// Null unless set through ConnectStartInfo, the serialized constructor or CopyFrom; a
        /// non-null value set through the property forces ConnectAction to d.
        /// </summary>
        private ProcessStartInfo m_processStartInfo;
        private ProfileOptions m_webServerKind;
        private SilverlightStartKind m_silverLightStartType;
        #endregion Fields
    }
}

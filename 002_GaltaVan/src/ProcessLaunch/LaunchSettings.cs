using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;

using GaltaVan.NetMemProfiler.Core.Serialization;

namespace ProcessLaunch
{
    /// <summary>
	/// Class representing the start info for a profiling session.
	/// </summary>
	public partial class LaunchSettings : ICloneable, INotifyPropertyChanged
    {
        #region Private fields

        private ProfilingKind profilingType;
        /// <summary>
        /// Cache for the display name.
        /// </summary>
        private string displayName = string.Empty;
        private string programPath;
        private string programArguments;
        private string workingDirectory;
        private string site;
        private string serviceName;
        private string virtualPath;
        private string requestUrl;
        private string processName;
        private string allowedAppPoolNames;
        private Version attachRuntimeVersion;
        private AttachMode attachType;
        private ConnectActionKind connectAction;
        private System.Diagnostics.ProcessStartInfo connectStartInfo;
        private int processId;
        private int webPort;
        private SilverlightStart silverlightStartType;
        private bool useDumpFile;
        private WebDevTarget webDevVersion;
        private GaltaVan.Profiler.WinStoreApp winStoreApp;
        private ProfileOptions extraOptions;
        private ProcessTargets allowedProcesses;

        #endregion fields

        #region Construction

        /// <summary>
        /// Constructor.
        /// </summary>
        public LaunchSettings()
        {
            displayName = string.Empty;
            programPath = string.Empty;
            programArguments = string.Empty;
            workingDirectory = string.Empty;
            site = string.Empty;
            serviceName = string.Empty;
            virtualPath = string.Empty;
            requestUrl = string.Empty;
            allowedProcesses = ProcessTargets.Default;
        }
#if !WINSTORE
        /// <summary>
        /// Constructor for ordinary process profiling.
        /// </summary>
        /// <param name="type">The profiling type.</param>
        /// <param name="programPath">The program path, or the service name when profiling a service.</param>
        public LaunchSettings(ProfilingKind type, string programPath)
        {
            displayName = string.Empty;
            this.programPath = string.Empty;
            programArguments = string.Empty;
            workingDirectory = string.Empty;
            site = string.Empty;
            serviceName = string.Empty;
            virtualPath = string.Empty;
            requestUrl = string.Empty;
            allowedProcesses = ProcessTargets.Default;
            this.profilingType = type;

            switch (type)
            {
                case ProfilingKind.LaunchExecutable:
                case ProfilingKind.CassiniServer:
                case ProfilingKind.SilverlightProcess:
                case ProfilingKind.ClrV4Profile:
                case ProfilingKind.UwpProcess:
                case ProfilingKind.ClrProfile:
                    this.programPath = programPath ?? string.Empty;
                    break;
                case ProfilingKind.WindowsService:
                    this.serviceName = programPath ?? string.Empty;
                    break;
            }

            switch (profilingType)
			{
				case ProfilingKind.WebDevServer:
				case ProfilingKind.IISExpress:
                    allowedProcesses = RuntimeSettings.Role == ServerRole.Server ? ProcessTargets.WorkerProcesses : ProcessTargets.Any;
					break;
                case ProfilingKind.AzureComputeEmulator:
                    allowedProcesses = ProcessTargets.AzureHosts;
					break;
			}

			this.RefreshDisplayName();
        }
#endif
        /// <summary>
		/// Constructor for attaching to a process.
		/// </summary>
		/// <param name="processName">The name of the process to attach to.</param>
		/// <param name="pid">The id of the process to attach to.</param>
        /// <param name="useDumpFile"><c>true</c> to use a dump file.</param>
		public LaunchSettings(string processName, int pid, bool useDumpFile)
        {
            displayName = string.Empty;
            programPath = string.Empty;
            programArguments = string.Empty;
            workingDirectory = string.Empty;
            site = string.Empty;
            serviceName = string.Empty;
            virtualPath = string.Empty;
            requestUrl = string.Empty;
            allowedProcesses = ProcessTargets.Default;
			this.profilingType = ProfilingKind.AttachToProcess;
			this.processId = pid;
			this.processName = processName;
			this.useDumpFile = useDumpFile;
            RefreshDisplayName();
        }

		/// <summary>
		/// Constructor for launching a webdev/ASP.NET process
		/// </summary>
		/// <param name="serverFolder">Folder to serve files from.</param>
		/// <param name="virtualPath">The virtual path.</param>
		/// <param name="requestPath">The request URL.</param>
		public LaunchSettings(string serverFolder, string virtualPath, string requestPath)
        {
            displayName = string.Empty;
            programPath = string.Empty;
            programArguments = string.Empty;
            workingDirectory = string.Empty;
            site = string.Empty;
            serviceName = string.Empty;
            this.virtualPath = string.Empty;
            requestUrl = string.Empty;
            allowedProcesses = ProcessTargets.Default;

            this.profilingType = ProfilingKind.CassiniServer;
			this.programPath = serverFolder;
			this.virtualPath = virtualPath;
			this.requestUrl = requestPath;

			this.RefreshDisplayName();
        }

		/// <summary>
		/// Constructor for profiling a Windows Store app.
		/// </summary>
		public LaunchSettings(GaltaVan.Profiler.WinStoreApp app)
        {
            displayName = string.Empty;
            programPath = string.Empty;
            programArguments = string.Empty;
            workingDirectory = string.Empty;
            site = string.Empty;
            serviceName = string.Empty;
            virtualPath = string.Empty;
            requestUrl = string.Empty;
            allowedProcesses = ProcessTargets.Default;

            this.profilingType = ProfilingKind.UwpProcess;
			this.winStoreApp = app;
            RefreshDisplayName();
        }

        /// <summary>
        /// Converting constructor from <see cref="ProfileProcessStartInfo"/> to <see cref="LaunchSettings"/>. 
        /// Hides the assembly visible serialization type.
        /// </summary>
        internal LaunchSettings(ProfileProcessStartInfo profilerStartInfo)
        {
            displayName = string.Empty;
            programPath = string.Empty;
            programArguments = string.Empty;
            workingDirectory = string.Empty;
            site = string.Empty;
            serviceName = string.Empty;
            virtualPath = string.Empty;
            requestUrl = string.Empty;
            allowedProcesses = ProcessTargets.Default;

            profilingType = (ProfilingKind)profilerStartInfo.ProfilingType;
			programPath = profilerStartInfo.ProgramPath;
			programArguments = profilerStartInfo.ProgramArguments;
			workingDirectory = profilerStartInfo.WorkingDirectory;
			serviceName = profilerStartInfo.ServiceName;
			webPort = profilerStartInfo.WebPort;
			processId = profilerStartInfo.ProcessId;
			attachType = (AttachMode)profilerStartInfo.AttachType;
			processName = profilerStartInfo.ProcessName;
            this.attachRuntimeVersion =
                !String.IsNullOrEmpty(profilerStartInfo.AttachRuntimeVersion)
                ?
                new Version(profilerStartInfo.AttachRuntimeVersion)
                : null;

            if (profilerStartInfo.WebDevVersion.HasValue)
                this.webDevVersion = (WebDevTarget)profilerStartInfo.WebDevVersion.Value;

			this.virtualPath = profilerStartInfo.VirtualPath;
			this.requestUrl = profilerStartInfo.RequestUrl;
            connectAction = (ConnectActionKind)profilerStartInfo.ConnectAction;
			this.site = profilerStartInfo.Site ?? String.Empty;
			if (this.profilingType == ProfilingKind.UwpProcess)
			{
				this.winStoreApp = WinStoreAppFactory.Create(profilerStartInfo.WinStorePackageId, profilerStartInfo.WinStoreAppUserModelId);
			}

            if (profilerStartInfo.ConnectStartInfo != null)
            {
                this.connectStartInfo = new ProcessStartInfo();
                this.connectStartInfo.FileName = profilerStartInfo.ConnectStartInfo.FileName;
                this.connectStartInfo.Arguments = profilerStartInfo.ConnectStartInfo.Arguments;
                this.connectStartInfo.WorkingDirectory = profilerStartInfo.ConnectStartInfo.WorkingDirectory;
                this.connectStartInfo.UseShellExecute = profilerStartInfo.ConnectStartInfo.UseShellExecute;
            }
            this.allowedProcesses = (ProcessTargets)profilerStartInfo.AllowedProcesses;
            this.allowedAppPoolNames = profilerStartInfo.AllowedAppPoolNames;
            RefreshDisplayName();
        }

        /// <summary>
        /// Protected constructor allowing for cloning.
        /// </summary>
        /// <param name="other">Object to clone from.</param>
        protected LaunchSettings(LaunchSettings other)
            : this()
        {
            this.CopyFrom(other);
        }
		#endregion construction

		#region Events

		/// <summary>
		/// Notification event whenever a property changes. 
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;
		#endregion events

        #region Public properties
        /// <summary>
        /// The actual runtime version of the process to attach to.
        /// </summary>
        public Version AttachRuntimeVersion
        {
            get { return attachRuntimeVersion ?? new Version(); }
            set
            {
				if (!Object.Equals(this.attachRuntimeVersion, value))
				{
					attachRuntimeVersion = value;
					RefreshDisplayName();
					RaisePropertyChanged("AttachRuntimeVersion");
				}
			}
        }

		/// <summary>Gets or sets the attach type. </summary>
		/// <value>The <see cref="AttachMode"/> value.</value>
		public AttachMode AttachType
		{
			get
			{
				// ProfilingType.ClrProfile is sort of special as we don't need to "attach" per se, but we need to abide by the attach API restrictions

				return profilingType != ProfilingKind.ClrProfile ? attachType : AttachMode.Naked;
			}

			set
			{
				if (attachType != value)
				{
					attachType = value;
					RaisePropertyChanged("AttachType");
				}
			}
		}

		/// <summary>
		/// The <see cref="ConnectActionKind"/> of this <see cref="LaunchSettings"/>
		/// </summary>
        public ConnectActionKind ConnectAction
        {
			get { return connectAction; }
			set
			{
				if (connectAction != value)
				{
					connectAction = value;
                    RefreshDisplayName();
                    RaisePropertyChanged("ConnectAction");
                }
			}
        }

        /// <summary>
        /// Gets or sets the start info of a process to start when connecting.
        /// </summary>
        public System.Diagnostics.ProcessStartInfo ConnectStartInfo
        {
			get { return connectStartInfo; }
			set
			{
				if (connectStartInfo != value)
				{
					connectStartInfo = value;
					if (connectStartInfo != null)
						connectAction = ConnectActionKind.Start;
					RaisePropertyChanged("ConnectStartInfo");
				}
			}
        }

        /// <summary>
		/// Gets or sets the Process Id of the process to attach to.
		/// </summary>
        /// <value>The pid.</value>
        public int ProcessId
        {
			get { return processId; }
			set
			{
				if (processId != value)
				{
					processId = value;
					RefreshDisplayName();
					RaisePropertyChanged("ProcessId");
				}
			}
        }

        /// <summary>
        /// Gets or sets the name of the process to attach to.
        /// </summary>
        /// <value>The name of the process.</value>
        public string ProcessName
        {
			get { return processName; }
			set
			{
                if (value == null)
                    value = string.Empty;
				if (value != processName)
				{
					processName = value;
					RefreshDisplayName();
					RaisePropertyChanged("ProcessName");
				}
			}

		}

		/// <summary>
		/// Gets the display name of the <see cref="LaunchSettings"/>.
		/// <note>
		/// The display name is updated on any change, so may accessed even during the actual startup process.
		/// </note>
		/// </summary>
        public string DisplayName
        {
            get { return displayName; }
        }

        /// <summary>
        /// Gets or sets the type of the program.
        /// </summary>
        /// <value>The type of program.</value>
        public ProfilingKind ProfilingType
        {
			get { return profilingType; }
			set
			{
				if (profilingType != value)
				{
					profilingType = value;
					RefreshDisplayName();
					RaisePropertyChanged("ProfilingType");
				}

			}
        }

        /// <summary>
        /// Gets or sets the program arguments, e.g. command line arguments.
        /// </summary>
        /// <value>The program arguments.</value>
        public string ProgramArguments
        {
            get { return programArguments; }
            set
            {
                if (value == null)
                    value = string.Empty;
                if (programArguments != value)
				{
					programArguments = value != null ? value : string.Empty;
					RefreshDisplayName();
					RaisePropertyChanged("ProgramArguments");
				}
			}

		}

		/// <summary>
		/// Gets or sets the path of the .EXE to profile.
		/// </summary>
		/// <value>The program path.</value>
		public string ProgramPath
        {
			get { return programPath; }
			set
			{
                if (value == null)
                    value = string.Empty;
                if (programPath != value)
				{
					programPath = value;
					RefreshDisplayName();
					RaisePropertyChanged("ProgramPath");
				}
			}
		}



        /// <summary>
        /// Gets or sets the request URL. The request URL specifies a URL the process should directed to when connecting.
        /// </summary>
        /// <value>The URL.</value>
        public string RequestUrl
        {
			get { return requestUrl; }
			set
			{
                if (value == null)
                    value = string.Empty;
				if (value != requestUrl)
				{
					requestUrl = value;
					if (requestUrl.Length > 0)
						connectAction = ConnectActionKind.Url;
					RefreshDisplayName();
					RaisePropertyChanged("RequestUrl");
				}
			}

		}

		/// <summary>
		/// Gets or sets the name of the service to profile.
		/// </summary>
		/// <value>The name of the service.</value>
		public string ServiceName
        {
			get { return serviceName; }
			set
			{
                if (value == null)
                    value = string.Empty;
				if (value != serviceName)
				{
					serviceName = value;
					RefreshDisplayName();
					RaisePropertyChanged("ServiceName");
				}
			}

		}

		/// <summary>
		/// The type of silverlight start - similar to ProfilingType
		/// </summary>
        public SilverlightStart SilverlightStartType
        {
			get { return silverlightStartType; }
			set
			{
				if (silverlightStartType != value)
				{
					silverlightStartType = value;
					RefreshDisplayName();
					RaisePropertyChanged("SilverlightStartType");
				}
			}
		}

		/// <summary>
		/// Gets or sets the WebDev site to profile.
		/// </summary>
        public string Site
        {
			get { return site; }
			set
			{
				if (site != value)
				{
					site = value ?? string.Empty;
					RaisePropertyChanged("Site");
				}
			}
		}



        /// <summary>
		/// Gets or sets a value indicating whether to use a dump file.
		/// </summary>
		/// <value><c>true</c> if use dump file; otherwise, <c>false</c>.</value>
		public bool UseDumpFile
        {
			get { return useDumpFile; }
			set
			{
				if (useDumpFile != value)
				{
					useDumpFile = value;
					RaisePropertyChanged("UseDumpFile");
				}
			}

		}

		/// <summary>
		/// Gets or sets the virtual path to profile. 
		/// </summary>
		/// <value>The virtual path.</value>
		public string VirtualPath
        {
			get { return virtualPath; }
			set
			{
                if (value == null)
                    value = string.Empty;
                if (value != virtualPath)
				{
					virtualPath = value;
					RaisePropertyChanged("VirtualPath");
				}
			}

		}

		/// <summary>
		/// Gets or sets the version of the WebDev server to use
		/// </summary>
        public WebDevTarget WebDevVersion
        {
			get { return webDevVersion; }
			set
			{
				if (webDevVersion != value)
				{
                    ArgumentGuard.Requires(value != WebDevTarget.Default && value != WebDevTarget.IISExpress, "value");
					webDevVersion = value;
					RaisePropertyChanged("WebDevVersion");
				}
			}

		}

		/// <summary>
		/// Gets or sets the port number to profile.
		/// </summary>
		/// <value>The web port.</value>
		public int WebPort
		{
			get { return webPort; }
			set
			{
				if (webPort != value)
				{
					webPort = value;
					RaisePropertyChanged("WebPort");
				}
			}
		}

        /// <summary>
        /// Gets or sets the actual WinStore app to profile.
        /// </summary>
        public GaltaVan.Profiler.WinStoreApp WinStoreApp
        {
			get { return winStoreApp; }
			set
			{
                if (winStoreApp != value)
				{
					winStoreApp = value;
					RefreshDisplayName();
					RaisePropertyChanged("WinStoreApp");
				}
			}
		}

		/// <summary>
		/// Gets or sets the working directory to use when launching a process.
		/// </summary>
		/// <value>The working directory.</value>
		public string WorkingDirectory
        {
			get { return workingDirectory; }
			set
			{
                if (value == null)
                    value = string.Empty;
                if (workingDirectory != value)
				{
					workingDirectory = value;
					RaisePropertyChanged("WorkingDirectory");
				}
			}
		}
        #endregion Public properties

        /// <summary>
        /// Gets /sets which type(s) of process that may be profiled.
        /// </summary>
        public ProcessTargets AllowedProcesses
        {
			get { return allowedProcesses; }
			set { allowedProcesses = value; }
		}


		/// <summary>
		/// Gets /sets which process app pools may be profiled.
		/// </summary>
		public string AllowedAppPoolNames
		{
			get { return allowedAppPoolNames; }
			set { allowedAppPoolNames = value; }
		}

		/// <summary>
		/// Gets /sets additional profiling options.
		/// </summary>
		public ProfileOptions ExtraOptions
		{
			get { return extraOptions; }
			set { extraOptions = value; }
		}

		/// <summary>
		/// Assigns the values from another instance to this instance.
		/// </summary>
		/// <param name="other"></param>
		public virtual bool CopyFrom(LaunchSettings other)
		{
			if (other == null)
				throw new ArgumentNullException("other");

			this.profilingType = other.profilingType;
            this.displayName = other.displayName;
			this.programPath = other.programPath;
			this.programArguments = other.programArguments;
			this.workingDirectory = other.workingDirectory;
			this.serviceName = other.serviceName;
			this.webPort = other.webPort;
			this.virtualPath = other.virtualPath;
			this.webDevVersion = other.webDevVersion;
			this.site = other.site;
			this.connectAction = other.connectAction;
			if (other.connectStartInfo != null)
			{
				ProcessStartInfo psi = other.connectStartInfo;

				this.connectStartInfo = new ProcessStartInfo();
				this.connectStartInfo.Arguments = psi.Arguments;
				this.connectStartInfo.CreateNoWindow = psi.CreateNoWindow;
				if (this.connectStartInfo.EnvironmentVariables != null)
				{
					this.connectStartInfo.EnvironmentVariables.Clear();
					if (psi.EnvironmentVariables != null)
					{
						foreach (DictionaryEntry kvp in psi.EnvironmentVariables)
							this.connectStartInfo.EnvironmentVariables.Add((string)kvp.Key, (string)kvp.Value);
					}
				}
				this.connectStartInfo.ErrorDialog = psi.ErrorDialog;
				this.connectStartInfo.ErrorDialogParentHandle = psi.ErrorDialogParentHandle;
				this.connectStartInfo.FileName = psi.FileName;
				this.connectStartInfo.RedirectStandardError = psi.RedirectStandardError;
				this.connectStartInfo.RedirectStandardInput = psi.RedirectStandardInput;
				this.connectStartInfo.RedirectStandardOutput = psi.RedirectStandardOutput;
				this.connectStartInfo.UseShellExecute = psi.UseShellExecute;
				this.connectStartInfo.Verb = psi.Verb;
				this.connectStartInfo.WindowStyle = psi.WindowStyle;
				this.connectStartInfo.WorkingDirectory = psi.WorkingDirectory;
				this.connectStartInfo.Domain = psi.Domain;
				this.connectStartInfo.LoadUserProfile = psi.LoadUserProfile;
				this.connectStartInfo.Password = psi.Password;
				this.connectStartInfo.StandardErrorEncoding = psi.StandardErrorEncoding;
				this.connectStartInfo.StandardOutputEncoding = psi.StandardOutputEncoding;
				this.connectStartInfo.UserName = psi.UserName;
			}
			else
				this.connectStartInfo = null;
			this.requestUrl = other.requestUrl;
			this.silverlightStartType = other.silverlightStartType;
			this.processId = other.processId;
			this.processName = other.processName;
			this.attachRuntimeVersion = other.attachRuntimeVersion;
			this.useDumpFile = other.useDumpFile;
			this.attachType = other.attachType;
			this.winStoreApp = other.winStoreApp;
			this.allowedProcesses = other.allowedProcesses;
			this.allowedAppPoolNames = other.allowedAppPoolNames;
			this.extraOptions = other.extraOptions;
			return true;
		}

		public virtual LaunchSettings Clone()
        {
            return new LaunchSettings(this);
        }

        #region ICloneable Members

        object ICloneable.Clone()
        {
            return new LaunchSettings(this);
        }
        #endregion

        #region PropertyChanged and helper methods.

        /// <summary>
        /// Notifies that a specified property has changed.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        protected void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Refreshes the cached display name.
        /// </summary>
        protected void RefreshDisplayName()
        {
            this.displayName = BuildDisplayName();
        }

        #endregion

    }
}

/*
 * ProcessStartSettings describes how a profiling session starts or attaches: which program,
 * service, web site or process to target, and how to connect to it. The object can be built empty,
 * for a profiling kind, for an attach, for a web runner, or from a serialized
 * ProfileProcessStartInfo, and ToSerializable maps it back. Each setter does nothing when the
 * value is unchanged; otherwise it stores the value and raises PropertyChanged with its own name,
 * and the setters tied to the session's target also call ValidateData first. CopyFrom overwrites
 * every field from another instance and raises PropertyChanged with an empty name, which by
 * convention means all properties changed. Clone and Duplicate both use it through the private
 * copying constructor.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Core = GaltaVan.NetMemProfiler.Core;

namespace GraphLib
{
    public sealed partial class ProcessStartSettings : ICloneable, INotifyPropertyChanged
    {
        /// <summary>
        /// Fields that are strings start as String.Empty, so readers can use Length without a null
        /// check. m_ProcessName has no initializer.
        /// </summary>
        private ProfilingKind m_ProfilingType;
        private string m_WindowsIdentity = String.Empty;
        private string m_Program = String.Empty;
        private string m_ProgramArguments = String.Empty;
        private string m_WorkingDirectory = String.Empty;
        private string m_ServiceName = String.Empty;
        private int m_WebPort;
        private string m_VirtualPath = String.Empty;
        private WebDevVersionKind m_WebDevVersion;
        private string m_Site = String.Empty;
        private ConnectActionKind m_ConnectAction;
        private ProcessStartInfo m_ConnectStartInfo;
        private string m_RequestUrl = String.Empty;
        private SilverlightStartKind m_SilverlightStartType;
        private int m_ProcessId;
        private string m_ProcessName;
        private Version m_AttachRuntimeVersion;
        private bool m_UseDumpFile;
        private AttachKind m_AttachType;

		public ProcessStartSettings()
		{
		}

        /// <summary>
        /// Only FileName, Arguments, WorkingDirectory and UseShellExecute of the connect start info
        /// come back from the serialized form. Those are the same four fields ToSerializable
        /// writes.
        /// </summary>
        internal ProcessStartSettings(GaltaVan.NetMemProfiler.Core.Serialization.ProfileProcessStartInfo startInfo)
        {
            m_ProfilingType = (ProfilingKind)startInfo.ProfilingType;
            m_Program = startInfo.ProgramPath;
            m_ProgramArguments = startInfo.ProgramArguments;
            m_WorkingDirectory = startInfo.WorkingDirectory;
            m_ServiceName = startInfo.ServiceName;
            m_WebPort = startInfo.WebPort;
            // A missing WebDevVersion leaves the field at its enum default, and the setter's
            // Auto/UseDefault check is not applied here.
            if (startInfo.WebDevVersion != null)
                m_WebDevVersion = (WebDevVersionKind)startInfo.WebDevVersion.Value;
            m_VirtualPath = startInfo.VirtualPath;
            m_RequestUrl = startInfo.RequestUrl;
            m_ConnectAction = (ConnectActionKind)startInfo.ConnectAction;
			// Site may be absent in the serialized data, so null becomes empty to keep the string
			// invariant.
			m_Site=startInfo.Site??String.Empty;
            if (startInfo.ConnectStartInfo != null)
            {
                m_ConnectStartInfo = new ProcessStartInfo();
                m_ConnectStartInfo.FileName = startInfo.ConnectStartInfo.FileName;
                m_ConnectStartInfo.Arguments = startInfo.ConnectStartInfo.Arguments;
                m_ConnectStartInfo.WorkingDirectory = startInfo.ConnectStartInfo.WorkingDirectory;
                m_ConnectStartInfo.UseShellExecute = startInfo.ConnectStartInfo.UseShellExecute;
            }

            // Validation runs once, after every field is loaded, so it sees the complete state.
            ValidateData();
        }

        /// <summary>
        /// The program argument means a path for launch-style kinds and a service name for Service.
        /// Any other kind ignores it. Null becomes empty in both cases.
        /// </summary>
        public ProcessStartSettings(ProfilingKind type, string program)
        {
            m_ProfilingType = type;
            switch (type)
            {
                case ProfilingKind.Application:
                case ProfilingKind.WebRunner:
				case ProfilingKind.WpfLauncher:
                case ProfilingKind.SilverlightDebugClr2:
                case ProfilingKind.NetCF:

                    m_Program = program ?? String.Empty;
                    break;
                case ProfilingKind.Service:
                    m_ServiceName = program ?? String.Empty;
                    break;
                default:
                    break;
            }
            ValidateData();
        }

		/// <summary>
		/// Creates an attach session.
		/// </summary>
		/// <param name="processName">The name of the attach process.</param>
		/// <param name="processId">The process id of the attach process. Typically only used internally when attaching to a specific process id.</param>
		/// <param name="useDumpFile">True to use dump file when connecting; otherwise, false.</param>
		public ProcessStartSettings(string processName, int processId, bool useDumpFile)
		{
			m_ProfilingType=ProfilingKind.AttachProcess;
			m_ProcessId = processId;
			m_ProcessName = processName;
			m_UseDumpFile = useDumpFile;
            ValidateData();
        }

        /// <summary>
        /// Builds a WebRunner session from a program path, a virtual path and a URL. Unlike the
        /// RequestUrl setter, this does not change ConnectAction.
        /// </summary>
        public ProcessStartSettings(string program, string virtualPath, string requestUrl)
        {
            m_ProfilingType = ProfilingKind.WebRunner;
            m_Program = program;
            m_RequestUrl = requestUrl;
            m_VirtualPath = virtualPath;
            ValidateData();
        }

        private ProcessStartSettings([SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "other")] ProcessStartSettings other)
        {
            CopyFrom(other);
        }

        /// <summary>
        /// Always returns true, so the return value carries no information. Null throws
        /// ArgumentNullException before any field is changed.
        /// </summary>
        public bool CopyFrom([SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "other"), SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1")]ProcessStartSettings other)
        {
            if (other == null)
                throw new ArgumentNullException("other");

            m_ProfilingType = other.m_ProfilingType;
            m_WindowsIdentity = other.m_WindowsIdentity;
            
            m_Program = other.m_Program;
            m_ProgramArguments = other.m_ProgramArguments;
            m_WorkingDirectory = other.m_WorkingDirectory;
            m_ServiceName = other.m_ServiceName;
            m_WebPort = other.m_WebPort;
            m_WebDevVersion = other.m_WebDevVersion;
            m_VirtualPath = other.m_VirtualPath;
            m_Site = other.m_Site;
	        m_ConnectAction = other.m_ConnectAction;
	        // The ProcessStartInfo is rebuilt rather than shared, so later edits to other's
	        // instance do not reach this one. Environment variables are copied entry by entry
	        // after clearing the new instance's defaults.
	        if (other.m_ConnectStartInfo != null)
	        {
	            ProcessStartInfo startInfo = other.m_ConnectStartInfo;
	            m_ConnectStartInfo = new ProcessStartInfo();
	            m_ConnectStartInfo.Arguments = startInfo.Arguments;
	            m_ConnectStartInfo.CreateNoWindow = startInfo.CreateNoWindow;
	            if (m_ConnectStartInfo.EnvironmentVariables != null)
	            {
	                m_ConnectStartInfo.EnvironmentVariables.Clear();
	                if (startInfo.EnvironmentVariables != null)
	                {
	                    foreach (DictionaryEntry entry in startInfo.EnvironmentVariables)
	                    {
	                        m_ConnectStartInfo.EnvironmentVariables.Add((String) entry.Key, (String) entry.Value);
	                    }
	                }
	            }
	            m_ConnectStartInfo.ErrorDialog = startInfo.ErrorDialog;
	            m_ConnectStartInfo.ErrorDialogParentHandle = startInfo.ErrorDialogParentHandle;
	            m_ConnectStartInfo.FileName = startInfo.FileName;
	            m_ConnectStartInfo.RedirectStandardError = startInfo.RedirectStandardError;
	            m_ConnectStartInfo.RedirectStandardInput = startInfo.RedirectStandardInput;
	            m_ConnectStartInfo.RedirectStandardOutput = startInfo.RedirectStandardOutput;
	            m_ConnectStartInfo.UseShellExecute = startInfo.UseShellExecute;
	            m_ConnectStartInfo.Verb = startInfo.Verb;
	            m_ConnectStartInfo.WindowStyle = startInfo.WindowStyle;
	            m_ConnectStartInfo.WorkingDirectory = startInfo.WorkingDirectory;
	            m_ConnectStartInfo.Domain = startInfo.Domain;
	            m_ConnectStartInfo.LoadUserProfile = startInfo.LoadUserProfile;
	            m_ConnectStartInfo.Password = startInfo.Password;
	            m_ConnectStartInfo.StandardErrorEncoding = startInfo.StandardErrorEncoding;
	            m_ConnectStartInfo.StandardOutputEncoding = startInfo.StandardOutputEncoding;
	            m_ConnectStartInfo.UserName = startInfo.UserName;
	        }
	        else
	            m_ConnectStartInfo = null;
	        m_RequestUrl = other.m_RequestUrl;
            m_SilverlightStartType = other.m_SilverlightStartType;
			m_ProcessId = other.m_ProcessId;
			m_ProcessName = other.m_ProcessName;
			m_UseDumpFile = other.m_UseDumpFile;
            m_AttachType = other.m_AttachType;
			m_AttachRuntimeVersion = other.m_AttachRuntimeVersion ;

            // One PropertyChanged with an empty name is raised after all fields are copied,
            // instead of one event per field.
            OnPropertyChanged(String.Empty);
            return true;
        }


	    /// <exclude />
	    public string IdentityName
	    {
	        get
	        {
	            return m_WindowsIdentity;
	        }
	    }


        #region Profiling Start Properties

        public ProfilingKind ProfilingType
        {
            get { return m_ProfilingType; }

            set
            {
                if (m_ProfilingType != value)
                {
                    m_ProfilingType = value;
                    // A new profiling kind changes which fields matter, so the state is validated
                    // before listeners are notified.
                    ValidateData();
                    OnPropertyChanged("ProfilingType");
                }
            }
        }


	    public SilverlightStartKind SilverlightStartType
	    {
	        get { return m_SilverlightStartType; }
	        set
	        {
	            if (m_SilverlightStartType != value)
	            {
	                m_SilverlightStartType = value;
	                ValidateData();
	                OnPropertyChanged("SilverlightStartType");
	            }
	        }
	    }

        public WebDevVersionKind WebDevVersion
        {
            get { return m_WebDevVersion; }
            set
            {
                // The Auto/UseDefault check runs only for a changed value, so assigning the
                // current value is always accepted.
                if (m_WebDevVersion != value)
                {
                    // Debug builds stop here first; release builds reach the ArgumentException
                    // below.
                    Debug.Assert(value != WebDevVersionKind.Auto && value != WebDevVersionKind.UseDefault);
                    if (value == WebDevVersionKind.Auto || value == WebDevVersionKind.UseDefault)
                        throw new ArgumentException("value");

                    m_WebDevVersion = value;
                    OnPropertyChanged("WebDevVersion");
                }
            }
        }

	    /// <exclude />
	    [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "Program")]
	    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
	    public string ProgramPath
        {
            get { return m_Program; }

            set
            {
                // Null becomes empty before the comparison, so assigning null to an empty path is
                // a no-op and raises no event.
                if (value == null)
                    value = String.Empty;

                if (m_Program != value)
                {
                    m_Program = value ?? String.Empty;
                    ValidateData();
                    OnPropertyChanged("ProgramPath");
                }
            }
        }

        public string ProgramArguments
        {
            get { return m_ProgramArguments; }

            set
            {
                if (value == null)
                    value = String.Empty;

                if (m_ProgramArguments != value)
                {
                    m_ProgramArguments = value ?? string.Empty;
                    ValidateData();
                    OnPropertyChanged("ProgramArguments");
                }
            }
        }

        public string WorkingDirectory
        {
            get { return m_WorkingDirectory; }

            set
            {
                if (value == null)
                    value = String.Empty;

                if (m_WorkingDirectory != value)
                {
                    // WorkingDirectory, VirtualPath, WebPort, Site, UseDumpFile, AttachType and
                    // WebDevVersion raise PropertyChanged without calling ValidateData.
                    m_WorkingDirectory = value;
                    OnPropertyChanged("WorkingDirectory");
                }
            }
        }

	    /// <exclude />
	    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
	    public string ServiceName
        {
            get { return m_ServiceName; }

            set
            {
                if (value == null)
                    value = String.Empty;

                if (value != m_ServiceName)
                {
                    m_ServiceName = value;
                    ValidateData();
                    OnPropertyChanged("ServiceName");
                }
            }
        }

	    /// <exclude />
	    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
	    public string VirtualPath
        {
            get { return m_VirtualPath; }
            set
            {
                if (value == null)
                    value = String.Empty;

                if (m_VirtualPath != value)
                {
                    m_VirtualPath = value;
                    OnPropertyChanged("VirtualPath");
                }
            }
        }
	    /// <exclude />
	    public int WebPort
        {
            get { return m_WebPort; }
            set
            {
                if (m_WebPort != value)
                {
                    m_WebPort = value;
                    OnPropertyChanged("WebPort");
                }
            }
        }

	    /// <exclude />
	    public string Site
		{
			get { return m_Site; }
			set
			{
				// The comparison uses the raw value and the stored value is coalesced afterwards.
				// With an empty Site, assigning null still stores empty and raises the event.
				if (m_Site != value)
				{
					m_Site=value??String.Empty;
					OnPropertyChanged("Site");
				}
			}
		}
        public ConnectActionKind ConnectAction
        {
            get { return m_ConnectAction; }
            set
            {
                if (m_ConnectAction != value)
                {
                    m_ConnectAction = value;
                    ValidateData();
                    OnPropertyChanged("ConnectAction");
                }
            }
        }

        public ProcessStartInfo ConnectStartInfo
        {
            get { return m_ConnectStartInfo; }
            set
            {
                // Identity, not content, decides the change: assigning a different instance with
                // equal fields still raises the event.
                if (!ReferenceEquals(m_ConnectStartInfo, value))
                {
                    m_ConnectStartInfo = value;

                    // If ConnectStartInfo is set to a valid value then switch to the extended connect action.
                    if (m_ConnectStartInfo != null)
                        m_ConnectAction = ConnectActionKind.Extended;

                    OnPropertyChanged("ConnectStartInfo");
                }
            }
        }


	    /// <exclude />
	    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
	    public string RequestUrl
        {
            get { return m_RequestUrl; }
            set
            {
                if (value == null)
                    value = String.Empty;

                if (value != m_RequestUrl)
                {
                    m_RequestUrl = value;
                    // A non-empty URL forces the WebRequest connect action. Clearing the URL
                    // leaves the previous action in place.
                    if (m_RequestUrl.Length > 0)
                        m_ConnectAction = ConnectActionKind.WebRequest;
                    ValidateData();
                    OnPropertyChanged("RequestUrl");
                }
            }
        }

        #endregion

        #region Attach Properties


	    /// <exclude />
	    public int ProcessId
        {
            get { return m_ProcessId; }
            set
            {
                if (value != m_ProcessId)
                {
                    m_ProcessId = value;
                    ValidateData();
                    OnPropertyChanged("ProcessId");
                }
            }
        }

	    /// <exclude />
	    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
	    public string ProcessName
        {
            get { return m_ProcessName; }
            set
            {
                if (value == null)
                    value = "";

                if (value != m_ProcessName)
                {
                    m_ProcessName = value;
                    ValidateData();
                    OnPropertyChanged("ProcessName");
                }
            }
        }

	    /// <exclude />
	    public bool UseDumpFile
        {
            get { return m_UseDumpFile; }
            set
            {
                if (m_UseDumpFile != value)
                {
                    m_UseDumpFile = value;
                    OnPropertyChanged("UseDumpFile");
                }
            }
        }

	    public Version AttachRuntimeVersion
	    {
		    // An unset version reads as new Version(), which is 0.0, never null.
		    get { return m_AttachRuntimeVersion ?? new Version(); }
		    set
		    {
				// Object.Equals compares the versions by value and accepts nulls on either side.
				if (!Object.Equals(m_AttachRuntimeVersion, value))
			    {
			        m_AttachRuntimeVersion = value;
                    ValidateData();
			        OnPropertyChanged("AttachRuntimeVersion");
			    }
		    }
	    }

	    #endregion

        public AttachKind AttachType
        {
            get { return m_AttachType; }
            set
            {
                if (m_AttachType != value)
                {
                    m_AttachType = value;
                    OnPropertyChanged("AttachType");
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes")]
        object ICloneable.Clone()
        {
            return new ProcessStartSettings(this);
        }

        /// <exclude />
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        public ProcessStartSettings Duplicate()
        {
            return new ProcessStartSettings(this);
        }
        /// <exclude />
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(String propertyName)
        {
            // The handler is invoked only when at least one listener is subscribed.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

		/// <summary>
		/// Enums are converted by numeric cast, so their values must line up with the serialization
		/// enums. Only the four connect start info fields that the loading constructor reads are
		/// written. Attach fields such as ProcessId, ProcessName and UseDumpFile, as well as the
		/// identity and Silverlight start type, are not part of the result.
		/// </summary>
		internal Core.Serialization.ProfileProcessStartInfo ToSerializable()
		{
			Core.Serialization.ProfileProcessStartInfo startInfo=new Core.Serialization.ProfileProcessStartInfo();
			startInfo.ProfilingType=(Core.Serialization.ProfilingType)m_ProfilingType;
			startInfo.ProgramPath=m_Program;
			startInfo.ProgramArguments=m_ProgramArguments;
			startInfo.WorkingDirectory=m_WorkingDirectory;
			startInfo.ServiceName=m_ServiceName;
			startInfo.WebPort=m_WebPort;
			startInfo.WebDevVersion =(Core.Serialization.WebDevVersion)m_WebDevVersion;
			startInfo.VirtualPath=m_VirtualPath;
			startInfo.RequestUrl=m_RequestUrl;
			startInfo.Site=m_Site;
			startInfo.ConnectAction=(Core.Serialization.ProfilerConnectAction)m_ConnectAction;
			if (m_ConnectStartInfo!=null)
			{
				Core.Serialization.ConnectStartInfo serializedStartInfo=new Core.Serialization.ConnectStartInfo();
				serializedStartInfo.FileName=m_ConnectStartInfo.FileName;
				serializedStartInfo.Arguments=m_ConnectStartInfo.Arguments;
				serializedStartInfo.WorkingDirectory=m_ConnectStartInfo.WorkingDirectory;
				serializedStartInfo.UseShellExecute=m_ConnectStartInfo.UseShellExecute;
                startInfo.ConnectStartInfo = serializedStartInfo;
			}
			return startInfo;
		}

	}

    
}

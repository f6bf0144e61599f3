/*
 * Describes what to profile and how to start or attach to it: the kind of target, program path and
 * arguments, service, web and URL settings, process identity and an optional ProcessStartInfo.
 * Each setter does nothing when the value is unchanged, and most string setters turn null into an
 * empty string. Where the value feeds the description, a setter refreshes it through
 * UpdateDescription before raising PropertyChanged with the property name. CopyFrom copies every
 * field and raises a single PropertyChanged with an empty name. Duplicate and the ICloneable copy
 * both go through it, so copies start with no event subscribers.
 */
namespace Profiler
{
	using System;
	using System.Collections;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Windows.Forms;

	public sealed partial class ProfilingStartInfo : ICloneable, INotifyPropertyChanged
	{
		// fields
		private ProfilingKind profType;
		private string description = "";
		private string progPath = "";
		private string progArgs = "";
		private string workDir = "";
		private string serviceName = "";
		private int webPort;
		private string virtualPath = "";
		private WebDevServerVersion webDevVersion;
		private string webSite = "";
		private ConnectMode connectAction;
		/// <summary>
		/// Null until set or copied. Assigning a non-null value through ConnectStartInfo also
		/// switches connectAction to Startup.
		/// </summary>
		private ProcessStartInfo connectStartInfo;
		private string requestUrl = "";
		private int processId;
		/// <summary>
		/// Unlike the other string fields, this starts null rather than empty.
		/// </summary>
		private string processName;
		private bool useDumpFile;
		private AttachMode attachType;
		private SilverlightStartKind silverlightStartType;

		// property event
		public event PropertyChangedEventHandler PropertyChanged;

		// ctors
		public ProfilingStartInfo()
		{
		}

		/// <summary>
		/// Stores filePath as the program path for Executable, Console, Service, Silverlight and
		/// Web, or as the service name for IIS; any other kind ignores it. A null path is stored as
		/// an empty string, and then the description is built.
		/// </summary>
		public ProfilingStartInfo(ProfilingKind profType, string filePath)
		{
			this.profType = profType;
			switch(profType)
			{
				case ProfilingKind.Executable:
				case ProfilingKind.Console:
				case ProfilingKind.Service:
				case ProfilingKind.Silverlight:
				case ProfilingKind.Web:
					this.progPath = (filePath == null) ? "" : filePath;
					break;
				case ProfilingKind.IIS:
					this.serviceName = (filePath == null) ? "" : filePath;
					break;
			}
			this.UpdateDescription();
		}

		/// <summary>
		/// Creates an IISW start info from a process name, id and dump-file flag; processName is
		/// stored as given, null included.
		/// </summary>
		public ProfilingStartInfo(string processName, int processId, bool useDumpFile)
		{
			profType = ProfilingKind.IISW;
			this.processId = processId;
			this.processName = processName;
			this.useDumpFile = useDumpFile;
			this.UpdateDescription();
		}

		/// <summary>
		/// Creates a Web start info. The three strings are stored without null checks, and unlike
		/// the RequestUrl setter this leaves connectAction unchanged.
		/// </summary>
		public ProfilingStartInfo(string progPath, string virtualPath, string requestUrl)
		{
			profType = ProfilingKind.Web;
			this.progPath = progPath;
			this.requestUrl = requestUrl;
			this.virtualPath = virtualPath;
			this.UpdateDescription();
		}

		/// <summary>
		/// Used by Duplicate and Clone; CopyFrom copies fields only, so the new instance has no
		/// PropertyChanged subscribers.
		/// </summary>
		private ProfilingStartInfo(ProfilingStartInfo other)
		{
			this.CopyFrom(other);
		}

		// methods
		public bool CopyFrom(ProfilingStartInfo other)
		{
			// Throws ArgumentNullException for null. description is copied as is rather than
			// rebuilt.
			if (other == null)
			{
				throw new ArgumentNullException("other");
			}

			this.profType = other.profType;
			this.description = other.description;
			this.progPath = other.progPath;
			this.progArgs = other.progArgs;
			this.workDir = other.workDir;
			this.serviceName = other.serviceName;
			this.webDevVersion = other.webDevVersion;
			this.webSite = other.webSite;
			this.webPort = other.webPort;
			this.virtualPath = other.virtualPath;
			this.connectAction = other.connectAction;
			// The ProcessStartInfo is rebuilt property by property into a new object, so later
			// changes to other's instance do not reach this one.
			if(other.connectStartInfo != null)
			{
				ProcessStartInfo psi = other.connectStartInfo;
				this.connectStartInfo = new ProcessStartInfo();
				this.connectStartInfo.Arguments = psi.Arguments;
				this.connectStartInfo.CreateNoWindow = psi.CreateNoWindow;
				// A fresh ProcessStartInfo fills EnvironmentVariables with the current process
				// environment the first time it is read. Clearing first lets Add work without
				// throwing on keys already present, and leaves the copy with exactly other's
				// variables.
				if(this.connectStartInfo.EnvironmentVariables != null)
				{
					this.connectStartInfo.EnvironmentVariables.Clear();
					if(psi.EnvironmentVariables != null)
						foreach(DictionaryEntry de in psi.EnvironmentVariables)
							this.connectStartInfo.EnvironmentVariables.Add((String)de.Key, (String)de.Value);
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
			this.requestUrl = other.requestUrl;
			this.silverlightStartType = other.silverlightStartType;
			this.processId = other.processId;
			this.processName = other.processName;
			this.useDumpFile = other.useDumpFile;
			this.attachType = other.attachType;
			// An empty property name tells listeners that any property may have changed. The
			// method returns true whenever it does not throw.
			this.FireChange("");
			return true;
		}

		#pragma warning disable 1744
		object ICloneable.Clone()
		{
			return new ProfilingStartInfo(this);
		}
		#pragma warning restore 1744

		/// <summary>
		/// Same result as the explicit Clone, but typed.
		/// </summary>
		public ProfilingStartInfo Duplicate()
		{
			return new ProfilingStartInfo(this);
		}

		private void FireChange(string prop)
		{
			if(PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(prop));
			}
		}

		public string Description
		{
			get
			{
				return description;
			}
		}

		public ProfilingKind ProfilingType
		{
			get
			{
				return profType;
			}
			set
			{
				if(profType != value)
				{
					profType = value;
					// The description is rebuilt before listeners are told, so a handler that
					// reads Description sees the new text.
					this.UpdateDescription();
					this.FireChange("ProfilingType");
				}
			}
		}

		public SilverlightStartKind SilverlightStartType
		{
			get
			{
				return silverlightStartType;
			}
			set
			{
				if (silverlightStartType != value)
				{
					silverlightStartType = value;
					this.UpdateDescription();
					this.FireChange("SilverlightStartType");
				}
			}
		}

		public WebDevServerVersion WebDevVersion
		{
			get { return webDevVersion; }
			set
			{
				if (webDevVersion != value)
				{
					// Guard.B runs only for a changed value, so assigning the current value never
					// reaches it.
					Guard.B((value != 0 && value != WebDevServerVersion.B), "value");
					webDevVersion = value;
					this.FireChange("WebDevVersion");
				}
			}
		}

		public string ProgramPath
		{
			get
			{
				return progPath;
			}
			set
			{
				// Null becomes an empty string before the comparison, so assigning null to an
				// empty path raises nothing.
				if(value == null)
				{
					value = "";
				}
				if(progPath != value)
				{
					progPath = value == null? "": value;
					this.UpdateDescription();
					this.FireChange("ProgramPath");
				}
			}
		}

		public string ProgramArguments
		{
			get
			{
				return progArgs;
			}
			set
			{
				if(value == null)
				{
					value = "";
				}
				if(progArgs != value)
				{
					progArgs = value == null? "": value;
					// Arguments also feed the description. WorkingDirectory and VirtualPath below
					// only raise PropertyChanged.
					this.UpdateDescription();
					this.FireChange("ProgramArguments");
				}
			}
		}

		public string WorkingDirectory
		{
			get
			{
				return workDir;
			}
			set
			{
				if(value == null)
				{
					value = "";
				}
				if(workDir != value)
				{
					workDir = value;
					this.FireChange("WorkingDirectory");
				}
			}
		}

		public string ServiceName
		{
			get
			{
				return serviceName;
			}
			set
			{
				if(value == null)
				{
					value = "";
				}
				if(value != serviceName)
				{
					serviceName = value;
					this.UpdateDescription();
					this.FireChange("ServiceName");
				}
			}
		}

		public string VirtualPath
		{
			get
			{
				return virtualPath;
			}
			set
			{
				if(value == null)
				{
					value = "";
				}
				if(virtualPath != value)
				{
					virtualPath = value;
					this.FireChange("VirtualPath");
				}
			}
		}

		public int WebPort
		{
			get
			{
				return webPort;
			}
			set
			{
				if(webPort != value)
				{
					webPort = value;
					this.FireChange("WebPort");
				}
			}
		}

		public string Site
		{
			get
			{
				return webSite;
			}
			set
			{
				if(webSite != value)
				{
					webSite = value == null? "": value;
					this.FireChange("Site");
				}
			}
		}

		public ConnectMode ConnectStartType
		{
			get
			{
				return connectAction;
			}
			set
			{
				// The event carries the name ConnectAction, so listeners that filter by name must
				// look for that rather than ConnectStartType.
				if(connectAction != value)
				{
					connectAction = value;
					this.UpdateDescription();
					this.FireChange("ConnectAction");
				}
			}
		}

		public ProcessStartInfo ConnectStartInfo
		{
			get
			{
				return connectStartInfo;
			}
			set
			{
				// The object is stored by reference, not copied. A non-null value sets
				// connectAction to Startup directly, so no ConnectAction event fires and the
				// description is not rebuilt; null leaves connectAction as it was.
				if(connectStartInfo != value)
				{
					connectStartInfo = value;
					if(connectStartInfo != null)
						connectAction = ConnectMode.Startup;
					this.FireChange("ConnectStartInfo");
				}
			}
		}

		public string RequestUrl
		{
			get
			{
				return requestUrl;
			}
			set
			{
				if(value == null)
				{
					value = "";
				}
				if(value != requestUrl)
				{
					requestUrl = value;
					// Any non-empty URL switches connectAction to Browse without an event of its
					// own, while clearing the URL keeps the current mode. Example: setting a URL
					// while ConnectStartType is Startup turns it to Browse and raises only
					// RequestUrl.
					if(requestUrl.Length>0)
						connectAction = ConnectMode.Browse;
					this.UpdateDescription();
					this.FireChange("RequestUrl");
				}
			}		
		}

		public int ProcessId
		{
			get
			{
				return processId;
			}
			set
			{
				if(processId != value)
				{
					processId = value;
					this.UpdateDescription();
					this.FireChange("ProcessId");
				}
			}
		}

		public string ProcessName
		{
			get
			{
				return processName;
			}
			set
			{
				if(value == null)
				{
					value = "";
				}
				// processName starts null, so the first assignment of an empty string still counts
				// as a change and raises ProcessName.
				if(value != processName)
				{
					processName = value;
					this.UpdateDescription();
					this.FireChange("ProcessName");
				}
			}
		}

		public bool UseDumpFile
		{
			get
			{
				return useDumpFile;
			}
			set
			{
				// UseDumpFile and AttachType do not feed the description; they only raise
				// PropertyChanged.
				if(useDumpFile != value)
				{
					useDumpFile = value;
					this.FireChange("UseDumpFile");
				}
			}
		}

		public AttachMode AttachType
		{
			get
			{
				return attachType;
			}
			set
			{
				if(attachType != value)
				{
					attachType = value;
					this.FireChange("AttachType");
				}
			}
		}
	}
}

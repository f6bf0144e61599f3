/*
 * Describes one profiling target: how it is started or attached to, with its path, arguments,
 * service, process, web settings or Windows Store app. Each constructor first sets the string
 * fields to empty and the allowed processes to AllowedProcess.s, then fills the fields for its
 * kind of target. It then caches a display name through UpdateDisplayName, which calls the virtual
 * BuildDisplayName. Setters raise PropertyChanged only on a real change, and those that feed the
 * display name rebuild it first. CopyFrom, the copy constructor and Clone duplicate an instance;
 * ToStartInfo and the internal constructor convert to and from ProfileProcessStartInfo.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using GaltaVan.NetMemProfiler.Core.Serialization;
using GaltaVan.Profiler;
namespace Profiling
{
	public partial class ProfileProcessInfo : ICloneable, INotifyPropertyChanged
	{
		public ProfileProcessInfo()
		{
			hs = string.Empty;
			L = string.Empty;
			hw = string.Empty;
			hy = string.Empty;
			hz = string.Empty;
			ie = string.Empty;
			I = string.Empty;
			B = string.Empty;
			ip = AllowedProcess.s;
		}

		public ProfileProcessInfo(ProfilingType profilingType, string target)
		{
			hs = string.Empty;
			L = string.Empty;
			hw = string.Empty;
			hy = string.Empty;
			hz = string.Empty;
			ie = string.Empty;
			I = string.Empty;
			B = string.Empty;
			ip = AllowedProcess.s;
			hu = profilingType;
			// For the program-like types the target becomes ProgramPath, and for ProfilingType.S
			// it becomes ServiceName; any other type ignores it. For example, ProfilingType.S with
			// 'MySvc' gives the display name 'MySvc (Windows Service)'.
			switch (profilingType)
			{
				case ProfilingType.V:
				case ProfilingType.U:
				case ProfilingType.N:
				case ProfilingType.X:
				case ProfilingType.F:
				case ProfilingType.L:
					hw = target ?? string.Empty;
					break;

				case ProfilingType.S:
					hz = target ?? string.Empty;
					break;
			}

			// Runs last so that BuildDisplayName sees the fields set above.
			UpdateDisplayName();
		}

		public ProfileProcessInfo(string processName, int processId, bool useDumpFile)
		{
			hs = string.Empty;
			L = string.Empty;
			hw = string.Empty;
			hy = string.Empty;
			hz = string.Empty;
			ie = string.Empty;
			I = string.Empty;
			B = string.Empty;
			ip = AllowedProcess.s;
			// The fields are assigned directly, so a null processName stays null instead of being
			// mapped to empty as the ProcessName setter does. The display name reads, for example,
			// 'app (PID=42)'.
			hu = ProfilingType.q;
			hl = processId;
			ho = processName;
			ih = useDumpFile;
			UpdateDisplayName();
		}

		public ProfileProcessInfo(string programPath, string virtualPath, string requestUrl)
		{
			hs = string.Empty;
			L = string.Empty;
			hw = string.Empty;
			hy = string.Empty;
			hz = string.Empty;
			ie = string.Empty;
			I = string.Empty;
			B = string.Empty;
			ip = AllowedProcess.s;
			// The direct field writes skip the RequestUrl setter, so ConnectAction is not switched
			// to K here even when a URL is given.
			hu = ProfilingType.U;
			hw = programPath;
			hy = requestUrl;
			I = virtualPath;
			UpdateDisplayName();
		}

		public ProfileProcessInfo(WinStoreApp app)
		{
			hs = string.Empty;
			L = string.Empty;
			hw = string.Empty;
			hy = string.Empty;
			hz = string.Empty;
			ie = string.Empty;
			I = string.Empty;
			B = string.Empty;
			ip = AllowedProcess.s;
			hu = ProfilingType.F;
			il = app;
			UpdateDisplayName();
		}

		internal ProfileProcessInfo(ProfileProcessStartInfo info)
		{
			hs = string.Empty;
			L = string.Empty;
			hw = string.Empty;
			hy = string.Empty;
			hz = string.Empty;
			ie = string.Empty;
			I = string.Empty;
			B = string.Empty;
			ip = AllowedProcess.s;
			hu = (ProfilingType)info.ProfilingType;
			hw = info.ProgramPath;
			L = info.ProgramArguments;
			B = info.WorkingDirectory;
			hz = info.ServiceName;
			ik = info.WebPort;
			hl = info.ProcessId;
			hg = (AttachType)info.AttachType;
			ho = info.ProcessName;
			// A null or empty version string leaves the field null. Any other text is parsed by
			// the Version constructor, which throws if it is malformed.
			he = !string.IsNullOrEmpty(info.AttachRuntimeVersion) ? new Version(info.AttachRuntimeVersion) : null;
			if (info.WebDevVersion.HasValue)
			{
				ij = (WebDevVersion2)info.WebDevVersion.Value;
			}
			I = info.VirtualPath;
			hy = info.RequestUrl;
			hj = (ProfilerConnectAction)info.ConnectAction;
			ie = info.Site ?? string.Empty;
			// Only Windows Store targets resolve an app from the package id and user model id.
			if (hu == ProfilingType.F)
			{
				il = WinStoreAppFactory.k(info.WinStorePackageId, info.WinStoreAppUserModelId);
			}

			// Only the file name, arguments, working directory and UseShellExecute are carried
			// over; all other ProcessStartInfo settings keep their defaults.
			if (info.ConnectStartInfo != null)
			{
				o = new ProcessStartInfo();
				o.FileName = info.ConnectStartInfo.FileName;
				o.Arguments = info.ConnectStartInfo.Arguments;
				o.WorkingDirectory = info.ConnectStartInfo.WorkingDirectory;
				o.UseShellExecute = info.ConnectStartInfo.UseShellExecute;
			}
			ip = (AllowedProcess)info.AllowedProcesses;
			UpdateDisplayName();
		}

		protected ProfileProcessInfo(ProfileProcessInfo other)
		{
			hs = string.Empty;
			L = string.Empty;
			hw = string.Empty;
			hy = string.Empty;
			hz = string.Empty;
			ie = string.Empty;
			I = string.Empty;
			B = string.Empty;
			ip = AllowedProcess.s;
			// CopyFrom is virtual, so for a derived type such as AzureEmulatorStartInfo its
			// override runs here and copies the derived fields too.
			CopyFrom(other);
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public Version AttachRuntimeVersion
		{
			get
			{
				// Never returns null: an unset version reads as 0.0, which ToStartInfo then writes
				// as '0.0'.
				return he ?? new Version();
			}
			set
			{
				if (!object.Equals(he, value))
				{
					he = value;
					UpdateDisplayName();
					OnPropertyChanged("AttachRuntimeVersion");
				}
			}
		}

		public AttachType AttachType
		{
			get
			{
				// A ProfilingType.L target reports AttachType.x whatever was stored; the setter
				// still records the value in hg.
				if (hu == ProfilingType.L)
				{
					return AttachType.x;
				}
				return hg;
			}
			set
			{
				if (hg != value)
				{
					hg = value;
					OnPropertyChanged("AttachType");
				}
			}
		}

		public ProfilerConnectAction ConnectAction
		{
			get
			{
				return hj;
			}
			set
			{
				if (hj != value)
				{
					hj = value;
					UpdateDisplayName();
					OnPropertyChanged("ConnectAction");
				}
			}
		}

		public ProcessStartInfo ConnectStartInfo
		{
			get
			{
				return o;
			}
			set
			{
				// A non-null start info sets ConnectAction to g directly, without rebuilding the
				// display name or raising a ConnectAction notice. Setting null leaves
				// ConnectAction as it was.
				if (o != value)
				{
					o = value;
					if (o != null)
					{
						hj = ProfilerConnectAction.g;
					}
					OnPropertyChanged("ConnectStartInfo");
				}
			}
		}

		public int ProcessId
		{
			get
			{
				return hl;
			}
			set
			{
				if (hl != value)
				{
					hl = value;
					UpdateDisplayName();
					OnPropertyChanged("ProcessId");
				}
			}
		}

		public string ProcessName
		{
			get
			{
				return ho;
			}
			set
			{
				if (value == null)
				{
					value = string.Empty;
				}
				if (value != ho)
				{
					ho = value;
					UpdateDisplayName();
					OnPropertyChanged("ProcessName");
				}
			}
		}

		/// <summary>
		/// This is a cached value that changes only through UpdateDisplayName or CopyFrom, and no
		/// notice is raised for it.
		/// </summary>
		public string DisplayName
		{
			get
			{
				return hs;
			}
		}

		public ProfilingType ProfilingType
		{
			get
			{
				return hu;
			}
			set
			{
				if (hu != value)
				{
					hu = value;
					UpdateDisplayName();
					OnPropertyChanged("ProfilingType");
				}
			}
		}

		public string ProgramArguments
		{
			get
			{
				return L;
			}
			set
			{
				if (value == null)
				{
					value = string.Empty;
				}
				if (L != value)
				{
					L = value != null ? value : string.Empty;
					UpdateDisplayName();
					OnPropertyChanged("ProgramArguments");
				}
			}
		}

		public string ProgramPath
		{
			get
			{
				return hw;
			}
			set
			{
				if (value == null)
				{
					value = string.Empty;
				}
				if (hw != value)
				{
					hw = value;
					UpdateDisplayName();
					OnPropertyChanged("ProgramPath");
				}
			}
		}

		public string RequestUrl
		{
			get
			{
				return hy;
			}
			set
			{
				if (value == null)
				{
					value = string.Empty;
				}
				if (value != hy)
				{
					hy = value;
					// A non-empty URL switches ConnectAction to K, so the IIS, IIS Express and
					// WebDev.WebServer names begin with the URL, as in '{url} (ASP.NET using
					// IIS)'. Clearing the URL does not switch ConnectAction back.
					if (hy.Length > 0)
					{
						hj = ProfilerConnectAction.K;
					}
					UpdateDisplayName();
					OnPropertyChanged("RequestUrl");
				}
			}
		}

		public string ServiceName
		{
			get
			{
				return hz;
			}
			set
			{
				if (value == null)
				{
					value = string.Empty;
				}
				if (value != hz)
				{
					hz = value;
					UpdateDisplayName();
					OnPropertyChanged("ServiceName");
				}
			}
		}

		public SilverlightStartType SilverlightStartType
		{
			get
			{
				return ic;
			}
			set
			{
				if (ic != value)
				{
					ic = value;
					UpdateDisplayName();
					OnPropertyChanged("SilverlightStartType");
				}
			}
		}

		public string Site
		{
			get
			{
				return ie;
			}
			set
			{
				if (ie != value)
				{
					ie = value ?? string.Empty;
					OnPropertyChanged("Site");
				}
			}
		}

		public bool UseDumpFile
		{
			get
			{
				return ih;
			}
			set
			{
				if (ih != value)
				{
					ih = value;
					OnPropertyChanged("UseDumpFile");
				}
			}
		}

		public string VirtualPath
		{
			get
			{
				return I;
			}
			set
			{
				if (value == null)
				{
					value = string.Empty;
				}
				if (I != value)
				{
					I = value;
					OnPropertyChanged("VirtualPath");
				}
			}
		}

		public WebDevVersion2 WebDevVersion
		{
			get
			{
				return ij;
			}
			set
			{
				if (ij != value)
				{
					Guard.l(value != default(WebDevVersion2) && value != WebDevVersion2.x, "value");
					ij = value;
					OnPropertyChanged("WebDevVersion");
				}
			}
		}

		public int WebPort
		{
			get
			{
				return ik;
			}
			set
			{
				if (ik != value)
				{
					ik = value;
					OnPropertyChanged("WebPort");
				}
			}
		}

		public WinStoreApp WinStoreApp
		{
			get
			{
				return il;
			}
			set
			{
				if (il != value)
				{
					il = value;
					UpdateDisplayName();
					OnPropertyChanged("WinStoreApp");
				}
			}
		}

		public string WorkingDirectory
		{
			get
			{
				return B;
			}
			set
			{
				if (value == null)
				{
					value = string.Empty;
				}
				if (B != value)
				{
					B = value;
					OnPropertyChanged("WorkingDirectory");
				}
			}
		}

		/// <summary>
		/// Unlike the other properties, AllowedProcesses and ExtraOptions store any value with no
		/// change check or notification.
		/// </summary>
		public AllowedProcess AllowedProcesses
		{
			get
			{
				return ip;
			}
			set
			{
				ip = value;
			}
		}

		public ProcessFilter2 ExtraOptions
		{
			get
			{
				return io;
			}
			set
			{
				io = value;
			}
		}

		/// <summary>
		/// Copies field by field, including the cached display name instead of rebuilding it, and
		/// raises no notifications. Throws ArgumentNullException when other is null.
		/// </summary>
		public virtual bool CopyFrom(ProfileProcessInfo other)
		{
			if (other == null)
			{
				throw new ArgumentNullException("other");
			}
			hu = other.hu;
			hs = other.hs;
			hw = other.hw;
			L = other.L;
			B = other.B;
			hz = other.hz;
			ik = other.ik;
			I = other.I;
			ij = other.ij;
			ie = other.ie;
			hj = other.hj;
			// The connect start info is copied into a new ProcessStartInfo, so later edits on
			// either instance stay separate. If other has none, this instance keeps its own.
			if (other.o != null)
			{
				var source = other.o;
				o = new ProcessStartInfo();
				o.Arguments = source.Arguments;
				o.CreateNoWindow = source.CreateNoWindow;
				// A new ProcessStartInfo's environment table starts filled from the current
				// process, so it is cleared before the source entries are added.
				if (o.EnvironmentVariables != null)
				{
					o.EnvironmentVariables.Clear();
					if (source.EnvironmentVariables != null)
					{
						foreach (DictionaryEntry entry in source.EnvironmentVariables)
						{
							o.EnvironmentVariables.Add((string) entry.Key, (string) entry.Value);
						}
					}
				}
				o.ErrorDialog = source.ErrorDialog;
				o.ErrorDialogParentHandle = source.ErrorDialogParentHandle;
				o.FileName = source.FileName;
				o.RedirectStandardError = source.RedirectStandardError;
				o.RedirectStandardInput = source.RedirectStandardInput;
				o.RedirectStandardOutput = source.RedirectStandardOutput;
				o.UseShellExecute = source.UseShellExecute;
				o.Verb = source.Verb;
				o.WindowStyle = source.WindowStyle;
				o.WorkingDirectory = source.WorkingDirectory;
				o.Domain = source.Domain;
				o.LoadUserProfile = source.LoadUserProfile;
				o.Password = source.Password;
				o.StandardErrorEncoding = source.StandardErrorEncoding;
				o.StandardOutputEncoding = source.StandardOutputEncoding;
				o.UserName = source.UserName;
			}
			hy = other.hy;
			ic = other.ic;
			hl = other.hl;
			ho = other.ho;
			he = other.he;
			ih = other.ih;
			hg = other.hg;
			il = other.il;
			return true;
		}

		public virtual ProfileProcessInfo Clone()
		{
			return new ProfileProcessInfo(this);
		}

		/// <summary>
		/// The explicit ICloneable form constructs a ProfileProcessInfo directly instead of calling
		/// the virtual Clone.
		/// </summary>
		object ICloneable.Clone()
		{
			return new ProfileProcessInfo(this);
		}

		internal virtual ProfileProcessStartInfo ToStartInfo()
		{
			// Enums are converted by numeric value into the serialization enums. AttachType and
			// AttachRuntimeVersion are read through their properties, so the ProfilingType.L and
			// 0.0 rules apply. With no Windows Store app both ids are empty, and the connect start
			// info keeps only the four fields the internal constructor reads back.
			return new ProfileProcessStartInfo()
			{
				ProfilingType = (GaltaVan.NetMemProfiler.Core.Serialization.ProfilingType) hu,
				ProgramPath = hw,
				ProgramArguments = L,
				WorkingDirectory = B,
				ProcessName = (ProcessName ?? string.Empty),
				AttachType = (GaltaVan.NetMemProfiler.Core.Serialization.AttachType) AttachType,
				AttachRuntimeVersion = (AttachRuntimeVersion != null) ? AttachRuntimeVersion.ToString() : string.Empty,
				ProcessId = ProcessId,
				ServiceName = hz,
				WebPort = ik,
				WebDevVersion = (GaltaVan.NetMemProfiler.Core.Serialization.WebDevVersion) ij,
				VirtualPath = I,
				RequestUrl = hy,
				Site = ie,
				WinStorePackageId = il != null ? il.Package.Id : string.Empty,
				WinStoreAppUserModelId = il != null ? il.UserModelId : string.Empty,
				ConnectAction = (GaltaVan.NetMemProfiler.Core.Serialization.ProfilerConnectAction) hj,
				ConnectStartInfo = o != null ? new ConnectStartInfo()
				{
					FileName = o.FileName,
					Arguments = o.Arguments,
					WorkingDirectory = o.WorkingDirectory,
					UseShellExecute = o.UseShellExecute
				} :
				null,
				AllowedProcesses = (GaltaVan.NetMemProfiler.Core.Serialization.AllowedProcess)ip
			};
		}

		protected void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		protected virtual string BuildDisplayName()
		{
			string displayName;
			// Each profiling type maps to its own label; K and any type without a case get an
			// empty name.
			switch (hu)
			{
				default:
					return string.Empty;

				case ProfilingType.K:
					return string.Empty;

				case ProfilingType.V:
				case ProfilingType.N:
					try
					{
						// Keeps the last path segment, so 'tools\app.exe' gives 'app.exe'. If this
						// throws ArgumentException, the case breaks out and the name is empty.
						string fileName = System.IO.Path.GetFileName(hw);
						return fileName;
					}
					catch (ArgumentException)
					{
					}

					break;

				case ProfilingType.q:
					return string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} (PID={1})", ho, hl);
				case ProfilingType.L:
					return "MemoryDump";
				case ProfilingType.w:
					// The URL is shown only when ConnectAction is K and RequestUrl is non-empty;
					// the same rule holds for the next two cases.
					if ((ConnectAction == ProfilerConnectAction.K) && RequestUrl.Length > 0)
					{
						return string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} (ASP.NET using IIS)", RequestUrl);
					}

					return string.Format(System.Globalization.CultureInfo.CurrentCulture, "ASP.NET using IIS");

				case ProfilingType.i:
					if ((ConnectAction == ProfilerConnectAction.K) && RequestUrl.Length > 0)
					{
						return string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} (ASP.NET using IIS Express)", RequestUrl);
					}

					return string.Format(System.Globalization.CultureInfo.CurrentCulture, "ASP.NET using IIS Express");

				case ProfilingType.U:
					if ((ConnectAction == ProfilerConnectAction.K) && RequestUrl.Length > 0)
					{
						return string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} (ASP.NET using WebDev.WebServer)", RequestUrl);
					}

					return string.Format(System.Globalization.CultureInfo.CurrentCulture, "ASP.NET using WebDev.WebServer");

				case ProfilingType.S:
					return string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} (Windows Service)", hz);
				case ProfilingType.X:
					displayName = string.Empty;
					// Start types g and C are named after the program file, with C marked
					// out-of-browser, while i and e are named after the request URL. Any other
					// start type gives an empty name.
					switch (ic)
					{
						case SilverlightStartType.g:
						case SilverlightStartType.C:
							string programName = string.Empty;
							try
							{
								programName = System.IO.Path.GetFileName(hw);
							}
							catch (ArgumentException)
							{
							}

							if (ic == SilverlightStartType.C)
							{
								displayName = string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} (Out-of-browser Silverlight)", programName);
							}
							else
							{
								displayName = string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} (Silverlight)", programName);
							}

							break;

						case SilverlightStartType.i:
						case SilverlightStartType.e:
							displayName = string.Format(System.Globalization.CultureInfo.CurrentCulture, "Silverlight {0}", hy);
							break;
					}

					return displayName;

				case ProfilingType.F:
					if (il != null)
					{
						return string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} (Windows Store app)", il.DisplayName);
					}

					return "Unknown Windows Store app";

				case ProfilingType.g:
					return "Unit Tests";
			}

			return string.Empty;
		}

		protected void UpdateDisplayName()
		{
			// Only the cache is refreshed; callers raise the notice for the property they changed.
			hs = BuildDisplayName();
		}
	}
}

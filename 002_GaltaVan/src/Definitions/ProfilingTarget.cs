/*
 * Describes the target of a profiling session: a program, a service, an ASP.NET host, a running
 * process, a dump, a Silverlight app or a Windows Store app. It holds a flat set of fields, and
 * profilingType selects which of them matter. Every setter ignores a value equal to the current
 * one. Otherwise it stores the value, recomputes the cached display name where that name can
 * depend on the field, and raises PropertyChanged. Some setters also switch connectAction.
 * ProfileProcessStartInfo is the serialized form, read by the internal constructor and written by
 * ToSerializationInfo, and CopyFrom backs both cloning methods.
 */
namespace Definitions
{
    using GaltaVan.NetMemProfiler.Core.Serialization;
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;

    public sealed class ProfilingTarget : ICloneable, INotifyPropertyChanged
    {
        /// <summary>
        /// Selects the branch UpdateDisplayName takes and, for AttachType, whether the stored value
        /// is reported at all.
        /// </summary>
        private TargetKind profilingType;
        /// <summary>
        /// Cached text that is not rebuilt on read. Any field it depends on must call
        /// UpdateDisplayName when that field changes.
        /// </summary>
        private string displayName = "";
        /// <summary>
        /// Optional launch details. Assigning a non-null value through ConnectStartInfo forces
        /// connectAction to StartProcess.
        /// </summary>
        private System.Diagnostics.ProcessStartInfo processStartInfo;
        private ConnectMode connectAction;
        private string programPath = "";
        private string programArguments = "";
        private string workingDirectory = "";
        private string serviceName = "";
        private string virtualPath = "";
        private int webPort;
        private Flag webDevVersion;
        private string requestUrl = "";
        private int processId;
        /// <summary>
        /// Null until assigned; the AttachRuntimeVersion getter substitutes an empty Version for
        /// it.
        /// </summary>
        private Version attachRuntimeVersion;
        /// <summary>
        /// Unlike the other string fields, this one starts as null, so ProcessName returns null on
        /// a new instance until a constructor or the setter assigns it.
        /// </summary>
        private string processName;
        private bool useDumpFile;
        private AttachKind attachType;
        private string site = "";
        private SilverlightStartKind silverlightStartType;
        private StoreApp winStoreApp;

        public ProfilingTarget()
        {
        }

        /// <summary>
        /// Rebuilds a target from its serialized form. Enum values are converted by numeric cast,
        /// so the serialization enums and the local ones must keep matching numbers.
        /// </summary>
        internal ProfilingTarget(ProfileProcessStartInfo pspi)
        {
            this.profilingType = (TargetKind) pspi.ProfilingType;
            this.programPath = pspi.ProgramPath;
            this.programArguments = pspi.ProgramArguments;
            this.workingDirectory = pspi.WorkingDirectory;
            this.serviceName = pspi.ServiceName;
            this.webPort = pspi.WebPort;
            WebDevVersion? nullable = pspi.WebDevVersion;
            // An absent WebDevVersion leaves the field at default(Flag).
            if (nullable.HasValue)
            {
                this.webDevVersion = (Flag) pspi.WebDevVersion.Value;
            }
            this.virtualPath = pspi.VirtualPath;
            this.requestUrl = pspi.RequestUrl;
            this.connectAction = (ConnectMode) pspi.ConnectAction;
            // A null Site becomes an empty string here.
            this.site = pspi.Site ?? "";
            if (this.profilingType == TargetKind.WindowsStoreApp)
            {
                // The Store app is looked up by package id and app user model id only for
                // Store-app targets; other kinds keep winStoreApp null even when ids are present.
                this.winStoreApp = StoreAppCatalog.Find(pspi.WinStorePackageId, pspi.WinStoreAppUserModelId);
            }
            if (pspi.ConnectStartInfo != null)
            {
                // The serialized form carries just four start-info fields, so every other
                // ProcessStartInfo setting on the rebuilt object keeps its default.
                this.processStartInfo = new System.Diagnostics.ProcessStartInfo();
                this.processStartInfo.FileName = pspi.ConnectStartInfo.FileName;
                this.processStartInfo.Arguments = pspi.ConnectStartInfo.Arguments;
                this.processStartInfo.WorkingDirectory = pspi.ConnectStartInfo.WorkingDirectory;
                this.processStartInfo.UseShellExecute = pspi.ConnectStartInfo.UseShellExecute;
            }
            // Runs last, so the display name is computed from every field assigned above.
            this.UpdateDisplayName();
        }

        public ProfilingTarget(TargetKind profilingType, string pathOrName)
        {
            this.profilingType = profilingType;
            // The single string goes to programPath for the file-based kinds and to serviceName
            // for services. Any other kind, such as AttachToProcess, ignores it and keeps both as
            // empty strings.
            switch (profilingType)
            {
                case TargetKind.Application:
                case TargetKind.AspNetWebDev:
                case TargetKind.HostedApplication:
                case TargetKind.Silverlight:
                case TargetKind.WindowsStoreApp:
                case TargetKind.MemoryDump:
                    // A null argument is stored as an empty string, so UpdateDisplayName gets a
                    // string for Path.GetFileName.
                    this.programPath = (pathOrName != null) ? pathOrName : "";
                    break;

                case TargetKind.WindowsService:
                    this.serviceName = (pathOrName != null) ? pathOrName : "";
                    break;
            }
            this.UpdateDisplayName();
        }

        public ProfilingTarget(string processName, int processId, bool useDumpFile)
        {
            // Attach target. For example, ("app.exe", 1234, false) produces the display name
            // "app.exe (PID=1234)".
            this.profilingType = TargetKind.AttachToProcess;
            this.processId = processId;
            this.processName = processName;
            this.useDumpFile = useDumpFile;
            this.UpdateDisplayName();
        }

        public ProfilingTarget(string programPath, string virtualPath, string requestUrl)
        {
            this.profilingType = TargetKind.AspNetWebDev;
            this.programPath = programPath;
            // Assigns requestUrl directly, bypassing the RequestUrl setter, so connectAction keeps
            // its default. The display name includes the URL only if that default is OpenUrl.
            this.requestUrl = requestUrl;
            this.virtualPath = virtualPath;
            this.UpdateDisplayName();
        }

        public ProfilingTarget(StoreApp winStoreApp)
        {
            this.profilingType = TargetKind.WindowsStoreApp;
            // The display name comes from winStoreApp.DisplayName, or a fixed fallback text when
            // the app is null.
            this.winStoreApp = winStoreApp;
            this.UpdateDisplayName();
        }

        private ProfilingTarget(ProfilingTarget other)
        {
            // The empty-name PropertyChanged raised by CopyFrom reaches no handler here, because a
            // new instance has no subscribers yet.
            this.CopyFrom(other);
        }

        /// <summary>
        /// Overwrites this target with other's state, taking displayName as it is rather than
        /// recomputing it. It then raises one PropertyChanged with an empty name, which by the
        /// INotifyPropertyChanged convention means all properties changed. It returns true whenever
        /// the null check passes.
        /// </summary>
        public bool CopyFrom(ProfilingTarget other)
        {
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }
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
            if (other.processStartInfo != null)
            {
                System.Diagnostics.ProcessStartInfo sourceInfo = other.processStartInfo;
                // A new ProcessStartInfo is built and filled field by field, so later changes to
                // one target's start info object do not show in the other's.
                this.processStartInfo = new System.Diagnostics.ProcessStartInfo();
                this.processStartInfo.Arguments = sourceInfo.Arguments;
                this.processStartInfo.CreateNoWindow = sourceInfo.CreateNoWindow;
                // On the .NET Framework, the EnvironmentVariables getter fills the dictionary from
                // the current process the first time it is read. That is why the new dictionary is
                // cleared before the source's variables are added. Reading the source's collection
                // can likewise fill it from the current process if it had not been read before.
                if (this.processStartInfo.EnvironmentVariables != null)
                {
                    this.processStartInfo.EnvironmentVariables.Clear();
                    if (sourceInfo.EnvironmentVariables != null)
                    {
                        foreach (DictionaryEntry de in sourceInfo.EnvironmentVariables)
                        {
                            // The Clear above means each key is added once, so Add does not meet a
                            // duplicate from the current process environment.
                            this.processStartInfo.EnvironmentVariables.Add((string) de.Key, (string) de.Value);
                        }
                    }
                }
                this.processStartInfo.ErrorDialog = sourceInfo.ErrorDialog;
                this.processStartInfo.ErrorDialogParentHandle = sourceInfo.ErrorDialogParentHandle;
                this.processStartInfo.FileName = sourceInfo.FileName;
                this.processStartInfo.RedirectStandardError = sourceInfo.RedirectStandardError;
                this.processStartInfo.RedirectStandardInput = sourceInfo.RedirectStandardInput;
                this.processStartInfo.RedirectStandardOutput = sourceInfo.RedirectStandardOutput;
                this.processStartInfo.UseShellExecute = sourceInfo.UseShellExecute;
                this.processStartInfo.Verb = sourceInfo.Verb;
                this.processStartInfo.WindowStyle = sourceInfo.WindowStyle;
                this.processStartInfo.WorkingDirectory = sourceInfo.WorkingDirectory;
                this.processStartInfo.Domain = sourceInfo.Domain;
                this.processStartInfo.LoadUserProfile = sourceInfo.LoadUserProfile;
                this.processStartInfo.Password = sourceInfo.Password;
                this.processStartInfo.StandardErrorEncoding = sourceInfo.StandardErrorEncoding;
                this.processStartInfo.StandardOutputEncoding = sourceInfo.StandardOutputEncoding;
                this.processStartInfo.UserName = sourceInfo.UserName;
            }
            this.requestUrl = other.requestUrl;
            this.silverlightStartType = other.silverlightStartType;
            this.processId = other.processId;
            this.processName = other.processName;
            this.attachRuntimeVersion = other.attachRuntimeVersion;
            this.useDumpFile = other.useDumpFile;
            this.attachType = other.attachType;
            this.winStoreApp = other.winStoreApp;
            this.OnPropertyChanged("");
            return true;
        }

        public string DisplayName
        {
            get
            {
                return this.displayName;
            }
        }

        /// <summary>
        /// Recomputes displayName from profilingType and the fields that kind uses; a kind with no
        /// case here keeps its previous text.
        /// </summary>
        private void UpdateDisplayName()
        {
            switch (this.profilingType)
            {
                case TargetKind.None:
                    this.displayName = "";
                    return;

                case TargetKind.Application:
                case TargetKind.HostedApplication:
                    try
                    {
                        // On the .NET Framework, Path.GetFileName throws ArgumentException for a
                        // path with invalid characters. That exception is caught and the previous
                        // displayName stays. For example, C:\Tools\app.exe gives app.exe.
                        this.displayName = Path.GetFileName(this.programPath);
                    }
                    catch (ArgumentException)
                    {
                    }
                    return;

                case TargetKind.AttachToProcess:
                    this.displayName = string.Format(CultureInfo.CurrentCulture, "{0} (PID={1})", new object[] { this.processName, this.processId });
                    return;

                case TargetKind.MemoryDump:
                    this.displayName = "MemoryDump";
                    return;

                case TargetKind.AspNetIis:
                    // The URL is shown only when the target opens a URL and one is set. For
                    // example, OpenUrl with a request URL of /app gives "/app (ASP.NET using
                    // IIS)"; otherwise the text has no URL. The two other ASP.NET kinds below
                    // follow the same rule.
                    if ((this.connectAction == ConnectMode.OpenUrl) && (this.requestUrl.Length > 0))
                    {
                        this.displayName = string.Format(CultureInfo.CurrentCulture, "{0} (ASP.NET using IIS)", new object[] { this.requestUrl });
                    }
                    else
                    {
                        this.displayName = string.Format(CultureInfo.CurrentCulture, "ASP.NET using IIS", new object[0]);
                    }
                    return;

                case TargetKind.AspNetIisExpress:
                    if ((this.connectAction == ConnectMode.OpenUrl) && (this.requestUrl.Length > 0))
                    {
                        this.displayName = string.Format(CultureInfo.CurrentCulture, "{0} (ASP.NET using IIS Express)", new object[] { this.requestUrl });
                    }
                    else
                    {
                        this.displayName = string.Format(CultureInfo.CurrentCulture, "ASP.NET using IIS Express", new object[0]);
                    }
                    return;

                case TargetKind.AspNetWebDev:
                    if ((this.connectAction == ConnectMode.OpenUrl) && (this.requestUrl.Length > 0))
                    {
                        this.displayName = string.Format(CultureInfo.CurrentCulture, "{0} (ASP.NET using WebDev.WebServer)", new object[] { this.requestUrl });
                    }
                    else
                    {
                        this.displayName = string.Format(CultureInfo.CurrentCulture, "ASP.NET using WebDev.WebServer", new object[0]);
                    }
                    return;

                case TargetKind.WindowsService:
                    this.displayName = string.Format(CultureInfo.CurrentCulture, "{0} (Windows Service)", new object[] { this.serviceName });
                    return;

                case TargetKind.Silverlight:
                    // Cleared first, so a start type with no case below ends with an empty name
                    // rather than the previous one.
                    this.displayName = "";
                    switch (this.silverlightStartType)
                    {
                        case SilverlightStartKind.InBrowser:
                        case SilverlightStartKind.OutOfBrowser:
                        {
                            string fileName = "";
                            try
                            {
                                // If the path is invalid, fileName stays empty and the result is,
                                // for example, " (Silverlight)".
                                fileName = Path.GetFileName(this.programPath);
                            }
                            catch (ArgumentException)
                            {
                            }
                            if (this.silverlightStartType == SilverlightStartKind.OutOfBrowser)
                            {
                                this.displayName = string.Format(CultureInfo.CurrentCulture, "{0} (Out-of-browser Silverlight)", new object[] { fileName });
                            }
                            else
                            {
                                this.displayName = string.Format(CultureInfo.CurrentCulture, "{0} (Silverlight)", new object[] { fileName });
                            }
                            return;
                        }
                        case SilverlightStartKind.StartPage:
                        case SilverlightStartKind.WebUrl:
                        {
                            try
                            {
                                Path.GetFileName(this.requestUrl);
                            }
                            catch (ArgumentException)
                            {
                            }
                            // Shows the raw request URL rather than a file name.
                            this.displayName = string.Format(CultureInfo.CurrentCulture, "Silverlight {0}", new object[] { this.requestUrl });
                            return;
                        }
                    }
                    return;

                case TargetKind.WindowsStoreApp:
                    // A Store-app target whose winStoreApp is null gets the fixed fallback text.
                    if (this.winStoreApp != null)
                    {
                        this.displayName = string.Format(CultureInfo.CurrentCulture, "{0} (Windows Store app)", new object[] { this.winStoreApp.DisplayName });
                    }
                    else
                    {
                        this.displayName = "Unknown Windows Store app";
                    }
                    return;
            }
        }

        public TargetKind ProfilingType
        {
            get
            {
                return this.profilingType;
            }
            set
            {
                // Setters share one pattern: return early on an equal value, store it, recompute
                // the display name if it can depend on the field, then notify. Updating the name
                // first means handlers that read DisplayName see the new text. DisplayName raises
                // no notification of its own.
                if (this.profilingType != value)
                {
                    this.profilingType = value;
                    this.UpdateDisplayName();
                    this.OnPropertyChanged("ProfilingType");
                }
            }
        }

        public SilverlightStartKind SilverlightStartType
        {
            get
            {
                return this.silverlightStartType;
            }
            set
            {
                if (this.silverlightStartType != value)
                {
                    this.silverlightStartType = value;
                    this.UpdateDisplayName();
                    this.OnPropertyChanged("SilverlightStartType");
                }
            }
        }

        public StoreApp WinStoreApp
        {
            get
            {
                return this.winStoreApp;
            }
            set
            {
                // Compared by reference, so assigning an equal but distinct StoreApp object still
                // counts as a change.
                if (!object.ReferenceEquals(this.winStoreApp, value))
                {
                    this.winStoreApp = value;
                    this.UpdateDisplayName();
                    this.OnPropertyChanged("WinStoreApp");
                }
            }
        }

        public Flag WebDevVersion
        {
            get
            {
                return this.webDevVersion;
            }
            set
            {
                if (this.webDevVersion != value)
                {
                    // Guard.IsTrue is given false for default(Flag) and for Flag.Value1. The check
                    // runs only after the equality test, so assigning the current value skips it.
                    Guard.IsTrue((value != default(Flag)) && (value != Flag.Value1), "value");
                    this.webDevVersion = value;
                    this.OnPropertyChanged("WebDevVersion");
                }
            }
        }

        public string ProgramPath
        {
            get
            {
                return this.programPath;
            }
            set
            {
                // Null is turned into an empty string before the comparison, so assigning null to
                // an empty path raises nothing.
                if (value == null)
                {
                    value = "";
                }
                if (this.programPath != value)
                {
                    this.programPath = (value != null) ? value : "";
                    this.UpdateDisplayName();
                    this.OnPropertyChanged("ProgramPath");
                }
            }
        }

        public string ProgramArguments
        {
            get
            {
                return this.programArguments;
            }
            set
            {
                if (value == null)
                {
                    value = "";
                }
                if (this.programArguments != value)
                {
                    this.programArguments = (value != null) ? value : "";
                    this.UpdateDisplayName();
                    this.OnPropertyChanged("ProgramArguments");
                }
            }
        }

        public string WorkingDirectory
        {
            get
            {
                return this.workingDirectory;
            }
            set
            {
                if (value == null)
                {
                    value = "";
                }
                if (this.workingDirectory != value)
                {
                    // The working directory, like VirtualPath, WebPort, UseDumpFile and
                    // AttachType, feeds no display name, so these setters only store the value and
                    // notify.
                    this.workingDirectory = value;
                    this.OnPropertyChanged("WorkingDirectory");
                }
            }
        }

        public string ServiceName
        {
            get
            {
                return this.serviceName;
            }
            set
            {
                if (value == null)
                {
                    value = "";
                }
                if (value != this.serviceName)
                {
                    this.serviceName = value;
                    this.UpdateDisplayName();
                    this.OnPropertyChanged("ServiceName");
                }
            }
        }

        public string VirtualPath
        {
            get
            {
                return this.virtualPath;
            }
            set
            {
                if (value == null)
                {
                    value = "";
                }
                if (this.virtualPath != value)
                {
                    this.virtualPath = value;
                    this.OnPropertyChanged("VirtualPath");
                }
            }
        }

        public int WebPort
        {
            get
            {
                return this.webPort;
            }
            set
            {
                if (this.webPort != value)
                {
                    this.webPort = value;
                    this.OnPropertyChanged("WebPort");
                }
            }
        }

        public string Site
        {
            get
            {
                return this.site;
            }
            set
            {
                if (this.site != value)
                {
                    // Null is stored as an empty string.
                    this.site = (value != null) ? value : "";
                    this.OnPropertyChanged("Site");
                }
            }
        }

        public ConnectMode ConnectAction
        {
            get
            {
                return this.connectAction;
            }
            set
            {
                if (this.connectAction != value)
                {
                    this.connectAction = value;
                    this.UpdateDisplayName();
                    this.OnPropertyChanged("ConnectAction");
                }
            }
        }

        public System.Diagnostics.ProcessStartInfo ConnectStartInfo
        {
            get
            {
                return this.processStartInfo;
            }
            set
            {
                // Compared by reference. A non-null value also forces StartProcess into
                // connectAction without a ConnectAction notification or a display name update,
                // while null leaves connectAction unchanged. The object is stored as given, so
                // later changes made through the caller's reference show here.
                if (this.processStartInfo != value)
                {
                    this.processStartInfo = value;
                    if (this.processStartInfo != null)
                    {
                        this.connectAction = ConnectMode.StartProcess;
                    }
                    this.OnPropertyChanged("ConnectStartInfo");
                }
            }
        }

        public string RequestUrl
        {
            get
            {
                return this.requestUrl;
            }
            set
            {
                if (value == null)
                {
                    value = "";
                }
                if (value != this.requestUrl)
                {
                    this.requestUrl = value;
                    // A non-empty URL switches connectAction to OpenUrl before the display name is
                    // recomputed, so the ASP.NET names include the URL. Clearing the URL leaves
                    // connectAction as it was, and no separate ConnectAction notification is
                    // raised.
                    if (this.requestUrl.Length > 0)
                    {
                        this.connectAction = ConnectMode.OpenUrl;
                    }
                    this.UpdateDisplayName();
                    this.OnPropertyChanged("RequestUrl");
                }
            }
        }

        public int ProcessId
        {
            get
            {
                return this.processId;
            }
            set
            {
                if (this.processId != value)
                {
                    this.processId = value;
                    this.UpdateDisplayName();
                    this.OnPropertyChanged("ProcessId");
                }
            }
        }

        public Version AttachRuntimeVersion
        {
            get
            {
                // An unset version reads as new Version(), that is 0.0, rather than null. The
                // setter still stores null, and object.Equals treats two nulls or two equal
                // Versions as no change.
                return (this.attachRuntimeVersion ?? new Version());
            }
            set
            {
                if (!object.Equals(this.attachRuntimeVersion, value))
                {
                    this.attachRuntimeVersion = value;
                    this.UpdateDisplayName();
                    this.OnPropertyChanged("AttachRuntimeVersion");
                }
            }
        }

        public string ProcessName
        {
            get
            {
                return this.processName;
            }
            set
            {
                if (value == null)
                {
                    value = "";
                }
                if (value != this.processName)
                {
                    this.processName = value;
                    this.UpdateDisplayName();
                    this.OnPropertyChanged("ProcessName");
                }
            }
        }

        public bool UseDumpFile
        {
            get
            {
                return this.useDumpFile;
            }
            set
            {
                if (this.useDumpFile != value)
                {
                    this.useDumpFile = value;
                    this.OnPropertyChanged("UseDumpFile");
                }
            }
        }

        public AttachKind AttachType
        {
            get
            {
                // Memory-dump targets always report DumpFile whatever was stored; the setter still
                // records the value for use with other kinds.
                if (this.profilingType == TargetKind.MemoryDump)
                {
                    return AttachKind.DumpFile;
                }
                return this.attachType;
            }
            set
            {
                if (this.attachType != value)
                {
                    this.attachType = value;
                    this.OnPropertyChanged("AttachType");
                }
            }
        }

        object ICloneable.Clone()
        {
            return new ProfilingTarget(this);
        }

        public ProfilingTarget Duplicate()
        {
            // Same as ICloneable.Clone but typed; both go through the private copy constructor and
            // so through CopyFrom.
            return new ProfilingTarget(this);
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Builds the serialized form that the internal constructor reads back, converting enums by
        /// numeric cast. WebDevVersion is always written with a value. Process id, process name,
        /// runtime version, dump flag, attach type and Silverlight start type are not part of this
        /// form.
        /// </summary>
        internal ProfileProcessStartInfo ToSerializationInfo()
        {
            ProfileProcessStartInfo info = new ProfileProcessStartInfo();
            info.ProfilingType = (ProfilingType) this.profilingType;
            info.ProgramPath = this.programPath;
            info.ProgramArguments = this.programArguments;
            info.WorkingDirectory = this.workingDirectory;
            info.ServiceName = this.serviceName;
            info.WebPort = this.webPort;
            info.WebDevVersion = new WebDevVersion?((WebDevVersion) this.webDevVersion);
            info.VirtualPath = this.virtualPath;
            info.RequestUrl = this.requestUrl;
            info.Site = this.site;
            // A target without a Store app is written with two empty ids rather than nulls.
            if (this.winStoreApp != null)
            {
                info.WinStorePackageId = this.winStoreApp.Package.Id;
                info.WinStoreAppUserModelId = this.winStoreApp.AppUserModelId;
            }
            else
            {
                info.WinStorePackageId = "";
                info.WinStoreAppUserModelId = "";
            }
            info.ConnectAction = (ProfilerConnectAction) this.connectAction;
            ProfileProcessStartInfo info3 = info;
            // Only FileName, Arguments, WorkingDirectory and UseShellExecute are carried.
            // Environment variables, credentials and window settings are not written.
            if (this.processStartInfo != null)
            {
                ConnectStartInfo info2 = new ConnectStartInfo();
                info2.FileName = this.processStartInfo.FileName;
                info2.Arguments = this.processStartInfo.Arguments;
                info2.WorkingDirectory = this.processStartInfo.WorkingDirectory;
                info2.UseShellExecute = this.processStartInfo.UseShellExecute;
                info3.ConnectStartInfo = info2;
            }
            else
            {
                info3.ConnectStartInfo = null;
            }
            return info3;
        }
    }
}

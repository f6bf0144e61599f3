/*
 * Describes a profiling target: a profiling type plus program, service, web, process, dump and
 * store-app settings, from which a display string is derived. Each constructor first sets every
 * string field to "" and then fills in the fields for its kind; most setters turn null into "", do
 * nothing when the value is unchanged, recompute the display name where it depends on the value,
 * and raise PropertyChanged. Setting RequestUrl to a non-empty value, or ConnectStartInfo to a
 * non-null value, also writes the connect action field directly. CopyFrom and Clone copy every
 * field, rebuilding ProcessStartInfo property by property. ToSerializable and the internal
 * constructor convert to and from ProfileProcessStartInfo by casting enums.
 */
using GaltaVan.NetMemProfiler.Core.Serialization;
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace App.Analysis
{
    public sealed class ProfileTarget : ICloneable, INotifyPropertyChanged
    {
        // -------------------- Construction --------------------

        public ProfileTarget()
        {
            // The profiling type stays at its default and UpdateDisplayName is not called, so the
            // display name stays "".
            displayName = "";
            programPath = "";
            programArguments = "";
            workingDirectory = "";
            serviceName = "";
            virtualPath = "";
            siteName = "";
            requestUrl = "";
        }

        /// <summary>
        /// Rebuilds a target from its serialized form, the inverse of ToSerializable; both sides
        /// carry the same subset of fields.
        /// </summary>
        internal ProfileTarget(ProfileProcessStartInfo psi)
        {
            displayName = "";
            programPath = "";
            programArguments = "";
            workingDirectory = "";
            serviceName = "";
            virtualPath = "";
            siteName = "";
            requestUrl = "";

            // This and the other enum casts assume that the serialization enums and these enums
            // share numeric values.
            profilingType = (ProfilingType)psi.ProfilingType;
            programPath = psi.ProgramPath;
            programArguments = psi.ProgramArguments;
            workingDirectory = psi.WorkingDirectory;
            serviceName = psi.ServiceName;
            webPort = psi.WebPort;
            // When the serialized version is null, webDevVersion keeps its default value.
            if (psi.WebDevVersion != null)
            {
                webDevVersion = (WebDevServerVersion)psi.WebDevVersion.Value;
            }
            virtualPath = psi.VirtualPath;
            requestUrl = psi.RequestUrl;
            connectAction = (ConnectAction)psi.ConnectAction;
            siteName = psi.Site ?? "";
            // A store-app object is created only for the WinStoreApp type; for other types the
            // package and model ids are ignored.
            if (profilingType == ProfilingType.WinStoreApp)
            {
                winStoreApp = WinStoreAppFactory.Create(psi.WinStorePackageId, psi.WinStoreAppUserModelId);
            }

            // Only FileName, Arguments, WorkingDirectory and UseShellExecute are restored,
            // matching what ToSerializable writes.
            if (psi.ConnectStartInfo != null)
            {
                connectStartInfo = new ProcessStartInfo();
                connectStartInfo.FileName = psi.ConnectStartInfo.FileName;
                connectStartInfo.Arguments = psi.ConnectStartInfo.Arguments;
                connectStartInfo.WorkingDirectory = psi.ConnectStartInfo.WorkingDirectory;
                connectStartInfo.UseShellExecute = psi.ConnectStartInfo.UseShellExecute;
            }

            // The display name is computed last, so that it sees every restored field, including
            // the connect action and URL.
            UpdateDisplayName();
        }

        public ProfileTarget(ProfilingType startType, String data)
        {
            displayName = "";
            programPath = "";
            programArguments = "";
            workingDirectory = "";
            serviceName = "";
            virtualPath = "";
            siteName = "";
            requestUrl = "";
            this.profilingType = startType;

            // The data string goes to programPath for the listed types and to serviceName for
            // services; any other type ignores it and keeps "".
            switch (startType)
            {
                case ProfilingType.Application:
                case ProfilingType.AspNetWebDev:
                case ProfilingType.CommandLine:
                case ProfilingType.Silverlight:
                case ProfilingType.WinStoreApp:
                case ProfilingType.MemoryDump:
                    // Application, AspNetWebDev, CommandLine, Silverlight, WinStoreApp, MemoryDump are paths or ""
                    programPath = data ?? "";
                    break;

                case ProfilingType.WindowsService:
                    // Service are service path names.
                    serviceName = data ?? "";
                    break;
            }

            // Example: Application with "tools\app.exe" gives "app.exe", and WindowsService with
            // "MySvc" gives "MySvc (Windows Service)".
            UpdateDisplayName();
        }

        public ProfileTarget(String processName, int processId, bool useDumpFile)
        {
            displayName = "";
            programPath = "";
            programArguments = "";
            workingDirectory = "";
            serviceName = "";
            virtualPath = "";
            siteName = "";
            requestUrl = "";
            profilingType = ProfilingType.Attach;
            this.processId = processId;
            this.processName = processName;
            this.useDumpFile = useDumpFile;

            // Example: process name "worker" with id 42 gives the display name "worker (PID=42)".
            UpdateDisplayName();
        }

        public ProfileTarget(String webDevPath, String virtualPath, String url)
        {
            displayName = "";
            programPath = "";
            programArguments = "";
            workingDirectory = "";
            serviceName = "";
            this.virtualPath = "";
            siteName = "";
            requestUrl = "";
            profilingType = ProfilingType.AspNetWebDev;
            programPath = webDevPath;
            // The URL is stored in the field directly rather than through RequestUrl, so
            // connectAction keeps its default and is not switched to OpenUrl here.
            requestUrl = url;
            this.virtualPath = virtualPath;

            UpdateDisplayName();
        }

        public ProfileTarget(WinStoreAppInfo winStoreApp)
        {
            displayName = "";
            programPath = "";
            programArguments = "";
            workingDirectory = "";
            serviceName = "";
            virtualPath = "";
            siteName = "";
            requestUrl = "";
            profilingType = ProfilingType.WinStoreApp;
            this.winStoreApp = winStoreApp;

            UpdateDisplayName();
        }

        /// <summary>
        /// This constructor backs both Clone methods: the strings are blanked first, and then
        /// CopyFrom overwrites every field.
        /// </summary>
        private ProfileTarget(ProfileTarget original)
        {
            displayName = "";
            programPath = "";
            programArguments = "";
            workingDirectory = "";
            serviceName = "";
            virtualPath = "";
            siteName = "";
            requestUrl = "";
            CopyFrom(original);
        }

        /// <summary>
        /// Copies every setting from other into this instance, always returns true, and raises a
        /// single notification for all properties at the end.
        /// </summary>
        public bool CopyFrom(ProfileTarget other)
        {
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }

            profilingType = other.profilingType;
            // displayName is copied as it stands rather than recomputed, so the copy shows exactly
            // what the source showed.
            displayName = other.displayName;
            programPath = other.programPath;
            programArguments = other.programArguments;
            workingDirectory = other.workingDirectory;
            serviceName = other.serviceName;
            webPort = other.webPort;
            virtualPath = other.virtualPath;
            webDevVersion = other.webDevVersion;
            siteName = other.siteName;
            connectAction = other.connectAction;

            // When other has no start info, this instance's existing connectStartInfo is left
            // unchanged.
            if (other.connectStartInfo != null)
            {
                // ProcessStartInfo doesn't implement a clone method, so the properties are copied.
                var source = other.connectStartInfo;
                connectStartInfo = new ProcessStartInfo();
                connectStartInfo.Arguments = source.Arguments;
                connectStartInfo.CreateNoWindow = source.CreateNoWindow;
                // A new ProcessStartInfo fills EnvironmentVariables from the current process on
                // first access, so the collection is cleared before the source's entries are
                // added.
                if (connectStartInfo.EnvironmentVariables != null)
                {
                    connectStartInfo.EnvironmentVariables.Clear();
                    if (source.EnvironmentVariables != null)
                    {
                        foreach (DictionaryEntry entry in source.EnvironmentVariables)
                        {
                            connectStartInfo.EnvironmentVariables.Add((String)entry.Key, (String)entry.Value);
                        }
                    }
                }
                connectStartInfo.ErrorDialog = source.ErrorDialog;
                connectStartInfo.ErrorDialogParentHandle = source.ErrorDialogParentHandle;
                connectStartInfo.FileName = source.FileName;
                connectStartInfo.RedirectStandardError = source.RedirectStandardError;
                connectStartInfo.RedirectStandardInput = source.RedirectStandardInput;
                connectStartInfo.RedirectStandardOutput = source.RedirectStandardOutput;
                connectStartInfo.UseShellExecute = source.UseShellExecute;
                connectStartInfo.Verb = source.Verb;
                connectStartInfo.WindowStyle = source.WindowStyle;
                connectStartInfo.WorkingDirectory = source.WorkingDirectory;

                connectStartInfo.Domain = source.Domain;
                connectStartInfo.LoadUserProfile = source.LoadUserProfile;
                connectStartInfo.Password = source.Password;

                connectStartInfo.StandardErrorEncoding = source.StandardErrorEncoding;
                connectStartInfo.StandardOutputEncoding = source.StandardOutputEncoding;
                connectStartInfo.UserName = source.UserName;
            }

            requestUrl = other.requestUrl;
            silverlightStartType = other.silverlightStartType;
            processId = other.processId;
            processName = other.processName;
            attachRuntimeVersion = other.attachRuntimeVersion;
            useDumpFile = other.useDumpFile;
            attachType = other.attachType;
            // winStoreApp and attachRuntimeVersion are reference assignments, so the copy and the
            // source share those objects.
            winStoreApp = other.winStoreApp;

            // An empty property name tells PropertyChanged listeners that all properties may have
            // changed.
            OnPropertyChanged("");
            return true;
        }

        /// <summary>
        /// Read-only; it changes only through UpdateDisplayName or CopyFrom.
        /// </summary>
        public String DisplayName
        {
            get { return displayName; }
        }

        /// <summary>
        /// Recomputes displayName from the profiling type and its related fields; setters call it
        /// whenever a value the display depends on may have changed.
        /// </summary>
        private void UpdateDisplayName()
        {
            switch (profilingType)
            {
                // Types without their own case leave the previous displayName in place.
                default:
                    break;
                case ProfilingType.None:
                    {
                        displayName = "";
                        break;
                    }
                case ProfilingType.Application:
                case ProfilingType.CommandLine:
                    {
                        // If Path.GetFileName throws ArgumentException, for example on invalid
                        // path characters, the previous displayName is kept.
                        try
                        {
                            displayName = Path.GetFileName(programPath);
                        }
                        catch (ArgumentException)
                        {
                        }
                        break;
                    }
                case ProfilingType.Attach:
                    {
                        displayName = string.Format(CultureInfo.CurrentCulture, "{0} (PID={1})", ((Object)processName),
                            ((Object)processId));
                        break;
                    }
                case ProfilingType.MemoryDump:
                    {
                        displayName = "MemoryDump";
                        break;
                    }
                case ProfilingType.AspNetIis:
                    {
                        // The URL is included only when the action is OpenUrl and the URL is
                        // non-empty; otherwise the fixed text is used.
                        if (ConnectAction == ConnectAction.OpenUrl && RequestUrl.Length > 0)
                        {
                            displayName = string.Format(CultureInfo.CurrentCulture, "{0} (ASP.NET using IIS)", ((Object)RequestUrl));
                        }
                        else
                        {
                            displayName = string.Format(CultureInfo.CurrentCulture, "ASP.NET using IIS");
                        }
                        break;
                    }
                case ProfilingType.AspNetIisExpress:
                    {
                        if (ConnectAction == ConnectAction.OpenUrl && RequestUrl.Length > 0)
                        {
                            displayName = string.Format(CultureInfo.CurrentCulture, "{0} (ASP.NET using IIS Express)",
                                ((Object)RequestUrl));
                        }
                        else
                        {
                            displayName = string.Format(CultureInfo.CurrentCulture, "ASP.NET using IIS Express");
                        }
                        break;
                    }
                case ProfilingType.AspNetWebDev:
                    {
                        if (ConnectAction == ConnectAction.OpenUrl && RequestUrl.Length > 0)
                        {
                            displayName = string.Format(CultureInfo.CurrentCulture, "{0} (ASP.NET using WebDev.WebServer)",
                                ((Object)RequestUrl));
                        }
                        else
                        {
                            displayName = string.Format(CultureInfo.CurrentCulture, "ASP.NET using WebDev.WebServer");
                        }
                        break;
                    }
                case ProfilingType.WindowsService:
                    {
                        displayName = string.Format(CultureInfo.CurrentCulture, "{0} (Windows Service)", ((Object)serviceName));
                        break;
                    }
                case ProfilingType.Silverlight:
                    {
                        // Resetting to "" first means start kinds without a case end up with an
                        // empty display name.
                        displayName = "";
                        switch (silverlightStartType)
                        {
                            default:
                                break;
                            case SilverlightStartKind.File:
                            case SilverlightStartKind.OutOfBrowser:
                                {
                                    String fileName = "";
                                    try
                                    {
                                        // If GetFileName throws, fileName stays "", so the result
                                        // is only the suffix with a leading space.
                                        fileName = Path.GetFileName(programPath);
                                    }
                                    catch (ArgumentException)
                                    {
                                    }

                                    if (silverlightStartType == SilverlightStartKind.OutOfBrowser)
                                    {
                                        displayName = string.Format(CultureInfo.CurrentCulture,
                                            "{0} (Out-of-browser Silverlight)", fileName);
                                    }
                                    else
                                    {
                                        displayName = string.Format(CultureInfo.CurrentCulture, "{0} (Silverlight)", fileName);
                                    }
                                    break;
                                }
                            case SilverlightStartKind.BrowserUrl:
                            case SilverlightStartKind.WebSite:
                                {
                                    try
                                    {
                                        Path.GetFileName(requestUrl);
                                    }
                                    catch (ArgumentException)
                                    {
                                    }
                                    
                                    // The request URL is shown verbatim after the prefix,
                                    // including when it is empty.
                                    displayName = string.Format(CultureInfo.CurrentCulture, "Silverlight {0}", requestUrl);
                                    break;
                                }
                        }
                        break;
                    }
                case ProfilingType.WinStoreApp:
                    {
                        // Without a store-app object, a fixed fallback text is used instead of
                        // formatting a null name.
                        if (winStoreApp != null)
                        {
                            displayName = string.Format(CultureInfo.CurrentCulture, "{0} (Windows Store app)", ((Object)winStoreApp.DisplayName));
                        }
                        else
                        {
                            displayName = "Unknown Windows Store app";
                        }
                        break;
                    }
            }
        }

        public ProfilingType ProfilingType
        {
            get { return profilingType; }
            set
            {
                // The display name depends mostly on the type, so it is recomputed before
                // listeners are notified.
                if (profilingType != value)
                {
                    profilingType = value;
                    UpdateDisplayName();
                    OnPropertyChanged("ProfilingType");
                }
            }
        }

        public SilverlightStartKind SilverlightStartType
        {
            get { return silverlightStartType; }
            set
            {
                if (silverlightStartType != value)
                {
                    silverlightStartType = value;
                    UpdateDisplayName();
                    OnPropertyChanged("SilverlightStartType");
                }
            }
        }

        public WinStoreAppInfo WinStoreApp
        {
            get { return winStoreApp; }
            set
            {
                if ((object)winStoreApp != (object)value)
                {
                    winStoreApp = value;
                    UpdateDisplayName();
                    OnPropertyChanged("WinStoreApp");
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
                    // The condition given to ArgumentCheck.Requires excludes None and Unspecified;
                    // it is evaluated only when the value actually changes.
                    ArgumentCheck.Requires(value != WebDevServerVersion.None && value != WebDevServerVersion.Unspecified, "value");
                    webDevVersion = value;
                    OnPropertyChanged("WebDevVersion");
                }
            }
        }

        public String ProgramPath
        {
            get { return programPath; }
            set
            {
                // Null is turned into "" before the comparison, so assigning null to an empty path
                // raises no notification.
                if (value == null) value = "";
                if (programPath != value)
                {
                    programPath = value != null ? value : "";
                    UpdateDisplayName();
                    OnPropertyChanged("ProgramPath");
                }
            }
        }

        public String ProgramArguments
        {
            get { return programArguments; }
            set
            {
                if (value == null) value = "";
                if (programArguments != value)
                {
                    programArguments = value != null ? value : "";
                    UpdateDisplayName();
                    OnPropertyChanged("ProgramArguments");
                }
            }
        }

        public String WorkingDirectory
        {
            get { return workingDirectory; }
            set
            {
                if (value == null) value = "";
                if (workingDirectory != value)
                {
                    // The working directory does not appear in any display name, so no recompute
                    // is done.
                    workingDirectory = value;
                    OnPropertyChanged("WorkingDirectory");
                }
            }
        }

        public String ServiceName
        {
            get { return serviceName; }
            set
            {
                // The service name appears in the WindowsService display text, hence the
                // recompute.
                if (value == null) value = "";
                if (value != serviceName)
                {
                    serviceName = value;
                    UpdateDisplayName();
                    OnPropertyChanged("ServiceName");
                }
            }
        }

        public String VirtualPath
        {
            get { return virtualPath; }
            set
            {
                if (value == null) value = "";
                if (virtualPath != value)
                {
                    virtualPath = value;
                    OnPropertyChanged("VirtualPath");
                }
            }
        }

        public int WebPort
        {
            get { return webPort; }
            set
            {
                if (webPort != value)
                {
                    webPort = value;
                    OnPropertyChanged("WebPort");
                }
            }
        }

        public String SiteName
        {
            get { return siteName; }
            set
            {
                if (siteName != value)
                {
                    siteName = value ?? "";
                    // The notification uses the name "Site", not "SiteName", so listeners must
                    // match that string.
                    OnPropertyChanged("Site");
                }
            }
        }

        public ConnectAction ConnectAction
        {
            get { return connectAction; }
            set
            {
                if (connectAction != value)
                {
                    connectAction = value;
                    // The ASP.NET display texts depend on the action being OpenUrl, so changing it
                    // recomputes the name.
                    UpdateDisplayName();
                    OnPropertyChanged("ConnectAction");
                }
            }
        }

        public ProcessStartInfo ConnectStartInfo
        {
            get { return connectStartInfo; }
            set
            {
                // This is a reference comparison, so assigning a different object with equal
                // settings still counts as a change.
                if (connectStartInfo != value)
                {
                    connectStartInfo = value;
                    if (connectStartInfo != null)
                    {
                        // The field is written directly, bypassing the ConnectAction setter, so no
                        // ConnectAction notification or display recompute happens here; a null
                        // value leaves the action as it was.
                        connectAction = ConnectAction.StartProcess;
                    }

                    OnPropertyChanged("ConnectStartInfo");
                }
            }
        }

        public String RequestUrl
        {
            get { return requestUrl; }
            set
            {
                if (value == null) value = "";
                if (value != requestUrl)
                {
                    requestUrl = value;
                    // A non-empty URL forces OpenUrl, which lets the ASP.NET display texts include
                    // it; clearing the URL leaves the action unchanged.
                    if (requestUrl.Length > 0)
                    {
                        connectAction = ConnectAction.OpenUrl;
                    }

                    UpdateDisplayName();
                    OnPropertyChanged("RequestUrl");
                }
            }
        }

        public int ProcessId
        {
            get { return processId; }
            set
            {
                if (processId != value)
                {
                    processId = value;
                    UpdateDisplayName();
                    OnPropertyChanged("ProcessId");
                }
            }
        }

        public Version AttachRuntimeVersion
        {
            // When no version is set, a new Version() (0.0) is returned, so callers never receive
            // null.
            get { return attachRuntimeVersion ?? new Version(); }
            set
            {
                // Object.Equals handles null on either side, so assigning null twice raises no
                // notification.
                if (!Object.Equals(attachRuntimeVersion, value))
                {
                    attachRuntimeVersion = value;
                    UpdateDisplayName();
                    OnPropertyChanged("AttachRuntimeVersion");
                }
            }
        }

        public String ProcessName
        {
            get { return processName; }
            set
            {
                // The process name feeds the Attach display text, as in "worker (PID=42)".
                if (value == null) value = "";
                if (value != processName)
                {
                    processName = value;
                    UpdateDisplayName();
                    OnPropertyChanged("ProcessName");
                }
            }
        }

        public bool UseDumpFile
        {
            get { return useDumpFile; }
            set
            {
                if (useDumpFile != value)
                {
                    useDumpFile = value;
                    // Only the field and the notification change; none of the display texts use
                    // this flag.
                    OnPropertyChanged("UseDumpFile");
                }
            }
        }

        public AttachKind AttachType
        {
            get
            {
                // Always returns AttachKind.DumpFile for memory dumps; ignore possibly unused property value
                if (profilingType == ProfilingType.MemoryDump)
                    return AttachKind.DumpFile;

                return attachType;
            }
            set
            {
                if (attachType != value)
                {
                    attachType = value;
                    OnPropertyChanged("AttachType");
                }
            }
        }

        Object ICloneable.Clone()
        {
            // Both clone methods return a new object filled through CopyFrom.
            return new ProfileTarget(this);
        }

        public ProfileTarget Clone()
        {
            return new ProfileTarget(this);
        }

        // -------------------- Private Members --------------------

        private void OnPropertyChanged(String propName)
        {
            // The handler is copied to a local, so a listener unsubscribing between the null check
            // and the call cannot cause a null invocation.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propName));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        internal ProfileProcessStartInfo ToSerializable()
        {
            // Not carried: displayName, silverlightStartType, processId, processName,
            // attachRuntimeVersion, useDumpFile and attachType. A missing store app is written as
            // empty ids, and WebDevVersion is always non-null in the output.
            return new ProfileProcessStartInfo
            {
                ProfilingType = (GaltaVan.NetMemProfiler.Core.Serialization.ProfilingType)profilingType,
                ProgramPath = programPath,
                ProgramArguments = programArguments,
                WorkingDirectory = workingDirectory,
                ServiceName = serviceName,
                WebPort = webPort,
                WebDevVersion = (GaltaVan.NetMemProfiler.Core.Serialization.WebDevVersion?)webDevVersion,
                VirtualPath = virtualPath,
                RequestUrl = requestUrl,
                Site = siteName,
                WinStorePackageId = winStoreApp != null ? winStoreApp.Package.Id : "",
                WinStoreAppUserModelId = winStoreApp != null ? winStoreApp.AppUserModelId : "",
                ConnectAction = (ProfilerConnectAction)connectAction,
                ConnectStartInfo = connectStartInfo != null ? new GaltaVan.NetMemProfiler.Core.Serialization.ConnectStartInfo
                {
                    FileName = connectStartInfo.FileName,
                    Arguments = connectStartInfo.Arguments,
                    WorkingDirectory = connectStartInfo.WorkingDirectory,
                    UseShellExecute = connectStartInfo.UseShellExecute,
                } : null
            };
        }

        /// <summary>
        /// Every string field except processName is set to "" in all constructors; processName may
        /// remain null until it is assigned.
        /// </summary>
        private string displayName;
        private string programPath;
        private string programArguments;
        private string workingDirectory;
        private string serviceName;
        private string virtualPath;
        private string siteName;
        private string requestUrl;
        private ProfilingType profilingType;
        private int webPort;
        private WebDevServerVersion webDevVersion;
        private ConnectAction connectAction;
        /// <summary>
        /// Null unless the target was built for a store app or the value was set explicitly; both
        /// the display text and ToSerializable check for null.
        /// </summary>
        private WinStoreAppInfo winStoreApp;
        private ProcessStartInfo connectStartInfo;
        private SilverlightStartKind silverlightStartType;
        private int processId;
        private string processName;
        private Version attachRuntimeVersion;
        private bool useDumpFile;
        private AttachKind attachType;
    }
}

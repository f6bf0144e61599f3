/*
 * Holds the editable description of how a profiling session starts: the profiling kind, plus the
 * program, service, web, attach, Store-app and connect-process details that the various kinds
 * read. Every constructor first sets each string field to empty and then fills in the fields its
 * launch kind needs. Most property setters store a value only when it differs from the current
 * one, then call InitDefaultValues and raise PropertyChanged with the property name. CopyFrom
 * backs both clone methods, and the internal constructor and ToSerializationInfo convert to and
 * from ProfileProcessStartInfo by casting between enums with matching values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ComponentModel;

using GaltaVan.NetMemProfiler.Core.Serialization;

namespace ProfilerConfig
{
    #region ProfileProcessStartInfo

    public sealed partial class ProfileLaunchSettings : ICloneable, INotifyPropertyChanged
    {
        private string displayName;
        private string programPath;
        private string programArguments;
        private string workingDirectory;
        private string serviceName;
        private string virtualPath;
        private string site;
        private string requestUrl;
        /// <summary>
        /// Selects which of the other fields a launch uses; changing it through ProfilingType also
        /// reruns InitDefaultValues.
        /// </summary>
        private ProfilingKind profilingType;
        private int webPort;
        private WebDevVersionKind webDevVersion;
        private ConnectActionKind connectAction;
        /// <summary>
        /// The process to start and connect to, or null when there is none; assigning it through
        /// ConnectStartInfo also switches connectAction to LocalAndConnect.
        /// </summary>
        private ProcessStartInfo connectStartInfo;
        /// <summary>
        /// May stay null; the AttachRuntimeVersion getter turns null into an empty Version, so
        /// callers always get an object.
        /// </summary>
        private Version attachRuntimeVersion;
        private string processName;
        private bool useDumpFile;
        private SilverlightStartKind silverlightStartType;
        private WinStoreAppInfo winStoreApp;
        /// <summary>
        /// Backing delegate for the PropertyChanged event, updated with compare-exchange in the
        /// event accessors instead of a lock.
        /// </summary>
        private PropertyChangedEventHandler propertyChanged;
        private int processId;
        private AttachKind attachType;

        /// <summary>
        /// Leaves the enum and int fields at their zero defaults and, unlike the other
        /// constructors, does not call InitDefaultValues.
        /// </summary>
        public ProfileLaunchSettings()
        {
            displayName = "";
            programPath = "";
            programArguments = "";
            workingDirectory = "";
            serviceName = "";
            virtualPath = "";
            site = "";
            requestUrl = "";
        }

        /// <summary>
        /// Rebuilds settings from their serialized form; display name, process id and name, attach
        /// data, dump flag and Silverlight start type are not part of that form and keep their
        /// defaults.
        /// </summary>
        internal ProfileLaunchSettings(ProfileProcessStartInfo profileStartInfo)
        {
            displayName = "";
            programPath = "";
            programArguments = "";
            workingDirectory = "";
            serviceName = "";
            virtualPath = "";
            site = "";
            requestUrl = "";
            // A numeric cast, so ProfilingKind and the serialized ProfilingType must keep the same
            // underlying values; the same holds for the other enum casts here.
            profilingType = (ProfilingKind)profileStartInfo.ProfilingType;
            programPath = profileStartInfo.ProgramPath;
            programArguments = profileStartInfo.ProgramArguments;
            workingDirectory = profileStartInfo.WorkingDirectory;
            serviceName = profileStartInfo.ServiceName;
            webPort = profileStartInfo.WebPort;
            // When the serialized version is absent, webDevVersion keeps its default value.
            if (profileStartInfo.WebDevVersion.HasValue)
            {
                webDevVersion = (WebDevVersionKind)profileStartInfo.WebDevVersion.Value;
            }
            virtualPath = profileStartInfo.VirtualPath;
            requestUrl = profileStartInfo.RequestUrl;
            connectAction = (ConnectActionKind)profileStartInfo.ConnectAction;
            site = profileStartInfo.Site ?? "";
            // The Store app is resolved through WinStoreAppFactory from the package id and app
            // user model id only for the Store kind; every other kind leaves winStoreApp null.
            if (profilingType == ProfilingKind.Store)
            {
                winStoreApp = WinStoreAppFactory.GetApp(profileStartInfo.WinStorePackageId,
                    profileStartInfo.WinStoreAppUserModelId);
            }
            // Only the file name, arguments, working directory and shell-execute flag are
            // restored, the same four members ToSerializationInfo writes.
            if (profileStartInfo.ConnectStartInfo != null)
            {
                connectStartInfo = new ProcessStartInfo();
                connectStartInfo.FileName = profileStartInfo.ConnectStartInfo.FileName;
                connectStartInfo.Arguments = profileStartInfo.ConnectStartInfo.Arguments;
                connectStartInfo.WorkingDirectory = profileStartInfo.ConnectStartInfo.WorkingDirectory;
                connectStartInfo.UseShellExecute = profileStartInfo.ConnectStartInfo.UseShellExecute;
            }
            // Runs after all fields are loaded, so InitDefaultValues sees the complete restored
            // state.
            InitDefaultValues();
        }

        /// <summary>
        /// The second argument goes into a field chosen by mode; for example, Service with "X" sets
        /// serviceName to "X" and leaves programPath empty, while kinds not listed in the switch,
        /// such as Attach, keep neither.
        /// </summary>
        public ProfileLaunchSettings(ProfilingKind a_mode, string a_programPath)
        {
            displayName = "";
            programPath = "";
            programArguments = "";
            workingDirectory = "";
            serviceName = "";
            virtualPath = "";
            site = "";
            requestUrl = "";
            profilingType = a_mode;
            switch (a_mode)
            {
                case ProfilingKind.WebServer:
                case ProfilingKind.Executable:
                case ProfilingKind.WebDev:
                case ProfilingKind.IisExpress:
                case ProfilingKind.Store:
                case ProfilingKind.Silverlight:
                    programPath = a_programPath ?? "";
                    break;
                case ProfilingKind.Service:
                    serviceName = a_programPath ?? "";
                    break;
            }
            InitDefaultValues();
        }

        /// <summary>
        /// Sets up the Attach kind for a process given by name and id, optionally working from a
        /// dump file.
        /// </summary>
        public ProfileLaunchSettings(string a_processName, int a_processId, bool a_useDumpFile)
        {
            displayName = "";
            programPath = "";
            programArguments = "";
            workingDirectory = "";
            serviceName = "";
            virtualPath = "";
            site = "";
            requestUrl = "";
            profilingType = ProfilingKind.Attach;
            processId = a_processId;
            processName = a_processName;
            useDumpFile = a_useDumpFile;
            InitDefaultValues();
        }

        /// <summary>
        /// Sets up the WebServer kind; the second argument is stored as the virtual path, not as
        /// program arguments, and the URL is written directly, so the RequestUrl setter's switch to
        /// LocalAndConnectUrl does not run.
        /// </summary>
        public ProfileLaunchSettings(string a_programPath, string a_programArgs, string a_requestUrl)
        {
            displayName = "";
            programPath = "";
            programArguments = "";
            workingDirectory = "";
            serviceName = "";
            virtualPath = "";
            site = "";
            requestUrl = "";
            profilingType = ProfilingKind.WebServer;
            programPath = a_programPath;
            requestUrl = a_requestUrl;
            virtualPath = a_programArgs;
            InitDefaultValues();
        }

        /// <summary>
        /// Sets up the Store kind for the given app, keeping the caller's WinStoreAppInfo
        /// reference.
        /// </summary>
        public ProfileLaunchSettings(WinStoreAppInfo a_connectEditor)
        {
            displayName = "";
            programPath = "";
            programArguments = "";
            workingDirectory = "";
            serviceName = "";
            virtualPath = "";
            site = "";
            requestUrl = "";
            profilingType = ProfilingKind.Store;
            winStoreApp = a_connectEditor;
            InitDefaultValues();
        }

        /// <summary>
        /// Used by both clone methods; the strings are seeded first and then overwritten by
        /// CopyFrom.
        /// </summary>
        private ProfileLaunchSettings(ProfileLaunchSettings other)
        {
            displayName = "";
            programPath = "";
            programArguments = "";
            workingDirectory = "";
            serviceName = "";
            virtualPath = "";
            site = "";
            requestUrl = "";
            CopyFrom(other);
        }

        /// <summary>
        /// Writes fields directly instead of going through the setters, so InitDefaultValues is not
        /// called and no per-property events fire. It throws on null and returns true otherwise.
        /// The event subscribers of this instance are kept, and those of other are not copied.
        /// </summary>
        public bool CopyFrom(ProfileLaunchSettings other)
        {
            if (other == null)
                throw new ArgumentNullException("other");

            profilingType = other.profilingType;
            displayName = other.displayName;
            programPath = other.programPath;
            programArguments = other.programArguments;
            workingDirectory = other.workingDirectory;
            serviceName = other.serviceName;
            webPort = other.webPort;
            virtualPath = other.virtualPath;
            webDevVersion = other.webDevVersion;
            site = other.site;
            connectAction = other.connectAction;
            // The connect process settings are copied member by member into a new
            // ProcessStartInfo, so later edits to one object's start info do not show up in the
            // other.
            if (other.connectStartInfo != null)
            {
                ProcessStartInfo otherStartInfo = other.connectStartInfo;
                connectStartInfo = new ProcessStartInfo();
                connectStartInfo.Arguments = otherStartInfo.Arguments;
                connectStartInfo.CreateNoWindow = otherStartInfo.CreateNoWindow;
                // Clears the new object's environment first, so the copy holds exactly the
                // source's variables and none that it picked up from the current process.
                if (connectStartInfo.EnvironmentVariables != null)
                {
                    connectStartInfo.EnvironmentVariables.Clear();
                    if (otherStartInfo.EnvironmentVariables != null)
                    {
                        foreach (System.Collections.DictionaryEntry item in otherStartInfo.EnvironmentVariables)
                        {
                            connectStartInfo.EnvironmentVariables.Add((string)item.Key, (string)item.Value);
                        }
                    }
                }
                connectStartInfo.ErrorDialog = otherStartInfo.ErrorDialog;
                connectStartInfo.ErrorDialogParentHandle = otherStartInfo.ErrorDialogParentHandle;
                connectStartInfo.FileName = otherStartInfo.FileName;
                connectStartInfo.RedirectStandardError = otherStartInfo.RedirectStandardError;
                connectStartInfo.RedirectStandardInput = otherStartInfo.RedirectStandardInput;
                connectStartInfo.RedirectStandardOutput = otherStartInfo.RedirectStandardOutput;
                connectStartInfo.UseShellExecute = otherStartInfo.UseShellExecute;
                connectStartInfo.Verb = otherStartInfo.Verb;
                connectStartInfo.WindowStyle = otherStartInfo.WindowStyle;
                connectStartInfo.WorkingDirectory = otherStartInfo.WorkingDirectory;
                connectStartInfo.Domain = otherStartInfo.Domain;
                connectStartInfo.LoadUserProfile = otherStartInfo.LoadUserProfile;
                connectStartInfo.Password = otherStartInfo.Password;
                connectStartInfo.StandardErrorEncoding = otherStartInfo.StandardErrorEncoding;
                connectStartInfo.StandardOutputEncoding = otherStartInfo.StandardOutputEncoding;
                connectStartInfo.UserName = otherStartInfo.UserName;
            }
            requestUrl = other.requestUrl;
            silverlightStartType = other.silverlightStartType;
            processId = other.processId;
            processName = other.processName;
            attachRuntimeVersion = other.attachRuntimeVersion;
            useDumpFile = other.useDumpFile;
            attachType = other.attachType;
            // The Store app reference is shared between the two instances, not copied.
            winStoreApp = other.winStoreApp;

            // By the PropertyChangedEventArgs convention, an empty name tells listeners that every
            // property may have changed.
            OnPropertyChanged("");
            return true;
        }

        public string DisplayName
        {
            get { return displayName; }
        }

        public ProfilingKind ProfilingType
        {
            get
            {
                return profilingType;
            }
            set
            {
                if (profilingType != value)
                {
                    profilingType = value;
                    // InitDefaultValues runs before the event is raised, so listeners already see
                    // the defaults for the new kind.
                    InitDefaultValues();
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
                    InitDefaultValues();
                    OnPropertyChanged("SilverlightStartType");
                }
            }
        }

        public WinStoreAppInfo WinStoreApp
        {
            get { return winStoreApp; }
            set
            {
                if (!object.ReferenceEquals(winStoreApp, value))
                {
                    winStoreApp = value;
                    InitDefaultValues();
                    OnPropertyChanged("WinStoreApp");
                }
            }
        }

        public WebDevVersionKind WebDevVersion
        {
            get { return webDevVersion; }
            set
            {
                if (webDevVersion != value)
                {
                    // Guard.ArgumentValid rejects the default and Unknown values; the check
                    // applies only when the value actually changes.
                    Guard.ArgumentValid(value != default(WebDevVersionKind) && value != WebDevVersionKind.Unknown, "value");
                    webDevVersion = value;
                    OnPropertyChanged("WebDevVersion");
                }
            }
        }

        public string ProgramPath
        {
            get { return programPath; }
            set
            {
                // Null is treated as empty, so assigning null while the path is already empty
                // raises nothing.
                value = value ?? "";
                if (programPath != value)
                {
                    programPath = value ?? "";
                    InitDefaultValues();
                    OnPropertyChanged("ProgramPath");
                }
            }
        }

        public string ProgramArguments
        {
            get { return programArguments; }
            set
            {
                value = value ?? "";
                if (programArguments != value)
                {
                    programArguments = value ?? "";
                    InitDefaultValues();
                    OnPropertyChanged("ProgramArguments");
                }
            }
        }

        /// <summary>
        /// This setter, like VirtualPath, WebPort, Site, UseDumpFile and AttachType, does not call
        /// InitDefaultValues.
        /// </summary>
        public string WorkingDirectory
        {
            get { return workingDirectory; }
            set
            {
                value = value ?? "";
                if (workingDirectory != value)
                {
                    workingDirectory = value;
                    OnPropertyChanged("WorkingDirectory");
                }
            }
        }

        public string ServiceName
        {
            get { return serviceName; }
            set
            {
                value = value ?? "";
                if (value != serviceName)
                {
                    serviceName = value;
                    InitDefaultValues();
                    OnPropertyChanged("ServiceName");
                }
            }
        }

        public string VirtualPath
        {
            get { return virtualPath; }
            set
            {
                value = value ?? "";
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

        public string Site
        {
            get { return site; }
            set
            {
                if (site != value)
                {
                    // A null value is stored as an empty string.
                    site = value ?? "";
                    OnPropertyChanged("Site");
                }
            }
        }

        public ConnectActionKind ConnectAction
        {
            get { return connectAction; }
            set
            {
                if (connectAction != value)
                {
                    connectAction = value;
                    InitDefaultValues();
                    OnPropertyChanged("ConnectAction");
                }
            }
        }

        /// <summary>
        /// Compares by reference and keeps the caller's ProcessStartInfo object. A non-null value
        /// forces connectAction to LocalAndConnect without raising ConnectAction or calling
        /// InitDefaultValues, and null leaves connectAction as it is.
        /// </summary>
        public ProcessStartInfo ConnectStartInfo
        {
            get { return connectStartInfo; }
            set
            {
                if (connectStartInfo != value)
                {
                    connectStartInfo = value;
                    if (connectStartInfo != null)
                    {
                        connectAction = ConnectActionKind.LocalAndConnect;
                    }
                    OnPropertyChanged("ConnectStartInfo");
                }
            }
        }

        public string RequestUrl
        {
            get { return requestUrl; }
            set
            {
                value = value ?? "";
                if (value != requestUrl)
                {
                    requestUrl = value;
                    // A non-empty URL switches connectAction to LocalAndConnectUrl before
                    // InitDefaultValues runs; clearing the URL leaves connectAction unchanged.
                    if (requestUrl.Length > 0)
                    {
                        connectAction = ConnectActionKind.LocalAndConnectUrl;
                    }
                    InitDefaultValues();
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
                    InitDefaultValues();
                    OnPropertyChanged("ProcessId");
                }
            }
        }

        public System.Version AttachRuntimeVersion
        {
            // When no version was set this returns a new 0.0 Version, never null.
            get { return attachRuntimeVersion ?? new Version(); }
            set
            {
                // Uses object.Equals, so assigning an equal Version instance raises nothing.
                if (!object.Equals(attachRuntimeVersion, value))
                {
                    attachRuntimeVersion = value;
                    InitDefaultValues();
                    OnPropertyChanged("AttachRuntimeVersion");
                }
            }
        }

        public string ProcessName
        {
            get { return processName; }
            set
            {
                value = value ?? "";
                if (value != processName)
                {
                    processName = value;
                    InitDefaultValues();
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
                    OnPropertyChanged("UseDumpFile");
                }
            }
        }

        public AttachKind AttachType
        {
            get
            {
                // For Silverlight the getter always reports Any; the stored attachType comes back
                // once the kind changes.
                if (profilingType == ProfilingKind.Silverlight)
                    return AttachKind.Any;
                else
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

        /// <summary>
        /// Both clone paths return a separate instance through the copy constructor and CopyFrom,
        /// without the event subscribers.
        /// </summary>
        object ICloneable.Clone()
        {
            return new ProfileLaunchSettings(this);
        }

        public ProfileLaunchSettings CloneSettings()
        {
            return new ProfileLaunchSettings(this);
        }

        private void OnPropertyChanged(string propertyName)
        {
            // Raises the event with the given name, and does nothing when there are no
            // subscribers.
            if (propertyChanged != null)
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                PropertyChangedEventHandler preValue, value2;
                value2 = propertyChanged;
                // Retries until the delegate has not changed between the read and the
                // compare-exchange, so concurrent subscribe and unsubscribe calls are not lost.
                do
                {
                    preValue = value2;
                    PropertyChangedEventHandler value3 = (PropertyChangedEventHandler)Delegate.Combine(preValue, value);
                    value2 = System.Threading.Interlocked.CompareExchange(ref propertyChanged, value3, preValue);
                }
                while (value2 != preValue);
            }
            remove
            {
                PropertyChangedEventHandler preValue, value2;
                value2 = propertyChanged;
                do
                {
                    preValue = value2;
                    PropertyChangedEventHandler value3 = (PropertyChangedEventHandler)Delegate.Remove(preValue, value);
                    value2 = System.Threading.Interlocked.CompareExchange(ref propertyChanged, value3, preValue);
                }
                while (value2 != preValue);
            }
        }
        /// <summary>
        /// The inverse of the internal constructor: only these fields are written. The version is
        /// always written as a value, and the Store ids are empty strings when no app is set.
        /// </summary>
        internal ProfileProcessStartInfo ToSerializationInfo()
        {
            return new ProfileProcessStartInfo()
            {
                ProfilingType = (ProfilingType)profilingType,
                ProgramPath = programPath,
                ProgramArguments = programArguments,
                WorkingDirectory = workingDirectory,
                ServiceName = serviceName,
                WebPort = webPort,
                WebDevVersion = (WebDevVersion?)webDevVersion,
                VirtualPath = virtualPath,
                RequestUrl = requestUrl,
                Site = site,
                WinStorePackageId = winStoreApp != null ? winStoreApp.Package.Id : "",
                WinStoreAppUserModelId = winStoreApp != null ? winStoreApp.AppUserModelId : "",
                ConnectAction = (ProfilerConnectAction)connectAction,
                ConnectStartInfo = connectStartInfo != null ? new ConnectStartInfo()
                {
                    FileName = connectStartInfo.FileName,
                    Arguments = connectStartInfo.Arguments,
                    WorkingDirectory = connectStartInfo.WorkingDirectory,
                    UseShellExecute = connectStartInfo.UseShellExecute
                } : null
            };
        }
    }
    #endregion //ProfileProcessStartInfo
}

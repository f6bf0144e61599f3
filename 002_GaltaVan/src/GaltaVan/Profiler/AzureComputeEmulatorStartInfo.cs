using System;
using System.Globalization;

namespace GaltaVan.Profiler
{
    /// <summary>
    /// Represents the start info used when profiling in the Azure compute emulator.
    /// </summary>
    public class AzureComputeEmulatorStartInfo : ProfileProcessStartInfo
    {
        #region Constructor

        /// <summary>
        /// The project name is passed to the base as its name, but the emulator type matches
        /// neither branch there, so the program path is set explicitly afterwards. Only the
        /// emulator's worker and web role processes are profiled.
        /// </summary>
        public AzureComputeEmulatorStartInfo(string projectFile, string projectFolder, string projectName, string outputPath)
            : base(ProfilingType.AzureComputeEmulator, projectName)
        {
            this.ProgramPath = projectFile;
            this.ProjectName = projectName;
            this.m_AzureProjectFolder = projectFolder;
            this.m_AzureProjectOutputPath = outputPath;
            this.ProcessFilter = new GaltaVan.NetMemProfiler.Core.Serialization.ProcessFilter
            {
                ProcessNames = (string[])IISExpressProcessNames.Clone(),
                FilterType = GaltaVan.NetMemProfiler.Core.Serialization.ProcessFilterType.Include
            };
        }

        private AzureComputeEmulatorStartInfo(AzureComputeEmulatorStartInfo other) : base(other)
        {
        }

        /// <summary>
        /// Only another AzureComputeEmulatorStartInfo can be copied into this one, because the
        /// Azure fields have no counterpart in the base class. Anything else, including null,
        /// throws InvalidOperationException before any field is changed.
        /// </summary>
        public override bool Assign(ProfileProcessStartInfo other)
        {
            AzureComputeEmulatorStartInfo otherStartInfo = other as AzureComputeEmulatorStartInfo;

            if(otherStartInfo == null)
                throw new InvalidOperationException("Can only assign a AzureComputeEmulatorStartInfo to AzureComputeEmulatorStartInfo.");

            // Base fields are copied first, so a failure in the base copy leaves the Azure fields
            // untouched.
            bool result = base.Assign(other);

            this.m_AzureProjectName = otherStartInfo.m_AzureProjectName;
            this.m_AzureProjectFolder = otherStartInfo.m_AzureProjectFolder;
            this.m_AzureProjectOutputPath = otherStartInfo.m_AzureProjectOutputPath;
            this.m_AzureServiceConfiguration = otherStartInfo.m_AzureServiceConfiguration;
            this.m_AzureConfiguration = otherStartInfo.m_AzureConfiguration;
            this.m_AzurePlatform = otherStartInfo.m_AzurePlatform;
            this.m_AzureUseFullEmulator = otherStartInfo.m_AzureUseFullEmulator;
            this.m_AzureUseIisExpress = otherStartInfo.m_AzureUseIisExpress;
            this.m_AzureStartStorageEmulator = otherStartInfo.m_AzureStartStorageEmulator;

            return result;
        }

        /// <summary>
        /// This is an alias of the base ProgramPath and has no setter of its own.
        /// </summary>
        public string ProjectPath
        {
            get { return ProgramPath; }
        }

        /// <summary>
        /// The project folder that contains cspkg file.
        /// </summary>
        public string ProjectFolder
        {
            get { return m_AzureProjectFolder; }
            set
            {
                if(m_AzureProjectFolder != value)
                {
                    m_AzureProjectFolder = value;
                    NotifyPropertyChanged("ProjectFolder");
                }
            }
        }

        /// <summary>
        /// The project output path that contains cspkg file.
        /// </summary>
        public string ProjectOutputPath
        {
            get { return m_AzureProjectOutputPath; }
            set
            {
                if(m_AzureProjectOutputPath != value)
                {
                    m_AzureProjectOutputPath = value;
                    NotifyPropertyChanged("ProjectOutputPath");
                }
            }
        }

        /// <summary>
        /// The Azure project name.
        /// </summary>
        public string ProjectName
        {
            get { return m_AzureProjectName; }
            set
            {
                if(m_AzureProjectName != value)
                {
                    m_AzureProjectName = value;
                    // Only the project name refreshes the profiling name, which shows the
                    // project name (GetProfilingName).
                    this.UpdateProfilingName();
                    NotifyPropertyChanged("ProjectName");
                }
            }
        }

        /// <summary>
        /// The Azure service configuration.
        /// </summary>
        public string ServiceConfiguration
        {
            get { return m_AzureServiceConfiguration; }
            set
            {
                if(m_AzureServiceConfiguration != value)
                {
                    m_AzureServiceConfiguration = value;
                    NotifyPropertyChanged("ServiceConfiguration");
                }
            }
        }

        /// <summary>
        /// The Azure configuration.
        /// </summary>
        public string Configuration
        {
            get { return m_AzureConfiguration; }
            set
            {
                if(m_AzureConfiguration != value)
                {
                    m_AzureConfiguration = value;
                    NotifyPropertyChanged("Configuration");
                }
            }
        }

        /// <summary>
        /// The Azure platform.
        /// </summary>
        public string Platform
        {
            get { return m_AzurePlatform; }
            set
            {
                if(m_AzurePlatform != value)
                {
                    m_AzurePlatform = value;
                    NotifyPropertyChanged("Platform");
                }
            }
        }

        /// <summary>
        /// Should the emulator use the full emulation environment, or just the minimal.
        /// </summary>
        public bool UseFullEmulator
        {
            get { return m_AzureUseFullEmulator; }
            set
            {
                if(m_AzureUseFullEmulator != value)
                {
                    m_AzureUseFullEmulator = value;
                    NotifyPropertyChanged("UseFullEmulator");
                }
            }
        }

        /// <summary>
        /// Use IIS Express.
        /// </summary>
        public bool UseIisExpress
        {
            get { return m_AzureUseIisExpress; }
            set
            {
                if (m_AzureUseIisExpress != value)
                {
                    m_AzureUseIisExpress = value;
                    NotifyPropertyChanged("UseIisExpress");
                }
            }
        }

        /// <summary>
        /// Is it OK to also start the storage emulator, if needed.
        /// </summary>
        public bool StartStorageEmulator
        {
            get { return m_AzureStartStorageEmulator; }
            set
            {
                if(m_AzureStartStorageEmulator != value)
                {
                    m_AzureStartStorageEmulator = value;
                    NotifyPropertyChanged("StartStorageEmulator");
                }
            }
        }

        /// <summary>
        /// Returns the derived type, so the Azure fields are copied as well.
        /// </summary>
        public override ProfileProcessStartInfo Clone()
        {
            return new AzureComputeEmulatorStartInfo(this);
        }

        /// <summary>
        /// Every emulator project shows as its project name with an Azure suffix.
        /// </summary>
        protected override string GetProfilingName()
        {
            return string.Format(CultureInfo.CurrentCulture, "{0} (Azure project)", m_AzureProjectName);
        }
        #endregion Constructor

        #region Fields
        private string m_AzureProjectName;
        private string m_AzureProjectFolder;
        private string m_AzureProjectOutputPath;
        private string m_AzureServiceConfiguration;
        private string m_AzureConfiguration;
        private string m_AzurePlatform;
        private bool m_AzureUseFullEmulator;
        private bool m_AzureUseIisExpress;
        private bool m_AzureStartStorageEmulator;
        #endregion Fields

        #region Static
        private static readonly string[] IISExpressProcessNames = new string[] { "iisexpress.exe", "waworkerhost.exe", "waiishost.exe", "w3wp.exe" };
        #endregion Static
    }
}

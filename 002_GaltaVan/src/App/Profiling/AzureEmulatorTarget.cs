using System;

namespace App.Profiling
{
    /// <summary>
    /// Represents the start info used when profiling in the Azure compute emulator.
    /// </summary>
    public class AzureEmulatorTarget : ProfileTarget
    {
        #region Constructor

        private AzureEmulatorTarget(AzureEmulatorTarget other) : base(other)
        {
        }

        /// <summary>
        /// Only another AzureEmulatorTarget can be copied into this one, because the Azure fields
        /// have no counterpart in the base class. Anything else, including null, throws
        /// InvalidOperationException before any field is changed.
        /// </summary>
        public override bool CopyFrom(ProfileTarget other)
        {
            AzureEmulatorTarget otherStartInfo = other as AzureEmulatorTarget;

            if(otherStartInfo == null)
                throw new InvalidOperationException("Can only assign a AzureComputeEmulatorStartInfo to AzureComputeEmulatorStartInfo.");

            // Base fields are copied first, so a failure in the base copy leaves the Azure fields
            // untouched.
            bool result = base.CopyFrom(other);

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
                    RaisePropertyChanged("ProjectFolder");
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
                    RaisePropertyChanged("ProjectOutputPath");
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
                    // Only the project name refreshes the description, yet the inherited
                    // BuildDescription shown does not read it, so the text can change only through
                    // an override.
                    this.RefreshDescription();
                    RaisePropertyChanged("ProjectName");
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
                    RaisePropertyChanged("ServiceConfiguration");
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
                    RaisePropertyChanged("Configuration");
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
                    RaisePropertyChanged("Platform");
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
                    RaisePropertyChanged("UseFullEmulator");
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
                    RaisePropertyChanged("UseIisExpress");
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
                    RaisePropertyChanged("StartStorageEmulator");
                }
            }
        }

        /// <summary>
        /// Returns the derived type, so the Azure fields are copied as well.
        /// </summary>
        public override ProfileTarget Clone()
        {
            return new AzureEmulatorTarget(this);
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

/*
 * Holds the settings for launching an Azure emulator project, kept in private fields beside those
 * inherited from LaunchSettings. Each setter stores a value only when it differs from the current
 * one and then raises PropertyChanged, so assigning the same value raises nothing. Clone builds a
 * copy through the private constructor, whose base constructor calls the virtual CopyFrom, so the
 * override here copies the base fields and then this class's fields. Several members are declared
 * with new and map onto these fields; they hide the base members only when the object is reached
 * through this type.
 */
using System;

namespace ProcessLaunch
{
    public class AzureEmulatorLaunchSettings : LaunchSettings
    {
        private string projectName;
        private string projectFolder;
        private string projectOutputPath;
        private string serviceConfiguration;
        private string configuration;
        private string platform;
        private bool useFullEmulator;
        private bool useIisExpress;
        private bool startStorageEmulator;

        /// <summary>
        /// Private copying constructor.
        /// </summary>
        /// <param name="other"></param>
        private AzureEmulatorLaunchSettings(AzureEmulatorLaunchSettings other)
            : base(other)
        { }

		/// <summary>
		/// Throws InvalidOperationException for any other type and also for null, because the
		/// as-cast yields null before the base null check can run; otherwise returns whatever the
		/// base copy returns.
		/// </summary>
		public override bool CopyFrom(LaunchSettings other)
		{
			AzureEmulatorLaunchSettings azSiClone = other as AzureEmulatorLaunchSettings;
			
			if (azSiClone == null)
				throw new InvalidOperationException("Can only assign a AzureComputeEmulatorStartInfo to AzureComputeEmulatorStartInfo.");


			// Base fields are copied first, including the cached display name, and this class's
			// fields are set afterwards.
			bool res = base.CopyFrom(other);

			this.projectName = azSiClone.projectName;

			this.projectFolder = azSiClone.projectFolder;

			this.projectOutputPath = azSiClone.projectOutputPath;

			this.serviceConfiguration = azSiClone.serviceConfiguration;

			this.configuration = azSiClone.configuration;

			this.platform = azSiClone.platform;

			this.useFullEmulator = azSiClone.useFullEmulator;

			this.useIisExpress = azSiClone.useIisExpress;

			this.startStorageEmulator = azSiClone.startStorageEmulator;

			return res;
		}

		/// <summary>
		/// VirtualPath here resolves to the hiding property, so the text comes from projectName: a
		/// project named Web gives "Web (Azure project)".
		/// </summary>
		protected override string BuildDisplayName()
		{
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} (Azure project)", VirtualPath);
		}

        /// <summary>
        /// Returns the program path string; through a LaunchSettings reference the base
        /// AllowedProcesses of type ProcessTargets is used instead.
        /// </summary>
        public new string AllowedProcesses
        {
            get { return ProgramPath; }
        }

        /// <summary>
        /// Reads and writes projectFolder, not the base workingDirectory field.
        /// </summary>
        public new string WorkingDirectory
        {
            get { return projectFolder; }
            set
            {
                if (projectFolder != value)
                {
                    projectFolder = value;
                    RaisePropertyChanged("ProjectFolder");
                }
            }
        }

        public string ProjectOutputPath
        {
            get { return projectOutputPath; }
            set
            {
                if (projectOutputPath != value)
                {
                    projectOutputPath = value;
                    RaisePropertyChanged("ProjectOutputPath");
                }
            }            
        }

        /// <summary>
        /// Backed by projectName, which is separate from the base virtualPath field.
        /// </summary>
        public new string VirtualPath
        {
            get { return projectName; }
            set
            {
                if (projectName != value)
                {
                    projectName = value;
                    // The cache is rebuilt before the event is raised, so handlers that read the
                    // base DisplayName see the new name.
                    RefreshDisplayName();
                    RaisePropertyChanged("ProjectName");
                }
            }
        }

        public string ServiceConfiguration
        {
            get { return serviceConfiguration; }
            set
            {
                if (serviceConfiguration != value)
                {
                    serviceConfiguration = value;
                    RaisePropertyChanged("ServiceConfiguration");
                }
            }
        }

        /// <summary>
        /// Returns configuration, not the cached display name; the name built by BuildDisplayName
        /// is read only through the base DisplayName.
        /// </summary>
        public new string DisplayName
        {
            get { return configuration; }
            set
            {
                if (configuration !=value)
                {
                    configuration = value;
                    RaisePropertyChanged("Configuration");
                }
            }
        }

        public string Platform
        {
            get { return platform; }
            set
            {
                if (platform != value)
                {
                    platform = value;
                    RaisePropertyChanged("Platform");
                }
            }
        }

        /// <summary>
        /// A bool over useFullEmulator, separate from the base AttachMode value.
        /// </summary>
        public new bool AttachType
        {
            get { return useFullEmulator; }
            set
            {
                if (useFullEmulator != value)
                {
                    useFullEmulator = value;
                    RaisePropertyChanged("UseFullEmulator");
                }
            }
        }

		public bool UseIisExpress
		{
			get { return useIisExpress; }
			set
			{
				if (useIisExpress != value)
				{
					useIisExpress = value;
					RaisePropertyChanged("UseIisExpress");
				}
			}
		}
        public bool StartStorageEmulator
        {
            get { return startStorageEmulator; }
            set
            {
                if (startStorageEmulator != value)
                {
                    startStorageEmulator = value;
                    RaisePropertyChanged("StartStorageEmulator");
                }
            }
        }

        /// <summary>
        /// Goes through the private constructor, so the copy gets both base and Azure fields by way
        /// of CopyFrom.
        /// </summary>
        public override LaunchSettings Clone()
        {
            return new AzureEmulatorLaunchSettings(this);
        }

        private static readonly string[] knownHostExecutables = new [] { "iisexpress.exe", "waworkerhost.exe", "waiishost.exe", "w3wp.exe" };
    }
}

/*
 * Describes an Azure project to profile under the emulator, built on ProfileProcessInfo with
 * ProfilingType.d. The constructor stores the project file as ProgramPath and keeps the folder and
 * output path in Azure-only fields. Setters store a value and raise PropertyChanged only when it
 * changes. Clone goes through the base copy constructor, whose virtual CopyFrom call lands in the
 * override here, so the Azure fields are copied as well.
 */
using System;
using System.Globalization;
namespace Profiling
{
	public partial class AzureEmulatorStartInfo : ProfileProcessInfo
	{
		/// <summary>
		/// The base constructor has already run the overridden BuildDisplayName while l was unset.
		/// Assigning ProjectName sets l and, if it differs, rebuilds the name, for example 'Shop
		/// (Azure project)'.
		/// </summary>
		public AzureEmulatorStartInfo(string projectFile, string projectFolder, string projectName, string outputPath) : base(ProfilingType.d, projectName)
		{
			this.ProgramPath = projectFile;
			ProjectName = projectName;
			iv = projectFolder;
			V = outputPath;
			// O is filled by the static constructor, which runs before any instance is built.
			ExtraOptions = new ProcessFilter2(O, EmulatorDefaults.W);
		}

		private AzureEmulatorStartInfo(AzureEmulatorStartInfo other) : base(other)
		{
		}

		/// <summary>
		/// Accepts only another AzureEmulatorStartInfo and throws otherwise. It copies the base
		/// fields first, then the Azure fields, and returns the base result.
		/// </summary>
		public override bool CopyFrom(ProfileProcessInfo other)
		{
			AzureEmulatorStartInfo source = other as AzureEmulatorStartInfo;
			if (source == null)
			{
				throw new InvalidOperationException("Can only assign a AzureComputeEmulatorStartInfo to AzureComputeEmulatorStartInfo.");
			}
			bool result = base.CopyFrom(other);
			l = source.l;
			iv = source.iv;
			V = source.V;
			M = source.M;
			ja = source.ja;
			jb = source.jb;
			jc = source.jc;
			y = source.y;
			r = source.r;
			return result;
		}

		protected override string BuildDisplayName()
		{
			return string.Format(CultureInfo.CurrentCulture, "{0} (Azure project)", ProjectName);
		}

		public string ProjectFile
		{
			get
			{
				return ProgramPath;
			}
		}

		/// <summary>
		/// Hides the base AttachType. Through this type it exposes the value passed as
		/// projectFolder and raises 'ProjectFolder'; through a ProfileProcessInfo reference the
		/// base enum property is used.
		/// </summary>
		public new string AttachType
		{
			get
			{
				return iv;
			}
			set
			{
				if (iv != value)
				{
					iv = value;
					OnPropertyChanged("ProjectFolder");
				}
			}
		}

		/// <summary>
		/// Hides the base DisplayName. Here it holds the output path, while the base property still
		/// returns the name built by BuildDisplayName.
		/// </summary>
		public new string DisplayName
		{
			get
			{
				return V;
			}
			set
			{
				if (V != value)
				{
					V = value;
					OnPropertyChanged("ProjectOutputPath");
				}
			}
		}

		public string ProjectName
		{
			get
			{
				return l;
			}
			set
			{
				if (l != value)
				{
					l = value;
					UpdateDisplayName();
					OnPropertyChanged("ProjectName");
				}
			}
		}

		public new string WinStoreApp
		{
			get
			{
				return M;
			}
			set
			{
				if (M != value)
				{
					M = value;
					OnPropertyChanged("ServiceConfiguration");
				}
			}
		}

		public string Configuration
		{
			get
			{
				return ja;
			}
			set
			{
				if (ja != value)
				{
					ja = value;
					OnPropertyChanged("Configuration");
				}
			}
		}

		public string Platform
		{
			get
			{
				return jb;
			}
			set
			{
				if (jb != value)
				{
					jb = value;
					OnPropertyChanged("Platform");
				}
			}
		}

		public bool UseFullEmulator
		{
			get
			{
				return jc;
			}
			set
			{
				if (jc != value)
				{
					jc = value;
					OnPropertyChanged("UseFullEmulator");
				}
			}
		}

		public bool UseIisExpress
		{
			get
			{
				return y;
			}
			set
			{
				if (y != value)
				{
					y = value;
					OnPropertyChanged("UseIisExpress");
				}
			}
		}

		public bool StartStorageEmulator
		{
			get
			{
				return r;
			}
			set
			{
				if (r != value)
				{
					r = value;
					OnPropertyChanged("StartStorageEmulator");
				}
			}
		}

		public override ProfileProcessInfo Clone()
		{
			return new AzureEmulatorStartInfo(this);
		}

		static AzureEmulatorStartInfo()
		{
			O = new string[] { "iisexpress.exe", "waworkerhost.exe", "waiishost.exe", "w3wp.exe" };
		}
	}
}

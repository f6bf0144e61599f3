using System;
using System.IO;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// The data access component (mscordacwks) to read a memory dump with: the one installed
	/// with a runtime version, or a given file.
	/// </summary>
	public sealed class DacSource
	{
		private readonly DacSourceKind kind;
		private readonly Version version;
		private readonly string filePath;

		public DacSource(Version version)
		{
			if (version == null)
			{
				throw new ArgumentNullException("version");
			}
			this.kind = DacSourceKind.Version;
			this.version = version;
		}

		public DacSource(string filePath)
		{
			if (string.IsNullOrEmpty(filePath))
			{
				throw new ArgumentNullException("filePath");
			}
			this.kind = DacSourceKind.File;
			this.filePath = filePath;
		}

		public DacSourceKind Kind
		{
			get { return this.kind; }
		}

		public Version Version
		{
			get { return this.version; }
		}

		public string FilePath
		{
			get { return this.filePath; }
		}

		/// <summary>
		/// The runtime version for a version source, the file name for a file source.
		/// </summary>
		public string Name
		{
			get { return this.kind == DacSourceKind.Version ? this.version.ToString() : Path.GetFileName(this.filePath); }
		}
	}
}

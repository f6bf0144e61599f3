using System;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// Raised when the profiled process loads a runtime other than the one asked for; a handler
	/// sets Cancel to stop the session.
	/// </summary>
	public class RuntimeVersionMismatchEventArgs : EventArgs
	{
		private readonly Version expectedVersion;
		private readonly Version loadedVersion;

		public RuntimeVersionMismatchEventArgs(Version expectedVersion, Version loadedVersion)
		{
			this.expectedVersion = expectedVersion;
			this.loadedVersion = loadedVersion;
		}

		public Version ExpectedVersion
		{
			get { return this.expectedVersion; }
		}

		public Version LoadedVersion
		{
			get { return this.loadedVersion; }
		}

		public bool Cancel { get; set; }
	}
}

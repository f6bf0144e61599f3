using System;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// Asks the handlers for the data access component of a runtime version; a handler that has
	/// one sets DacSource.
	/// </summary>
	public class LocateDacEventArgs : EventArgs
	{
		private readonly object session;
		private readonly Version runtimeVersion;
		private readonly bool afterFailure;

		internal LocateDacEventArgs(object session, Version runtimeVersion, bool afterFailure)
		{
			this.session = session;
			this.runtimeVersion = runtimeVersion;
			this.afterFailure = afterFailure;
		}

		public object Session
		{
			get { return this.session; }
		}

		public Version RuntimeVersion
		{
			get { return this.runtimeVersion; }
		}

		/// <summary>
		/// True when a component located earlier failed to read the dump.
		/// </summary>
		public bool AfterFailure
		{
			get { return this.afterFailure; }
		}

		public DacSource DacSource { get; set; }
	}
}

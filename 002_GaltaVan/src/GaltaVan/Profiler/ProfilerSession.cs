namespace GaltaVan.Profiler
{
	/// <summary>
	/// A session known by its session file: one loaded from a saved file for analysis, or the
	/// <see cref="ActiveSession"/> that is writing its file.
	/// </summary>
	public class ProfilerSession
	{
		private SessionFileHeader sessionFile;

		protected ProfilerSession()
		{
		}

		internal ProfilerSession(SessionFileHeader sessionFile)
		{
			this.sessionFile = sessionFile;
		}

		public SessionFileHeader SessionFile
		{
			get
			{
				return this.sessionFile;
			}

			protected set
			{
				this.sessionFile = value;
			}
		}

		/// <summary>
		/// True when the session file has snapshots added or removed that it has not written
		/// since.
		/// </summary>
		public bool IsModified
		{
			get
			{
				return this.sessionFile != null && this.sessionFile.IsModified;
			}
		}

		/// <summary>
		/// Frees what the session holds; the session file itself stays.
		/// </summary>
		internal virtual void Release()
		{
		}
	}
}

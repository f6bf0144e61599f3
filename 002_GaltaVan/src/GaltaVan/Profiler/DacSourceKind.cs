namespace GaltaVan.Profiler
{
	/// <summary>
	/// Where the data access component (mscordacwks) for a memory dump comes from.
	/// </summary>
	public enum DacSourceKind
	{
		/// <summary>
		/// The one installed with the runtime of that version.
		/// </summary>
		Version = 0,

		/// <summary>
		/// A given file.
		/// </summary>
		File = 1
	}
}

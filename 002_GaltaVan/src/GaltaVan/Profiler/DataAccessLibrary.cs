namespace GaltaVan.Profiler
{
	/// <summary>
	/// Where the data access library is taken from; stored as an int setting.
	/// </summary>
	public enum DataAccessLibrary
	{
		MemProfilerDirectory,
		SystemDefaultOrMostRecent
	}
}

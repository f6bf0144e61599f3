namespace GaltaVan.NetMemProfiler
{
	/// <summary>
	/// The user's preferences for the profiler's user interface.
	/// </summary>
	public class ProfilerPreferences
	{
		/// <summary>
		/// The theme the views are shown in unless they follow the host's.
		/// </summary>
		public string Theme { get; set; } = "Light";

		/// <summary>
		/// When set, the views take the theme of the host (Visual Studio).
		/// </summary>
		public bool MatchVsTheme { get; set; } = true;

		/// <summary>
		/// When set, an AnyCPU program is started as a 32-bit process.
		/// </summary>
		public bool AnyCPUAs32bit { get; set; }
	}
}

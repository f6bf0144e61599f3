using GaltaVan.NetMemProfiler;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// Creates the session that <see cref="SessionManager.RunSession"/> runs: for the project when
	/// there is one, otherwise for the start info, settings and rules given.
	/// </summary>
	public delegate ActiveSession CreateSessionDelegate(ProfilerProject project, ProfileProcessStartInfo startInfo, SessionSettings settings, DataCollectionRuleCollection collectionRules);
}

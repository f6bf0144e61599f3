using System;

using GaltaVan.NetMemProfiler;
using GaltaVan.Profiler.Memory;
using GaltaVan.Threading;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// The profiler's sessions, without a user interface: the session files it tracks, the
	/// comparisons its windows show, and the local sessions it creates as the session host's
	/// SessionManager does.
	/// </summary>
	public abstract class ProfilerApplicationCore
	{
		private readonly SessionFileTracker sessionFileTracker = new SessionFileTracker(null);

		public ISessionFileManager SessionFileManager
		{
			get { return sessionFileTracker; }
		}

		internal ISessionFileTracker SessionFileTracker
		{
			get { return sessionFileTracker; }
		}

		public GaltaVan.Profiler.Remote.Client.RemoteProfilingManager RemoteProfilingManager { get; } = new GaltaVan.Profiler.Remote.Client.RemoteProfilingManager();

		/// <summary>
		/// A new comparison for a session window; its events go to the synchronization context
		/// of the calling thread (none outside a message loop).
		/// </summary>
		public ProfilerComparison CreateComparison()
		{
			return new ProfilerComparison(new EventInvoker(System.Threading.SynchronizationContext.Current));
		}

		/// <summary>
		/// Creates a local session for the start info in the comparison, under the comparison's
		/// modify lock, and initializes it: the project's settings and rules stand in for those not
		/// given (the default settings without a project), and a session file is created when none
		/// is given. The session is not started.
		/// </summary>
		public ActiveSession CreateLocalSession(ProfilerProject project, ProfileProcessStartInfo startInfo, SessionSettings settings,
			DataCollectionRuleCollection collectionRules, SessionFileHeader sessionFile, ProfilerComparison comparison, bool loadSymbols,
			ICustomProcessStarter processStarter)
		{
			return CreateLocalSession(project, new ProfileProcessStartInfo[] { startInfo }, settings, collectionRules, sessionFile, comparison, loadSymbols, processStarter);
		}

		/// <summary>
		/// The session's engine starts its processes itself (through its launcher), so a custom
		/// process starter is refused.
		/// </summary>
		internal ActiveSession CreateLocalSession(ProfilerProject project, ProfileProcessStartInfo[] startInfos, SessionSettings settings,
			DataCollectionRuleCollection collectionRules, SessionFileHeader sessionFile, ProfilerComparison comparison, bool loadSymbols,
			ICustomProcessStarter processStarter)
		{
			if (processStarter != null)
				throw new NotSupportedException("The session engine starts its processes itself; a custom process starter cannot be used.");

			using (AcquiredModifyLock modifyLock = comparison.ModifyLock.AcquireModifyLock())
			{
				LocalActiveSession session = new LocalActiveSession(comparison.ModifyLock, comparison, false, true, SessionFlags.Default, sessionFileTracker);
				session.Initialize(project, settings ?? (project == null ? DefaultSettings : null), sessionFile, collectionRules, startInfos, loadSymbols);
				return session;
			}
		}

		/// <summary>
		/// The settings a session gets when neither the start nor a project gives any.
		/// </summary>
		public abstract SessionSettings DefaultSettings { get; }
	}
}

using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using GaltaVan.Threading;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// The forms the UI calls the core's session in.
	/// </summary>
	public static class ActiveSessionExtensions
	{
		private static readonly ConditionalWeakTable<ActiveSession, ProcessStarter> activeStarters = new ConditionalWeakTable<ActiveSession, ProcessStarter>();

		/// <summary>
		/// The process starter that starts the session's processes; null when the session was
		/// started without one.
		/// </summary>
		public static ProcessStarter GetActiveProcessStarter(this ActiveSession session)
		{
			ProcessStarter starter;
			return activeStarters.TryGetValue(session, out starter) ? starter : null;
		}

		/// <summary>
		/// Makes the starter the session's process starter (and the starter's session) before it
		/// starts the session.
		/// </summary>
		internal static void SetActiveProcessStarter(this ActiveSession session, ProcessStarter starter)
		{
			starter.Session = session;
			activeStarters.Remove(session);
			activeStarters.Add(session, starter);
		}

		/// <summary>
		/// Starts the session; cancelling the operation info cancels the start.
		/// </summary>
		public static Task StartAsync(this ActiveSession session, TimeSpan timeout, OpInfoToken opInfo)
		{
			AsyncOp start = session.StartAsync(timeout == TimeSpan.MaxValue ? System.Threading.Timeout.InfiniteTimeSpan : timeout);
			opInfo.CancellationToken.Register(start.Cancel);
			return start.AsTask();
		}

		/// <summary>
		/// The pipe the profiler in a process started by another program (a test runner) connects
		/// to this session through; one per session.
		/// </summary>
		public static string GetConnectorPipeName(this ActiveSession session, ProfileProcessStartInfo startInfo)
		{
			return "GaltaVan.Profiler.Connector." + session.Id.ToString();
		}
	}
}

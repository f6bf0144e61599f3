using System;
using System.Threading;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// An operation of a session in progress: the session counts as busy until every scope is
	/// disposed. Disposing a scope twice counts once.
	/// </summary>
	internal sealed class OperationScope : IDisposable
	{
		private ProfilerSessionImplBase session;

		internal OperationScope(ProfilerSessionImplBase session)
		{
			this.session = session;
			session.BeginOperationScope();
		}

		public void Dispose()
		{
			ProfilerSessionImplBase owner = Interlocked.Exchange(ref this.session, null);
			if (owner != null)
			{
				owner.EndOperationScope();
			}
		}
	}
}

using System.Threading;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// Keeps the operations of a session starting in the order they were asked for: Prepare
	/// takes the next place in line on the calling thread, and Enter, on the operation's own
	/// thread, waits until every operation prepared before it has entered.
	/// </summary>
	internal sealed class OperationGate
	{
		private readonly ProfilerSessionImplBase.GateLine line;
		private long ticket = -1;

		internal OperationGate(ProfilerSessionImplBase.GateLine line)
		{
			this.line = line;
		}

		internal void Prepare()
		{
			lock (this.line)
			{
				this.ticket = this.line.NextTicket++;
			}
		}

		/// <summary>
		/// A gate that was never prepared enters at once.
		/// </summary>
		internal void Enter()
		{
			if (this.ticket < 0)
			{
				return;
			}
			lock (this.line)
			{
				while (this.line.NowEntering != this.ticket)
				{
					Monitor.Wait(this.line);
				}
				this.line.NowEntering++;
				Monitor.PulseAll(this.line);
			}
		}
	}
}

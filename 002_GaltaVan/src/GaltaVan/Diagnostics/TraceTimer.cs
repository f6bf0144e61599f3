using System;
using System.Diagnostics;
using System.Globalization;

namespace GaltaVan.Diagnostics
{
	/// <summary>
	/// Traces how long a named piece of work took: Start writes "name started", and disposing
	/// the scope writes "name finished" with the elapsed milliseconds.
	/// </summary>
	public static class TraceTimer
	{
		public static Scope Start(ICorporateLog log, string name)
		{
			log.Trace(name + " started");
			return new Scope(log, name, Stopwatch.StartNew());
		}

		public struct Scope : IDisposable
		{
			private readonly ICorporateLog log;
			private readonly string name;
			private readonly Stopwatch stopwatch;

			internal Scope(ICorporateLog log, string name, Stopwatch stopwatch)
			{
				this.log = log;
				this.name = name;
				this.stopwatch = stopwatch;
			}

			public void Dispose()
			{
				if (this.stopwatch != null && this.stopwatch.IsRunning)
				{
					this.stopwatch.Stop();
					this.log.Trace(string.Format(CultureInfo.InvariantCulture, "{0} finished in {1} ms", this.name, this.stopwatch.ElapsedMilliseconds));
				}
			}
		}
	}
}

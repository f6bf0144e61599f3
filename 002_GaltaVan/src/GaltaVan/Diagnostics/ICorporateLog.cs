using System;

namespace GaltaVan.Diagnostics
{
	/// <summary>
	/// The log the profiler's core classes write their traces and failures to; <see cref="Logs"/>
	/// hands it out, written through NLog.
	/// </summary>
	public interface ICorporateLog
	{
		/// <summary>
		/// Writes a trace message (NLog level Trace).
		/// </summary>
		void Trace(string message);

		/// <summary>
		/// Writes a failure without an exception (NLog level Error).
		/// </summary>
		void Failure(string message);

		/// <summary>
		/// Writes a caught exception with a message (NLog level Error).
		/// </summary>
		void Exception(string message, Exception exception);
	}
}

using System;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// Receives what the profiler inside a process reports, on the profiler's own thread.
	/// </summary>
	internal interface IProfilerChannelSink
	{
		void RuntimeLoaded(Version runtimeVersion);

		void ProcessExited(int exitCode);
	}
}

using System;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// How an <see cref="ActiveSession"/> runs, given when it is created; the session file keeps
	/// them in its header.
	/// </summary>
	[Flags]
	public enum SessionFlags
	{
		Default = 0,
		TrackHeapUtilization = 1,
		CallStacksEnabled = 2,
		ReuseActiveSnapshots = 4
	}
}

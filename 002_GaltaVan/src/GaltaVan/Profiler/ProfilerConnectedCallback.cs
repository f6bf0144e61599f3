namespace GaltaVan.Profiler
{
	/// <summary>
	/// Called when the profiler inside a process connects; returns what receives the process's
	/// reports, or null when the session does not accept the process (the channel is then
	/// disposed).
	/// </summary>
	internal delegate IProfilerChannelSink ProfilerConnectedCallback(ProfilerChannel channel);
}

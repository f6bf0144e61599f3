using GaltaVan.Profiler;

namespace GaltaVan.NetMemProfiler
{
	/// <summary>
	/// How a session is started: the project it belongs to, whether symbols are loaded, and the
	/// starter of its processes when not the engine.
	/// </summary>
	public class SessionStartSettings
	{
		public ProfilerProject Project { get; set; }

		public bool LoadSymbols { get; set; }

		public ICustomProcessStarter ProcessStarter { get; set; }
	}
}

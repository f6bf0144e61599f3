using GaltaVan.Profiler;
using GaltaVan.Profiler.Memory;

namespace GaltaVan.NetMemProfiler.Presenters
{
	/// <summary>
	/// A session window's presenter, as the application hands it out.
	/// </summary>
	public interface IProfilerMainPresenter
	{
		ProfilerComparison Comparison { get; }

		ProfilerSession Session { get; }
	}

	/// <summary>
	/// How a session is stopped.
	/// </summary>
	public enum ProfilerStop
	{
		/// <summary>
		/// A peak snapshot is collected first, unless the settings discard the session.
		/// </summary>
		Normal,

		/// <summary>
		/// At once, without a peak snapshot.
		/// </summary>
		Immediate
	}
}

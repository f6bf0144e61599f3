using System;

namespace GaltaVan.Profiler.RealTime
{
	/// <summary>
	/// Event data of <see cref="RealTimeDataChangedEventHandler"/>.
	/// </summary>
	public class RealTimeDataChangedEventArgs : EventArgs
	{
	}
}

/*
 * Two interfaces each expose one double and, through INotifyPropertyChanged, can signal that it
 * changed; an enum names the kinds of series values.
 */
using System.ComponentModel;
using GaltaVan.Profiler.RealTime.Presenters;

namespace GaltaVan.Profiler.RealTime.Series {
	public interface IAccumulationIntervalProvider: INotifyPropertyChanged {
		double AccumulationInterval { get; }
	}

	public interface IAveragingWindowProvider: INotifyPropertyChanged {
		double AveragingWindow { get; }
	}

	public enum SeriesValueType {
		None = 0,
		Value,
		ItemsPerSec,
		DeltaItemsPerSec,
		ItemsPerOperation,
		Counter,
		TimeFraction,
		Text
	}
}

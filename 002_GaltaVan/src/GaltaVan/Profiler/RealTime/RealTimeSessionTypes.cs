/*
 * Declares a buffer-change enum, a generic id provider interface and a data-changed event
 * delegate.
 */
namespace GaltaVan.Profiler.RealTime {
    public enum BufferModification {
		None,
		Appended,
		Changed
	}
    public interface IIdProvider<T>
    {
        T GetNewId();
    }
    public delegate void RealTimeDataChangedEventHandler(object sender, RealTimeDataChangedEventArgs e);
}

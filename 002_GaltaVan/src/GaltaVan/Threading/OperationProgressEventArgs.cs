/*
 * Delegate signatures for progress and completion events, each taking the raising object and its
 * event arguments; the generic one carries typed completion data.
 */
namespace GaltaVan.Threading
{
	public delegate void OpProgressChangedEventHandler(object source, OpProgressChangedEventArgs e);

	public delegate void OperationCompletedEventHandler(object source, OperationCompletedEventArgs e);

	public delegate void OperationCompletedEventHandler<T>(object source, OperationCompletedEventArgs<T> e);

    public delegate void ProfilerProgressChangedEventHandler(object source, ProfilerProgressChangedEventArgs e);
}

namespace GaltaVan.Profiler
{
	/// <summary>
	/// Keeps the active status messages; a message leaves it when the message is disposed.
	/// </summary>
	public abstract class StatusMessageTracker
	{
		internal abstract void RemoveMessage(ActiveStatusMessage message);
	}
}

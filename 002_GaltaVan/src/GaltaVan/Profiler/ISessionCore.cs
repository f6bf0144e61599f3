namespace GaltaVan.Profiler
{
	/// <summary>
	/// The part of a session engine that changes its state: taking the lock for a change.
	/// </summary>
	internal interface ISessionCore
	{
		SessionLock EnterWriteLock();
	}
}

/*
 * Exposes whether a scheduler currently has an active task.
 */
using System.Collections.Concurrent;

namespace GaltaVan.Threading
{
	public interface ITaskScheduler
	{
		bool HasActiveTask { get; }
	}
}

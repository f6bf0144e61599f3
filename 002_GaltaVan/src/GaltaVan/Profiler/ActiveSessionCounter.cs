using System.Threading;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// Counts the sessions of this process that are starting or running.
	/// </summary>
	internal static class ActiveSessionCounter
	{
		private static int count;

		internal static int Count
		{
			get { return Volatile.Read(ref count); }
		}

		internal static void Increment()
		{
			Interlocked.Increment(ref count);
		}

		internal static void Decrement()
		{
			Interlocked.Decrement(ref count);
		}
	}
}

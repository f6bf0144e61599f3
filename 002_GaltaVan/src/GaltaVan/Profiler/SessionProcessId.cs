using System;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// Identifies a process within a profiling session. The engine numbers the processes that
	/// connect to a session from 1, in the order they connect.
	/// </summary>
	[Serializable]
	public struct SessionProcessId : IEquatable<SessionProcessId>
	{
		private readonly int value;

		public SessionProcessId(int value)
		{
			this.value = value;
		}

		public int ToValue()
		{
			return this.value;
		}

		public bool Equals(SessionProcessId other)
		{
			return this.value == other.value;
		}

		public override bool Equals(object obj)
		{
			return obj is SessionProcessId && this.Equals((SessionProcessId)obj);
		}

		public override int GetHashCode()
		{
			return this.value;
		}

		public override string ToString()
		{
			return this.value.ToString(System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}

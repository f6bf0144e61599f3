using System;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// Identifies a session while it is active, for the session file manager and the services that
	/// look sessions up.
	/// </summary>
	[Serializable]
	public struct SessionId : IEquatable<SessionId>
	{
		public static readonly SessionId Empty = new SessionId(Guid.Empty);

		private readonly Guid value;

		public SessionId(Guid value)
		{
			this.value = value;
		}

		public static SessionId NewId()
		{
			return new SessionId(Guid.NewGuid());
		}

		public Guid ToValue()
		{
			return this.value;
		}

		public bool Equals(SessionId other)
		{
			return this.value == other.value;
		}

		public override bool Equals(object obj)
		{
			return obj is SessionId && this.Equals((SessionId)obj);
		}

		public override int GetHashCode()
		{
			return this.value.GetHashCode();
		}

		public static bool operator ==(SessionId left, SessionId right)
		{
			return left.Equals(right);
		}

		public static bool operator !=(SessionId left, SessionId right)
		{
			return !left.Equals(right);
		}

		public override string ToString()
		{
			return this.value.ToString();
		}
	}
}

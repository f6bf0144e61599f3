/*
 * An immutable pair of an int Id and a long Stamp with value equality, where two values are equal
 * only when both fields match. The == and != operators repeat that field comparison rather than
 * calling Equals.
 */
using System;
using System.Runtime.InteropServices;
namespace ProfilerConfig
{
	[StructLayout(LayoutKind.Auto, Pack = 4)]
	public struct VersionedId : IEquatable<VersionedId>
	{
		public VersionedId(int id, long stamp)
		{
			this.Id = id;
			this.Stamp = stamp;
		}

		public bool Equals(VersionedId other)
		{
			return this.Id == other.Id && this.Stamp == other.Stamp;
		}

		public override bool Equals(object obj)
		{
			return obj is VersionedId && this.Equals((VersionedId)obj);
		}

		public override int GetHashCode()
		{
			// The cast keeps the low 32 bits of Stamp and ignores Id, so equal values still hash
			// alike.
			return (int)this.Stamp;
		}

		public static bool operator ==(VersionedId left, VersionedId right)
		{
			return left.Id == right.Id && left.Stamp == right.Stamp;
		}

		public static bool operator !=(VersionedId left, VersionedId right)
		{
			return left.Id != right.Id || left.Stamp != right.Stamp;
		}

		public readonly int Id;

		public readonly long Stamp;
	}
}

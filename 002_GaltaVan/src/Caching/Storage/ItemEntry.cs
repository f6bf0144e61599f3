/*
 * Represents a dotted path as an immutable singly linked chain of member entries. Equality
 * compares every link exactly, while MatchesPath lets a LookupResult link decide the match through
 * its M method. Normalize swaps LookupResult links for what t returns.
 */
namespace Caching.Storage {
#region using
using System;
#endregion

public sealed class ItemEntry : IEquatable<ItemEntry> {
	#region props
	private MemberEntry member;
	private ItemEntry next;

	internal ItemEntry(MemberEntry member, ItemEntry next) { this.member = member; this.next = next;}

	public MemberEntry Member { get { return member; } }
	public MemberEntry LastMember { get { return this.next != null ? this.next.LastMember : member; } }
	public ItemEntry Next { get { return this.next; } }
#endregion


	/// <summary>
	/// Each link before the tail adds member.Wy(style) and a dot; the tail adds member.Y whatever
	/// the style.
	/// </summary>
	public string Format(NameStyle style) {
		if (this.next != null)
			return member.Wy(style) + "." + this.next.Format(style);

		return member.Y;
	}

	public string Describe() { return Format(NameStyle.A); }

	public override string ToString() { return Describe(); }

	public bool Equals(ItemEntry other) {
		return other != null && Equals(member, other.member) && Equals(this.next, other.next);
	}

	public bool MatchesPath(ItemEntry other) {
		if (other == null) return false;
		var lookup = member as LookupResult;
		if (lookup != null) {
			if (! lookup.M(other.member)) return false;
		}
		else if (! Equals(member, other.member)) return false;
		// Chains of different lengths fail here, since this returns true only when both next links
		// are null.
		if (this.next == null || other.next == null) return this.next == other.next;
		return this.next.MatchesPath(other.next);
	}

	public override bool Equals(object other) { return Equals(other as ItemEntry); }

	public override int GetHashCode() { return member.GetHashCode() + (this.next != null ? this.next.GetHashCode() : 0); }

	public ItemEntry Normalize() {
		var normalizedNext = next != null ? next.Normalize() : null;
		var normalizedMember = member;
		var lookup = member as LookupResult;
		if (lookup != null) normalizedMember = lookup.t();
		// Returns this when no link changed, so unchanged tails are shared rather than copied.
		return (normalizedNext != this.next || normalizedMember != member) ? new ItemEntry(normalizedMember, normalizedNext) : this;
	}
}
}

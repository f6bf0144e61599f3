/*
 * Pairs a gii entry with a uint index, so the pair is compared and hashed as one key value.
 */
using System;

namespace g {
	internal
	struct EntryKey
		: System.IEquatable< EntryKey > {
		internal
		gii Entry;

		internal
		uint Index;

		internal
		EntryKey( gii entry, uint index ) {
			Entry =entry;
			Index = index;
		}

		public
		override int GetHashCode() {
			// Index is added in long, then truncated unchecked, so overflowing sums wrap.
			return unchecked(( int ) ( Entry.GetHashCode() + ( long )( ulong )(  Index ) ));
		}

		#region IEquatable Members

		public
		bool Equals( EntryKey other ) {
			return other.Index == Index && other.Entry == Entry;
		}

		#endregion
	}
}

using System;
namespace Metadata {
    /// <summary>
    /// A counted set that keeps the number of its entries per flag kind.
    /// </summary>
    /// <typeparam name="T">Item type.</typeparam>
    public class FlagCounter<T> : CountedSet<T> where T : System.IEquatable<T> {
        /// <summary>
        /// Each counter matches the number of entries of its class in the set, as long as changes
        /// go only through AddEntry, RemoveEntry and Clear.
        /// </summary>
        private int primaryCount;
        private int variantCount;
        private int plainCount;
        private int keyedCount;
        private int flaggedCount;
        private int linkCount;
        private int groupCount;

        internal FlagCounter(SetContext context, SetRegistry<T> registry) : base(context, registry) {
        }
        /// <summary>
        /// Used by CreateView; it copies all seven counters, so the new instance starts with the
        /// same tallies this one had when it was called.
        /// </summary>
        private FlagCounter(FlagCounter<T> other, SetRegistry<T> registry) : base(other, registry) {
            primaryCount = other.primaryCount;
            variantCount = other.variantCount;
            plainCount = other.plainCount;
            keyedCount = other.keyedCount;
            flaggedCount = other.flaggedCount;
            linkCount = other.linkCount;
            groupCount = other.groupCount;
        }

        #region Public API

        public int GroupCount {
            get {
                return groupCount;
            }
        }

        public int PlainCount {
            get {
                return plainCount;
            }
        }

        public int PrimaryCount {
            get {
                return primaryCount;
            }
        }

        public int LinkCount {
            get {
                return linkCount;
            }
        }

        public int KeyedCount {
            get {
                return keyedCount;
            }
        }

        /// <summary>
        /// Returns the number of kinds that have at least one entry.
        /// </summary>
        public int DistinctKindCount {
            get {
                int kinds = 0;
                if (primaryCount > 0) {
                    kinds++;
                }
                if (variantCount > 0) {
                    kinds++;
                }
                if (plainCount > 0) {
                    kinds++;
                }
                if (flaggedCount > 0) {
                    kinds++;
                }
                if (keyedCount > 0) {
                    kinds++;
                }
                if (linkCount > 0) {
                    kinds++;
                }
                if (groupCount > 0) {
                    kinds++;
                }
                return kinds;
            }
        }

        public int VariantCount {
            get {
                return variantCount;
            }
        }

        public int FlaggedCount {
            get {
                return flaggedCount;
            }
        }

        /// <summary>
        /// Returns the number of entries of the specified kind.
        /// </summary>
        public int CountOf(FlagKind kind, bool flaggedOnly) {
            // A flaggedOnly query for any kind other than S returns 0 here, before the switch, so
            // even an unlisted kind does not throw in this case.
            if (flaggedOnly && kind != FlagKind.S) {
                return 0;
            }
            switch (kind) {
            case FlagKind.P:
            case FlagKind.I:
            case FlagKind.e:
                return primaryCount;
            case FlagKind.Y:
                return groupCount;
            case FlagKind.V:
                return variantCount;
            case FlagKind.l:
                return linkCount;
            case FlagKind.S:
                if (flaggedOnly) {
                    return flaggedCount;
                }
                // Flagged S entries are left out here. With plain 2, keyed 1 and flagged 4,
                // CountOf(S, false) is 3 and CountOf(S, true) is 4.
                return plainCount + keyedCount;
            default:
                // Reached only when flaggedOnly is false and the kind has no case above.
                throw new System.ArgumentException();
            }
        }

        #endregion

        internal override bool RemoveEntry(ISetEntry<T> entry) {
            // An entry that is not a ChangeRecord is rejected, returns false and never reaches the
            // base set.
            ChangeRecord<T> record = entry as ChangeRecord<T>;
            // Counters drop only when the base reports a removal, so removing an entry that is not
            // present leaves every count unchanged.
            if (record != null && base.RemoveEntry(entry)) {
                // A kind with no case here is still removed from the base and returns true, but no
                // counter changes.
                switch (record.w.C) {
                case FlagKind.P:
                case FlagKind.I:
                case FlagKind.e:
                    primaryCount--;
                    break;
                case FlagKind.Y:
                    groupCount--;
                    break;
                case FlagKind.V:
                    variantCount--;
                    break;
                case FlagKind.l:
                    linkCount--;
                    break;
                case FlagKind.S:
                    // Y is tested before K, so an entry with both bits counts only as flagged;
                    // this order must match AddEntry or the counters drift apart.
                    if ((record.w.x & FlagBits.Y) != 0) {
                        flaggedCount--;
                    } else if ((record.w.x & FlagBits.K) != 0) {
                        keyedCount--;
                    } else {
                        plainCount--;
                    }
                    break;
                }
                return true;
            }
            return false;
        }
        internal override void Clear() {
            base.Clear();
            L(Scope.d, ((EntryBase<T>)this).J);
            // The counters are reset after the base is cleared, so they match the now empty set.
            primaryCount = 0;
            variantCount = 0;
            plainCount = 0;
            keyedCount = 0;
            flaggedCount = 0;
            linkCount = 0;
            groupCount = 0;
        }

        internal override CountedSet<T> CreateView(SetRegistry<T> registry) {
            return new FlagCounter<T>(this, registry);
        }
        internal override bool AddEntry(ISetEntry<T> entry) {
            ChangeRecord<T> record = entry as ChangeRecord<T>;
            // A counter rises only when the base actually accepts the entry; a rejected or
            // duplicate add leaves the counts as they were.
            if (record != null && base.AddEntry(entry)) {
                switch (record.w.C) {
                case FlagKind.P:
                case FlagKind.I:
                case FlagKind.e:
                    primaryCount++;
                    break;
                case FlagKind.Y:
                    groupCount++;
                    break;
                case FlagKind.V:
                    variantCount++;
                    break;
                case FlagKind.l:
                    linkCount++;
                    break;
                case FlagKind.S:
                    // Same Y-before-K order as RemoveEntry, so an entry is decremented in the
                    // bucket it was incremented in.
                    if ((record.w.x & FlagBits.Y) != 0) {
                        flaggedCount++;
                    } else if ((record.w.x & FlagBits.K) != 0) {
                        keyedCount++;
                    } else {
                        plainCount++;
                    }
                    break;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the count class of the entries, or none when there are no entries
        /// or entries of more than one kind.
        /// </summary>
        internal CountClass ComputeKind() {
            // The checks run in a fixed order, and the second nonzero counter returns None at
            // once. For example, primary 3 alone gives Primary, while primary 3 plus group 1 gives
            // None at the group check. All counters at zero also give None. Unlike CountOf, S
            // entries map to three separate classes.
            CountClass kind = CountClass.None;
            if (primaryCount > 0) {
                kind = CountClass.Primary;
            }
            if (variantCount > 0) {
                if (kind == CountClass.None) {
                    kind = CountClass.Variant;
                } else {
                    return CountClass.None;
                }
            }
            if (plainCount > 0) {
                if (kind == CountClass.None) {
                    kind = CountClass.Plain;
                } else {
                    return CountClass.None;
                }
            }
            if (keyedCount > 0) {
                if (kind == CountClass.None) {
                    kind = CountClass.Keyed;
                } else {
                    return CountClass.None;
                }
            }
            if (flaggedCount > 0) {
                if (kind == CountClass.None) {
                    kind = CountClass.Flagged;
                } else {
                    return CountClass.None;
                }
            }
            if (linkCount > 0) {
                if (kind == CountClass.None) {
                    kind = CountClass.Link;
                } else {
                    return CountClass.None;
                }
            }
            if (groupCount > 0) {
                if (kind == CountClass.None) {
                    kind = CountClass.Group;
                } else {
                    return CountClass.None;
                }
            }
            return kind;
        }
    }
}

/*
 * Manages lS member sets, one per gw group, on top of the IO<JO> base. w stores the groups and
 * kind after calling hP(), and hi() later rebuilds the array S from them, reusing sets by the
 * reference identity of their member collection and moving each base entry to the set that should
 * own it. The class also gives the base its rules for combining items: q picks the closest
 * candidate, V counts differing keys, and n and x compare labels and build GroupKey values. Item
 * kinds map to IF values through KindOf and a.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace R
{
    public sealed partial class IQ : IO<JO>
    {
        /// <summary>
        /// Only bits 5 to 7 of a kind take part when WZ matches a set; other flag bits are ignored.
        /// </summary>
        private const HN GroupMask = (HN)224;

        /// <summary>
        /// Lists only sets that still have at least one member outside their exclusion set K.
        /// </summary>
        public override IEnumerable<lr<JO>> K
        {
            get
            {
                foreach (lS set in S)
                {
                    if (set.R != 0) { yield return set; }
                }
            }
        }
        public override int v { get { return S.Length; } }
        public FD u { get { return M; } }
        /// <summary>
        /// Stores the input for the next rebuild; S itself changes only in hi().
        /// </summary>
        public void w(ICollection<gw> groups, HN kind)
        {
            hP();
            I = groups;
            beu = kind;
        }
        internal override Ig<JO> WZ(HN kind)
        {
            foreach (lS set in S)
            {
                // The first set in S whose masked kind matches is returned.
                if ((((IN<JO>)set).W & GroupMask) == (kind & GroupMask)) { return set; }
            }
            return null;
        }
        /// <summary>
        /// Rebuilds S from the groups stored by w. For each group, an existing set with the same
        /// member collection, compared by reference, is kept; otherwise a new lS is created and
        /// registered through WV.
        /// </summary>
        protected override HN hi()
        {
            hP();
            ICollection<gw> groups = I;
            List<lS> kept = new List<lS>();
            if (groups != null)
            {
                foreach (gw group in groups)
                {
                    lS set = null;
                    if (S != null)
                    {
                        lS found = Array.Find(S, candidate => object.ReferenceEquals(candidate.Members, group.q));
                        if (found != null)
                        {
                            kept.Add(found);
                            set = found;
                        }
                    }
                    if (set == null)
                    {
                        set = new lS(this, group.r, group.q);
                        WV(set);
                        kept.Add(set);
                    }
                    // Walks the set's members that are not excluded; members without a base entry
                    // are skipped.
                    foreach (JO member in set.I)
                    {
                        lb<JO> entry = base.V[member];
                        if (entry != null)
                        {
                            // Adds the group's flags to the entry only when some are missing, so b
                            // is called only when the flags actually change.
                            if ((entry.W & group.r) != group.r) { entry.W |= group.r; b(entry, group.r); }
                            Ig<JO> owner = o(entry, true);
                            // An entry owned elsewhere is handed to set.WB, and if its owner is
                            // another lS, the base's WB and T are also called for it. An entry
                            // this set already owns goes to set.WA, which removes it from the
                            // set's exclusion set.
                            if (owner != set)
                            {
                                set.WB(entry);
                                lS previous = owner as lS;
                                if (previous != null) { WB(previous, entry); T(set, entry, false); }
                            }
                            else
                            {
                                set.WA(entry);
                            }
                        }
                    }
                }
            }
            // Sets whose groups were dropped are handed to hG before S is replaced; hA is then
            // called with the stored kind.
            if (S != null) { foreach (lS set in S) { if (!kept.Contains(set)) { hG(set); } } }
            S = kept.ToArray();
            hA(beu);
            return beu;
        }
        /// <summary>
        /// For DO.f the flags are checked in a fixed order: an item with both DS.x and DS.K yields
        /// IF.K, because DS.x is tested first.
        /// </summary>
        internal static IF KindOf(DD item)
        {
            switch (item.R)
            {
            case DO.S:
            case DO.V:
            case DO.j:
                return IF.p;
            case DO.D:
                return IF.D;
            case DO.f:
                if ((item.b & DS.x) != 0) { return IF.K; }
                if ((item.b & DS.K) != 0) { return IF.k; }
                if ((item.b & DS.s) != 0) { return IF.H; }
                return IF.b;
            case DO.u:
                return IF.h;
            case DO.O:
                return IF.I;
            default:
                return IF.j;
            }
        }
        internal override IH<JO> Wl(lt owner) { return new ll(owner, this); }
        internal override lJ<JO> Wo(lt owner) { return new lJ<JO>(owner, this); }
        /// <summary>
        /// Resets every set through O(), which empties its exclusion set and drops its caches.
        /// </summary>
        internal override void hG()
        {
            if (S != null) { foreach (lS set in S) { set.O(); } }
        }
        /// <summary>
        /// Picks a partner for item from candidates, never item itself, or returns null when none
        /// fits.
        /// </summary>
        internal override IN<JO> q(IN<JO> item, ICollection<IN<JO>> candidates)
        {
            IN<JO> best = null;
            int bestForeign = 0, bestCount = 0, bestSize = 0;
            // For items with x set, only candidates of the same IF kind count and the smallest one
            // wins, a single item counting as size 1. A later candidate must be strictly smaller
            // to replace the current best, so ties keep the earliest.
            if (item.x)
            {
                IF kind = a(item);
                foreach (IN<JO> candidate in candidates)
                {
                    if (candidate != item)
                    {
                        IF candidateKind = a(candidate);
                        if (candidateKind == kind)
                        {
                            IH<JO> group = candidate as IH<JO>;
                            int size = group != null ? ((Ig<JO>)group).b : 1;
                            if (best != null) { if (size < bestSize) { best = candidate; bestSize = size; } }
                            else { best = candidate; bestSize = size; }
                        }
                    }
                }
                return best;
            }
            // For an lN item, ranks the other lN candidates by how many of the item's keys they
            // lack, then by their own key count, then by R, lower being better. Item keys {a, b}
            // against candidate A {a} give 1 foreign key, and against B {a, b, c} give 0, so B
            // wins despite having more keys.
            lN branch = item as lN;
            if (branch != null)
            {
                IDictionary<EEN, ID> own = branch.hD(this.M);
                foreach (IN<JO> candidate in candidates)
                {
                    if (candidate != item)
                    {
                        lN other = candidate as lN;
                        if (other != null)
                        {
                            int foreign = 0;
                            IDictionary<EEN, ID> others = other.hD(this.M);
                            foreach (EEN key in own.Keys)
                            { if (!others.ContainsKey(key)) { foreign++; } }
                            bool better = false;
                            if (best != null)
                            {
                                if (foreign < bestForeign) { better = true; }
                                else if (foreign == bestForeign)
                                {
                                    int count = others.Count;
                                    if (count < bestCount) { better = true; }
                                    else if (count == bestCount)
                                    { better = other.R < bestSize; }
                                }
                            }
                            else { better = true; }
                            if (better) { best = candidate; bestForeign = foreign; bestCount = others.Count; bestSize = other.R; }
                        }
                    }
                }
                return best;
            }
            // An item that is neither x nor lN gets no partner.
            return null;
        }
        /// <summary>
        /// Returns the size of the symmetric difference of the two key sets, so {a, b} and {b, c}
        /// give 2. If either item is not an lN, the result is 0.
        /// </summary>
        internal override int V(IN<JO> first, IN<JO> second)
        {
            lN left = first as lN, right = second as lN;
            if (left != null && right != null)
            {
                IDictionary<EEN, ID> leftKeys = left.hD(this.M);
                int difference = 0;
                IDictionary<EEN, ID> rightKeys = right.hD(this.M);
                foreach (EEN key in leftKeys.Keys)
                {
                    if (!rightKeys.ContainsKey(key))
                    { difference++; }
                }
                foreach (EEN key in rightKeys.Keys)
                {
                    if (!leftKeys.ContainsKey(key))
                    { difference++; }
                }
                return difference;
            }
            return 0;
        }
        /// <summary>
        /// Two links match only when both labels exist and share the same non-empty y.
        /// </summary>
        internal override bool n(lw<JO> first, lw<JO> second)
        {
            lH left = (lH)Wj(first);
            lH right = (lH)Wj(second);
            return left != null && right != null && !String.IsNullOrEmpty(left.y) && left.y == right.y;
        }
        /// <summary>
        /// Builds a label whose kind is HN.r plus the W flags of the source and target when they
        /// are lS sets. When the source is an lN, the value, name and level from v are stored with
        /// type IF.y.
        /// </summary>
        internal override lg<JO> hr(lw<JO> link)
        {
            HN kind = HN.r;
            IN<JO> source = this.WK(link.r);
            lN branch = source as lN;
            IEnumerable<JO> members = null;
            if (branch != null) { members = branch.I; }
            lS sourceSet = source as lS;
            if (sourceSet != null) { kind |= ((IN<JO>)sourceSet).W; }
            IN<JO> target = this.WK(link.W);
            lS targetSet = target as lS;
            if (targetSet != null) { kind |= ((IN<JO>)targetSet).W; }
            lH label = (lH)base.V.hl(kind);
            if (members != null)
            {
                string name;
                int? level;
                EEt value = this.v(members, target, false, out name, out level);
                label.b(value, name, level, IF.y);
            }
            return label;
        }
        /// <summary>
        /// Single items take their kind from KindOf, lJ groups from g(), and anything else is IF.j.
        /// </summary>
        private static IF a(IN<JO> item)
        {
            IF kind = IF.j;
            gV<JO> single = item as gV<JO>;
            if (single != null) { kind = KindOf(single.W); }
            else
            {
                lJ<JO> group = item as lJ<JO>;
                if (group != null) { kind = group.g(); }
            }
            return kind;
        }
        /// <summary>
        /// Returns null when the item must not be grouped. With options.l, that is a label of kind
        /// IF.j or an IF.y label without a name; with options.h, it is an item for which hW gives
        /// null.
        /// </summary>
        internal override object x(IN<JO> item, lg<JO> link, int depth, IO<JO>.kt options)
        {
            string name = null;
            IF kind = IF.j;
            if (options.l)
            {
                lH label = link as lH;
                if (label != null)
                {
                    kind = label.t();
                    if (kind == IF.j) { return null; }
                    if (kind == IF.y)
                    {
                        name = label.y;
                        if (String.IsNullOrEmpty(name)) { return null; }
                    }
                }
            }
            object key = null;
            if (options.h) { if ((key = hW(item)) == null) { return null; } }
            return new GroupKey(key, name, kind, depth);
        }
        /// <summary>
        /// Searches the full member collections, so a member excluded through K is still found.
        /// </summary>
        internal override lr<JO> hh(JO item)
        {
            foreach (lS set in S)
            {
                if (set.Members.Contains(item)) { return set; }
            }
            return null;
        }
        protected override void hE()
        {
            M.b();
        }
        public override IO<JO> WC(gm<JO> source) { return new IQ(this, source); }
        protected override void hj()
        {
            M.p();
        }
        /// <summary>
        /// Both null gives true and one null gives false. Once a loose match through e has
        /// succeeded, usedLooseMatch stays true, and later calls skip strict Equals and go straight
        /// to e.
        /// </summary>
        private static bool l(EEt left, EEt right, ref bool usedLooseMatch)
        {
            if (left == null || right == null) { return object.ReferenceEquals(left, right); }
            if (!usedLooseMatch && left.Equals(right))
            {
                return true;
            }
            if (left.e(right))
            {
                usedLooseMatch = true;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Tests membership according to the group's type: a single entry by its item, an IH group
        /// by its D collection, and an lS set by J, which ignores excluded members. Anything else
        /// gives false.
        /// </summary>
        private bool l(IN<JO> group, JO item)
        {
            lb<JO> single = group as lb<JO>;
            if (single != null)
            {
                return single.r == item;
            }
            IH<JO> multiple = group as IH<JO>;
            if (multiple != null)
            {
                ly<JO> entry = base.V[item];
                return entry != null && multiple.D.Contains(entry.r);
            }
            lS set = group as lS;
            return set != null && set.J(item);
        }
        /// <summary>
        /// Equality covers all four fields. The hash adds the key and name hashes to kind &lt;&lt;
        /// 8 and depth &lt;&lt; 16, so kind 3 and depth 2 add 768 + 131072.
        /// </summary>
        private sealed class GroupKey
        {
            private object key;
            private string name;
            private int depth;
            private IF kind;
            internal GroupKey(object key, String name, IF kind, int depth) { this.key = key; this.name = name; this.depth = depth; this.kind = kind; }
            public override bool Equals(object obj) { return Equals(obj as GroupKey); }
            public bool Equals(GroupKey other) { return other != null && (object.Equals(key, other.key) && object.Equals(name, other.name) && depth == other.depth && kind == other.kind); }
            public override int GetHashCode() { return (key != null ? key.GetHashCode() : 0) + (name != null ? name.GetHashCode() : 0) + ((int)kind << 8) + (depth << 16); }
        }
    }
}

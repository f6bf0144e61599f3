/*
 * Represents a set as a shared FQ member collection bjz minus an exclusion set K taken from the
 * owner's map. Only members in bjz and not in K count in I, R, b, J and hx. WA and WB change K
 * only for members of bjz and then drop the cached bkb and bke. hD, hS and h call g() before
 * reading their cached fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace R
{
    public partial class lS : lr<JO>, lN
    {
        internal lS(IQ owner, HN kind, FQ members) : base(owner.hl(), kind)
        {
            if (members == null) { throw new ArgumentNullException(); }
            this.bka = owner; this.bjz = members; this.K = owner.u.QW();
        }
        /// <summary>
        /// A copy shares the member collection but gets its own K via eZ and its own copy of the
        /// key dictionary.
        /// </summary>
        internal lS(IQ owner, lS source) : base(((IN<JO>)source).r, ((IN<JO>)source).W)
        {
            this.bka = owner; this.bjz = source.bjz; this.K = owner.u.eZ(source.K);
            if (source.bkb != null) { this.bkb = new Dictionary<EEN, ID>(source.bkb); }
            this.bkd = source.bkd; this.bkc = source.bkc; this.bke = source.bke;
        }
        public Nullable<long> h { get { g(); return bkc; } }
        public override IZ W { get { return IZ.T; } }
        public IEnumerable<JO> I { get { foreach (JO member in bjz) { if (!K.Contains(member)) { yield return member; } } } }
        public bool hx(JO member) { return bjz.Contains(member) && !K.Contains(member); }
        /// <summary>
        /// Assumes K holds only members of bjz; WA and WB check bjz before touching K.
        /// </summary>
        public int R { get { return bjz.r - K.r; } }
        public override Int32 V { get { return Int32.MaxValue; } }
        public override Int32 b { get { return bjz.r - K.r; } }
        public override Int32 y { get { return Int32.MaxValue; } }
        /// <summary>
        /// Returns the one remaining member when exactly one is left, else JO.W.
        /// </summary>
        public JO L { get { if (this.R == 1) { foreach (JO member in bjz) { if (!K.Contains(member)) { return member; } } } return JO.W; } }
        public override Object e { get { if (bke == null) { bke = new Object(); } return bke; } }
        internal FQ Members { get { return bjz; } }
        public bool J(JO member) { return bjz.Contains(member) && !K.Contains(member); }
        public IDictionary<EEN, ID> hD(FD map) { g(); return bkb; }
        public EEN hS(FD map) { g(); if (bkb.Count == 1) { using (Dictionary<EEN, ID>.KeyCollection.Enumerator keys = bkb.Keys.GetEnumerator()) { keys.MoveNext(); return keys.Current; } } return null; }
        /// <summary>
        /// A member of bjz gets its existing base entry or a new one from the owner, even if it is
        /// excluded; any other member gets null.
        /// </summary>
        public override ly<JO> Wf(JO member)
        {
            if (bjz.Contains(member))
            {
                lb<JO> entry = ((IO<JO>)bka).V[member];
                if (entry != null) { return entry; }
                return ((IO<JO>)bka).l(this, member);
            }
            return null;
        }
        internal override bool WA(ly<JO> item)
        {
            lb<JO> entry = item as lb<JO>;
            if (entry != null && bjz.Contains(entry.r) && K.Remove(entry.r))
            {
                bkb = null; bke = null;
                return true;
            }
            return false;
        }
        internal override bool WB(ly<JO> item)
        {
            lb<JO> entry = item as lb<JO>;
            if (entry != null && bjz.Contains(entry.r) && K.R(entry.r))
            {
                bke = null; bkb = null;
                return true;
            }
            return false;
        }
        internal void O()
        {
            if (K.r > 0) { bkb = null; bke = null; K.Clear(); }
        }
    }
}

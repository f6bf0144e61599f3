/*
 * Represents a subset of the node universe n as everything in n minus the nodes in the exclusion
 * set s. Membership, counts and enumeration all test n.Contains together with !s.Contains. Ct
 * excludes a node by adding it to s, and CG includes it again by removing it. Both of them, and P,
 * which empties s, drop the cached bkj and bkk so that later reads rebuild them. F, Iq and Ih call
 * S() before reading p or bkj. The copy constructor shares n with the other instance but gives the
 * copy its own s and its own bkj dictionary.
 */
using System.Collections.Generic;

namespace g
{
    public partial class fZ : fN<Zm>, fY
    {
        /// <summary>
        /// A null universe throws ArgumentNullException. s starts from source.n.BL().
        /// </summary>
        internal fZ(QH source, YY kind, PZ universe) : base(source.Y(), kind)
        {
            if (universe == null)
            {
                throw new System.ArgumentNullException();
            }
            c = source;
            n = universe;
            s = source.n.BL();
        }

        /// <summary>
        /// bkj is copied into a new dictionary with the same entries, so later changes to either
        /// dictionary leave the other alone; the values themselves are shared.
        /// </summary>
        internal fZ(QH source, fZ other) : base(((mY<Zm>) other).F, ((mY<Zm>) other).W)
        {
            c = source;

            n = other.n;
            s = source.n.sQ(other.s);

            if (other.bkj != null)
            {
                bkj = new Dictionary<gig, Qg>(other.bkj);
            }

            W = other.W;
            p = other.p;
            bkk = other.bkk;
        }

        public long? F
        {
            get
            {
                S();
                return new long?(p);
            }
        }
        public override Qc Y
        {
            get
            {
                return Qc.B;
            }
        }
        /// <summary>
        /// Yields lazily in n's order and skips excluded nodes.
        /// </summary>
        public IEnumerable<Zm> x
        {
            get
            {
                foreach (Zm node in n)
                {
                    if (!s.Contains(node))
                    {
                        yield return node;
                    }
                }
                yield break;
            }
        }
        
        public bool IF(Zm node)
        {
            return n.Contains(node) && !s.Contains(node);
        }

        /// <summary>
        /// Example: 10 nodes in n with 3 excluded gives 7. This relies on s holding only nodes of
        /// n, which Ct keeps by checking n.Contains before adding.
        /// </summary>
        public int h
        {
            get
            {
                return n.c - s.c;
            }
        }

        public override int j
        {
            get
            {
                return int.MaxValue;
            }
        }

        public override int H
        {
            get
            {
                return n.c - s.c;
            }
        }

        public override int B
        {
            get
            {
                return int.MaxValue;
            }
        }

        /// <summary>
        /// Returns the single included node when exactly one remains, and Zm.p otherwise.
        /// </summary>
        public Zm d
        {
            get
            {
                if (h == 1)
                {
                    foreach (Zm node in n)
                    {
                        if (!s.Contains(node))
                        {
                            return node;
                        }
                    }
                }
                return Zm.p;
            }
        }

        /// <summary>
        /// Created lazily and reset to null by every change to s, so a new object is handed out
        /// after each change.
        /// </summary>
        public override object E
        {
            get
            {
                if (bkk == null)
                {
                    bkk = new object();
                }
                return bkk;
            }
        }

        [System.Runtime.CompilerServices.SpecialName]
        internal PZ e()
        {
            return n;
        }

        public bool e(Zm node)
        {
            return n.Contains(node) && !s.Contains(node);
        }

        public IDictionary<gig, Qg> Iq(BH context)
        {
            S();
            return bkj;
        }

        /// <summary>
        /// Returns the only key of bkj when it holds exactly one entry, and null otherwise.
        /// </summary>
        public gig Ih(BH context)
        {
            S();
            if (this.bkj.Count == 1)
            {
                using (Dictionary<gig, Qg>.KeyCollection.Enumerator enumerator = bkj.Keys.GetEnumerator())
                {
                    enumerator.MoveNext();
                    return enumerator.Current;
                }
            }
            return null;
        }
        
        /// <summary>
        /// Nodes outside n give null. For a node in n, an existing accessor from c.c is reused
        /// before c.K is asked for a new one.
        /// </summary>
        public override fT<Zm> Cu(Zm node)
        {
            if (n.Contains(node))
            {
                fj<Zm> accessor = c.c[node];
                if (accessor != null)
                {
                    return accessor;
                }
                return c.K(this, node);
            }
            return null;
        }

        /// <summary>
        /// Returns false, leaving the caches intact, unless item is an fj&lt;Zm&gt; whose node is
        /// in n and is actually removed from s.
        /// </summary>
        internal override bool CG(fT<Zm> item)
        {
            fj<Zm> accessor = item as fj<Zm>;
            if (accessor != null && n.Contains(accessor.g) && s.Remove(accessor.g))
            {
                bkj = null;
                bkk = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false, leaving the caches intact, unless item is an fj&lt;Zm&gt; whose node is
        /// in n and s.D reports a change.
        /// </summary>
        internal override bool Ct(fT<Zm> item)
        {
            fj<Zm> accessor = item as fj<Zm>;
            if (accessor != null && n.Contains(accessor.g) && s.D(accessor.g))
            {
                bkk = null;
                bkj = null;
                return true;
            }
            return false;
        }

        internal void P()
        {
            if (s.c > 0)
            {
                bkj = null;
                bkk = null;
                s.Clear();
            }
        }
    }
}

/*
 * Holds seven integer tallies alongside the entries kept by EntryCollectionBase, exposes each
 * through a read-only property, and maps a CountKind to one of them in CountFor. The copy
 * constructor used by Clone and the ClearAll reset both set all seven fields. A new tally
 * therefore has to be added in both places, and in NonZeroCount too.
 */
using System;

namespace GraphLib
    {
    public partial class CounterSet<sw>: EntryCollectionBase<sw> where sw: IEquatable<sw>
        {
        private CounterSet(CounterSet<sw> c, bool g): base(c, g)
            {
            i = c.i;
            anj = c.anj;
            E = c.E;
            ank = c.ank;
            x = c.x;
            y = c.y;
            r = c.r;
            }

        internal CounterSet()
            {
            }

        internal override EntryCollectionBase<sw> Clone(bool c)
            {
            return new CounterSet<sw>(this, c);
            }

        internal override void ClearAll()
            {
            base.ClearAll();
            i = 0;
            anj = 0;
            E = 0;
            ank = 0;
            x = 0;
            y = 0;
            r = 0;
            }

        public int TypeCount
            {
            get {return i;}
            }

        public int SubtypeCount
            {
            get {return anj;}
            }

        public int ValueCount
            {
            get {return E;}
            }

        public int RelatedCount
            {
            get {return ank;}
            }

        public int GroupCount
            {
            get {return x;}
            }

        public int MemberCount
            {
            get {return y;}
            }

        public int ReferenceCount
            {
            get {return r;}
            }

        /// <summary>
        /// Counts how many of the seven tallies are positive, not their sum. With i = 3, r = 1 and
        /// the rest 0, the result is 2. Negative values are not counted.
        /// </summary>
        public int NonZeroCount
            {
            get
                { int c = 0;
                  if (i > 0)
                    c++;
                  if (anj > 0)
                    c++;
                  if (E > 0)
                    c++;
                  if (x > 0)
                    c++;
                  if (ank > 0)
                    c++;
                  if (y > 0)
                    c++;
                  if (r > 0)
                    c++;
                  return c;
                }
            }

        /// <summary>
        /// When h is true, only CountKind.G yields a value, x, and every other kind returns 0
        /// before the switch. When h is false, G returns E + ank, so E = 2 and ank = 5 give 7, and
        /// x cannot be reached. Kinds not listed in the switch throw ArgumentException.
        /// </summary>
        public int CountFor(CountKind c, bool h)
            { if (h && c != CountKind.G)
                return 0;
              CountKind g = c;
              switch (g)
              { case CountKind.C:
                case CountKind.V:
                case CountKind.K:
                  return i;
                case CountKind.w:
                  return r;
                case CountKind.Y:
                  return anj;
                case CountKind.P:
                  return y;
                case CountKind.G:
                  if (h)
                    return x;
                  return E + ank;
                }
              throw new ArgumentException();
            }
    }
}

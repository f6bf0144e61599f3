/*
 * Holds the edge data for owner C in three lists: byv (exposed as O), byw (H) and k (B). E sizes
 * these as edges, properties and object references. A new instance seeds byv with an all-zero
 * entry, while a loaded one reads the lists from cK according to the format version. For version
 * 1024 and later, kE writes the lists back in the same order they are read. Q appends edges and
 * advances the running counters c and byt, which ka and T append to byw. byw and k get their own
 * leading zero entry only on first use, through g and K.
 */
namespace g
{
    public sealed partial class wU : Pa
    {
        private partial struct iT
        {
            /// <summary>
            /// Reads the legacy record layout. O is read with O() from version 656 on and with M()
            /// before it. h is read only from version 849 on and is 0 otherwise.
            /// </summary>
            internal iT(cK reader, int format_version)
            {
                this.c = reader.M();
                if (format_version >= 656)
                {
                    this.O = reader.O();
                }
                else
                {
                    this.O = reader.M();
                }
                this.d = reader.M();
                this.a = reader.M();
                if (format_version >= 849)
                {
                    this.h = reader.M();
                }
                else
                {
                    this.h = 0;
                }
                this.l = reader.M();
            }
        }

        /// <summary>
        /// The jU is built with edges_capacity - 1, and the all-zero entry is added right after.
        /// </summary>
        internal wU(gig owner, int edges_capacity, ND edge_deltas) : base(edge_deltas)
        {
            this.C = owner;
            this.byv = new jU(edges_capacity - 1);
            this.byv.c(0, 0L, 0, 0L);
            this.byw = new wj(0);
            this.k = new wx(0);
            this.l = owner.C;
            this.byu = owner.j;
        }

        internal wU(ND edge_deltas, gig owner, cK reader, int format_version) : base(edge_deltas)
        {
            this.C = owner;
            this.byv = new jU(reader, format_version);
            // Files before version 1024 store the older record layout. It is read and discarded so
            // the reader stays aligned, and byw and k start empty on this path.
            if (format_version < 1024)
            {
                this.K(reader, format_version);
                reader.T();
                this.byw = new wj(0);
                this.k = new wx(0);
            }
            else
            {
                this.byw = new wj(reader, format_version);
                this.k = new wx(reader, format_version);
            }
            this.l = this.C.C;
            this.byu = this.C.j;
        }

        /// <summary>
        /// Skips the pre-1024 layout: two M() values, a T(), then a count and that many iT records.
        /// These are read only to advance the reader.
        /// </summary>
        private void K(cK reader, int format_version)
        {
            reader.M();
            reader.M();
            reader.T();
            int num = reader.M();
            iT[] array = new iT[num];
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = new iT(reader, format_version);
            }
        }

        internal override void kE(System.IO.BinaryWriter binaryWriter)
        {
            this.byv.D(binaryWriter);
            this.byw.D(binaryWriter);
            this.k.D(binaryWriter);
        }
        
        public gig t
        {
            get
            {
                return this.C;
            }
        }

        public string j
        {
            get
            {
                return this.l;
            }
        }

        /// <summary>
        /// Size estimate at 28, 12 and 20 per entry: for example, 100 edges, 10 properties and 5
        /// object references give 2800 + 120 + 100 = 3020. Ev computes the same from Y().
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        internal override int Et()
        {
            return this.byv.M * 28 + this.byw.M * 12 + this.k.M * 20;
        }

        [System.Runtime.CompilerServices.SpecialName]
        internal override int Ev()
        {
            return this.byv.Y() * 28 + this.byw.Y() * 12 + this.k.Y() * 20;
        }

        /// <summary>
        /// Raises each list's r to at least the given minimum without ever lowering it, then calls
        /// b() on all three lists. kn, by contrast, sets the edge limit r unconditionally.
        /// </summary>
        internal override void E(int edgesMin, int propsMin, int objRefsMin)
        {
            if (((Rx<jB>)this.byv).r < edgesMin)
            {
                ((Rx<jB>)this.byv).r = edgesMin;
            }
            if (((Rx<wT>)this.byw).r < propsMin)
            {
                ((Rx<wT>)this.byw).r = propsMin;
            }
            if (((Rx<ww>)this.k).r < objRefsMin)
            {
                ((Rx<ww>)this.k).r = objRefsMin;
            }

            this.byv.b();
            this.byw.b();
            this.k.b();
        }
        
        public jU O
        {
            get
            {
                return this.byv;
            }
        }

        public wj H
        {
            get
            {
                return this.byw;
            }
        }

        public wx B
        {
            get
            {
                return this.k;
            }
        }

        public bool Flag
        {
            get
            {
                return this.byu;
            }
        }

        /// <summary>
        /// Runs only while byw is empty (b == 0) and F is false. It sizes byw to the capacity minus
        /// one and appends the leading (0, 0) entry, so later calls leave byw alone.
        /// </summary>
        internal void g(int new_per_property_value_capacity)
        {
            if (this.byw.b == 0 && !this.byw.F)
            {
                ((Rx<wT>)this.byw).Q(new_per_property_value_capacity - 1);
                this.byw.K(0, 0);
            }
        }

        /// <summary>
        /// Same as g but for k: applies only while k is empty and F is false, and appends a leading
        /// (0, 0L, 0) entry.
        /// </summary>
        internal void K(int new_per_field_value_capacity)
        {
            if (this.k.b == 0 && !this.k.F)
            {
                ((Rx<ww>)this.k).Q(new_per_field_value_capacity - 1);
                this.k.q(0, 0L, 0);
            }
        }

        internal void T(ref jH jH, int new_per_property_value_capacity)
        {
            this.g(new_per_property_value_capacity);
            this.byw.K(this.c, this.byt);
        }

        internal void b(ref jH jH, int new_per_field_value_capacity)
        {
            this.K(new_per_field_value_capacity);
            this.k.q(jH.e(), jH.S(), jH.P());
        }

        internal override bool kR(int new_per_field_value_capacity)
        {
            this.K(new_per_field_value_capacity);
            return this.k.q(0, 0L, 0);
        }

        internal override bool ka(int new_per_property_value_capacity)
        {
            this.g(new_per_property_value_capacity);
            return this.byw.K(this.c, this.byt);
        }

        /// <summary>
        /// c and byt are running totals over all edges passed to Q so far. ka and T append their
        /// current values to byw.
        /// </summary>
        internal void Q<s>(ref s nextEdges) where s: wE
        {
            this.c += nextEdges.nn();
            this.byt += nextEdges.nR();
            int num = nextEdges.nC();
            long num2 = nextEdges.nI();
            this.byv.c(nextEdges.nk(), nextEdges.nE(), num, num2);
        }

        /// <summary>
        /// Appends a new entry that repeats the Y and l of the current entry c, with the last two
        /// values set to zero.
        /// </summary>
        internal override void El()
        {
            jB q = ((Rx<jB>)this.byv).c;
            this.byv.c(q.Y, q.l, 0, 0L);
        }

        internal override void kn(int limit)
        {
            ((Rx<jB>)this.byv).r = limit;
        }

        internal override void EG()
        {
            this.byv.b();
            this.byw.b();
        }
    }
}

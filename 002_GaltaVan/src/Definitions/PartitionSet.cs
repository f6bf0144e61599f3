/*
 * Groups a Dj's instances into DifferenceSet components held in bfu, and answers the generic
 * partitioning code's questions about them. It finds which component owns an instance, tests
 * membership, and clears pending exclusions. PickBestCandidate chooses a merge partner in one of
 * two ways. For sources flagged d, it compares kinds and distance. For other sources, it compares
 * the ManagedType binding keys returned by GetBindings. CountDifference scores a pair by the same
 * binding keys. BeginScope and EndScope pass through to the context bfs. MethodsMatch and
 * ComponentKey support matching by method and by named, indexed key.
 */
using System;
using System.Collections.Generic;

namespace Definitions {
    /// <summary>
    /// 	Represents a disjoint subset within a <see cref="Dj"/>.
    /// </summary>
    public sealed partial class PartitionSet : rz<uu> {
        /// <summary>
        /// Components with Size 0, where every instance is excluded, are skipped. Count below still
        /// counts them.
        /// </summary>
        public override IEnumerable<kc<uu>> Components {
            get {
                foreach (DifferenceSet comp in bfu) {
                    if (comp.Size != 0) yield return comp;
                }
            }
        }

        public override int Count {
            get { return bfu.Length; }
        }

        public Dj Context {
            get { return bfs; }
        }

        /// <summary>
        /// p() runs before links and element are stored.
        /// </summary>
        public void Initialize(ICollection<MemberLink> links, Yg element) {
            p();

            l = links;
            bft = element;
        }

        internal static rA ResolveKind(bz node) {
            mu type = node.n;
            switch (type) {
                case mu.s:
                case mu.n:
                case mu.u:
                    return rA.Q;

                case mu.i:
                    return rA.h;

                case mu.K: {
                        // The flags are tested in a fixed order. Example: a K node carrying both q
                        // and e maps to rA.Y, because q is tested first.
                        if ((node.r & mz.q) != 0)
                            return rA.Y;
                        if ((node.r & mz.e) != 0)
                            return rA.E;
                        if ((node.r & mz.a) != 0)
                            return rA.j;
                        return rA.m;
                    }

                case mu.x:
                    return rA.X;

                case mu.p:
                    return rA.G;

                default:
                    return rA.A;
            }
        }

        internal override rx<uu> CreateReader(kY key) {
            return new kP(key, this);
        }

        internal override vh<uu> CreateView(kY key) {
            return new vh<uu>(key, this);
        }

        /// <summary>
        /// Puts back every instance each component had excluded. It does nothing when bfu has not
        /// been set.
        /// </summary>
        internal override void ResetGroups() {
            if (bfu != null) {
                foreach (DifferenceSet com in bfu) {
                    com.ClearPending();
                }
            }
        }

        internal override rg<uu> PickBestCandidate(rg<uu> source, ICollection<rg<uu>> candidates) {
            rg<uu> result = null;

            int bestLostSourceRedirectedTargets = 0;
            int bestLostTargetRedirectedTargets = 0;
            int bestDistance = 0;

            // If the source is flagged d, only candidates of the same kind count, and the one with
            // the smallest j wins. A strict < keeps the earliest candidate on a tie.
            if (source.d) {
                rA kind = GetKind(source);
                foreach (rg<uu> r2 in candidates) {
                    if (r2 != source) {
                        rA kind2 = GetKind(r2);
                        if (kind2 == kind) {
                            rx<uu> rxr2 = r2 as rx<uu>;
                            int curDistance = (rxr2 != null ? rxr2.j : 1);		// empty components go last
                            if (result != null) {
                                if (curDistance < bestDistance) {
                                    result = r2;
                                    bestDistance = curDistance;
                                }
                            } else {
                                result = r2;
                                bestDistance = curDistance;
                            }
                        }
                    }
                }
                return result;
            } else {
                // Otherwise the candidates are ranked by three tests in turn. The first is how
                // many of the source's binding keys the candidate lacks. The second is the
                // candidate's own binding count, and the third is its Size. Example: for source
                // keys {A, B}, a candidate {A} has count 1, while a candidate {A, B, C} has count
                // 0 and wins despite having more bindings.
                kg r1 = source as kg;
                if (r1 != null) {
                    IDictionary<ManagedType, SL> sourceTargets = r1.GetBindings(bfs);
                    foreach (rg<uu> r2 in candidates) {
                        if (r2 != source) {
                            kg r2i = r2 as kg;
                            if (r2i != null) {
                                int count = 0;
                                IDictionary<ManagedType, SL> targets = r2i.GetBindings(bfs);
                                foreach (ManagedType tg in sourceTargets.Keys) {
                                    if (!targets.ContainsKey(tg))
                                        count++;
                                }
                                bool update = false;
                                if (result != null) {
                                    if (count < bestLostSourceRedirectedTargets) {
                                        update = true;
                                    } else if (count == bestLostSourceRedirectedTargets) {
                                        int tgCount = targets.Count;
                                        if (tgCount < bestLostTargetRedirectedTargets) {
                                            update = true;
                                        } else if (tgCount == bestLostTargetRedirectedTargets) {
                                            // bestDistance holds the Size of the best candidate in
                                            // this mode, not a distance.
                                            update = (r2i.Size < bestDistance);
                                        }
                                    }
                                } else {
                                    // The first kg candidate is always taken, so that it sets the
                                    // baseline.
                                    update = true;
                                }
                                if (update) {
                                    result = r2;
                                    bestLostSourceRedirectedTargets = count;
                                    bestLostTargetRedirectedTargets = targets.Count;
                                    bestDistance = r2i.Size;
                                }
                            }
                        }
                    }
                    return result;
                } else {
                    // A source that is not kg gets no candidate.
                    return null;
                }
            }
        }

        /// <summary>
        /// Counts the size of the symmetric difference of the two binding key sets. Example: {A, B}
        /// against {B, C} gives 2. It returns 0 when either side is not kg.
        /// </summary>
        internal override int CountDifference(rg<uu> first, rg<uu> second) {
            kg r1 = first as kg;
            kg r2 = second as kg;
            if (r1 != null && r2 != null) {
                IDictionary<ManagedType, SL> st1 = r1.GetBindings(bfs);
                int count = 0;
                IDictionary<ManagedType, SL> st2 = r2.GetBindings(bfs);
                foreach (ManagedType tg in st1.Keys) {
                    if (!st2.ContainsKey(tg)) {
                        count++;
                    }
                }
                foreach (ManagedType tg in st2.Keys) {
                    if (!st1.ContainsKey(tg)) {
                        count++;
                    }
                }
                return count;
            }
            return 0;
        }

        /// <summary>
        /// vQ items take their kind from node Y through ResolveKind, and vh items take it from O().
        /// Everything else stays rA.A.
        /// </summary>
        static rA GetKind(rg<uu> item) {
            rA kind = rA.A;
            vQ<uu> r2 = item as vQ<uu>;
            if (r2 != null) {
                kind = ResolveKind(r2.Y);
            } else {
                vh<uu> par = item as vh<uu>;
                if (par != null) {
                    kind = par.O();
                }
            }
            return kind;
        }

        /// <summary>
        /// GetSet is tested rather than Includes, so the owner is found even when the instance is
        /// excluded through G. Only the first match is returned, and null is returned when no
        /// component holds it.
        /// </summary>
        internal override kc<uu> FindOwner(uu instance) {
            //We assume the element is only in 1 component (maximal weakly connected subgraph).
            foreach (DifferenceSet com in bfu) {
                if (com.GetSet().Contains(instance))
                    return com;
            }
            return null;
        }

        protected override void BeginScope() {
            bfs.h();
        }

        public override rz<uu> CreateChild(vS<uu> source) {
            return new PartitionSet(this, source);
        }

        protected override void EndScope() {
            bfs.O();
        }

        /// <summary>
        /// A null argument matches only another null. Once relaxed is true, exact Equals is skipped
        /// and only first.v(second) decides. A match through v sets relaxed for later calls that
        /// share the flag.
        /// </summary>
        static bool MethodsMatch(ManagedMethod first, ManagedMethod second, ref bool relaxed) {
            if (first == null || second == null)
                return ReferenceEquals(first, second);

            if (!relaxed && first.Equals(second))
                return true;

            if (first.v(second)) {
                relaxed = true;
                return true;
            }
            return false;
        }

        sealed partial class ComponentKey {
            internal ComponentKey(object owner, string name, rA kind, int index) {
                w = owner;
                j = name;
                n = index;
                H = kind;
            }

            public override bool Equals(object other) {
                return Equals(other as ComponentKey);
            }

            /// <summary>
            /// All four fields take part in both Equals and GetHashCode, so equal keys always hash
            /// alike.
            /// </summary>
            public bool Equals(ComponentKey other) {
                return other != null && Equals(w, other.w) && Equals(j, other.j) && n == other.n && H == other.H;
            }

            public override int GetHashCode() {
                // The parts are added, with kind shifted 8 bits and index shifted 16. Example: a
                // null owner and name, a kind value of 2 and an index of 1 give 512 + 65536 =
                // 66048. A large index wraps in unchecked arithmetic.
                return (w != null ? w.GetHashCode() : 0) + (j != null ? j.GetHashCode() : 0) + (((byte)H) << 8) + (n << 16);
            }
        }

        /// <summary>
        /// km entries are tested first, so a SingleEntry matches only its own instance. rx items
        /// need the instance's node Q to be in their Q set. DifferenceSet uses Includes, which
        /// honours G.
        /// </summary>
        bool IsMember(rg<uu> item, uu instance) {
            km<uu> r1 = item as km<uu>;
            if (r1 != null)
                return r1.t == instance;

            rx<uu> r2 = item as rx<uu>;
            if (r2 != null) {
                kF<uu> n = this.n[instance];
                return n != null && r2.Q.Contains(n.Q);
            }

            DifferenceSet comp = item as DifferenceSet;
            if (comp != null)
                return comp.Includes(instance);

            return false;
        }
    }
}

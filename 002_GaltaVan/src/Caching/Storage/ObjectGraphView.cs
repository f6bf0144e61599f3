using System;
using System.Collections;
using System.Collections.Generic;

namespace Caching.Storage
{
    /// <summary>
    /// Represents a graph view that holds a collection of <see cref="NodeSubset"/> instances as child items.
    /// </summary>
    public partial class ObjectGraphView : GraphBase2<GraphNode2>
    {
        public ObjectGraphView(Wi owner, ConcreteGraph graph, PP settings)
            : base(graph, settings)
        {
            subsets = new NodeSubset[0];
            this.owner = owner;
        }

        private ObjectGraphView(ObjectGraphView source, bool deep)
            : base(source, deep)
        {
            owner = source.owner;
            // Each subset is rebuilt for the new view, and J links the copy to its source.
            subsets = new NodeSubset[source.subsets.Length];
            for (int i = 0; i < subsets.Length; i++)
            {
                subsets[i] = new NodeSubset(this, source.subsets[i]);
                J(subsets[i], source.subsets[i]);
            }
        }

        internal Wi Owner
        {
            get { return owner; }
        }

        protected override GraphBase2<GraphNode2> CloneView(bool deep)
        {
            return new ObjectGraphView(this, deep);
        }

        /// <summary>
        /// Sets the member subsets with regard to the ones of the other view.
        /// </summary>
        /// <remarks>
        /// This selects the matching instance from the current view and uses it as the member subset,
        /// if it already exists, and otherwise creates a new instance based on the one
        /// specified in the other view.
        /// </remarks>
        /// <param name="source"></param>
        /// <param name="result"></param>
        public override Pf<GraphNode2> MergeFrom(GraphBase2<GraphNode2> source, Pf<GraphNode2> result)
        {
            ObjectGraphView other = (ObjectGraphView)source;
            NodeSubset[] Groups = new NodeSubset[other.subsets.Length];
            for (int i = 0; i < Groups.Length; ++i)
            {
                // Subsets match by their p value; an existing match is updated in place so
                // references to it stay valid.
                NodeSubset mtg = Array.Find(this.subsets, delegate(NodeSubset target) { return ((GraphItem<GraphNode2>)target).p == ((GraphItem<GraphNode2>)other.subsets[i]).p; });
                if (mtg != null)
                {
                    mtg.CopyFrom(other.subsets[i]);
                    Groups[i] = mtg;
                }
                else
                {
                    NodeSubset group = new NodeSubset(this, other.subsets[i]);
                    Groups[i] = group;
                    ((ObjectGraphView)source).J(other.subsets[i], group);
                }
            }
            this.subsets = Groups;
            return base.MergeFrom(source, result);
        }

        protected override void PrepareUpdate()
        {
            this.owner.i();
        }

        /// <summary>
        /// Applies the child subsets before the base view is processed.
        /// </summary>
        internal override void ApplyChildren()
        {
            foreach (NodeSubset subset in this.subsets)
            {
                this.e(((GraphItem<GraphNode2>)subset).p, subset.GetNodeSet());
            }
            base.ApplyChildren();
        }

        protected override void FinishUpdate()
        {
            this.owner.F();
        }

        internal override Pv<GraphNode2> CreateCursor()
        {
            return new Pn(this.owner);
        }

        internal override PU<GraphNode2> CreateBuffer()
        {
            return new PU<GraphNode2>();
        }

        /// <summary>
        /// Adds member subsets.
        /// </summary>
        /// <param name="group"></param>
        public void AddNodes(ICollection<NodeSubset> group)
        {
            List<NodeSubset> newGroups = new List<NodeSubset>(this.subsets);
            foreach (NodeSubset subset in group)
            {
                // Two subsets with the same p would make the matching in MergeFrom ambiguous.
                if (newGroups.Find(delegate(NodeSubset t) { return ((GraphItem<GraphNode2>)t).p == ((GraphItem<GraphNode2>)subset).p; }) != null)
                    throw new InvalidOperationException("Cannot have two related instances nodes of the same type");
                newGroups.Add(subset);
                // Rebind runs for subsets added before a later duplicate throws, while the array
                // is left unchanged.
                subset.Rebind(this);
            }
            this.subsets = newGroups.ToArray();
        }

        /// <summary>
        /// Builds the edge state for the provided node pair.
        /// </summary>
        /// <param name="cr"></param>
        /// <returns></returns>
        internal override EdgeState<GraphNode2> BuildResult(NodePair<GraphNode2> cr)
        {
            // The edge flags collect the p values of whichever endpoints are subsets.
            EdgeFlags lx = EdgeFlags.U;

            IGraphSet referringSet = cr.p as IGraphSet;
            IEnumerable<GraphNode2> refSet = null;
            if (referringSet != null)
                refSet = referringSet.K;

            NodeSubset mg = cr.p as NodeSubset;
            if (mg != null)
                lx |= ((GraphItem<GraphNode2>)mg).p;

            NodeSubset tmg = cr.B as NodeSubset;
            if (tmg != null)
                lx |= ((GraphItem<GraphNode2>)tmg).p;

            // The cast expects CreateDefaultEdgeState to return an ObservedEdgeState.
            ObservedEdgeState rel = (ObservedEdgeState)base.p.CreateDefaultEdgeState(lx);
            if (refSet != null)
            {
                int? refNumFiltered;
                SearchFilter em = this.j(refSet, cr.B, false, out refNumFiltered);
                rel.S(em, refNumFiltered);
            }
            return rel;
        }

        /// <summary>
        /// Retrieves the <see cref="NodeSubset"/> instance containing the provided element.
        /// </summary>
        /// <remarks>
        /// This checks all <see cref="NodeSubset"/> instances of this view and the first that has the
        /// requested element will be returned.
        /// </remarks>
        /// <param name="element"></param>
        internal override NodeSetBase<GraphNode2> FindNodeFor(GraphNode2 element)
        {
            // Subsets are checked in array order, so when subsets overlap the earliest one wins.
            foreach (NodeSubset subset in this.subsets)
            {
                if (subset.GetNodeSet().Contains(element))
                {
                    return subset;
                }
            }
            return null;
        }

        public override IEnumerable<NodeSetBase<GraphNode2>> Children
        {
            get
            {
                foreach (NodeSubset Group in subsets)
                {
                    // Don't return empty subsets
                    if (Group.Count != 0)
                        yield return Group;
                }
            }
        }

        public override int NodeCount
        {
            get { return subsets.Length; }
        }

        bool ContainsNode(GraphItem<GraphNode2> item, GraphNode2 node)
        {
            GraphNode<GraphNode2> graph = item as GraphNode<GraphNode2>;
            if (graph != null)
            {
                return (graph.al_ == node);
            }

            Pv<GraphNode2> groups = item as Pv<GraphNode2>;
            if (groups != null)
            {
                GraphEntity<GraphNode2> group = base.p[node];
                return (group != null && groups.A.Contains(group));
            }

            NodeSubset mt = item as NodeSubset;

            return mt != null && mt.IsOwnedHere(node);
        }

        /// <summary>
        /// Two nulls match, one null does not; once subsumption has been seen, plain equality is no
        /// longer accepted and only l() can match.
        /// </summary>
        static bool FiltersMatch(SearchFilter first, SearchFilter second, ref Boolean subsumed)
        {
            if (first == null || second == null)
            {
                return (object)first == (object)second;
            }

            if (!subsumed && first.Equals(second))
            {
                return true;
            }

            if (first.l(second))
            {
                subsumed = true;
                return true;
            }


            return false;
        }
    }
}

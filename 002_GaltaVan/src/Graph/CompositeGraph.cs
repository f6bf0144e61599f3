/*
 * Represents a graph node made of child entries, each told apart by its Flags value, built on the
 * keyed graph support in GraphNodeBase. The public constructor starts with no children,
 * AddChildren appends them and rejects a repeated Flags, and Merge rebuilds the child array to
 * match another composite's children, reusing entries whose Flags match. The private copy
 * constructor behind Clone copies each child and records old-to-new pairs with MapItem. Commit,
 * Reset and CreateTraverser hand off to the owner given at construction, and RebuildLinks
 * registers every child's keys before the base class rebuilds its links.
 */
using System;
using System.Collections.Generic;

namespace Graph
{
    public partial class CompositeGraph : GraphNodeBase<NodeKeyType>
    {
        public CompositeGraph(IGraphOwner u, ConcreteGraph w, GraphContext bj) : 
                base(((GraphBase<NodeKeyType>)(w)), bj)
        {
                // Starting with an empty array rather than null lets ChildCount, ChildNodes and
                // the lookups loop without null checks.
                this.children = new ChildNode[0];
                this.owner = u;
        }
        private CompositeGraph(CompositeGraph u, bool w): 
                base(((GraphNodeBase<NodeKeyType>)(u)), w)
        {
                this.children = new ChildNode[0];
                this.owner = u.owner;
                // Each child is copied as a new ChildNode bound to this clone, and MapItem records
                // the pair of new copy and source child.
                children = new ChildNode[u.children.Length];
                for (int i = 0; i < children.Length; i++)
                {
                        ChildNode newState = new ChildNode(this, u.children[i]);
                        this.children[i] = newState;
                        this.MapItem(newState, u.children[i]);
                }
        }
        [System.Runtime.CompilerServices.SpecialName()]
        internal IGraphOwner GetOwner()
        {
            return this.owner;
        }
        protected override GraphNodeBase<NodeKeyType> Clone(bool u)
        {
            return new CompositeGraph(this, u);
        }
        public override MergeResult<NodeKeyType> Merge(GraphNodeBase<NodeKeyType> u, MergeResult<NodeKeyType> w)
        {
            // u must be a CompositeGraph; the cast throws InvalidCastException otherwise.
            CompositeGraph other = ((CompositeGraph)(u));
            ChildNode[] newStateInfos = new ChildNode[other.children.Length];
            // The result follows u's children in order. A child of this with the same Flags
            // absorbs u's child through MergeFrom and is reused; otherwise a new ChildNode bound
            // to this is built and the pair is recorded on u. Children of this with no match in u
            // are not carried over. Example: this holds flags A and B and u holds B and C, so
            // children becomes [this B merged with u's B, new C] and A is gone.
            for (int i = 0; i < newStateInfos.Length; i++)
            {
                ChildNode origState = other.children[i];
                ChildNode newState = System.Array.Find(children, delegate (ChildNode a)
                {
                    return a.Flags == origState.Flags;
                });
                if ((newState != null))
                {
                    newState.MergeFrom(origState);
                    newStateInfos[i] = newState;
                    continue;
                }
                ChildNode origStateInfo = other.children[i];
                ChildNode state = new ChildNode(this, origStateInfo);
                newStateInfos[i] = state;
                ((CompositeGraph)(u)).MapItem(origStateInfo, state);
            }
            // The new array replaces children before base.Merge runs, and base.Merge's result is
            // returned as is.
            children = newStateInfos;
            MergeResult<NodeKeyType> graphIsChanged = base.Merge(u, w);
            return graphIsChanged;
        }
        protected override void Commit()
        {
            owner.Commit();
        }
        internal override void RebuildLinks()
        {
            foreach (ChildNode stateInfo in children)
            {
                this.RegisterKeys(stateInfo.Flags, stateInfo.GetKeys());
            }
            base.RebuildLinks();
        }
        protected override void Reset()
        {
            owner.Reset();
        }
        internal override NodeTraverser<NodeKeyType> CreateTraverser()
        {
            return new NodeTraverserImpl(owner);
        }
        internal override NodeState<NodeKeyType> CreateState()
        {
            return new NodeState<NodeKeyType>();
        }
        /// <summary>
        /// Each incoming child is checked against the existing children and against those already
        /// accepted from u, so a repeated Flags throws InvalidOperationException. Items accepted
        /// before the throw have already had Attach called, while children keeps its old array
        /// because the assignment comes last.
        /// </summary>
        public void AddChildren(System.Collections.Generic.ICollection<ChildNode> u)
        {
            List<ChildNode> infos = new List<ChildNode>(children);
            foreach (ChildNode info in u)
            {
                if (infos.Find(delegate (ChildNode a)
                {
                    return (a.Flags == info.Flags);
                }) != null)
                {
                    throw (new InvalidOperationException("Cannot have two related instances nodes of the same type"));
                }
                infos.Add(info);
                info.Attach(this);
            }
            children = infos.ToArray();
        }
        internal override GraphEdge<NodeKeyType> CreateNodeInfo(EdgePair<NodeKeyType> u)
        {
            // The edge kind is the OR of the Flags of whichever ends are ChildNode instances; for
            // example, a ChildNode source with flags X and a non-ChildNode target give kind X.
            // When the source is an InstanceGenerator, its Instances are resolved against the
            // target by ResolveLink and stored on the edge as a link with an optional index.
            EdgeFlags kind = EdgeFlags.None;
            InstanceGenerator edgeGen = u.Source as InstanceGenerator;
            IEnumerable<NodeKeyType> genInstSet = null;
            if ((edgeGen != null))
            {
                genInstSet = edgeGen.Instances;
            }
            ChildNode source = u.Source as ChildNode;
            if ((source != null))
            {
                kind = (kind | source.Flags);
            }
            ChildNode target = u.Target as ChildNode;
            if ((target != null))
            {
                kind = (kind | target.Flags);
            }
            EdgeInfo edge = ((EdgeInfo)(Model.CreateEdge(kind)));
            if ((genInstSet != null))
            {
                int? linkIndex;
                EdgeData linkInstSet = ResolveLink(genInstSet, u.Target, false, out linkIndex);
                edge.SetLink(linkInstSet, linkIndex);
            }
            return edge;
        }
        internal override IChildNode<NodeKeyType> FindOwningChild(NodeKeyType u)
        {
            // Returns the first child, in array order, whose keys contain u, or null if none does.
            foreach (ChildNode info in children)
            {
                if (info.GetKeys().Contains(u))
                {
                    return info;
                }
            }
            return null;
        }
        public override IEnumerable<IChildNode<NodeKeyType>> ChildNodes
        {
            get
            {
                foreach (ChildNode info in children)
                {
                    // Children without keys are left out here, though ChildCount still counts
                    // them.
                    if ((info.KeyCount == 0))
                    {
                        continue;
                    }
                    yield return info;
                }
            }
        }
        public override int ChildCount
        {
            get
            {
                int result = children.Length;
                return result;
            }
        }
        private bool NodeHasKey(IGraphNode<NodeKeyType> u, NodeKeyType w)
        {
            SingleNode<NodeKeyType> sgoNode = u as SingleNode<NodeKeyType>;
            if ((sgoNode != null))
            {
                return (sgoNode.Key == w);
            }
            NodeTraverser<NodeKeyType> lgoNode = u as NodeTraverser<NodeKeyType>;
            if ((lgoNode != null))
            {
                GraphNode<NodeKeyType> graphNode = Model[w];
                return ((graphNode != null) && lgoNode.Nodes.Contains(graphNode));
            }
            ChildNode stateInfo = u as ChildNode;
            return ((stateInfo != null) && stateInfo.HasKey(w));
        }
        private static bool AreEquivalent(EdgeData u, EdgeData w, ref bool bj)
        {
            if (((u == null) 
                        || (w == null)))
            {
                return ((object)u == (object)w);
            }
            if ((!(bj) 
                        && u.Equals(w)))
            {
                return true;
            }
            if (u.Covers(w))
            {
                bj = true;
                return true;
            }
            return false;
        }
    }
}

/*
 * Stores a directed graph keyed by TNode: ordinary nodes sit in one dictionary by key, link nodes
 * in a second by NodeKey, and edge annotations in a third keyed by source–target pair, with
 * successor and predecessor lists kept on the nodes themselves. Add methods return an AddResult so
 * callers such as MergeFrom can tell whether anything changed, and they fold node flags and depths
 * into the graph-wide flags and maxDepth. Traversal methods first choose the starting sources and
 * targets, then run WalkDown along Link edges from each source and WalkUp from each target,
 * collecting nodes and edges into a TraversalResult. The node list is cached and rebuilt lazily or
 * after a merge.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Graph
{
    public partial class GraphBase<TNode>: GraphItemBase<TNode>
            where TNode : System.IEquatable<TNode>
    {
        public GraphBase(TNode u)
        {
                this.nodes = new Dictionary<TNode, SingleNode<TNode>>();
                this.singleNodes = new Dictionary<NodeKey, SingleEdgeNode<TNode>>();
                this.edgeData = new Dictionary<EdgePair<TNode>, GraphEdge<TNode>>();
                this.hotEdges = new Dictionary<EdgePair<TNode>, bool>();
                // The root is added only when u differs from default(TNode), with min and max
                // visits 0, and the graph's flags start as Root. With a default u the graph has no
                // root, and RootNode returns null.
                if (!EqualityComparer<TNode>.Default.Equals(u, default(TNode)))
                {
                        this.AddNode(u, EdgeFlags.Root, 0, out root);
                        flags = EdgeFlags.Root;
                }
        }
        public override SingleNode<TNode> RootNode
        {
            get
            {
                return this.root;
            }
        }
        public override int NodeCount
        {
            get
            {
                return this.maxDepth;
            }
        }
        public override ReadOnlyCollection<NodeWrapper<TNode>> NodeList
        {
            get
            {
                // The list is built on first read and cached; among the methods here only
                // MergeFrom rebuilds it afterwards.
                if ((nodeList == null))
                {
                    this.RefreshNodeList();
                }
                // A fresh read-only wrapper per call keeps callers from changing the cached list.
                return new ReadOnlyCollection<NodeWrapper<TNode>>(this.nodeList);
            }
        }
        private void RefreshNodeList()
        {
            this.nodeList = BuildNodeList();
        }
        public EdgeFlags Flags
        {
            get
            {
                EdgeFlags result = flags;
                return result;
            }
        }
        public int MinDepth
        {
            get
            {
                return this.minDepth;
            }
            internal set
            {
                this.minDepth = value;
            }
        }
        public bool IsDirty
        {
            get
            {
                return isDirty;
            }
            internal set
            {
                this.isDirty = value;
            }
        }
        internal void AddFlags(EdgeFlags u)
        {
                flags = (flags | u);
        }
        [System.Runtime.CompilerServices.IndexerName("Node")]
        public SingleNode<TNode> this[TNode u]
        {
            get
            {
                SingleNode<TNode> result;
                // A missing key gives null rather than a KeyNotFoundException.
                if (this.nodes.TryGetValue(u, out result))
                {
                    return result;
                }
                return null;
            }
        }
        public bool ContainsNode(TNode u)
        {
            return this.nodes.ContainsKey(u);
        }
        public bool ContainsItem(IGraphNode<TNode> u)
        {
            // Dispatches on runtime type: ordinary nodes are looked up by key in nodes, link nodes
            // in singleNodes, and any other IGraphNode gives false.
            SingleNode<TNode> sgoNode = u as SingleNode<TNode>;
            if ((sgoNode != null))
            {
                return this.ContainsNode(sgoNode.Key);
            }
            SingleEdgeNode<TNode> lgoNode = u as SingleEdgeNode<TNode>;
            return ((lgoNode != null) 
                        && this.singleNodes.ContainsKey(lgoNode.Key));
        }
        public IGraphNode<TNode> GetItem(IGraphNode<TNode> u)
        {
            // Returns this graph's own object with the same key as u, which may come from another
            // graph, or null when the key is absent or u is neither kind of node.
            SingleNode<TNode> sgoNode = u as SingleNode<TNode>;
            if ((sgoNode != null))
            {
                SingleNode<TNode> result;
                nodes.TryGetValue(sgoNode.Key, out result);
                return result;
            }
            SingleEdgeNode<TNode> lgoNode = u as SingleEdgeNode<TNode>;
            if ((lgoNode != null))
            {
                SingleEdgeNode<TNode> result;
                singleNodes.TryGetValue(lgoNode.Key, out result);
                return result;
            }
            return null;
        }
        /// <summary>
        /// Factory hook overridden by ConcreteGraph; AddOrUpdateNode calls it only when the key is
        /// new.
        /// </summary>
        protected virtual SingleNode<TNode> CreateNode(EdgeFlags u, TNode w, int y, int ab, int ac)
        {
            return new SingleNode<TNode>(u, w, y, ab, ac);
        }
        internal virtual GraphEdge<TNode> CreateEdge(EdgeFlags u, int w)
        {
            return new GraphEdge<TNode>(u, w);
        }
        internal GraphEdge<TNode> CreateEdge(EdgeFlags u)
        {
            // int.MaxValue is passed as the second argument when none is given.
            return this.CreateEdge(u, int.MaxValue);
        }
        internal AddResult AddOrUpdateNode(TNode u, EdgeFlags w, int y, int ab, int ac, out SingleNode<TNode> ad)
        {
            // y, ab and ac are min visits, max visits and visit limit, as AddOrUpdateItem passes
            // them. maxDepth grows only for Link-flagged nodes with a finite ab: with maxDepth 2,
            // ab 5 raises it to 5, while ab int.MaxValue leaves it at 2. Flags are OR-ed into the
            // graph even when the node already exists and Update reports no change.
            if (((w & EdgeFlags.Link) 
                        != EdgeFlags.None) 
                        && ab != int.MaxValue)
            {
                maxDepth = Math.Max(ab, maxDepth);
            }
            flags = (flags | w);
            if (this.nodes.TryGetValue(u, out ad))
            {
                // An existing node is never replaced; its own Update decides whether the call
                // counts as Updated or Unchanged.
                if (ad.Update(w, y, ab, ac))
                {
                    return AddResult.Updated;
                }
                return AddResult.Unchanged;
            }
            else
            {
                ad = this.CreateNode(w, u, y, ab, ac);
                nodes.Add(u, ad);
                return AddResult.Added;
            }
        }
        internal AddResult AddNode(TNode u, EdgeFlags w, int y, out SingleNode<TNode> ab)
        {
            // y serves as both min and max visits, and the visit limit is int.MaxValue.
            return this.AddOrUpdateNode(u, w, y, y, int.MaxValue, out ab);
        }
        internal AddResult AddOrUpdateItem(IGraphNode<TNode> u, out GraphNode<TNode> w)
        {
            // Copies the values of a node that may belong to another graph into this one; for link
            // nodes only the key and MinVisits are used. Any other node type leaves w null and
            // reports Unchanged.
            SingleNode<TNode> sgoNode = u as SingleNode<TNode>;
            if ((sgoNode != null))
            {
                SingleNode<TNode> graphNode;
                AddResult status = this.AddOrUpdateNode(sgoNode.Key, u.Flags, u.MinVisits, u.MaxVisits, u.VisitLimit, out graphNode);
                w = graphNode;
                return status;
            }
            SingleEdgeNode<TNode> lgoNode = u as SingleEdgeNode<TNode>;
            if ((lgoNode != null))
            {
                SingleEdgeNode<TNode> graphNode;
                AddResult status = this.AddSingle(lgoNode.Key, u.MinVisits, out graphNode);
                w = graphNode;
                return status;
            }
            w = null;
            return AddResult.Unchanged;
        }
        internal AddResult AddEdge(GraphNode<TNode> u, SingleNode<TNode> w, GraphEdge<TNode> y)
        {
            EdgePair<TNode> edge = new EdgePair<TNode>(((IGraphNode<TNode>)(u)), ((IGraphNode<TNode>)(w)));
            GraphEdge<TNode> prevAnno;
            // A known source–target pair merges y into the stored annotation instead of storing y.
            // The adjacency lists are only touched on first insertion, so repeated adds never
            // duplicate a successor or predecessor.
            if (edgeData.TryGetValue(edge, out prevAnno))
            {
                if (prevAnno.Merge(y))
                {
                    return AddResult.Updated;
                }
                return AddResult.Unchanged;
            }
            else
            {
                edgeData.Add(edge, y);
                u.AddSuccessor(w);
                w.AddPredecessor(u);
                return AddResult.Added;
            }
        }
        internal bool RemoveNode(GraphNode<TNode> u)
        {
            bool result = false;
            SingleNode<TNode> sgoNode = u as SingleNode<TNode>;
            if ((sgoNode != null))
            {
                result = nodes.Remove(sgoNode.Key);
            }
            else
            {
                SingleEdgeNode<TNode> lgoNode = u as SingleEdgeNode<TNode>;
                if ((lgoNode != null))
                {
                    result = singleNodes.Remove(lgoNode.Key);
                }
            }
            // Edges are only cleaned up when the node was actually in a dictionary. They are
            // gathered first and removed afterwards because removing from edgeData while
            // enumerating its Keys throws InvalidOperationException.
            if (result)
            {
                List<EdgePair<TNode>> removeEdges = new List<EdgePair<TNode>>();
                foreach (EdgePair<TNode> edge in edgeData.Keys)
                {
                    bool shouldRemove = false;
                    // A reference comparison decides whether u is the edge's target, source or
                    // both; the opposite end's successor or predecessor list is updated, and the
                    // pair is queued for removal.
                    if ((((object)(edge.Target)) == ((object)(u))))
                    {
                        shouldRemove = true;
                        ((GraphNode<TNode>)(edge.Source)).RemoveSuccessor(sgoNode);
                    }
                    if ((((object)(edge.Source)) == ((object)(u))))
                    {
                        shouldRemove = true;
                        ((SingleNode<TNode>)(edge.Target)).RemovePredecessor(u);
                    }
                    if (shouldRemove)
                    {
                        removeEdges.Add(edge);
                    }
                }
                foreach (EdgePair<TNode> edge in removeEdges)
                {
                    edgeData.Remove(edge);
                }
            }
            return result;
        }
        [System.Runtime.CompilerServices.SpecialName()]
        public SingleEdgeNode<TNode> GetSingle(NodeKey u)
        {
            SingleEdgeNode<TNode> lgoNode;
            // Returns null when no link node has that key.
            if (singleNodes.TryGetValue(u, out lgoNode))
            {
                return lgoNode;
            }
            return null;
        }
        public override ICollection<IGraphNode<TNode>> GetChildNodes(IGraphNode<TNode> u)
        {
            // Casts to GraphNode and returns its Predecessors collection.
            GraphNode<TNode> graphNode = ((GraphNode<TNode>)(u));
            return graphNode.Predecessors;
        }
        internal override ICollection<IGraphNode<TNode>> GetSuccessors(IGraphNode<TNode> u, TraversalDirection w)
        {
            // Returns Successors for either value of w.
            GraphNode<TNode> graphNode = ((GraphNode<TNode>)(u));
            return graphNode.Successors;
        }
        internal AddResult AddSingle(NodeKey u, int w, out SingleEdgeNode<TNode> y)
        {
            // maxDepth is raised by any finite w even when the key already exists; an existing
            // link node is returned as Unchanged without updating its MinVisits.
            if ((w != int.MaxValue))
            {
                maxDepth = Math.Max(w, maxDepth);
            }
            if (singleNodes.TryGetValue(u, out y))
            {
                return AddResult.Unchanged;
            }
            y = new SingleEdgeNode<TNode>(u, w);
            // The new node's flags are folded into the graph's flags.
            flags = (flags | ((IGraphNode<TNode>)(y)).Flags);
            singleNodes.Add(u, y);
            return AddResult.Added;
        }
        public ICollection<SingleNode<TNode>> Nodes
        {
            get
            {
                return this.nodes.Values;
            }
        }
        public ICollection<SingleEdgeNode<TNode>> SingleNodes
        {
            get
            {
                return singleNodes.Values;
            }
        }
        public IEnumerable<IGraphNode<TNode>> Items
        {
            get
            {
                // Ordinary nodes come first, then link nodes; both dictionaries are read lazily as
                // the caller enumerates.
                foreach (SingleNode<TNode> info in nodes.Values)
                {
                    yield return info;
                }
                foreach (SingleEdgeNode<TNode> info in singleNodes.Values)
                {
                    yield return info;
                }
            }
        }
        public IEnumerable<EdgeEntry<TNode>> Edges
        {
            get
            {
                // Each entry is built on demand from the key pair and its annotation.
                foreach (KeyValuePair<EdgePair<TNode>, GraphEdge<TNode>> kvp in edgeData)
                {
                    yield return new EdgeEntry<TNode>(kvp.Key, kvp.Value);
                }
            }
        }
        public override GraphEdge<TNode> FindEdge(EdgePair<TNode> u)
        {
            GraphEdge<TNode> gp;
            // Returns null when the pair has no edge.
            edgeData.TryGetValue(u, out gp);
            return gp;
        }
        public bool TryGetEdge(EdgePair<TNode> u, out EdgeEntry<TNode> w)
        {
            GraphEdge<TNode> ap;
            if (edgeData.TryGetValue(u, out ap))
            {
                w = new EdgeEntry<TNode>(u, ap);
                return true;
            }
            // On a miss, w is a default EdgeEntry.
            w = new EdgeEntry<TNode>();
            return false;
        }
        public bool TryGetEdgeBetween(IGraphNode<TNode> u, IGraphNode<TNode> w, out EdgeEntry<TNode> y)
        {
            EdgePair<TNode> sge = new EdgePair<TNode>(u, w);
            return this.TryGetEdge(sge, out y);
        }
        /// <summary>
        /// Nodes and link nodes are added first so that MergeEdges can index both ends without
        /// missing keys. maxDepth and flags are then combined with u's; minDepth and dirty state
        /// are copied from u.
        /// </summary>
        public bool MergeFrom(GraphBase<TNode> u)
        {
            bool changed = false;
            foreach (SingleNode<TNode> nodeState in u.nodes.Values)
            {
                GraphNode<TNode> node;
                if ((AddResult.Unchanged != this.AddOrUpdateItem(nodeState, out node)))
                {
                    changed = true;
                }
            }
            foreach (SingleEdgeNode<TNode> nodeState in u.singleNodes.Values)
            {
                SingleEdgeNode<TNode> node;
                if ((AddResult.Unchanged != this.AddSingle(nodeState.Key, nodeState.MinVisits, out node)))
                {
                    changed = true;
                }
            }
            foreach (SingleNode<TNode> nodeState in u.nodes.Values)
            {
                // Indexing cannot miss here, because the first two loops added every key of u to
                // this graph before edges are merged.
                SingleNode<TNode> node = this.nodes[nodeState.Key];
                if (this.MergeEdges(node, nodeState, u))
                {
                    changed = true;
                }
            }
            foreach (SingleEdgeNode<TNode> nodeState in u.singleNodes.Values)
            {
                SingleEdgeNode<TNode> node = singleNodes[nodeState.Key];
                if (this.MergeEdges(node, nodeState, u))
                {
                    changed = true;
                }
            }
            maxDepth = Math.Max(maxDepth, u.maxDepth);
            flags = (flags | u.flags);
            minDepth = u.minDepth;
            isDirty = u.isDirty;
            // The cached node list is rebuilt so it includes the merged nodes.
            this.RefreshNodeList();
            return changed;
        }
        private bool MergeEdges(GraphNode<TNode> u, GraphNode<TNode> w, GraphBase<TNode> y)
        {
            bool changed = false;
            // For each successor of w in y, the edge from w to that successor is looked up in y,
            // and a Copy() of its annotation is added from u to this graph's node with the same
            // key. AddEdge is used so existing edges are merged rather than duplicated. The
            // foreach casts every successor to SingleNode.
            ICollection<IGraphNode<TNode>> successors = w.Successors;
            foreach (SingleNode<TNode> pred in successors)
            {
                SingleNode<TNode> nodeInfoDest = this.nodes[pred.Key];
                EdgePair<TNode> edge = new EdgePair<TNode>(((IGraphNode<TNode>)(w)), ((IGraphNode<TNode>)(pred)));
                if ((AddResult.Unchanged != this.AddEdge(u, nodeInfoDest, y.FindEdge(edge).Copy())))
                {
                    changed = true;
                }
            }
            return changed;
        }
        internal void MarkHot(EdgePair<TNode> u, int w)
        {
            // The edge must already exist, or ArgumentException is thrown. Only the first marking
            // sets the Hot flag, enters the pair in hotEdges and stores w as HotIndex. A second
            // call for the same edge, even with another index, changes nothing, which also keeps
            // hotEdges.Add from throwing on a duplicate key.
            GraphEdge<TNode> gp = this.FindEdge(u);
            if ((gp == null))
            {
                throw (new ArgumentException("A hot reference edge must already by added to the graph"));
            }
            if (((gp.Flags & EdgeFlags.Hot)
                        == EdgeFlags.None))
            {
                gp.AddFlags(EdgeFlags.Hot);
                hotEdges.Add(u, true);
                gp.HotIndex = w;
            }
        }
        private void UpdateDepths(SingleNode<TNode> u)
        {
            // Walks down the Depth edges, lowering each mutable node's MinVisits to at most u's
            // MinVisits, then walks up, raising each mutable node's MaxVisits to at least that
            // same value. Immutable nodes return Skip in both walks. Example: with u.MinVisits 2,
            // a node below with MinVisits 4 becomes 2, and a node above with MaxVisits 1 becomes
            // 2.
            int minLinkVisits = u.MinVisits;
            this.WalkDown(u, false, EdgeFlags.Depth, delegate(IGraphNode<TNode> a, IGraphNode<TNode> b, IDictionary<IGraphNode<TNode>, int> x)
            {
                if (a.IsMutable)
                {
                    ((SingleNode<TNode>)(a)).SetMinVisits(Math.Min(minLinkVisits, a.MinVisits));
                    return VisitResult.Continue;
                }
                return VisitResult.Skip;
            });
            this.WalkUp(u, false, EdgeFlags.Depth, delegate(IGraphNode<TNode> a, IGraphNode<TNode> b, IDictionary<IGraphNode<TNode>, int> x)
            {
                if (a.IsMutable)
                {
                    ((SingleNode<TNode>)(a)).SetMaxVisits(Math.Max(minLinkVisits, a.MaxVisits));
                    return VisitResult.Continue;
                }
                return VisitResult.Skip;
            });
        }
        public TraversalResult<TNode> Traverse(GraphNode<TNode> u, Predicate<IGraphNode<TNode>> w, bool y, IVisitCallback ab)
        {
            TraversalResult<TNode> status = new TraversalResult<TNode>();
            IList<GraphNode<TNode>> sourcesToTargets;
            IList<GraphNode<TNode>> targetsToSources;
            ICollection<SingleEdgeNode<TNode>> linkInfos = null;
            // There are three ways to pick the starting sets. A link node starts from the targets
            // of its outgoing Link-flagged edges, used as both source and target list. A terminal
            // node is its own single source and target. Otherwise, reachable terminals and
            // descendants are collected with w as the filter, and a null w accepts every node.
            SingleEdgeNode<TNode> linkInfo = u as SingleEdgeNode<TNode>;
            if ((linkInfo != null))
            {
                linkInfos = new SingleEdgeNode<TNode>[] {
                        linkInfo};
                // Both lists refer to the same object, so the link targets feed both the downward
                // and the upward phase.
                List<GraphNode<TNode>> forwardSets = new List<GraphNode<TNode>>();
                sourcesToTargets = forwardSets;
                targetsToSources = forwardSets;
                IEnumerable<EdgeEntry<TNode>> edges = GetOutEdges(linkInfo);
                foreach (EdgeEntry<TNode> edge in edges)
                {
                    if (((edge.Flags & EdgeFlags.Link) != EdgeFlags.None))
                    {
                        sourcesToTargets.Add(((GraphNode<TNode>)(edge.Target)));
                    }
                }
            }
            else
            {
                if ((u.IsTerminal == true))
                {
                    GraphNode<TNode>[] single = new GraphNode<TNode>[] {
                            u};
                    targetsToSources = single;
                    sourcesToTargets = single;
                }
                else
                {
                    sourcesToTargets = this.CollectReachable(u, w, status);
                    targetsToSources = this.CollectDescendants(u, w, status);
                }
            }
            // When ab is given, it gets one OnVisit call per starting node in each phase, so its
            // total is the source count plus the target count.
            foreach (GraphNode<TNode> source in sourcesToTargets)
            {
                if ((ab != null))
                {
                    ab.OnVisit();
                }
                this.VisitEdges(source, linkInfos, y, w, status);
            }
            foreach (GraphNode<TNode> target in targetsToSources)
            {
                if ((ab != null))
                {
                    ab.OnVisit();
                }
                this.VisitUpward(target, w, status);
            }
            return status;
        }
        public TraversalResult<TNode> TraverseFrom(GraphNode<TNode> u, bool w, IVisitCallback y)
        {
            return Traverse(u, ((Predicate<IGraphNode<TNode>>)(null)), w, y);
        }
        /// <summary>
        /// Behaves as TraverseFrom with no callback; both phases still run from u.
        /// </summary>
        public TraversalResult<TNode> TraverseUp(GraphNode<TNode> u, bool w)
        {
            return Traverse(u, ((Predicate<IGraphNode<TNode>>)(null)), w, ((IVisitCallback)(null)));
        }
        public TraversalResult<TNode> TraverseWith(GraphNode<TNode> u, Predicate<IGraphNode<TNode>> w, bool y)
        {
            return Traverse(u, w, y, ((IVisitCallback)(null)));
        }
        public TraversalResult<TNode> TraverseEdge(EdgePair<TNode> u, bool w)
        {
            TraversalResult<TNode> status = new TraversalResult<TNode>();
            IList<GraphNode<TNode>> sourcesToTargets;
            IList<GraphNode<TNode>> targetsToSources;
            ICollection<SingleEdgeNode<TNode>> linkInfos = null;
            GraphNode<TNode> source = u.Source as GraphNode<TNode>;
            GraphNode<TNode> target = u.Target as GraphNode<TNode>;
            // Both ends must be GraphNode objects and the edge must already be stored; either
            // failure throws ArgumentException.
            if (((source == null) 
                        || (target == null)))
            {
                throw (new System.ArgumentException(@"Invalid edge, it must be between two SingleGraphNodes", "throughEdge"));
            }
            GraphEdge<TNode> forwardSourceEdgeInfo = FindEdge(u);
            if ((forwardSourceEdgeInfo == null))
            {
                throw (new System.ArgumentException(@"Edge doesn't exist in graph"));
            }
            {
                // The given edge is recorded in the result before any walk, so it appears even
                // when neither walk reaches it.
                status.AddEdge(new EdgeEntry<TNode>(u, forwardSourceEdgeInfo));
                SingleEdgeNode<TNode> sourceLinkInfo = source as SingleEdgeNode<TNode>;
                if ((sourceLinkInfo != null))
                {
                    sourcesToTargets = new List<GraphNode<TNode>>();
                    linkInfos = new SingleEdgeNode<TNode>[] {
                            sourceLinkInfo};
                    IEnumerable<EdgeEntry<TNode>> edges = GetOutEdges(sourceLinkInfo);
                    foreach (EdgeEntry<TNode> edge in edges)
                    {
                        // Here only edges whose flags are exactly Link count, so a Link edge
                        // carrying extra flags is not followed.
                        if ((edge.Flags == EdgeFlags.Link))
                        {
                            sourcesToTargets.Add(((GraphNode<TNode>)(edge.Target)));
                        }
                    }
                }
                else
                {
                    if ((source.IsTerminal == false))
                    {
                        sourcesToTargets = this.CollectReachable(source, null, status);
                    }
                    else
                    {
                        sourcesToTargets = new GraphNode<TNode>[] {
                                source};
                    }
                }
            }
            {
                // The target side mirrors the source side: a non-terminal target collects
                // descendants, and a terminal target is used alone. Both phases run with no
                // filter.
                if ((target.IsTerminal == false))
                {
                    targetsToSources = this.CollectDescendants(target, null, status);
                }
                else
                {
                    targetsToSources = new GraphNode<TNode>[] {
                            target};
                }
            }
            foreach (GraphNode<TNode> sourceNode in sourcesToTargets)
            {
                this.VisitEdges(sourceNode, linkInfos, w, null, status);
            }
            foreach (GraphNode<TNode> targetNode in targetsToSources)
            {
                this.VisitUpward(targetNode, null, status);
            }
            return status;
        }
        private void VisitEdges(GraphNode<TNode> u, ICollection<SingleEdgeNode<TNode>> w, bool y, Predicate<IGraphNode<TNode>> ab, TraversalResult<TNode> ac)
        {
            // Fills an EdgeVisitor with the link nodes, the follow-links choice, the filter, the
            // result and the owner, then runs WalkDown from u along Link edges with its Visit as
            // handler.
            EdgeVisitor visitor = new EdgeVisitor();
            visitor.LinkInfos = w;
            visitor.FollowLinks = y;
            visitor.Filter = ab;
            visitor.Result = ac;
            visitor.Owner = this;
            this.WalkDown(u, true, EdgeFlags.Link, new VisitHandler<TNode>(visitor.Visit));
        }
        private IList<GraphNode<TNode>> CollectReachable(GraphNode<TNode> u, Predicate<IGraphNode<TNode>> w, TraversalResult<TNode> y)
        {
            List<GraphNode<TNode>> result = new List<GraphNode<TNode>>();
            this.WalkDown(u, true, EdgeFlags.Reach, delegate(IGraphNode<TNode> a, IGraphNode<TNode> b, IDictionary<IGraphNode<TNode>, int> x)
            {
                // For each visited node, rejection by w gives Skip. A passing terminal has its
                // downward paths recorded by AddPathsDown, joins the result if it is an ordinary
                // node, and gives Stop. A passing non-terminal gives Continue. x holds the walk's
                // weights, which AddPathsDown uses to pick edges.
                if (((w == null) 
                            || (w(a) == true)))
                {
                    if ((a.IsTerminal == true))
                    {
                        this.AddPathsDown(a, x, y);
                        if ((a is SingleNode<TNode>))
                        {
                            result.Add(((GraphNode<TNode>)(((SingleNode<TNode>)(a)))));
                        }
                        return VisitResult.Stop;
                    }
                    return VisitResult.Continue;
                }
                return VisitResult.Skip;
            });
            return result;
        }
        private void VisitUpward(GraphNode<TNode> u, Predicate<IGraphNode<TNode>> w, TraversalResult<TNode> y)
        {
            // Same pattern upward: an UpwardVisitor gets the filter, result and owner, and WalkUp
            // runs along Link edges from u.
            UpwardVisitor visitor = new UpwardVisitor();
            visitor.Filter = w;
            visitor.Result = y;
            visitor.Owner = this;
            this.WalkUp(u, true, EdgeFlags.Link, new VisitHandler<TNode>(visitor.Visit));
        }
        private IList<GraphNode<TNode>> CollectDescendants(GraphNode<TNode> u, Predicate<IGraphNode<TNode>> w, TraversalResult<TNode> y)
        {
            // The collector's Nodes list is created here and returned after the WalkUp over Reach
            // edges has run.
            DescendantCollector collector = new DescendantCollector();
            collector.Filter = w;
            collector.Result = y;
            collector.Owner = this;
            collector.Nodes = new List<GraphNode<TNode>>();
            this.WalkUp(u, true, EdgeFlags.Reach, new VisitHandler<TNode>(collector.Visit));
            return collector.Nodes;
        }
        private void AddPathsDown(IGraphNode<TNode> u, IDictionary<IGraphNode<TNode>, int> w, TraversalResult<TNode> y)
        {
            // Breadth-first walk from u along outgoing edges, following an edge only when its
            // target has a weight in w strictly below the current vertex's. Example: from u at
            // weight 3, a neighbour at 2 is taken, while one at 3, at 4 or with no weight is not.
            // u must be in w, or the indexer throws KeyNotFoundException.
            Queue<IGraphNode<TNode>> visitQueue = new Queue<IGraphNode<TNode>>();
            visitQueue.Clear();
            visitQueue.Enqueue(u);
            y.AddNode(u);
            int currWeight;
            while ((visitQueue.Count > 0))
            {
                IGraphNode<TNode> currVertex = visitQueue.Dequeue();
                currWeight = w[currVertex];
                ICollection<EdgeEntry<TNode>> edgesInfo = GetOutEdges(currVertex);
                foreach (EdgeEntry<TNode> edgeCur in edgesInfo)
                {
                    IGraphNode<TNode> nextVertex = edgeCur.Target;
                    int nextWeight;
                    if ((w.TryGetValue(nextVertex, out nextWeight) && nextWeight < currWeight))
                    {
                        bool addedNewVertex = y.AddNode(nextVertex);
                        y.AddEdge(new EdgeEntry<TNode>(currVertex, nextVertex, edgeCur.Edge));
                        // AddNode returns true only for a node new to the result, so each vertex
                        // is expanded once even when several edges reach it; the edge itself is
                        // recorded either way.
                        if (addedNewVertex)
                        {
                            visitQueue.Enqueue(nextVertex);
                        }
                    }
                }
            }
        }
        private void AddPathsUp(SingleNode<TNode> u, IDictionary<IGraphNode<TNode>, int> w, TraversalResult<TNode> y)
        {
            // Mirror of AddPathsDown over incoming edges: a source must be an ordinary node with a
            // smaller weight in w, and the edge is recorded in its source-to-current direction.
            Queue<IGraphNode<TNode>> visitQueue = new Queue<IGraphNode<TNode>>();
            visitQueue.Clear();
            visitQueue.Enqueue(u);
            y.AddNode(u);
            int currWeight;
            while ((visitQueue.Count > 0))
            {
                IGraphNode<TNode> currVertex = visitQueue.Dequeue();
                currWeight = w[currVertex];
                ICollection<EdgeEntry<TNode>> edgesInfo = GetInEdges(currVertex);
                foreach (EdgeEntry<TNode> edgeCur in edgesInfo)
                {
                    SingleNode<TNode> nextVertex = edgeCur.Source as SingleNode<TNode>;
                    int nextWeight;
                    if ((((nextVertex != null) 
                                && w.TryGetValue(nextVertex, out nextWeight)) 
                                && nextWeight < currWeight))
                    {
                        bool addedNewVertex = y.AddNode(nextVertex);
                        y.AddEdge(new EdgeEntry<TNode>(nextVertex, currVertex, edgeCur.Edge));
                        if (addedNewVertex)
                        {
                            visitQueue.Enqueue(nextVertex);
                        }
                    }
                }
            }
        }
        public virtual GraphBase<TNode> Clone()
        {
            // Subclasses override this to keep their concrete type, as ConcreteGraph does.
            return new GraphBase<TNode>(this);
        }
        private sealed partial class EdgeVisitor
        {
        }
        private sealed partial class UpwardVisitor
        {
        }
        private sealed partial class DescendantCollector
        {
        }
    }
}

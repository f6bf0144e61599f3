/*
 * Graph<TNode> stores nodes keyed by TNode, group nodes keyed by NodeKey, and one EdgeInfo per
 * (predecessor, successor) pair, and it answers path queries over them. AddNode and AddEdge return
 * N when they create an entry, J when an existing entry changed, and b otherwise. AddGroupNode
 * returns only N or b, and MergeFrom turns all of these into one changed flag. A query starts from
 * a node and uses the base-class walkers N and b to reach nodes marked a. BuildForwardPath and
 * BuildBackwardPath then trace back through the integer map d handed to the walker callbacks,
 * filling one ResultSet. Paths is computed on first read and rebuilt by each merge, and
 * SimpleGraph supplies LeafNode and SimpleEdgeInfo through the virtual factories.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace GraphLib
{
    public partial class Graph<TNode> : GraphBase<TNode> where TNode : System.IEquatable<TNode>
    {
        #region Constructors

        /// <summary>
        /// Creates the four dictionaries before anything is added, because AddNodeAtLevel writes
        /// into nodes.
        /// </summary>
        public Graph(TNode root)
        {
            edgeInfos = new Dictionary<EdgeKey<TNode>, EdgeInfo<TNode>>();
            hotEdges = new Dictionary<EdgeKey<TNode>, bool>();
            nodes = new Dictionary<TNode, GraphNode<TNode>>();
            groupNodes = new Dictionary<NodeKey, GroupNode<TNode>>();

            // A root equal to default(TNode), which is null for reference types, leaves rootNode
            // unset, so Root returns null and flags stays at its default. Any other root is added
            // at level 0 with flag k, and flags is set to exactly k.
            if (!EqualityComparer<TNode>.Default.Equals(root, default(TNode)))
            {
                AddNodeAtLevel(root, NodeFlags.k, 0, out rootNode);
                flags = NodeFlags.k;
            }
        }

        /// <summary>
        /// Copies another graph by merging it into an empty one.
        /// </summary>
        public Graph(Graph<TNode> graph)
        {
            edgeInfos = new Dictionary<EdgeKey<TNode>, EdgeInfo<TNode>>();
            hotEdges = new Dictionary<EdgeKey<TNode>, bool>();
            nodes = new Dictionary<TNode, GraphNode<TNode>>();

            // The root is added first, so rootNode refers to this graph's own node for that key.
            // The later AddItem call for the same key only updates it through UpdateBounds instead
            // of creating a second node.
            var sourceRoot = graph.Root;
            if (sourceRoot != null)
                AddNodeAtLevel(sourceRoot.Key, NodeFlags.k, 0, out rootNode);

            // groupNodes must exist before MergeFrom, which both reads and adds group nodes.
            // AddNodeAtLevel above touches only nodes, so creating groupNodes after it is fine.
            groupNodes = new Dictionary<NodeKey, GroupNode<TNode>>();

            MergeFrom(graph);
        }

        #endregion

        #region Interface members

        public override GraphNode<TNode> Root{get { return rootNode; }}

        public override int MaxLevel{get { return maxLevel; }}

        /// <summary>
        /// pathCache is computed from base.k() on the first read while it is null, and MergeFrom
        /// also recomputes it. The ReadOnlyCollection wrapper keeps callers from editing the list
        /// through this property.
        /// </summary>
        public override ReadOnlyCollection<GraphPath<TNode>> Paths 
        {
            get 
            {
                if (pathCache == null)
                    RefreshPaths();
                
                return new ReadOnlyCollection<GraphPath<TNode>>(pathCache);
            }
        }

        private void RefreshPaths() { pathCache = base.k(); }
        #endregion

        #region Properties

        public NodeFlags Flags { get { return flags; } }

        public int Generation
        {
            get { return generation; }
            internal set { generation = value; }
        }

        public bool IsSorted
        {
            get { return isSorted; }
            internal set { isSorted = value; }
        }

        /// <summary>
        /// Bits are only ORed in; no code here clears flags.
        /// </summary>
        internal void AddFlags(NodeFlags features) { flags |= features; }

        #endregion

        #region Operators

        /// <summary>
        /// Returns null for an unknown id instead of throwing KeyNotFoundException as the
        /// dictionary indexer would.
        /// </summary>
        public GraphNode<TNode> this[TNode nodeId]
        {
            get
            {
                GraphNode<TNode> node;
                return nodes.TryGetValue(nodeId, out node) ? node : null;
            }
        }

        #endregion

        #region Methods

        public bool HasNode(TNode nodeId) { return nodes.ContainsKey(nodeId); }

        /// <summary>
        /// Matches by key, not by reference, so a node from another graph with the same key counts
        /// as contained. An item that is neither a GraphNode nor a GroupNode gives false.
        /// </summary>
        public bool ContainsItem(IGraphItem<TNode> item)
        {
            GraphNode<TNode> node = item as GraphNode<TNode>;
            if (node != null)
                return HasNode(node.Key);

            GroupNode<TNode> leafNode = item as GroupNode<TNode>;
            return leafNode != null && groupNodes.ContainsKey(leafNode.f);
        }

        /// <summary>
        /// Maps an item, possibly from another graph, to this graph's instance with the same key. A
        /// missing key gives null because TryGetValue sets the out value to null on a miss, and an
        /// item of neither type also gives null.
        /// </summary>
        public IGraphItem<TNode> GetItem(IGraphItem<TNode> item)
        {
            GraphNode<TNode> node = item as GraphNode<TNode>;
            if (node != null)
            {
                nodes.TryGetValue(node.Key, out node);
                return node;
            }

            GroupNode<TNode> leafNode = item as GroupNode<TNode>;
            if (leafNode != null)
            {
                GroupNode<TNode> retNode;
                groupNodes.TryGetValue(leafNode.f, out retNode);
                return retNode;
            }

            return null;
        }
        
        /// <summary>
        /// Every new node built by AddNode comes from here; SimpleGraph overrides it to build
        /// LeafNode.
        /// </summary>
        protected virtual GraphNode<TNode> CreateNode(NodeFlags features, TNode nodeId, int depth, int al, int maxDepth) 
        {
            return new GraphNode<TNode>(features, nodeId, depth, al, maxDepth); 
        }
        internal virtual EdgeInfo<TNode> CreateEdgeInfo(NodeFlags features, int depth) { return new EdgeInfo<TNode>(features, depth); }
        /// <summary>
        /// The depth is int.MaxValue, the same value AddNode and AddGroupNode exclude when updating
        /// maxLevel.
        /// </summary>
        internal EdgeInfo<TNode> CreateDefaultEdgeInfo(NodeFlags features) { return CreateEdgeInfo(features, int.MaxValue); }

        /// <summary>
        /// Creates or merges the node for nodeId. Example: with maxLevel 3, features containing l
        /// and al 7, maxLevel becomes 7; with al int.MaxValue or without l, maxLevel stays 3.
        /// </summary>
        internal AddResult AddNode(TNode nodeId, NodeFlags features, int depth, int al, int maxDepth, out GraphNode<TNode> node)
        {

            if ((features & NodeFlags.l) != 0 && al != int.MaxValue)
            {
                maxLevel = Math.Max(al, maxLevel);
            }
            // The graph's flags take the features even when the node already exists and nothing
            // about it changes.
            flags |= features;

            if (nodes.TryGetValue(nodeId, out node))
            {
                // An existing node's flags and bounds are merged by UpdateBounds, and the result
                // is J only if that reports a change.
                return node.UpdateBounds(features, depth, al, maxDepth) ? AddResult.J : AddResult.b;
            }
            
            node = CreateNode(features, nodeId, depth, al, maxDepth);
            nodes.Add(nodeId, node);

            return AddResult.N;
        }

        /// <summary>
        /// Start and end levels are both depth, and the node's maximum level is int.MaxValue.
        /// </summary>
        internal AddResult AddNodeAtLevel(TNode nodeId, NodeFlags features, int depth, out GraphNode<TNode> node) { return AddNode(nodeId, features, depth, depth, int.MaxValue, out node); }

        /// <summary>
        /// Dispatches on the item's runtime type and re-adds it here by key. A GraphNode carries
        /// over its flags p, StartLevel, EndLevel and ap_; a GroupNode carries over only its key f
        /// and StartLevel. An item of neither type yields a null node and b.
        /// </summary>
        internal AddResult AddItem(IGraphItem<TNode> item, out IGraphNode<TNode> node)
        {
            GraphNode<TNode> groupNode = item as GraphNode<TNode>;

            if (groupNode != null)
            {
                GraphNode<TNode> addedNode;
                var result = AddNode(groupNode.Key, item.p, item.StartLevel, item.EndLevel, item.ap_, out addedNode);
                node = addedNode;
                return result;
            }

            GroupNode<TNode> leafNode = item as GroupNode<TNode>;
            if (leafNode != null)
            {
                GroupNode<TNode> addedLeaf;
                var result = AddGroupNode(leafNode.f, item.StartLevel, out addedLeaf);
                node = addedLeaf;
                return result;
            }

            node = null;
            return AddResult.b;
        }

        /// <summary>
        /// A repeated pair merges the new EdgeInfo into the stored one through RR and returns J or
        /// b, leaving the adjacency lists alone, so a pair is added to them only once.
        /// </summary>
        internal AddResult AddEdge(IGraphNode<TNode> predecessor, GraphNode<TNode> successor, EdgeInfo<TNode> edge) 
        {
            var nodes = new EdgeKey<TNode>(predecessor, successor);
            EdgeInfo<TNode> e;
            if (edgeInfos.TryGetValue(nodes, out e))
            {
                return e.RR(edge) ? AddResult.J : AddResult.b;
            }

            // For a new pair, predecessor's Incoming list receives successor and successor's
            // Outgoing list receives predecessor; MergeEdges relies on this when it reads Incoming
            // to find an edge's second endpoint.
            edgeInfos.Add(nodes, edge);
            predecessor.AddIncoming(successor);
            successor.AddOutgoing(predecessor);
            return AddResult.N;
        }

        /// <summary>
        /// Removes the item by key and returns false without touching edges if the key was absent.
        /// Otherwise every edge key whose j or P is this exact instance is dropped, and the item is
        /// taken out of the other endpoint's adjacency list.
        /// </summary>
        internal bool RemoveItem(IGraphNode<TNode> item)
        {
            var removed = false;

            var n = item as GraphNode<TNode>;
            if (n != null)
            {
                removed = nodes.Remove(n.Key);
            }
            else
            {
                var l = item as GroupNode<TNode>;
                if (l != null)
                    removed = groupNodes.Remove(l.f);
            }

            if (removed)
            {
                // Keys are gathered first and removed in a second loop because a Dictionary throws
                // if it is modified while its Keys are being enumerated.
                var keysToRemove = new List<EdgeKey<TNode>>();

                foreach (var key in edgeInfos.Keys)
                {
                    var removeNode = false;
                    if (ReferenceEquals(key.j, item))
                    {
                        removeNode = true;
                        ((IGraphNode<TNode>)key.P).RemoveIncoming(n);
                    }
                    if (ReferenceEquals(key.P, item))
                    {
                        removeNode = true;
                        ((GraphNode<TNode>)key.j).RemoveOutgoing(item);
                    }
                    if (removeNode)
                        keysToRemove.Add(key);
                }

                foreach (var key in keysToRemove)
                {
                    edgeInfos.Remove(key);
                }
            }

            return removed;
        }

        public GroupNode<TNode> GetGroupNode(NodeKey attribute)
        {
            GroupNode<TNode> ret;
            return groupNodes.TryGetValue(attribute, out ret) ? ret : null;
        }

        /// <summary>
        /// The cast throws InvalidCastException for an item that does not implement
        /// IGraphNode&lt;TNode&gt;.
        /// </summary>
        public override ICollection<IGraphItem<TNode>> GetOutgoing(IGraphItem<TNode> item)
        {
            var sgt = (IGraphNode<TNode>)item;
            return sgt.Outgoing;
        }

        internal override ICollection<IGraphItem<TNode>> GetIncoming(IGraphItem<TNode> item, TraversalOptions directions)
        {
            var sgt = (IGraphNode<TNode>)item;
            return sgt.Incoming;
        }

        /// <summary>
        /// maxLevel grows to diff unless diff is int.MaxValue, even when the group node already
        /// exists. An existing key returns b and keeps that node's level unchanged.
        /// </summary>
        internal AddResult AddGroupNode(NodeKey key, int diff, out GroupNode<TNode> node)
        {
            if (diff != int.MaxValue)
            {
                maxLevel = Math.Max(diff, maxLevel);
            }

            if (groupNodes.TryGetValue(key, out node))
                return AddResult.b;

            node = new GroupNode<TNode>(key, diff);
            // Only a newly created group node contributes its flags p to the graph's flags.
            flags |= node.p;
            groupNodes.Add(key, node);
            return AddResult.N;
        }

        public ICollection<GraphNode<TNode>> NodeValues { get { return nodes.Values; } }

        public ICollection<GroupNode<TNode>> GroupNodeValues { get { return groupNodes.Values; } }

        /// <summary>
        /// Lazily yields all nodes and then all group nodes. Adding or removing items while this
        /// enumeration is running makes the dictionary enumerator throw InvalidOperationException.
        /// </summary>
        public IEnumerable<IGraphItem<TNode>> AllItems
        {
            get
            {
                foreach (var node in nodes.Values)
                {
                    yield return node;
                }
                foreach (var node in groupNodes.Values)
                {
                    yield return node;
                }
            }
        }

        /// <summary>
        /// Yields a new EdgeEntry per stored pair, lazily, with the same rule about not modifying
        /// the graph during enumeration.
        /// </summary>
        public IEnumerable<EdgeEntry<TNode>> AllEdges
        {
            get
            {
                foreach (var pair in edgeInfos)
                {
                    yield return new EdgeEntry<TNode>(pair.Key, pair.Value);
                }
            }
        }

        /// <summary>
        /// Returns null when the edge is not stored; MarkHotEdge and TraverseEdge turn that null
        /// into an ArgumentException.
        /// </summary>
        public override EdgeInfo<TNode> GetEdgeInfo(EdgeKey<TNode> edge)
        {
            EdgeInfo<TNode> ret;
            edgeInfos.TryGetValue(edge, out ret);
            return ret;
        }

        /// <summary>
        /// On a miss, item is set to default(EdgeEntry&lt;TNode&gt;) and false is returned.
        /// </summary>
        public bool TryGetEdge(EdgeKey<TNode> key, out EdgeEntry<TNode> item)
        {
            EdgeInfo<TNode> d;
            if (edgeInfos.TryGetValue(key, out d))
            {
                item = new EdgeEntry<TNode>(key, d);
                return true;
            }
            item = default(EdgeEntry<TNode>);
            return false;
        }

        public bool TryGetEdgeBetween(IGraphItem<TNode> predecessor, IGraphItem<TNode> successor, out EdgeEntry<TNode> item)
        {
            var key = new EdgeKey<TNode>(predecessor, successor);
            return TryGetEdge(key, out item);
        }

        /// <summary>
        /// Copies nodes and group nodes first so that each edge endpoint can be looked up by key.
        /// Returns true if anything was added or widened. maxLevel and flags are then combined
        /// with the source's, the rest of the graph-wide state is taken from it, and the path
        /// cache is rebuilt.
        /// </summary>
        public bool MergeFrom(Graph<TNode> graph)
        {
            var changed = false;

            IGraphNode<TNode> node;
            foreach (var gnode in graph.nodes.Values)
            {
                // Any result other than b (created or widened) counts as a change.
                if (AddItem(gnode, out node) != AddResult.b) changed = true; 
            }

            GroupNode<TNode> leafNode;
            foreach (var leaf in graph.groupNodes.Values)
            {
                if (AddGroupNode(leaf.f, leaf.StartLevel, out leafNode) != AddResult.b) changed = true; 
            }

            var srcNode = default(GraphNode<TNode>);
            foreach(var src in graph.nodes.Values)
            {
                // The first loop added every source key here, so this lookup cannot miss. The
                // edges then attach to this graph's own node for the key.
                srcNode = nodes[src.Key];
                if (MergeEdges(srcNode, src, graph)) changed = true; 
            }
            
            var srcLeaf = default(GroupNode<TNode>);
            foreach(var src in graph.groupNodes.Values)
            {
                // Every source group key was added in the second loop, so this lookup also finds
                // its counterpart.
                srcLeaf = groupNodes[src.f];
                if (MergeEdges(srcLeaf, src, graph)) changed = true; 
            }

            maxLevel = Math.Max(maxLevel, graph.maxLevel);
            flags |= graph.flags;
            generation = graph.generation;
            isSorted = graph.isSorted;

            RefreshPaths();

            return changed;
        }

        /// <summary>
        /// Re-creates each edge that has destSrcTo as predecessor in the source graph. AddEdge puts
        /// an edge's successor into the predecessor's Incoming list, so iterating Incoming yields
        /// those successors. Each edge's info is read from the source graph and passed through mn()
        /// before being added between destSrcFrom and this graph's node with the same key.
        /// </summary>
        private bool MergeEdges(IGraphNode<TNode> destSrcFrom, IGraphNode<TNode> destSrcTo, Graph<TNode> graph)
        {
            var changed = false;

            foreach (GraphNode<TNode> succ in destSrcTo.Incoming)
            {
                // MergeFrom adds all nodes before merging edges, so the successor's key is always
                // present here.
                var newSuccessor = nodes[succ.Key];
                var edge = new EdgeKey<TNode>(destSrcTo, succ);
                var edgeFeats = graph.GetEdgeInfo(edge).mn();
                var ret = AddEdge(destSrcFrom, newSuccessor, edgeFeats);
                if (ret != AddResult.b)
                    changed = true;
            }

            return changed;
        }

        /// <summary>
        /// The edge must already be stored, otherwise ArgumentException is thrown. Only the first
        /// call for an edge without X sets X, records the key in hotEdges and sets S to al. Later
        /// calls find X set and change nothing, which also keeps hotEdges.Add from being reached
        /// again for that key.
        /// </summary>
        internal void MarkHotEdge(EdgeKey<TNode> edgeKey, int al)
        {
            var hotEdge = GetEdgeInfo(edgeKey);
            if (hotEdge == null) throw new ArgumentException("A hot reference edge must already by added to the graph");
            if ( (hotEdge.g & NodeFlags.X) == 0)
            {
                hotEdge.N(NodeFlags.X);
                hotEdges.Add(edgeKey, true);
                hotEdge.S = al;
            }
        }

        /// <summary>
        /// Every node with y is first reset to an empty range (start int.MaxValue, end
        /// int.MinValue). The later min and max updates therefore start from nothing rather than
        /// keeping old values. Example: a y node reached by the N walk from seeds at levels 5 and 2
        /// ends with StartLevel 2, whatever it held before. The reset must run before any seed
        /// spreads its level.
        /// </summary>
        internal void PropagateTimes()
        {
            var brimNodes = NodeValues.Where(n => n.y);
            foreach (var node in brimNodes)
            {
                node.SetEndLevel(int.MinValue);
                node.SetStartLevel(int.MaxValue);
            }

            // Each node with a spreads its own StartLevel through PropagateNodeTime.
            var phastPhase2Seeds = NodeValues.Where(n => n.a);
            foreach (var node in phastPhase2Seeds)
            {
                PropagateNodeTime(node);
            }
        }

        private void PropagateNodeTime(GraphNode<TNode> node)
        {
            // The seed's level is read once before the walks, so any change to the seed's own
            // bounds during the walks does not alter the value being spread.
            var currentDepth = node.StartLevel;
            // With flag P, each y node reached gets StartLevel lowered to currentDepth if
            // currentDepth is smaller.
            N(node, 
                false, 
                NodeFlags.P, 
                (n, p, d) => 
                {
                    if (n.y)
                    {
                        ((GraphNode<TNode>)n).SetStartLevel(Math.Min(currentDepth, ((GraphNode<TNode>)n).StartLevel));
                        return VisitResult.N;
                    }
                    return VisitResult.b;
                });
            
            // Walker b raises EndLevel of each y node reached to currentDepth if currentDepth is
            // larger. Both setters also clear the node's needsRecalc.
            b(node, 
                false,
                NodeFlags.P, 
                (n, p, d) => 
                {
                    if (n.y)
                    {
                        ((GraphNode<TNode>)n).SetEndLevel(Math.Max(currentDepth, ((GraphNode<TNode>)n).EndLevel));
                        return VisitResult.N;
                    }
                    return VisitResult.b;
                });
        }

        /// <summary>
        /// Builds one ResultSet in two phases: choose forward and backward frontier lists, then
        /// collect paths from each frontier. When keepPaths is supplied, keepPaths.a() is called
        /// before each per-frontier walk.
        /// </summary>
        public ResultSet<TNode> TraverseWithFilter(IGraphNode<TNode> s, Predicate<IGraphItem<TNode>> filter, bool pred, SnapshotContext keepPaths)
        {
            var ret = new ResultSet<TNode>();

            IList<IGraphNode<TNode>> forwardNodes;
            IList<IGraphNode<TNode>> backNodes;

            ICollection<GroupNode<TNode>> focusNodes = null;
            var focusLeafNodes = s as GroupNode<TNode>;
            if (focusLeafNodes != null)
            {
                // Only this group node is accepted as a target by CollectLeafPaths.
                focusNodes = new[] { focusLeafNodes };

                var brimNodes = new List<IGraphNode<TNode>>();
                // forwardNodes and backNodes are the same list, so each node collected here is
                // walked by both loops below. Items from base.Y count when their f contains bit l,
                // even alongside other bits.
                forwardNodes = brimNodes;
                backNodes = brimNodes;
                foreach (var item in base.Y(focusLeafNodes))
                {
                    if ((item.f & NodeFlags.l) != 0)
                        forwardNodes.Add((IGraphNode<TNode>)item.b);
                }
            }
            else if (!s.a)
            {
                // For a start without a, these walks find the a nodes around s, add their paths to
                // ret, and return them as frontiers.
                forwardNodes = CollectForward(s, filter, ret);
                backNodes = CollectBackward(s, filter, ret);
            }
            else
            {
                // A start with a is its own frontier in both directions, so no collecting walk
                // runs.
                backNodes = forwardNodes = new IGraphNode<TNode>[] { s };
            }

            foreach (IGraphNode<TNode> n in forwardNodes)
            {
                if (keepPaths != null)
                    keepPaths.a();
                CollectLeafPaths(n, focusNodes, pred, filter, ret);
            }
            foreach (IGraphNode<TNode> n in backNodes)
            {
                if (keepPaths != null)
                    keepPaths.a();
                CollectRootPaths(n, filter, ret);
            }

            return ret;
        }

        /// <summary>
        /// Same as TraverseWithFilter with no filter.
        /// </summary>
        public ResultSet<TNode> TraverseWithProgress(IGraphNode<TNode> s, bool pred, SnapshotContext keepPaths)
        {
            return TraverseWithFilter(s, null, pred, keepPaths);
        }

        /// <summary>
        /// No filter and no keepPaths calls.
        /// </summary>
        public ResultSet<TNode> Traverse(IGraphNode<TNode> n, bool pred)
        {
            return TraverseWithFilter(n, null, pred, null);
        }

        /// <summary>
        /// Filtered traversal without keepPaths calls.
        /// </summary>
        public ResultSet<TNode> TraverseWhere(IGraphNode<TNode> s, Predicate<IGraphItem<TNode>> filter, bool pred)
        {
            return TraverseWithFilter(s, filter, pred, null);
        }

        // Returns the nodes between a link
        public ResultSet<TNode> TraverseEdge(EdgeKey<TNode> key, bool pred)
        {
            // Like TraverseWithFilter but split at an edge: the forward frontier comes from key.P,
            // the backward frontier from key.j. There is no filter and no keepPaths calls.
            var ret = new ResultSet<TNode>();
            
            IList<IGraphNode<TNode>> forwardNodes, backNodes;

            ICollection<GroupNode<TNode>> focusNodes = null;

            var srcNode = key.P as IGraphNode<TNode>;
            var dstNode = key.j as IGraphNode<TNode>;
            // Both ends must be IGraphNode, and the edge must be stored, or ArgumentException is
            // thrown.
            if (srcNode == null || dstNode == null)
            {
                throw new ArgumentException("Invalid edge, it must be between two SingleGraphNodes", "throughEdge");
            }
            var link = GetEdgeInfo(key);
            if (link == null)
            {
                throw new ArgumentException("Edge doesn't exist in graph");
            }
            // The edge itself is placed in the result before any walk runs.
            ret.B(new EdgeEntry<TNode>(key, link));

            var focusLeafNodes = srcNode as GroupNode<TNode>;
            if (focusLeafNodes != null)
            {
                forwardNodes = new List<IGraphNode<TNode>>();
                focusNodes = new[] { focusLeafNodes };  // alloc
                foreach (var item in base.Y(focusLeafNodes))
                {
                    // Here f must equal l exactly, so an item with l plus other bits is not used
                    // as a frontier.
                    if (item.f == NodeFlags.l)
                        forwardNodes.Add((IGraphNode<TNode>)item.b);
                }
            }
            else if (!srcNode.a)
            {
                forwardNodes = CollectForward(srcNode, null, ret);
            }
            else
            {
                forwardNodes = new[] { srcNode };  // alloc
            }

            if (!dstNode.a)
            {
                backNodes = CollectBackward(dstNode, null, ret);
            }
            else
            {
                backNodes = new[] { dstNode }; // alloc
            }

            foreach (IGraphNode<TNode> n in forwardNodes)
            {
                CollectLeafPaths(n, focusNodes, pred, null, ret);
            }
            foreach (IGraphNode<TNode> n in backNodes)
            {
                CollectRootPaths(n, null, ret);
            }

            return ret;
        }

        /// <summary>
        /// Walks N from s with flag l. An a node that passes filter returns N and, if it is a group
        /// node in focusNodes (any group node when focusNodes is null), gets its path built into
        /// retNodes from d. With pred set, that match returns M instead. Nodes without a, or
        /// failing filter, return b.
        /// </summary>
        private void CollectLeafPaths(IGraphNode<TNode> s, ICollection<GroupNode<TNode>> focusNodes, bool pred, Predicate<IGraphItem<TNode>> filter, ResultSet<TNode> retNodes)
        {
            N(s,
                true,
                NodeFlags.l,
                (n, p, d) =>
                {
                    if (n.a)
                    {
                        if (filter == null || filter(n))
                        {
                            var leafNode = n as GroupNode<TNode>;
                            if (leafNode != null)
                            {
                                if (focusNodes == null || focusNodes.Contains(leafNode))
                                {
                                    BuildForwardPath(leafNode, d, retNodes);
                                    if (pred)
                                        return VisitResult.M;
                                }
                            }
                            return VisitResult.N;
                        }

                    }
                    return VisitResult.b;
                });
        }

        /// <summary>
        /// Walks b from s with flag l. Only reaching Root builds a path, from Root using d, and
        /// that visit returns J. Other a nodes that pass filter return N, and the rest return b.
        /// </summary>
        private void CollectRootPaths(IGraphNode<TNode> s, Predicate<IGraphItem<TNode>> filter, ResultSet<TNode> retNodes)
        {
            b(s,
                true,
                NodeFlags.l,
                (n, p, d) =>
                {
                    if (n != null && n.a)
                    {
                        if (filter == null || filter(n))
                        {
                            if (n == Root)
                            {
                                BuildBackwardPath(Root, d, retNodes);
                                return VisitResult.J;
                            }
                            return VisitResult.N;
                        }
                    }
                    return VisitResult.b;
                });
        }

        /// <summary>
        /// Walks N from s with flag R. At each a node that passes filter, the callback builds that
        /// node's path into retNodes and returns J. The node is recorded as a frontier only if it
        /// is a GraphNode, so group nodes with a get a path but are not returned.
        /// </summary>
        private IList<IGraphNode<TNode>> CollectForward(IGraphNode<TNode> s, Predicate<IGraphItem<TNode>> filter, ResultSet<TNode> retNodes)
        {
            var backNodes = new List<IGraphNode<TNode>>();
            N(s,
                true,
                NodeFlags.R,
                (n, i, d) =>
                {
                    if (filter == null || filter(n))
                    {
                        if (n.a)
                        {
                            BuildForwardPath(n, d, retNodes);
                            if (n is GraphNode<TNode>)
                                backNodes.Add((GraphNode<TNode>)n);
                            return VisitResult.J;
                        }
                        return VisitResult.N;
                    }
                    return VisitResult.b;
                });

            return backNodes;
        }

        /// <summary>
        /// Mirror of CollectForward using b. Root's path is built, but Root is left out of the
        /// returned frontier list.
        /// </summary>
        private IList<IGraphNode<TNode>> CollectBackward(IGraphNode<TNode> s, Predicate<IGraphItem<TNode>> filter, ResultSet<TNode> retNodes)
        {
            var frontNodes = new List<IGraphNode<TNode>>();
            b(s,
                true,
                NodeFlags.R,
                (n, p, d) =>
                {
                    if (filter == null || filter(n))
                    {
                        if (n.a)
                        {
                            BuildBackwardPath((GraphNode<TNode>)n, d, retNodes);
                            if (n != Root)
                                frontNodes.Add((GraphNode<TNode>)n);
                            return VisitResult.J;
                        }
                        return VisitResult.N;
                    }
                    return VisitResult.b;
                });

            return frontNodes;
        }

        /// <summary>
        /// Breadth-first from s over base.Y edges, following an edge only to an item whose value in
        /// d is strictly lower than the current item's, so each step lowers the value and the loop
        /// ends. Example: with d[s] = 3, a neighbour at 2 is followed, while one at 3, at 4 or
        /// absent from d is not. s must be present in d, or d[cn] throws KeyNotFoundException;
        /// queued items are always found in d.
        /// </summary>
        private void BuildForwardPath(IGraphItem<TNode> s, IDictionary<IGraphItem<TNode>, int> d, ResultSet<TNode> retNodes)
        {
            var q = new Queue<IGraphItem<TNode>>();
            q.Clear();
            q.Enqueue(s);
            retNodes.M(s);

            while (q.Count > 0)
            {
                var cn = q.Dequeue();
                int l = d[cn];
                
                // Walk along existing edges adding nodes closer to the start
                foreach (var edge in base.Y(cn))
                {
                    var pred = edge.b;
                    int plvl;
                    if (d.TryGetValue(pred, out plvl) && plvl < l)
                    {
                        // Each followed step adds the neighbour and an entry (cn, pred, edge.t).
                        // The neighbour is queued only when retNodes.M returns true.
                        var f = retNodes.M(pred);
                        retNodes.B(new EdgeEntry<TNode>(cn, pred, edge.t));

                        if (f)
                            q.Enqueue(pred);
                    }
                }
            }
        }

        /// <summary>
        /// Same level-decreasing breadth-first walk as BuildForwardPath, but it uses r(cn) and
        /// edge.N, skips neighbours that are not GraphNode, and records entries as (pred, cn,
        /// edge.t). The order is the reverse of the forward case.
        /// </summary>
        private void BuildBackwardPath(GraphNode<TNode> s, IDictionary<IGraphItem<TNode>, int> d, ResultSet<TNode> retNodes)
        {
            var q = new Queue<IGraphItem<TNode>>();
            q.Clear();
            q.Enqueue(s);
            retNodes.M(s);

            while (q.Count > 0)
            {
                var cn = q.Dequeue();
                int l = d[cn];

                // Walk backwards along existing edges adding nodes closer to the start
                foreach (var edge in r(cn))
                {
                    var pred = edge.N as GraphNode<TNode>;
                    if (pred == null)
                        continue;

                    int plvl;
                    if (d.TryGetValue(pred, out plvl) && plvl < l)
                    {
                        var f = retNodes.M(pred);
                        retNodes.B(new EdgeEntry<TNode>(pred, cn, edge.t));

                        if (f)
                            q.Enqueue(pred);
                    }
                }
            }
        }

        /// <summary>
        /// Copies through the copy constructor; SimpleGraph overrides this so the copy keeps its
        /// type.
        /// </summary>
        public virtual Graph<TNode> Clone()
        {
            var newGraph = new Graph<TNode>(this);

            return newGraph;
        }
        #endregion
    }

    /// <summary>
    /// Graph over InstanceKey whose factory overrides build LeafNode and SimpleEdgeInfo.
    /// </summary>
    public class SimpleGraph : Graph<InstanceKey>
    {
        #region Constructors

        /// <summary>
        /// The base constructors call CreateNode virtually, through AddNodeAtLevel and MergeFrom,
        /// so nodes built while this object is still being constructed are already LeafNode.
        /// </summary>
        public SimpleGraph(InstanceKey root) : base(root) { }
        public SimpleGraph(SimpleGraph graph) : base(graph) { }
        #endregion

        #region Methods
        public override Graph<InstanceKey> Clone()
        {
            return new SimpleGraph(this);
        }
        #region nodes
        protected override GraphNode<InstanceKey> CreateNode(NodeFlags features, InstanceKey nodeId, int depth, int maxNodeDepth, int maxDepth)
        {
            return new LeafNode(features, nodeId, depth, maxNodeDepth, maxDepth);
        }
        #endregion

        #region edges
        internal override EdgeInfo<InstanceKey> CreateEdgeInfo(NodeFlags features, int depth)
        {
            return new SimpleEdgeInfo(features, depth);
        }

        /// <summary>
        /// Builds a SimpleEdgeInfo with depth int.MaxValue and applies mapping through N, but
        /// stores nothing. The caller passes the result to AddEdge. The cast holds because
        /// CreateDefaultEdgeInfo dispatches to this class's CreateEdgeInfo override.
        /// </summary>
        internal EdgeInfo<InstanceKey> AddSimpleEdge(NodeFlags features, EdgeCondition mapping)
        {
            var ret = (SimpleEdgeInfo)CreateDefaultEdgeInfo(features);
            ret.N(mapping);
            return ret;
        }

        /// <summary>
        /// Same as AddSimpleEdge but applies mapping and time through t. time may be null.
        /// </summary>
        internal EdgeInfo<InstanceKey> AddTimedEdge(NodeFlags features, EdgeCondition mapping, int? time)
        {
            var ret = (SimpleEdgeInfo)CreateDefaultEdgeInfo(features);
            ret.t(mapping, time);
            return ret;
        }
        #endregion
        #endregion
    }
}

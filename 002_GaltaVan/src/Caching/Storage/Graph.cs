/*
 * Stores a directed graph as dictionaries: nodes by key, label nodes by LabelKey, and edge states
 * by NodePair. AddEdge and RemoveItem also keep each entity's own Parents and Children lists in
 * step with the edge dictionary. Adding a node, label or edge reports Added, Merged or Unchanged.
 * MergeFrom uses these results to fold another graph in, adding all nodes and labels before any
 * edge so both ends of every edge already exist. The traversal methods first find start sets
 * around an entity, then walk ancestors and descendants with small visitor objects, gathering
 * items and edges into one ChangeSet.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Caching.Storage
{
    /// <summary>
    /// A graph class for generic nodes.
    /// </summary>
    /// <typeparam name="TKey">The node identifier type.</typeparam>
    public partial class Graph<TKey> : GraphBase<TKey>
        where TKey : IEquatable<TKey>
    {
        /// <summary>
        /// Edge states keyed by (parent, child) pair. An entry is added together with the child and
        /// parent links in AddEdge and removed together with them in RemoveItem.
        /// </summary>
        private Dictionary<NodePair<TKey>, EdgeState<TKey>> m_edges;
        private Dictionary<NodePair<TKey>, bool> m_AffectedNodes;
        private Dictionary<TKey, GraphNode<TKey>> m_nodes;
        /// <summary>
        /// Label nodes keyed by label, held apart from m_nodes. ContainsItem, Items, AddItem and
        /// RemoveItem therefore pick the dictionary by the item's runtime type.
        /// </summary>
        private Dictionary<LabelKey, LabelNode<TKey>> m_metanodes;
        private GraphNode<TKey> m_root;
        /// <summary>
        /// Never decreases: every write goes through Math.Max, whether from Direct node depths,
        /// label levels or a merged graph's value.
        /// </summary>
        private int m_stMaxPathLength;
        /// <summary>
        /// Union of the flags of added nodes, new labels and merged graphs, plus AddFlags. Bits are
        /// only ever ORed in.
        /// </summary>
        private EdgeFlags m_eGraphType;
        /// <summary>
        /// Cached result of BuildPaths. It stays null until Paths is first read or MergeFrom runs.
        /// </summary>
        private IList<GraphPath<TKey>> m_priorityList;
        /// <summary>
        /// MergeFrom overwrites this and m_bFrozen with the source's values instead of combining
        /// them.
        /// </summary>
        private int m_stRequiredNodes;
        private bool m_bFrozen;

        #region Constructors

        /// <summary>
        /// Creates a new <see cref="Graph{TKey}"/>.
        /// </summary>
        /// <param name="root">The root of the directed graph.</param>
        public Graph(TKey root)
        {
            // When root equals default(TKey), m_root stays null and the flags stay empty. Root
            // then returns null, and copying such a graph creates no root either.
            m_edges = new Dictionary<NodePair<TKey>, EdgeState<TKey>>();
            m_AffectedNodes = new Dictionary<NodePair<TKey>, bool>();
            m_nodes = new Dictionary<TKey, GraphNode<TKey>>();
            m_metanodes = new Dictionary<LabelKey, LabelNode<TKey>>();

            // Only create the root node if it isn't the default value.
            if (!EqualityComparer<TKey>.Default.Equals(root, default(TKey)))
            {
                // AddNode passes level 0 as the depth too and stores the node in m_nodes. The out
                // argument makes that node the graph's root.
                AddNode(root, EdgeFlags.Root, 0, out m_root);
                // AddOrUpdateNode has already ORed Root into a fresh, empty value, so this leaves
                // the flags exactly Root.
                m_eGraphType = EdgeFlags.Root;
            }
        }

        /// <summary>
        /// Creates a new <see cref="Graph{TKey}"/> that is a shallow copy of the provided graph.
        /// </summary>
        /// <param name="graph"></param>
        public Graph(Graph<TKey> graph)
        {
            // Node and label objects are created afresh through AddItem and AddLabel, and each
            // edge state is passed through Copy. The keys themselves are shared with the source.
            m_edges = new Dictionary<NodePair<TKey>, EdgeState<TKey>>();
            m_AffectedNodes = new Dictionary<NodePair<TKey>, bool>();
            m_nodes = new Dictionary<TKey, GraphNode<TKey>>();

            GraphNode<TKey> root = graph.Root;
            // The root is added before MergeFrom so m_root is this graph's own node. MergeFrom
            // then merges the source root's flags, depth and bound into it through Merge.
            if (root != null)
            {
                // Create the root node
                AddNode(root.Key, EdgeFlags.Root, 0, out m_root);
            }

            m_metanodes = new Dictionary<LabelKey, LabelNode<TKey>>();

            // MergeFrom ends by combining the depth and flags with the source's and copying its
            // required count and frozen state, so the copy matches the source.
            MergeFrom(graph);
        }

        #endregion

        #region Public properties
        /// <summary>
        /// The root node of the graph.
        /// </summary>
        override public GraphNode<TKey> Root
        {
            get { return m_root; }
        }

        /// <summary>
        /// Access to the maximum depth of the graph.
        /// </summary>
        override public int MaxDepth
        {
            get { return m_stMaxPathLength; }
        }

        /// <summary>
        /// Read only access to the paths of the graph; they are computed on first use.
        /// </summary>
        override public ReadOnlyCollection<GraphPath<TKey>>
            Paths
        {
            get
            {
                // Built once on first read. AddOrUpdateNode, AddEdge and RemoveItem do not reset
                // the cache; only MergeFrom rebuilds it.
                if (m_priorityList == null)
                {
                    ComputePriorityList();
                }
                // Each read wraps the current list. A wrapper obtained earlier keeps the old list
                // after MergeFrom replaces m_priorityList.
                return new ReadOnlyCollection<GraphPath<TKey>>(m_priorityList);
            }
        }

        private void ComputePriorityList()
        {
            m_priorityList = base.BuildPaths();
        }

        /// <summary>
        /// The flags of the graph. The flags of each added node and label are or'ed
        /// into this value.
        /// </summary>
        public EdgeFlags Flags
        {
            get { return m_eGraphType; }
        }

        /// <summary>
        /// Access to the number of nodes that are required to be in this graph.
        /// </summary>
        public int RequiredNodes
        {
            get { return m_stRequiredNodes; }
            internal set { m_stRequiredNodes = value; }
        }

        /// <summary>
        /// Whether or not the graph is frozen.
        /// </summary>
        public bool IsFrozen
        {
            get { return m_bFrozen; }
            internal set { m_bFrozen = value; }
        }
        #endregion

        /// <summary>
        /// Only sets bits; nothing in this class clears them.
        /// </summary>
        internal void AddFlags(EdgeFlags type)
        {
            m_eGraphType |= type;
        }

        #region Node Access

        /// <summary>
        /// Access to the node with the given key.
        /// </summary>
        /// <param name="ID"></param>
        /// <returns>The node, or <b>null</b> if it is not in the graph.</returns>
        [System.Runtime.CompilerServices.IndexerName("Node")]
        public GraphNode<TKey> this[TKey ID]
        {
            get
            {
                GraphNode<TKey> node;
                // A missing key gives null instead of the KeyNotFoundException the dictionary
                // indexer would throw.
                return m_nodes.TryGetValue(ID, out node) ? node : null;
            }
        }

        /// <summary>
        /// Does this <paramref name="node"/> exist in the graph?
        /// </summary>
        /// <param name="node">The node to search for.</param>
        /// <returns><b>true</b> if the node exists in the graph and <b>false</b> otherwise.</returns>
        public bool ContainsNode(TKey node)
        {
            return m_nodes.ContainsKey(node);
        }

        /// <summary>
        /// Does this <paramref name="node"/> already exist in the graph.
        /// </summary>
        /// <param name="node">The node to search for.</param>
        /// <returns><b>true</b> if the node exists in the graph and <b>false</b> otherwise.</returns>
        public bool ContainsItem(GraphItem<TKey> node)
        {
            // A GraphNode is matched by key, so a node object from another graph with the same key
            // counts as present. A LabelNode is matched by label, and any other item type, or
            // null, yields false.
            GraphNode<TKey> n = node as GraphNode<TKey>;
            if (n != null)
            {
                return ContainsNode(n.Key);
            }
            LabelNode<TKey> m = node as LabelNode<TKey>;
            return m != null && m_metanodes.ContainsKey(m.Label);
        }

        /// <summary>
        /// Returns this graph's copy of the supplied item.
        /// </summary>
        /// <param name="node">The node to search for.</param>
        /// <returns>The copy of the node held by this graph, or <b>null</b> if there is none.</returns>
        public GraphItem<TKey> Items(GraphItem<TKey> node)
        {
            // Maps an item to this graph's instance with the same key or label. The result is null
            // when there is none or when the item is neither a GraphNode nor a LabelNode.
            GraphNode<TKey> n = node as GraphNode<TKey>;
            if (n != null)
            {
                GraphNode<TKey> ic;
                m_nodes.TryGetValue(n.Key, out ic);
                return ic;
            }
            LabelNode<TKey> m = node as LabelNode<TKey>;
            if (m != null)
            {
                LabelNode<TKey> groupNode;
                m_metanodes.TryGetValue(m.Label, out groupNode);
                return groupNode;
            }
            return null;
        }

        /// <summary>
        /// Factory method to create a node in this graph.
        /// </summary>
        protected virtual GraphNode<TKey> 
            CreateNode(EdgeFlags type, TKey key, int level, int depth, int bound)
        {
            // Virtual so subclasses such as ConcreteGraph return a derived node type.
            // AddOrUpdateNode calls it only for keys not yet present.
            return new GraphNode<TKey>(type, key, level, depth, bound);
        }

        /// <summary>
        /// Factory method to create an edge state in this graph.
        /// </summary>
        internal virtual EdgeState<TKey> CreateEdgeState(EdgeFlags connectionType,
            int id)
        {
            // Virtual so subclasses return a derived state type. CreateDefaultEdgeState always
            // goes through it.
            return new EdgeState<TKey>(connectionType, id);
        }

        /// <summary>
        /// Factory method to create an edge state in this graph.
        /// </summary>
        internal EdgeState<TKey> CreateDefaultEdgeState(EdgeFlags connectionType)
        {
            // Passes Unset as the id, which is how the ConcreteGraph filter and limit helpers
            // obtain their states.
            return CreateEdgeState(connectionType, Unset);
        }
        #endregion

        #region Modification Methods

        /// <summary>
        /// The graph-wide depth and flags are updated before the lookup, so they change even when
        /// the node exists and Merge reports Unchanged. For example, a Direct node of depth 5 in a
        /// graph whose MaxDepth is 3 raises MaxDepth to 5 in all three outcomes.
        /// </summary>
        internal UpdateResult AddOrUpdateNode(TKey key, EdgeFlags type,
            int level, int depth, int bound, out GraphNode<TKey> node)
        {
            // Only nodes carrying the Direct bit count towards MaxDepth, and a depth equal to
            // Unset is skipped.
            if ((type & EdgeFlags.Direct) != 0 && depth != Unset)
            {
                m_stMaxPathLength = Math.Max(depth, m_stMaxPathLength);
            }

            m_eGraphType |= type;

            // If the Node doesn't exist, create it
            if (m_nodes.TryGetValue(key, out node))
            {
                // An existing node keeps its object. Merge folds in the new values, and its
                // boolean result chooses Merged or Unchanged.
                return node.Merge(type, level, depth, bound)
                    ? UpdateResult.Merged : UpdateResult.Unchanged;
            }

            // Only new keys reach the factory, so each key maps to exactly one node object for the
            // graph's lifetime unless RemoveItem drops it.
            node = CreateNode(type, key, level, depth, bound);
            m_nodes.Add(key, node);

            return UpdateResult.Added;
        }

        /// <summary>
        /// Shorthand used for roots: the level doubles as the depth and the bound is Unset.
        /// </summary>
        internal UpdateResult AddNode(TKey key, EdgeFlags type,
            int level, out GraphNode<TKey> node)
        {
            return AddOrUpdateNode(key, type, level, 
                level, Unset, out node);
        }

        /// <summary>
        /// Dispatches on runtime type. A GraphNode's key, flags, level, depth and bound go to
        /// AddOrUpdateNode, and a LabelNode's label and level go to AddLabel. Any other item gives
        /// Unchanged with a null out value. Otherwise graphNode is this graph's instance, not the
        /// argument.
        /// </summary>
        internal UpdateResult AddItem(GraphItem<TKey> item, out GraphEntity<TKey> graphNode)
        {
            GraphNode<TKey> node = item as GraphNode<TKey>;
            if (node != null)
            {
                GraphNode<TKey> added;
                UpdateResult result = AddOrUpdateNode(node.Key, item.Flags,
                    item.MaxLevel, item.MaxDepth, item.Bound, out added);
                graphNode = added;
                return result;
            }

            LabelNode<TKey> groupNode = item as LabelNode<TKey>;
            if (groupNode != null)
            {
                LabelNode<TKey> addedLabel;
                UpdateResult labelResult = AddLabel(groupNode.Label, item.MaxLevel, out addedLabel);
                graphNode = addedLabel;
                return labelResult;
            }

            graphNode = null;
            return UpdateResult.Unchanged;
        }

        /// <summary>
        /// A new pair stores the supplied state object and links child to parent in both
        /// directions. For a pair already present, the stored state is kept and Merge folds the new
        /// one into it. The lists are left alone in that case, so repeating AddEdge never adds the
        /// child or parent twice.
        /// </summary>
        internal UpdateResult AddEdge(GraphEntity<TKey> parent,
            GraphNode<TKey> child, EdgeState<TKey> connection)
        {
            NodePair<TKey> key = new NodePair<TKey>(parent, child);
            EdgeState<TKey> temp;
            if (m_edges.TryGetValue(key, out temp))
            {
                // The edge is already in this graph.
                return temp.Merge(connection) ?
                    UpdateResult.Merged : UpdateResult.Unchanged;
            }
            m_edges.Add(key, connection);
            parent.AddChild(child);
            child.AddParent(parent);

            return UpdateResult.Added;
        }

        /// <summary>
        /// Removes the entity from its dictionary and then every edge that touches it, unlinking
        /// the entity from the other endpoint's lists. When the entity was not present, no edges
        /// are touched and false is returned.
        /// </summary>
        internal bool RemoveItem(GraphEntity<TKey> node)
        {
            bool wasRemoved = false;
            GraphNode<TKey> graphNode = node as GraphNode<TKey>;
            if (graphNode != null)
            {
                wasRemoved = m_nodes.Remove(graphNode.Key);
            }
            else
            {
                LabelNode<TKey> labelNode = node as LabelNode<TKey>;
                if (labelNode != null)
                {
                    wasRemoved = m_metanodes.Remove(labelNode.Label);
                }
            }

            if (wasRemoved)
            {
                // Matching keys are collected first and removed afterwards because a Dictionary
                // cannot be modified while its Keys are being enumerated.
                List<NodePair<TKey>> keysToBeRemoved =
                    new List<NodePair<TKey>>();

                bool found;
                foreach (NodePair<TKey> key in m_edges.Keys)
                {
                    found = false;
                    // An incoming edge: the parent drops the removed item from its children.
                    if (key.Child == node)
                    {
                        found = true;
                        ((GraphEntity<TKey>)key.Parent).RemoveChild(graphNode);
                    }
                    // An outgoing edge: the child drops the removed item from its parents. A
                    // self-loop matches both tests, and found still adds its key once.
                    if (key.Parent == node)
                    {
                        found = true;
                        ((GraphNode<TKey>)key.Child).RemoveParent(node);
                    }
                    if (found)
                    {
                        keysToBeRemoved.Add(key);
                    }
                }

                foreach (NodePair<TKey> key in keysToBeRemoved)
                {
                    m_edges.Remove(key);
                }
            }
            return wasRemoved;
        }
        #endregion

        #region Node Access
        /// <summary>
        /// Access to the label node with the given key.
        /// </summary>
        /// <param name="id">The key of the label node.</param>
        /// <returns>The label node if <paramref name="id"/> exists in the graph and
        /// <b>null</b> otherwise.</returns>
        public LabelNode<TKey> GetLabelNode(LabelKey id)
        {
            LabelNode<TKey> node;
            return m_metanodes.TryGetValue(id, out node) ? node : null;
        }

        /// <summary>
        /// Returns the parents of the supplied item.
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public override ICollection<GraphItem<TKey>> GetIncoming(GraphItem<TKey> node)
        {
            // The cast requires a GraphEntity. The answer comes from the entity's own Parents
            // collection, not from m_edges.
            GraphEntity<TKey> n = (GraphEntity<TKey>)node;
            return n.Parents;
        }

        internal override ICollection<GraphItem<TKey>> GetOutgoing(GraphItem<TKey> node,
            TraversalMode types)
        {
            // Returns every child whatever traversal mode is passed.
            GraphEntity<TKey> n = (GraphEntity<TKey>)node;
            return n.Children;
        }

        /// <summary>
        /// id is the label's level. As in AddOrUpdateNode, it raises MaxDepth even when the label
        /// already exists. An existing label is returned as is with no merge of the level, and only
        /// a new label's flags reach m_eGraphType.
        /// </summary>
        internal UpdateResult AddLabel(LabelKey metanodeID, int id,
            out LabelNode<TKey> metanode)
        {
            if (id != Unset)
            {
                m_stMaxPathLength = Math.Max(id, m_stMaxPathLength);
            }
            if (m_metanodes.TryGetValue(metanodeID, out metanode))
            {
                return UpdateResult.Unchanged;
            }
            metanode = new LabelNode<TKey>(metanodeID, id);
            m_eGraphType |= metanode.Flags;
            m_metanodes.Add(metanodeID, metanode);
            return UpdateResult.Added;
        }

        #region Iteration Methods
        /// <summary>
        /// The nodes of this graph.
        /// </summary>
        public ICollection<GraphNode<TKey>> Nodes
        {
            // A live view over the dictionary values, so adding or removing nodes while
            // enumerating it throws.
            get { return m_nodes.Values; }
        }

        /// <summary>
        /// The label nodes of this graph.
        /// </summary>
        public ICollection<LabelNode<TKey>> Labels
        {
            get { return m_metanodes.Values; }
        }

        /// <summary>
        /// Enumerates the nodes and then the label nodes of this graph.
        /// </summary>
        public System.Collections.Generic.IEnumerable<GraphItem<TKey>> BasicNodes
        {
            get
            {
                // Lazy iterator: all nodes come first, then all labels, and the dictionaries are
                // read only as the caller advances.
                foreach (var node in m_nodes.Values)
                {
                    yield return node;
                }

                foreach (var mn in m_metanodes.Values)
                {
                    yield return mn;
                }
            }
        }

        /// <summary>
        /// Enumerates all edges in the graph.
        /// </summary>
        public System.Collections.Generic.IEnumerable<EdgeRecord<TKey>> Edges
        {
            get
            {
                // Records are built on demand from each key and state, in dictionary order.
                foreach (var kvp in m_edges)
                {
                    yield return new EdgeRecord<TKey>(kvp.Key, kvp.Value);
                }
            }
        }

        #endregion

        #endregion

        /// <summary>
        /// Returns the state of the edge between the supplied pair of nodes.
        /// </summary>
        /// <param name="connection"></param>
        /// <returns>The edge state, or <b>null</b> if there is no such edge.</returns>
        public override EdgeState<TKey> GetEdgeState(NodePair<TKey> connection)
        {
            // Returns null instead of throwing for a missing pair. CollectThroughEdge turns that
            // null into an ArgumentException.
            EdgeState<TKey> c;
            m_edges.TryGetValue(connection, out c);
            return c;
        }

        /// <summary>
        /// Looks up the edge between the supplied pair of nodes.
        /// </summary>
        /// <param name="pn"></param>
        /// <param name="nk"></param>
        /// <returns></returns>
        public bool TryGetEdge(NodePair<TKey> pn,
            out EdgeRecord<TKey> nk)
        {
            EdgeState<TKey> g;
            if (m_edges.TryGetValue(pn, out g))
            {
                nk = new EdgeRecord<TKey>(pn, g);
                return true;
            }
            // On a miss, nk is the default EdgeRecord and the result is false.
            nk = default(EdgeRecord<TKey>);
            return false;
        }

        /// <summary>
        /// Looks up the edge between <paramref name="parent"/> and <paramref name="child"/>.
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="child"></param>
        /// <param name="ggc"></param>
        /// <returns></returns>
        public bool TryGetEdgeBetween(GraphItem<TKey> parent,
            GraphItem<TKey> child, out EdgeRecord<TKey> ggc)
        {
            // Builds the pair key from the two items and defers to TryGetEdge.
            NodePair<TKey> pair = new NodePair<TKey>(parent, child);
            return TryGetEdge(pair, out ggc);
        }

        /// <summary>
        /// Merges the <paramref name="merger"/> passed into its self.
        /// </summary>
        /// <param name="merger">What to merge leaving itself unchanged.</param>
        public bool MergeFrom(Graph<TKey> merger)
        {
            // Runs four passes: nodes, labels, edges out of nodes, then edges out of labels. Edges
            // come last because ConnectionsMergeNodeLT looks up both endpoints with the dictionary
            // indexer, which throws for a key not yet added. changed becomes true when any node,
            // label or edge is Added or Merged; the graph-wide fields set afterwards do not affect
            // it.
            bool changed = false;
            GraphEntity<TKey> t;
            foreach (GraphNode<TKey> node in merger.m_nodes.Values)
            {
                // merge the node
                if (AddItem(node, out t) != UpdateResult.Unchanged)
                {
                    changed = true;
                }
            }

            LabelNode<TKey> m;
            foreach (LabelNode<TKey> node in merger.m_metanodes.Values)
            {
                // merge the node
                if (AddLabel(node.Label, node.MaxLevel, out m) != UpdateResult.Unchanged)
                {
                    changed = true;
                }
            }

            foreach (GraphNode<TKey> node in merger.m_nodes.Values)
            {
                // The first pass added every source key, so this lookup finds the node.
                GraphNode<TKey> reference = m_nodes[node.Key];
                if (ConnectionsMergeNodeLT(reference, node, merger))
                {
                    changed = true;
                }
            }

            foreach (LabelNode<TKey> node in merger.m_metanodes.Values)
            {
                // The second pass added every source label, so this lookup finds it.
                LabelNode<TKey> reference = m_metanodes[node.Label];
                if (ConnectionsMergeNodeLT(reference, node, merger))
                {
                    changed = true;
                }
            }

            // The depth and flags are combined with the source's; the required count and frozen
            // state are copied from it.
            m_stMaxPathLength = Math.Max(m_stMaxPathLength, merger.m_stMaxPathLength);
            m_eGraphType |= merger.m_eGraphType;
            m_stRequiredNodes = merger.m_stRequiredNodes;
            m_bFrozen = merger.m_bFrozen;

            // Paths are rebuilt from the merged structure even when nothing changed.
            ComputePriorityList();
            return changed;
        }

        /// <summary>
        /// Copies each outgoing edge of sourceNode onto targetNode. Each child is mapped to this
        /// graph's node by key, and its state is read from source and passed through Copy. AddEdge
        /// then adds the edge or merges into an existing one. For example, with A→B in both graphs,
        /// the pair is merged and the result counts only if Merge reports a change.
        /// </summary>
        private bool ConnectionsMergeNodeLT(GraphEntity<TKey> targetNode,
            GraphEntity<TKey> sourceNode, Graph<TKey> source)
        {
            bool changed = false;
            ICollection<GraphItem<TKey>> children = sourceNode.Children;
            GraphNode<TKey> destChild;
            NodePair<TKey> pair;
            foreach (GraphNode<TKey> c in children)
            {
                destChild = m_nodes[c.Key];
                pair = new NodePair<TKey>(sourceNode, c);

                if (AddEdge(targetNode, destChild,
                    source.GetEdgeState(pair).Copy()) !=
                    UpdateResult.Unchanged)
                {
                    changed = true;
                }
            }
            return changed;
        }

        #region Graph Iteration functions

        /// <summary>
        /// First pass: every marked node gets depth int.MinValue and level Unset. Second pass: each
        /// anchored node spreads its level outward. Because every reset happens before any
        /// adjustment, a node reached from two anchors keeps the combined result. For example,
        /// anchors of level 4 then 7 reaching the same marked node leave its depth
        /// Max(Max(MinValue, 4), 7) = 7.
        /// </summary>
        internal void RefreshLevels()
        {
            foreach (GraphNode<TKey> node in Nodes)
            {
                if (node.IsMarked)
                {
                    node.SetMaxDepth(int.MinValue);
                    node.SetMaxLevel(Unset);
                }
            }
            foreach (GraphNode<TKey> node in Nodes)
            {
                if (node.IsAnchored)
                {
                    AdjustLevels(node);
                }
            }
        }

        /// <summary>
        /// Walks Structural edges from the anchor with one adjuster whose Level is the anchor's
        /// level. Walk applies AdjustLower and WalkReverse applies AdjustUpper.
        /// </summary>
        private void AdjustLevels(GraphNode<TKey> node)
        {
            LevelAdjuster adjuster = new LevelAdjuster();
            adjuster.Level = node.MaxLevel;
            Walk(node, false, EdgeFlags.Structural, adjuster.AdjustLower);
            WalkReverse(node, false, EdgeFlags.Structural, adjuster.AdjustUpper);
        }

        /// <summary>
        /// Collects the items above and below <paramref name="node"/>.
        /// </summary>
        public ChangeSet<TKey> Traverse(GraphEntity<TKey> node,
            Predicate<GraphItem<TKey>> predicate, bool stopAtLabels, IProgressSink progress)
        {
            // The start sets depend on the node's kind. A label uses one list for both roots and
            // leaves, filled with the targets of its Direct edges, and limits label expansion to
            // itself. An unanchored entity searches for roots and leaves over all edge kinds. An
            // anchored entity is its own root and leaf. Ancestors are then collected from every
            // root and descendants from every leaf, all into one ChangeSet.
            ChangeSet<TKey> changes = new ChangeSet<TKey>();
            IList<GraphEntity<TKey>> roots, leaves;
            ICollection<LabelNode<TKey>> labels = null;
            LabelNode<TKey> label = node as LabelNode<TKey>;
            if (label != null)
            {
                // AncestorVisitor expands only labels in this collection, so only this label's
                // outgoing edges are followed.
                labels = new LabelNode<TKey>[] { label };
                List<GraphEntity<TKey>> found = new List<GraphEntity<TKey>>();
                roots = found;
                // Both names refer to one list, so each Direct target is walked both as a root and
                // as a leaf.
                leaves = found;
                foreach (EdgeRecord<TKey> edge in GetEdges(label))
                {
                    // Bit test: any edge whose flags include Direct qualifies.
                    if ((edge.Flags & EdgeFlags.Direct) != 0)
                    {
                        roots.Add((GraphEntity<TKey>)edge.Target);
                    }
                }
            }
            else if (!node.IsAnchored)
            {
                roots = FindRoots(node, predicate, changes);
                leaves = FindLeaves(node, predicate, changes);
            }
            else
            {
                GraphEntity<TKey>[] single = new GraphEntity<TKey>[] { node };
                leaves = single;
                roots = single;
            }

            foreach (GraphEntity<TKey> root in roots)
            {
                // progress may be null. It is stepped once per root and once per leaf, so a label
                // with 3 Direct targets gives 6 steps.
                if (progress != null)
                {
                    progress.Step();
                }
                CollectAncestors(root, labels, stopAtLabels, predicate, changes);
            }

            foreach (GraphEntity<TKey> leaf in leaves)
            {
                if (progress != null)
                {
                    progress.Step();
                }
                CollectDescendants(leaf, predicate, changes);
            }
            return changes;
        }

        public ChangeSet<TKey> TraverseWithSink(GraphEntity<TKey> node, bool stopAtLabels,
            IProgressSink progress)
        {
            // Same traversal with no filter.
            return Traverse(node, null, stopAtLabels, progress);
        }

        public ChangeSet<TKey> Collect(GraphEntity<TKey> node, bool stopAtLabels)
        {
            // No filter and no progress reporting.
            return Traverse(node, null, stopAtLabels, null);
        }

        public ChangeSet<TKey> CollectFiltered(GraphEntity<TKey> node,
            Predicate<GraphItem<TKey>> predicate, bool stopAtLabels)
        {
            // Filtered traversal without progress reporting.
            return Traverse(node, predicate, stopAtLabels, null);
        }

        /// <summary>
        /// Collects the items above and below the edge <paramref name="throughEdge"/>.
        /// </summary>
        public ChangeSet<TKey> CollectThroughEdge(NodePair<TKey> throughEdge, bool stopAtLabels)
        {
            // Works like Traverse but splits the traversal at the edge: roots come from the parent
            // side and leaves from the child side. Throws ArgumentException when either end is not
            // a GraphEntity or when the graph holds no state for the pair.
            ChangeSet<TKey> changes = new ChangeSet<TKey>();
            IList<GraphEntity<TKey>> roots, leaves;
            ICollection<LabelNode<TKey>> labels = null;
            GraphEntity<TKey> parent = throughEdge.Parent as GraphEntity<TKey>;
            GraphEntity<TKey> child = throughEdge.Child as GraphEntity<TKey>;
            if (parent == null || child == null)
            {
                throw new ArgumentException("Invalid edge, it must be between two SingleGraphNodes", "throughEdge");
            }

            EdgeState<TKey> state = GetEdgeState(throughEdge);
            if (state == null)
            {
                throw new ArgumentException("Edge doesn't exist in graph");
            }
            // The edge itself is recorded first, whether or not either walk reaches it.
            changes.AddEdge(new EdgeRecord<TKey>(throughEdge, state));

            // A label parent contributes its Direct targets as roots and restricts label expansion
            // to itself.
            LabelNode<TKey> label = parent as LabelNode<TKey>;
            if (label != null)
            {
                roots = new List<GraphEntity<TKey>>();
                labels = new LabelNode<TKey>[] { label };
                foreach (EdgeRecord<TKey> edge in GetEdges(label))
                {
                    // Exact comparison: only edges whose flags equal Direct count, unlike the bit
                    // test in Traverse.
                    if (edge.Flags == EdgeFlags.Direct)
                    {
                        roots.Add((GraphEntity<TKey>)edge.Target);
                    }
                }
            }
            else if (!parent.IsAnchored)
            {
                roots = FindRoots(parent, null, changes);
            }
            else
            {
                roots = new GraphEntity<TKey>[] { parent };
            }

            // The child side does not depend on the parent's kind: an unanchored child searches
            // for leaves, and an anchored one is its own leaf.
            if (!child.IsAnchored)
            {
                leaves = FindLeaves(child, null, changes);
            }
            else
            {
                leaves = new GraphEntity<TKey>[] { child };
            }

            foreach (GraphEntity<TKey> root in roots)
            {
                CollectAncestors(root, labels, stopAtLabels, null, changes);
            }

            foreach (GraphEntity<TKey> leaf in leaves)
            {
                CollectDescendants(leaf, null, changes);
            }
            return changes;
        }

        private void CollectAncestors(GraphEntity<TKey> node,
            ICollection<LabelNode<TKey>> labels, bool stopAtLabels,
            Predicate<GraphItem<TKey>> predicate, ChangeSet<TKey> changes)
        {
            // All visitor fields are set before Walk because Visit reads them on every callback.
            AncestorVisitor visitor = new AncestorVisitor();
            visitor.Labels = labels;
            visitor.StopAtLabels = stopAtLabels;
            visitor.Filter = predicate;
            visitor.Changes = changes;
            visitor.Owner = this;
            Walk(node, true, EdgeFlags.Direct, visitor.Visit);
        }

        private IList<GraphEntity<TKey>> FindRoots(GraphEntity<TKey> node,
            Predicate<GraphItem<TKey>> predicate, ChangeSet<TKey> changes)
        {
            // Walks every edge kind from node, and ListCollector.Visit decides what enters
            // Results. The list is returned as filled.
            ListCollector collector = new ListCollector();
            collector.Filter = predicate;
            collector.Changes = changes;
            collector.Owner = this;
            collector.Results = new List<GraphEntity<TKey>>();
            Walk(node, true, EdgeFlags.All, collector.Visit);
            return collector.Results;
        }

        private void CollectDescendants(GraphEntity<TKey> node,
            Predicate<GraphItem<TKey>> predicate, ChangeSet<TKey> changes)
        {
            // Walks Direct edges in reverse from the leaf, and DescendantVisitor records the
            // root's incoming structure when the walk reaches it.
            DescendantVisitor visitor = new DescendantVisitor();
            visitor.Filter = predicate;
            visitor.Changes = changes;
            visitor.Owner = this;
            WalkReverse(node, true, EdgeFlags.Direct, visitor.Visit);
        }

        private IList<GraphEntity<TKey>> FindLeaves(GraphEntity<TKey> node,
            Predicate<GraphItem<TKey>> predicate, ChangeSet<TKey> changes)
        {
            // Walks every edge kind in reverse, and UpstreamCollector.Visit fills Results, which
            // is returned as filled.
            UpstreamCollector collector = new UpstreamCollector();
            collector.Filter = predicate;
            collector.Changes = changes;
            collector.Owner = this;
            collector.Results = new List<GraphEntity<TKey>>();
            WalkReverse(node, true, EdgeFlags.All, collector.Visit);
            return collector.Results;
        }

        /// <summary>
        /// Breadth-first walk from startingNode over outgoing edges. A target is followed only when
        /// the walk's visit map records it with a smaller value than the current item. Each
        /// followed target and its edge go into heap, and the target is queued only when AddNode
        /// reports it new, which prevents revisits. For example, with the current item at 3 and
        /// targets at 1 and 5, only the first is followed.
        /// </summary>
        private void FollowOutgoing(GraphItem<TKey> startingNode,
            IDictionary<GraphItem<TKey>, int> visitMap, ChangeSet<TKey> heap)
        {
            Queue<GraphItem<TKey>> _stack = new Queue<GraphItem<TKey>>();
            _stack.Clear();

            _stack.Enqueue(startingNode);
            heap.AddNode(startingNode);
            while (_stack.Count > 0)
            {
                GraphItem<TKey> curNode = _stack.Dequeue();
                // The indexer throws for an item absent from the map, so startingNode must already
                // be recorded by the walk.
                int mapNodeDepth =
                    visitMap[curNode];

                ICollection<EdgeRecord<TKey>> hb =
                    GetEdges(curNode);

                GraphItem<TKey> pNode;
                foreach (EdgeRecord<TKey> nk in hb)
                {
                    pNode = nk.Target;

                    int visitedId;
                    // Targets missing from the map are skipped, as are those with an equal or
                    // larger value.
                    if (visitMap.TryGetValue(pNode, out visitedId) &&
                        visitedId < mapNodeDepth)
                    {
                        bool q1 =
                            heap.AddNode(pNode);
                        heap.AddEdge(new EdgeRecord<TKey>(curNode, pNode,
                            nk.State));
                        // The edge is recorded even for a target already in heap; only queueing
                        // depends on q1.
                        if (q1)
                        {
                            _stack.Enqueue(pNode);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of FollowOutgoing over incoming edges. Sources that are not GraphNode instances
        /// are skipped, and each edge is recorded in its stored direction, from source to the
        /// current item.
        /// </summary>
        private void FollowIncoming(GraphNode<TKey> startingNode,
            IDictionary<GraphItem<TKey>, int> visitMap,
            ChangeSet<TKey> heap)
        {
            Queue<GraphItem<TKey>> _stack = new Queue<GraphItem<TKey>>();
            _stack.Clear();

            _stack.Enqueue(startingNode);
            heap.AddNode(startingNode);
            while (_stack.Count > 0)
            {
                GraphItem<TKey> _node = _stack.Dequeue();
                int mapId = visitMap[_node];

                ICollection<EdgeRecord<TKey>> hb =
                    GetIncomingEdges(_node);

                GraphNode<TKey> pNode;
                foreach (EdgeRecord<TKey> nk in hb)
                {
                    pNode = nk.Source as GraphNode<TKey>;

                    int visitedId;

                    if (pNode != null &&
                        visitMap.TryGetValue(pNode, out visitedId) && visitedId < mapId)
                    {
                        bool q1 =
                            heap.AddNode(pNode);
                        heap.AddEdge(new EdgeRecord<TKey>(pNode, _node,
                                nk.State));
                        if (q1)
                        {
                            _stack.Enqueue(pNode);
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Creates a shallow copy of this graph.
        /// </summary>
        public virtual Graph<TKey> Clone()
        {
            // Virtual so subclasses return their own type; ConcreteGraph overrides it.
            return new Graph<TKey>(this);
        }

        /// <summary>
        /// Holds the anchor's level for one AdjustLevels call. Both callbacks act on the callback's
        /// parent item, only when it is marked, and return Skip otherwise. AdjustLower caps the
        /// item's level at Level and AdjustUpper raises its depth to at least Level. With Level 4,
        /// a level of 6 becomes 4 and a depth of 2 becomes 4.
        /// </summary>
        private sealed class LevelAdjuster
        {
            public int Level;

            public VisitResult AdjustLower(GraphItem<TKey> parent,
                GraphItem<TKey> child, IDictionary<GraphItem<TKey>, int> container)
            {
                if (parent.IsMarked)
                {
                    ((GraphNode<TKey>)parent).SetMaxLevel(Math.Min(Level,
                        parent.MaxLevel));
                    return VisitResult.Continue;
                }
                return VisitResult.Skip;
            }

            public VisitResult AdjustUpper(GraphItem<TKey> parent,
                GraphItem<TKey> child, IDictionary<GraphItem<TKey>, int> container)
            {
                if (parent.IsMarked)
                {
                    ((GraphNode<TKey>)parent).SetMaxDepth(Math.Max(Level,
                        parent.MaxDepth));
                    return VisitResult.Continue;
                }
                return VisitResult.Skip;
            }
        }

        /// <summary>
        /// Accepts only anchored items that pass Filter, where a null Filter accepts all, and
        /// returns Skip for the rest. For a label allowed by Labels, where null allows every label,
        /// it runs FollowOutgoing with the walk's visit map. It then returns Prune when
        /// StopAtLabels is set and Continue otherwise.
        /// </summary>
        private sealed class AncestorVisitor
        {
            public ICollection<LabelNode<TKey>> Labels;
            public bool StopAtLabels;
            public Predicate<GraphItem<TKey>> Filter;
            public ChangeSet<TKey> Changes;
            public Graph<TKey> Owner;

            public VisitResult Visit(GraphItem<TKey> parent,
                GraphItem<TKey> child, IDictionary<GraphItem<TKey>, int> container)
            {
                if (parent.IsAnchored)
                {
                    if (Filter == null || Filter(parent))
                    {
                        LabelNode<TKey> m = parent as LabelNode<TKey>;
                        if (m != null)
                        {
                            if (Labels == null || Labels.Contains(m))
                            {
                                Owner.FollowOutgoing(m, container, Changes);
                                if (StopAtLabels)
                                {
                                    return VisitResult.Prune;
                                }
                            }
                        }
                        return VisitResult.Continue;
                    }
                }
                return VisitResult.Skip;
            }
        }

        private sealed partial class ListCollector
        {
            /// <summary>
            /// FindRoots sets these before Walk runs and returns Results afterwards.
            /// </summary>
            public Predicate<GraphItem<TKey>> Filter;
            public ChangeSet<TKey> Changes;
            public Graph<TKey> Owner;
            public List<GraphEntity<TKey>> Results;
        }

        /// <summary>
        /// Accepts non-null anchored items that pass Filter and returns Skip for the rest. On
        /// reaching the graph's root, it runs FollowIncoming from the root with the walk's visit
        /// map and returns Stop; other accepted items give Continue.
        /// </summary>
        private sealed class DescendantVisitor
        {
            public Predicate<GraphItem<TKey>> Filter;
            public ChangeSet<TKey> Changes;
            public Graph<TKey> Owner;

            public VisitResult Visit(GraphItem<TKey> parent,
                GraphItem<TKey> child, IDictionary<GraphItem<TKey>, int> container)
            {
                if (parent != null && parent.IsAnchored)
                {
                    if (Filter == null || Filter(parent))
                    {
                        if (parent == Owner.Root)
                        {
                            Owner.FollowIncoming(Owner.Root, container, Changes);
                            return VisitResult.Stop;
                        }
                        return VisitResult.Continue;
                    }
                }
                return VisitResult.Skip;
            }
        }

        private sealed partial class UpstreamCollector
        {
            /// <summary>
            /// FindLeaves sets these before WalkReverse runs and returns Results afterwards.
            /// </summary>
            public Predicate<GraphItem<TKey>> Filter;
            public ChangeSet<TKey> Changes;
            public Graph<TKey> Owner;
            public List<GraphEntity<TKey>> Results;
        }
    }
}

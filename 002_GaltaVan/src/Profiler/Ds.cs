/*
 * Holds profiler object graphs and the lookup structures built over them. NodeGraph<TKey> keeps
 * nodes by id, link nodes by LinkKey and edge data by source/target pair, and AddNode, AddEdge and
 * RemoveItem keep each vertex's parent and child lists in step with the edge dictionary.
 * InstanceGraph makes that graph build KeyedNode and LinkData objects, and InstanceSet groups
 * instance keys into InstanceNode objects over such a graph and can copy or merge them.
 * InstanceDictionary maps instance keys to values, first in a hash dictionary and, once it grows
 * past a threshold, in arrays indexed through an IdSource. Updates and dense lookups go through a
 * GraphContext, whose EnsureAccess is called before the guarded work and whose ReleaseAccess is
 * called by FinishUpdate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Profiler
{
    public partial class InstanceSet : GraphBase<InstanceKey>
    {
        /// <summary>
        /// Shared context: a copy made by the private constructor reuses the same object. It backs
        /// CreateSource and the access calls in PrepareUpdate and FinishUpdate.
        /// </summary>
        GraphContext context;
        /// <summary>
        /// Groups of instance keys; FindNodeFor scans them in array order, so the first group that
        /// holds a key wins. Every constructor sets it to an array, so it is never null.
        /// </summary>
        InstanceNode[] instanceNodes;

        /// <summary>
        /// Starts with no instance nodes; SetInstances or MergeFrom fill them in later.
        /// </summary>
        public InstanceSet(
            GraphContext context,
            InstanceGraph graph,
            GraphOptions options
        ) : base(graph, options)
        {
            instanceNodes = new InstanceNode[0];
            this.context = context;
        }

        /// <summary>
        /// Each node is rebuilt with this set as its owner, and MapNode records the old/new pair so
        /// the base class can translate references from the source set into this copy.
        /// </summary>
        InstanceSet(InstanceSet other, bool deep)
            : base(other, deep)
        {
            instanceNodes = new InstanceNode[0];
            context = other.context;
            instanceNodes = new InstanceNode[other.instanceNodes.Length];
            for (int index = 0; index < instanceNodes.Length; index++)
            {
                instanceNodes[index] = new InstanceNode(this, other.instanceNodes[index]);
                MapNode(instanceNodes[index], other.instanceNodes[index]);
            }
        }

        internal GraphContext GetContext()
        {
            return context;
        }

        /// <summary>
        /// The base class calls this hook to copy a set; routing it to the private constructor
        /// makes sure the node copies and their mappings are made.
        /// </summary>
        protected override GraphBase<InstanceKey> CreateCopy(bool deep)
        {
            return new InstanceSet(this, deep);
        }

        /// <summary>
        /// The result array follows the source's order. A source node that Matches finds here is
        /// merged into the existing node; otherwise a copy owned by this set is made. Nodes of this
        /// set with no counterpart in the source are left out, because instanceNodes is replaced by
        /// the new array. Example: this set has A and B, the source has B' and C, and B' matches B;
        /// the result is [B after merging B', copy of C], and A is gone.
        /// </summary>
        public override NodeResult<InstanceKey> MergeFrom(
            GraphBase<InstanceKey> other,
            NodeResult<InstanceKey> result
        )
        {
            // A set of another type throws InvalidCastException here.
            InstanceSet source = (InstanceSet)other;
            InstanceNode[] merged = new InstanceNode[source.instanceNodes.Length];
            for (int index = 0; index < merged.Length; index++)
            {
                FindClosure closure = new FindClosure();
                closure.Node = source.instanceNodes[index];
                // Array.Find returns the first node the closure accepts, or null when none does.
                InstanceNode existing = Array.Find(instanceNodes, new Predicate<InstanceNode>(closure.Matches));
                if (existing != null)
                {
                    existing.Merge(closure.Node);
                    merged[index] = existing;
                }
                else
                {
                    InstanceNode copy = new InstanceNode(this, closure.Node);
                    merged[index] = copy;
                    ((InstanceSet)other).MapNode(closure.Node, copy);
                }
            }
            // The set's own nodes are replaced before the base merge runs, so anything the base
            // reads through Nodes, Count or FindNodeFor already sees the merged list.
            instanceNodes = merged;
            NodeResult<InstanceKey> mergeResult = base.MergeFrom(other, result);
            return mergeResult;
        }

        /// <summary>
        /// Pairs with FinishUpdate: access to the shared context is taken before an update so that
        /// FinishUpdate has access to release.
        /// </summary>
        protected override void PrepareUpdate()
        {
            context.EnsureAccess();
        }

        protected override void FinishUpdate()
        {
            context.ReleaseAccess();
        }

        /// <summary>
        /// Each call returns a new source over the shared context.
        /// </summary>
        internal override GraphSource<InstanceKey> CreateSource()
        {
            return new InstanceSource(context);
        }

        internal override NodeState<InstanceKey> CreateState()
        {
            return new NodeState<InstanceKey>();
        }

        /// <summary>
        /// Appends nodes to the existing ones and checks each against every node already accepted,
        /// including earlier nodes from the same call. If a conflict throws, instanceNodes keeps
        /// its old contents, but nodes accepted earlier in this call have already had SetOwner
        /// called.
        /// </summary>
        public void SetInstances(
            ICollection<InstanceNode> nodes
        )
        {
            List<InstanceNode> all = new List<InstanceNode>(instanceNodes);
            // One delegate is bound to a single closure; updating closure.Node on each pass makes
            // that same predicate test the current node, so no new delegate is needed per item.
            Predicate<InstanceNode> conflict = null;
            AddClosure closure = new AddClosure();
            foreach (InstanceNode node in nodes)
            {
                closure.Node = node;
                if (conflict == null)
                {
                    conflict = new Predicate<InstanceNode>(closure.Conflicts);
                }
                if (all.Find(conflict) != null)
                {
                    throw new InvalidOperationException(
                        "Cannot have two related instances nodes of the same type"
                    );
                }
                all.Add(node);
                // The owner is set only after the conflict check has passed for this node.
                node.SetOwner(this);
            }
            // The field is published only after every node has passed, so a throw part-way through
            // leaves the array as it was.
            instanceNodes = all.ToArray();
        }

        /// <summary>
        /// Linear scan: the cost grows with the number of groups times the cost of each Contains
        /// call. Returns null when no group holds the key.
        /// </summary>
        internal override GraphNode<InstanceKey> FindNodeFor(InstanceKey key)
        {
            foreach (InstanceNode node in instanceNodes)
            {
                if (node.GetInstances().Contains(key))
                {
                    return node;
                }
            }
            return null;
        }

        /// <summary>
        /// Groups whose Cardinality is 0 are skipped here, while Count still includes them. With
        /// three groups, one of them empty, Count is 3 and Nodes yields 2.
        /// </summary>
        public override IEnumerable<GraphNode<InstanceKey>> Nodes
        {
            get
            {
                foreach (InstanceNode node in instanceNodes)
                {
                    if (node.Cardinality != 0)
                    {
                        yield return node;
                    }
                }
            }
        }

        public override int Count
        {
            get
            {
                return instanceNodes.Length;
            }
        }

        /// <summary>
        /// Compares two keys, with the result depending on whether an earlier call has set related.
        /// Both null gives true; one null gives false. While related is false, plain equality is
        /// enough. Once IsRelatedTo holds, related becomes true and later calls with the same flag
        /// accept only related keys. Example: first call with equal keys returns true and leaves
        /// related false; a call with keys that are related but not equal returns true and sets
        /// related.
        /// </summary>
        static bool KeysMatch(
            NodeKey first,
            NodeKey second,
            ref bool related
        )
        {
            if (first == null || second == null)
            {
                // Casting to object compares references, so an overloaded == on NodeKey cannot
                // affect the null check.
                return (object)first == (object)second;
            }
            if (!related && first.Equals(second))
            {
                return true;
            }
            if (first.IsRelatedTo(second))
            {
                related = true;
                return true;
            }
            return false;
        }

        private sealed partial class FindClosure
        {
            /// <summary>
            /// The source node that Matches compares candidates against during MergeFrom.
            /// </summary>
            public InstanceNode Node;
        }

        private sealed partial class AddClosure
        {
            /// <summary>
            /// The node being added; SetInstances reassigns it before each Conflicts check.
            /// </summary>
            public InstanceNode Node;
        }
    }

    public partial class NodeGraph<TKey> : GraphCore<TKey>
        where TKey : IEquatable<TKey>
    {
        /// <summary>
        /// One EdgeData per source/target pair; adding the same pair again merges into the stored
        /// data instead of adding a second entry.
        /// </summary>
        Dictionary<EdgeKey<TKey>, EdgeData<TKey>> edges;
        Dictionary<EdgeKey<TKey>, bool> edgeMarks;
        /// <summary>
        /// Nodes by id; ContainsNode, the indexer and GetItem all look up by id only.
        /// </summary>
        Dictionary<TKey, Node<TKey>> nodes;
        /// <summary>
        /// Link nodes by LinkKey; they are kept apart from ordinary nodes but share the edge
        /// dictionary.
        /// </summary>
        Dictionary<LinkKey, LinkNode<TKey>> links;
        /// <summary>
        /// Null when the graph was built with a default root id.
        /// </summary>
        Node<TKey> root;
        /// <summary>
        /// Largest finite maxDepth among nodes added with the Strong flag; int.MaxValue depths are
        /// ignored.
        /// </summary>
        int maxReach;
        /// <summary>
        /// Null until CachedNodes is first read or MergeFrom runs. AddNode and AddEdge do not reset
        /// it.
        /// </summary>
        List<NodeGroup<TKey>> cachedNodes;
        /// <summary>
        /// Union of every flag passed to AddNode or AddFlags; MergeFrom replaces it with the other
        /// graph's value.
        /// </summary>
        EdgeFlags flags;
        int generation;
        bool isPartial;

        /// <summary>
        /// A root is created only when rootId differs from default(TKey). For an int key, 0 gives
        /// no root, and flags stays empty. The root is added at depth 0 with no limit.
        /// </summary>
        public NodeGraph(
            TKey rootId
        )
        {
            edges = new Dictionary<EdgeKey<TKey>, EdgeData<TKey>>();
            edgeMarks = new Dictionary<EdgeKey<TKey>, bool>();
            nodes = new Dictionary<TKey, Node<TKey>>();
            links = new Dictionary<LinkKey, LinkNode<TKey>>();
            if (!rootId.Equals(default(TKey)))
            {
                AddNodeSimple(
                    rootId,
                    EdgeFlags.Root,
                    0,
                    out root
                );
                flags = EdgeFlags.Root;
            }
        }

        /// <summary>
        /// The root id is added first, and links is created before MergeFrom, because MergeFrom
        /// adds links and looks them up by key.
        /// </summary>
        public NodeGraph(
            NodeGraph<TKey> other
        )
        {
            edges = new Dictionary<EdgeKey<TKey>, EdgeData<TKey>>();
            edgeMarks = new Dictionary<EdgeKey<TKey>, bool>();
            nodes = new Dictionary<TKey, Node<TKey>>();
            Node<TKey> otherRoot = other.Root;
            if (otherRoot != null)
            {
                AddNodeSimple(
                    otherRoot.Id,
                    EdgeFlags.Root,
                    0,
                    out root
                );
            }
            links = new Dictionary<LinkKey, LinkNode<TKey>>();
            MergeFrom(other);
        }

        public override Node<TKey> Root
        {
            get
            {
                return root;
            }
        }

        public override int MaxReach
        {
            get
            {
                return maxReach;
            }
        }

        /// <summary>
        /// Builds the groups lazily on first use. Each read returns a new read-only wrapper over
        /// the same cached list.
        /// </summary>
        public override ReadOnlyCollection<NodeGroup<TKey>> CachedNodes
        {
            get
            {
                if (cachedNodes == null)
                {
                    RebuildCache();
                }
                return new ReadOnlyCollection<NodeGroup<TKey>>(cachedNodes);
            }
        }

        void RebuildCache(
        )
        {
            cachedNodes = BuildNodeGroups();
        }

        public EdgeFlags Flags
        {
            get
            {
                return flags;
            }
        }

        public int Generation
        {
            get
            {
                return generation;
            }
            internal set
            {
                generation = value;
            }
        }

        public bool IsPartial
        {
            get
            {
                return isPartial;
            }
            internal set
            {
                isPartial = value;
            }
        }

        /// <summary>
        /// Flags are only ever OR-ed in here; nothing in this class clears a bit except MergeFrom,
        /// which replaces the whole value.
        /// </summary>
        internal void AddFlags(
            EdgeFlags added
        )
        {
            flags |= added;
        }

        /// <summary>
        /// Returns null for an unknown id instead of throwing.
        /// </summary>
        public Node<TKey> this[
            TKey id
        ]
        {
            get
            {
                Node<TKey> node;
                if (nodes.TryGetValue(id, out node))
                {
                    return node;
                }
                return null;
            }
        }

        public bool ContainsNode(
            TKey id
        )
        {
            return nodes.ContainsKey(id);
        }

        /// <summary>
        /// Membership goes by id or key, not by reference, so an item with the same id taken from
        /// another graph counts as contained. Items that are neither nodes nor links return false.
        /// </summary>
        public bool ContainsItem(
            GraphItem<TKey> item
        )
        {
            Node<TKey> node = item as Node<TKey>;
            if (node != null)
            {
                return ContainsNode(node.Id);
            }
            LinkNode<TKey> link = item as LinkNode<TKey>;
            return link != null && links.ContainsKey(link.Key);
        }

        /// <summary>
        /// Translates an item into this graph's own instance with the same id or link key. Returns
        /// null when it is absent or of another kind.
        /// </summary>
        public GraphItem<TKey> GetItem(
            GraphItem<TKey> item
        )
        {
            Node<TKey> node = item as Node<TKey>;
            Node<TKey> foundNode;
            if (node != null)
            {
                nodes.TryGetValue(node.Id, out foundNode);
                return foundNode;
            }
            LinkNode<TKey> link = item as LinkNode<TKey>;
            if (link != null)
            {
                LinkNode<TKey> foundLink;
                links.TryGetValue(link.Key, out foundLink);
                return foundLink;
            }
            return null;
        }

        /// <summary>
        /// Every node AddNode creates goes through this factory, so a subclass can supply a derived
        /// node type.
        /// </summary>
        protected virtual Node<TKey> CreateNode(
            EdgeFlags nodeFlags,
            TKey id,
            int minDepth,
            int maxDepth,
            int limit
        )

        {
            return new Node<TKey>(nodeFlags, id, minDepth, maxDepth, limit);
        }

        internal virtual EdgeData<TKey> CreateEdgeData(
            EdgeFlags edgeFlags,
            int limit
        )

        {
            return new EdgeData<TKey>(edgeFlags, limit);
        }

        /// <summary>
        /// A default edge has limit int.MaxValue.
        /// </summary>
        internal EdgeData<TKey> CreateDefaultEdge(
            EdgeFlags edgeFlags
        )

        {
            return CreateEdgeData(
                edgeFlags,
                int.MaxValue
            );
        }

        /// <summary>
        /// Returns Added for a new id; otherwise returns Updated or Unchanged depending on
        /// Node.Update. maxReach and flags change even when the node already exists and Update
        /// reports no change. Example: a Strong node with maxDepth 7 while maxReach is 5 sets
        /// maxReach to 7; the same call with maxDepth int.MaxValue leaves maxReach at 5.
        /// </summary>
        internal UpdateResult AddNode(
            TKey id,
            EdgeFlags nodeFlags,
            int minDepth,
            int maxDepth,
            int limit,
            out Node<TKey> node
        )

        {
            if ((nodeFlags & EdgeFlags.Strong) != 0 && maxDepth != int.MaxValue)
            {
                maxReach = System.Math.Max(maxDepth, maxReach);
            }
            flags |= nodeFlags;
            if (nodes.TryGetValue(id, out node))
            {
                if (node.Update(nodeFlags, minDepth, maxDepth, limit))
                {
                    return UpdateResult.Updated;
                }
                return UpdateResult.Unchanged;
            }
            node = CreateNode(nodeFlags, id, minDepth, maxDepth, limit);
            nodes.Add(id, node);
            return UpdateResult.Added;
        }

        /// <summary>
        /// Single-depth form: minDepth and maxDepth are both depth, and there is no limit.
        /// </summary>
        internal UpdateResult AddNodeSimple(
            TKey id,
            EdgeFlags nodeFlags,
            int depth,
            out Node<TKey> node
        )

        {
            return AddNode(id, nodeFlags, depth, depth, int.MaxValue, out node);
        }

        /// <summary>
        /// For a pair already present, the given data is merged into the stored EdgeData and is not
        /// stored itself. Only a new pair updates the child and parent lists, so each list gets one
        /// entry per edge.
        /// </summary>
        internal UpdateResult AddEdge(
            GraphVertex<TKey> vertex,
            Node<TKey> node,
            EdgeData<TKey> data
        )
        {
            EdgeKey<TKey> key = new EdgeKey<TKey>(vertex, node);
            EdgeData<TKey> existing;
            if (edges.TryGetValue(key, out existing))
            {
                if (existing.Merge(data))
                {
                    return UpdateResult.Updated;
                }
                return UpdateResult.Unchanged;
            }
            edges.Add(key, data);
            vertex.AddChild(node);
            node.AddParent(vertex);
            return UpdateResult.Added;
        }

        /// <summary>
        /// Removes the vertex from its dictionary and then scans every edge, so the cost grows with
        /// the edge count. Returns false, with nothing else changed, when the vertex was not in the
        /// graph.
        /// </summary>
        internal bool RemoveItem(
            GraphVertex<TKey> vertex
        )
        {
            bool removed = false;
            Node<TKey> node = vertex as Node<TKey>;
            if (node != null)
            {
                removed = nodes.Remove(node.Id);
            }
            else
            {
                LinkNode<TKey> link = vertex as LinkNode<TKey>;
                if (link != null)
                {
                    removed = links.Remove(link.Key);
                }
            }
            if (removed)
            {
                // Keys are gathered first and removed afterwards, because removing from a
                // Dictionary while enumerating its Keys throws InvalidOperationException.
                List<EdgeKey<TKey>> obsolete = new List<EdgeKey<TKey>>();
                foreach (EdgeKey<TKey> key in edges.Keys)
                {
                    bool affected = false;
                    // Edge into the removed vertex: the source's child list is updated. Object
                    // casts make this a reference comparison.
                    if ((object)key.Target == (object)vertex)
                    {
                        affected = true;
                        ((GraphVertex<TKey>)key.Source).RemoveChild(node);
                    }
                    // Edge out of the removed vertex: the target node's parent list drops it.
                    if ((object)key.Source == (object)vertex)
                    {
                        affected = true;
                        ((Node<TKey>)key.Target).RemoveParent(vertex);
                    }
                    if (affected)
                    {
                        obsolete.Add(key);
                    }
                }
                foreach (EdgeKey<TKey> key in obsolete)
                {
                    edges.Remove(key);
                }
            }
            return removed;
        }

        /// <summary>
        /// Returns null for an unknown link key instead of throwing.
        /// </summary>
        public LinkNode<TKey> this[
            LinkKey key
        ]
        {
            get
            {
                LinkNode<TKey> link;
                if (links.TryGetValue(key, out link))
                {
                    return link;
                }
                return null;
            }
        }

        public override ICollection<GraphItem<TKey>> GetChildren(
            GraphItem<TKey> item
        )
        {
            GraphVertex<TKey> vertex = (GraphVertex<TKey>)item;
            return vertex.Parents;
        }

        internal override ICollection<GraphItem<TKey>> GetLinked(
            GraphItem<TKey> item,
            Direction direction
        )
        {
            GraphVertex<TKey> vertex = (GraphVertex<TKey>)item;
            return vertex.Children;
        }

        /// <summary>
        /// Returns the dictionary's live value collection, so later additions show through it, and
        /// changing the graph while enumerating it throws.
        /// </summary>
        public ICollection<Node<TKey>> Nodes
        {
            get
            {
                return nodes.Values;
            }
        }

        public ICollection<LinkNode<TKey>> Links
        {
            get
            {
                return links.Values;
            }
        }

        /// <summary>
        /// Yields all nodes first and then all links, lazily.
        /// </summary>
        public IEnumerable<GraphItem<TKey>> Items
        {
            get
            {
                foreach (Node<TKey> node in nodes.Values)
                {
                    yield return node;
                }
                foreach (LinkNode<TKey> link in links.Values)
                {
                    yield return link;
                }
            }
        }

        /// <summary>
        /// Creates a new EdgeEntry for each pair as the enumeration proceeds; changing edges during
        /// the enumeration throws.
        /// </summary>
        public IEnumerable<EdgeEntry<TKey>> Edges
        {
            get
            {
                foreach (var edge in edges)
                {
                    yield return new EdgeEntry<TKey>(
                        edge.Key,
                        edge.Value
                        );
                }
            }
        }

        /// <summary>
        /// Returns null when the pair has no edge.
        /// </summary>
        public override EdgeData<TKey> GetEdgeData(
            EdgeKey<TKey> key
        )
        {
            EdgeData<TKey> data;
            edges.TryGetValue(key, out data);
            return data;
        }

        public bool TryGetEdgeEntry(EdgeKey<TKey> key, out EdgeEntry<TKey> entry)
        {
            EdgeData<TKey> data;
            if (edges.TryGetValue(key, out data))
            {
                entry = new EdgeEntry<TKey>(key, data);
                return true;
            }
            entry = default(EdgeEntry<TKey>
            );
            return false;
        }

        /// <summary>
        /// Builds a key from the pair in the same way AddEdge does, then looks it up.
        /// </summary>
        public bool TryGetEdge(
            GraphItem<TKey> source,
            GraphItem<TKey> target,
            out EdgeEntry<TKey> entry
        )
        {
            EdgeKey<TKey> key = new EdgeKey<TKey>(source, target);
            return TryGetEdgeEntry(key, out entry);
        }

        /// <summary>
        /// Runs in four passes: import nodes, add links, then copy edges from nodes and from links.
        /// Edges come last because CopyEdges looks up every endpoint by id. Scalar state is
        /// overwritten rather than combined: with maxReach 9 here and 4 in the other graph, the
        /// result is 4. Returns true when any import, link or edge reported a change.
        /// </summary>
        public bool MergeFrom(
            NodeGraph<TKey> other
        )
        {
            bool changed = false;
            foreach (Node<TKey> node in other.nodes.Values)
            {
                GraphVertex<TKey> imported;
                if (ImportNode(node, out imported) != UpdateResult.Unchanged)
                {
                    changed = true;
                }
            }
            foreach (LinkNode<TKey> link in other.links.Values)
            {
                LinkNode<TKey> added;
                if (AddLink(link.Key, link.Flags, out added) != UpdateResult.Unchanged)
                {
                    changed = true;
                }
            }
            foreach (Node<TKey> node in other.nodes.Values)
            {
                // The Dictionary indexer throws KeyNotFoundException unless the first pass put
                // this id into nodes.
                Node<TKey> target = nodes[node.Id];
                if (CopyEdges(target, node, other))
                {
                    changed = true;
                }
            }
            foreach (LinkNode<TKey> link in other.links.Values)
            {
                LinkNode<TKey> target = links[link.Key];
                if (CopyEdges(target, link, other))
                {
                    changed = true;
                }
            }
            maxReach = other.maxReach;
            flags = other.flags;
            generation = other.generation;
            isPartial = other.isPartial;
            RebuildCache();
            return changed;
        }

        /// <summary>
        /// For each child of source in the other graph, finds this graph's node with the same id
        /// and adds an edge from target to it, using the result of Copy on the other graph's edge
        /// data. Children are cast to Node, so a child of any other kind throws
        /// InvalidCastException.
        /// </summary>
        bool CopyEdges(
            GraphVertex<TKey> target,
            GraphVertex<TKey> source,
            NodeGraph<TKey> graph
        )
        {
            bool changed = false;
            ICollection<GraphItem<TKey>> children = source.Children;
            foreach (Node<TKey> child in children)
            {
                Node<TKey> node = nodes[child.Id];
                EdgeKey<TKey> key = new EdgeKey<TKey>(source, child);
                if (AddEdge(target, node, graph.GetEdgeData(key).Copy()) != UpdateResult.Unchanged)
                {
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// Walks upward along Bounded edges, lowering each ancestor's MinDepth to at most the start
        /// node's MinDepth, then downward, raising each descendant's MaxDepth to at least that same
        /// MinDepth. Non-node items are skipped. Example: start MinDepth 2; an ancestor with
        /// MinDepth 5 becomes 2, and a descendant with MaxDepth 1 becomes 2. Both setters clear
        /// pending.
        /// </summary>
        void UpdateBounds(
            Node<TKey> node
        )
        {
            int minDepth = node.MinDepth;
            VisitUpward(
                node,
                false,
                EdgeFlags.Bounded,
                delegate(GraphItem<TKey> item, GraphItem<TKey> from, IDictionary<GraphItem<TKey>, int> depths)
                {
                    if (item.IsNode)
                    {
                        ((Node<TKey>)item).SetMinDepth(Math.Min(minDepth, item.MinDepth));
                        return VisitResult.Continue;
                    }
                    return VisitResult.Skip;
                }
            );
            VisitDownward(
                node,
                false,
                EdgeFlags.Bounded,
                delegate(GraphItem<TKey> item, GraphItem<TKey> from, IDictionary<GraphItem<TKey>, int> depths)
                {
                    if (item.IsNode)
                    {
                        ((Node<TKey>)item).SetMaxDepth(Math.Max(minDepth, item.MaxDepth));
                        return VisitResult.Continue;
                    }
                    return VisitResult.Skip;
                }
            );
        }

        /// <summary>
        /// Propagate, PropagateSimple and PropagateFiltered all forward to PropagateCore; they
        /// differ only in which of filter and handler are passed as null.
        /// </summary>
        public ResultHandler<TKey> Propagate(
            GraphVertex<TKey> start,
            bool recursive,
            ScopeHandler handler
        )
        {
            return PropagateCore(
                start,
                null,
                recursive,
                handler
            );
        }

        public ResultHandler<TKey> PropagateSimple(
            GraphVertex<TKey> start,
            bool recursive
        )
        {
            return PropagateCore(
                start,
                null,
                recursive,
                null
            );
        }

        public ResultHandler<TKey> PropagateFiltered(
            GraphVertex<TKey> start,
            Predicate<GraphItem<TKey>> filter,
            bool recursive
        )
        {
            return PropagateCore(
                start,
                filter,
                recursive,
                null
            );
        }

        /// <summary>
        /// Packs the parameters into BuildOptions so that its Visit callback can read them, then
        /// walks upward along Strong edges. Collected links are added through options.Links.
        /// </summary>
        void CollectLinks(
            GraphVertex<TKey> start,
            ICollection<LinkNode<TKey>> collected,
            bool recursive,
            Predicate<GraphItem<TKey>> filter,
            ResultHandler<TKey> handler
        )
        {
            BuildOptions options = new BuildOptions();
            options.Links = collected;
            options.Recursive = recursive;
            options.Filter = filter;
            options.Handler = handler;
            options.Graph = this;
            VisitUpward(
                start,
                true,
                EdgeFlags.Strong,
                new VisitCallback<TKey>(options.Visit)
            );
        }

        /// <summary>
        /// Walks upward along Pending edges; the returned list is the closure's own Results list,
        /// filled by closure.Visit.
        /// </summary>
        IList<GraphVertex<TKey>> CollectPending(
            GraphVertex<TKey> start,
            Predicate<GraphItem<TKey>> filter,
            ResultHandler<TKey> handler
        )
        {
            CollectClosure closure = new CollectClosure();
            closure.Filter = filter;
            closure.Handler = handler;
            closure.Graph = this;
            closure.Results = new List<GraphVertex<TKey>>();
            VisitUpward(
                start,
                true,
                EdgeFlags.Pending,
                new VisitCallback<TKey>(closure.Visit)
            );
            return closure.Results;
        }

        /// <summary>
        /// Walks downward along Strong edges and returns nothing; any output goes through the
        /// handler.
        /// </summary>
        void ProcessNodes(
            GraphVertex<TKey> start,
            Predicate<GraphItem<TKey>> filter,
            ResultHandler<TKey> handler
        )
        {
            ProcessClosure closure = new ProcessClosure();
            closure.Filter = filter;
            closure.Handler = handler;
            closure.Graph = this;
            VisitDownward(
                start,
                true,
                EdgeFlags.Strong,
                new VisitCallback<TKey>(closure.Visit)
            );
        }

        /// <summary>
        /// Downward counterpart of CollectPending over Pending edges; it returns the list that
        /// closure.Visit filled.
        /// </summary>
        IList<GraphVertex<TKey>> GatherPending(
            GraphVertex<TKey> start,
            Predicate<GraphItem<TKey>> filter,
            ResultHandler<TKey> handler
        )
        {
            GatherClosure closure = new GatherClosure();
            closure.Filter = filter;
            closure.Handler = handler;
            closure.Graph = this;
            closure.Results = new List<GraphVertex<TKey>>();
            VisitDownward(
                start,
                true,
                EdgeFlags.Pending,
                new VisitCallback<TKey>(closure.Visit)
            );
            return closure.Results;
        }

        /// <summary>
        /// Virtual so that a subclass such as InstanceGraph returns a copy of its own type.
        /// </summary>
        public virtual NodeGraph<TKey> Clone()
        {
            return new NodeGraph<TKey>(this);
        }

        private sealed partial class BuildOptions
        {
            /// <summary>
            /// State read by the Visit callback passed in CollectLinks; Graph gives the callback
            /// access to the owning graph.
            /// </summary>
            public ICollection<LinkNode<TKey>> Links;
            public bool Recursive;
            public Predicate<GraphItem<TKey>> Filter;
            public ResultHandler<TKey> Handler;
            public NodeGraph<TKey> Graph;
        }

        private sealed partial class CollectClosure
        {
            /// <summary>
            /// Inputs for the upward pending walk; Results receives the vertices the callback
            /// chooses.
            /// </summary>
            public Predicate<GraphItem<TKey>> Filter;
            public ResultHandler<TKey> Handler;
            public NodeGraph<TKey> Graph;
            public List<GraphVertex<TKey>> Results;
        }

        private sealed partial class ProcessClosure
        {
            /// <summary>
            /// Inputs for the downward Strong walk in ProcessNodes.
            /// </summary>
            public Predicate<GraphItem<TKey>> Filter;
            public ResultHandler<TKey> Handler;
            public NodeGraph<TKey> Graph;
        }

        private sealed partial class GatherClosure
        {
            /// <summary>
            /// Inputs and output list for the downward pending walk in GatherPending.
            /// </summary>
            public Predicate<GraphItem<TKey>> Filter;
            public ResultHandler<TKey> Handler;
            public NodeGraph<TKey> Graph;
            public List<GraphVertex<TKey>> Results;
        }
    }

    /// <summary>
    /// Graph over InstanceKey whose factories produce KeyedNode vertices and LinkData edges, which
    /// SetEdgeKey and SetEdgeValue depend on.
    /// </summary>
    public class InstanceGraph : NodeGraph<InstanceKey>
    {
        public InstanceGraph(InstanceKey rootId) : base(rootId)
        {
        }

        public InstanceGraph(InstanceGraph other) : base(other)
        {
        }

        /// <summary>
        /// Returns an InstanceGraph, so a cloned graph keeps these factories.
        /// </summary>
        public override NodeGraph<InstanceKey> Clone()
        {
            return new InstanceGraph(this);
        }

        protected override Node<InstanceKey> CreateNode(
            EdgeFlags nodeFlags,
            InstanceKey id,
            int minDepth,
            int maxDepth,
            int limit
        )
        {
            return new KeyedNode(nodeFlags, id, minDepth, maxDepth, limit);
        }

        internal override EdgeData<InstanceKey> CreateEdgeData(
            EdgeFlags edgeFlags,
            int limit
        )
        {
            return new LinkData(edgeFlags, limit);
        }

        /// <summary>
        /// The cast to LinkData works because CreateEdgeData here returns LinkData; a subclass
        /// overriding it with another type would make this throw InvalidCastException. The edge has
        /// no limit.
        /// </summary>
        internal EdgeData<InstanceKey> SetEdgeKey(
            EdgeFlags edgeFlags,
            NodeKey key
        )
        {
            LinkData data = (LinkData)CreateDefaultEdge(edgeFlags);
            data.SetKey(key);
            return data;
        }

        /// <summary>
        /// Same as SetEdgeKey, but stores a key together with an optional value.
        /// </summary>
        internal EdgeData<InstanceKey> SetEdgeValue(
            EdgeFlags edgeFlags,
            NodeKey key,
            int? value
        )
        {
            LinkData data = (LinkData)CreateDefaultEdge(edgeFlags);
            data.SetValue(key, value);
            return data;
        }
    }

    public class Node<TKey> : GraphVertex<TKey>
        where TKey : IEquatable<TKey>
    {
        TKey id;
        int minDepth;
        int maxDepth;
        TrackedList<GraphItem<TKey>> children = new TrackedList<GraphItem<TKey>>(new List<GraphItem<TKey>>());
        TrackedList<GraphItem<TKey>> parents = new TrackedList<GraphItem<TKey>>(new List<GraphItem<TKey>>());
        /// <summary>
        /// True only when the node was created with the Pending flag and an unbounded depth;
        /// SetMinDepth and SetMaxDepth clear it.
        /// </summary>
        bool pending;

        public TKey Id
        {
            get
            {
                return id;
            }
        }

        /// <summary>
        /// Sets both depths to depth with no limit; pending stays false whatever the flags are.
        /// </summary>
        internal Node(
            EdgeFlags nodeFlags,
            TKey id,
            int depth
        )

            : base(nodeFlags, int.MaxValue)
        {
            this.id = id;
            minDepth = maxDepth = depth;
        }

        /// <summary>
        /// Example: Pending with depths 3 and int.MaxValue sets pending; Pending with depths 3 and
        /// 4 does not.
        /// </summary>
        internal Node(
            EdgeFlags nodeFlags,
            TKey id,
            int minDepth,
            int maxDepth,
            int limit
        )

            : base(nodeFlags, limit)
        {
            this.id = id;
            this.minDepth = minDepth;
            this.maxDepth = maxDepth;
            if ((nodeFlags & EdgeFlags.Pending) != 0)
            {
                if (minDepth == int.MaxValue || maxDepth == int.MaxValue)
                {
                    pending = true;
                }
            }
        }

        public override int MinDepth
        {
            get
            {
                return minDepth;
            }
        }

        /// <summary>
        /// Clears pending even when the new depth is int.MaxValue.
        /// </summary>
        internal void SetMinDepth(
            int depth
        )
        {
            pending = false;
            minDepth = depth;
        }

        public override int MaxDepth
        {
            get
            {
                return maxDepth;
            }
        }

        internal void SetMaxDepth(
            int depth
        )
        {
            pending = false;
            maxDepth = depth;
        }

        /// <summary>
        /// Returns the list itself, so callers can change it directly. The setter replaces it with
        /// a new TrackedList built from value.
        /// </summary>
        public override IList<GraphItem<TKey>> Children
        {
            get
            {
                return children;
            }
            internal set
            {
                children = new TrackedList<GraphItem<TKey>>(value);
            }
        }

        /// <summary>
        /// Adds without a duplicate check; NodeGraph.AddEdge calls it only when an edge pair is
        /// new.
        /// </summary>
        internal override void AddChild(
            Node<TKey> child
        )
        {
            children.Add(child);
        }

        internal override void RemoveChild(
            Node<TKey> child
        )
        {
            children.Remove(child);
        }

        /// <summary>
        /// Returns parents.AsReadOnly() rather than the list itself; the graph changes parents
        /// through AddParent and RemoveParent.
        /// </summary>
        public override IList<GraphItem<TKey>> Parents
        {
            get
            {
                return parents.AsReadOnly(
                );
            }
            internal set
            {
                parents = new TrackedList<GraphItem<TKey>>(value);
            }
        }

        internal void AddParent(
            GraphVertex<TKey> parent
        )
        {
            parents.Add(parent);
        }

        internal void RemoveParent(
            GraphVertex<TKey> parent
        )
        {
            parents.Remove(parent);
        }

        public override string ToString()
        {
            return "NodeId = " + Id.ToString();
        }
    }
    /// <summary>
    /// A graph node over InstanceKey that acts as a keyed element standing for one key, its own Id,
    /// with Cardinality 1 and no size hint or attributes.
    /// </summary>
    public class KeyedNode : Node<InstanceKey>, IKeyedElement
    {
        internal KeyedNode(
            EdgeFlags nodeFlags,
            InstanceKey id,
            int minDepth,
            int maxDepth,
            int limit
        )
 : base(nodeFlags, id, minDepth, maxDepth, limit)
        {
        }

        /// <summary>
        /// The new modifier hides the base member only for references typed as KeyedNode; through
        /// Node&lt;InstanceKey&gt; the base child list is still returned.
        /// </summary>
        public new TypeInfo Children
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Like Children, this hiding member is used only through a KeyedNode-typed reference; it
        /// returns Id.
        /// </summary>
        public new InstanceKey Parents
        {
            get
            {
                return Id;
            }
        }

        /// <summary>
        /// Returns a new one-element array on each read.
        /// </summary>
        public IEnumerable<InstanceKey> Keys
        {
            get
            {
                return new InstanceKey[] { Id };
            }
        }

        /// <summary>
        /// True only when InstanceKey's == operator finds key equal to Id.
        /// </summary>
        public bool Matches(
            InstanceKey key
        )
        {
            return key == Id;
        }

        public int Cardinality
        {
            get
            {
                return 1;
            }
        }

        public long? SizeHint
        {
            get
            {
                return null;
            }
        }

        public IDictionary<TypeInfo, ValueInfo> Attributes
        {
            get
            {
                return null;
            }
        }
    }
    /// <summary>
    /// Starts in sparse mode with a hash dictionary keyed by the uint id. When an insert finds the
    /// count at the threshold, it switches for good to dense mode: a bit per slot plus a value
    /// array, where slot = idSource.GetIndex(id) - 1 and index 0 marks an invalid id. Clear keeps
    /// dense mode. Keys, Values, enumeration, CopyTo and pair removal throw NotSupportedException.
    /// </summary>
    public sealed class InstanceDictionary<TValue> : IDictionary<InstanceKey, TValue>
    {
        IdSource idSource;
        GraphContext context;
        /// <summary>
        /// Example: an estimated count of 100000 gives max(5000, 30000) = 30000; an estimate of
        /// 10000 gives max(5000, 3000) = 5000.
        /// </summary>
        int threshold;
        /// <summary>
        /// Set to null after the switch; every method tests present before using it.
        /// </summary>
        Dictionary<uint, TValue> sparse;
        /// <summary>
        /// Non-null only in dense mode; bit i marks slot i as occupied.
        /// </summary>
        BitArray present;
        TValue[] values;
        /// <summary>
        /// Kept by hand in dense mode because BitArray has no count of set bits.
        /// </summary>
        int denseCount;

        internal InstanceDictionary(
            IdSource source
        )
        {
            idSource = source;
            context = idSource.GetContext();
            threshold = Math.Max(
                5000,
                (int)(idSource.GetEstimatedCount() * 0.3)
            );
            sparse = new Dictionary<uint, TValue>();
        }

        /// <summary>
        /// The switch is checked before inserting, so the entry that triggers it goes into dense
        /// storage. With threshold 5000 and 5000 sparse entries, the next insert moves all 5000
        /// entries and then stores the new one. add true rejects an existing key; add false
        /// overwrites it.
        /// </summary>
        internal void Insert(
            uint id,
            TValue value,
            bool add
        )
        {
            if (present == null && sparse.Count >= threshold)
            {
                // The bit array and the value array are sized separately; every index - 1 must fit
                // both, or BitArray or the array indexer throws.
                present = new BitArray(
                    idSource.GetIndexLimit()
                );
                values = new TValue[idSource.GetSlotCount()];
                foreach (KeyValuePair<uint, TValue> entry in sparse)
                {
                    int index = idSource.GetIndex(entry.Key);
                    // Sparse mode stores any id, so an id with no valid index only shows up here,
                    // when the switch happens.
                    if (index == 0)
                    {
                        throw new InvalidOperationException(
                            "InstanceDictionary contains invalid id"
                        );
                    }
                    present[index - 1] = true;
                    values[index - 1] = entry.Value;
                }
                denseCount = sparse.Count;
                sparse = null;
            }
            if (present != null)
            {
                // In dense mode, an id whose index is 0 is rejected with ArgumentException.
                int slot = idSource.GetIndex(id);
                if (slot == 0)
                {
                    throw new ArgumentException(
                        "Invalid instance id"
                    );
                }
                slot--;
                // The count grows only when a slot becomes occupied; overwriting a slot leaves it
                // unchanged.
                if (!present[slot])
                {
                    denseCount++;
                }
                else if (add)
                {
                    throw new ArgumentException(
                        "Key already exists"
                    );
                }
                present[slot] = true;
                values[slot] = value;
            }
            else if (add)
            {
                // Dictionary.Add throws ArgumentException on a duplicate, which matches the dense
                // branch's duplicate check.
                sparse.Add(
                    id,
                    value
                );
            }
            else
            {
                sparse[id] = value;
            }
        }

        /// <summary>
        /// Returns false for an absent key, and in dense mode also for an invalid id. Resetting the
        /// slot to default stops the array from keeping a reference to the removed value.
        /// </summary>
        internal bool RemoveById(
            uint id
        )
        {
            if (present != null)
            {
                int slot = idSource.GetIndex(id);
                if (slot != 0)
                {
                    slot--;
                    if (present[slot])
                    {
                        present[slot] = false;
                        values[slot] = default(TValue
                        );
                        denseCount--;
                        return true;
                    }
                }
                return false;
            }
            return sparse.Remove(id);
        }

        /// <summary>
        /// EnsureAccess is called before Insert, which may consult idSource for the switch or for
        /// the slot.
        /// </summary>
        public void Add(
            InstanceKey key,
            TValue value
        )
        {
            context.EnsureAccess();
            Insert(
                key.GetId(),
                value,
                true
            );
        }

        /// <summary>
        /// EnsureAccess is called only in dense mode, which is where idSource.GetIndex is
        /// consulted; sparse mode hashes the id alone.
        /// </summary>
        public bool ContainsKey(
            InstanceKey key
        )
        {
            if (present != null)
            {
                context.EnsureAccess();
                int slot = idSource.GetIndex(key.GetId());
                return slot != 0 && present[slot - 1];
            }
            return sparse.ContainsKey(key.GetId());
        }

        public ICollection<InstanceKey> Keys
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        public bool Remove(
            InstanceKey key
        )
        {
            context.EnsureAccess();
            return RemoveById(key.GetId());
        }

        /// <summary>
        /// Follows the same dense/sparse split as ContainsKey, and sets value to default when the
        /// key is missing.
        /// </summary>
        public bool TryGetValue(
            InstanceKey key,
            out TValue value
        )
        {
            if (present != null)
            {
                context.EnsureAccess();
                int slot = idSource.GetIndex(key.GetId());
                if (slot != 0)
                {
                    slot--;
                    if (present[slot])
                    {
                        value = values[slot];
                        return true;
                    }
                }
                value = default(TValue
                );
                return false;
            }
            return sparse.TryGetValue(
                key.GetId(),
                out value
            );
        }

        public ICollection<TValue> Values
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// A missing key throws KeyNotFoundException in both modes. The setter overwrites through
        /// Insert and can trigger the switch to dense mode.
        /// </summary>
        public TValue this[
            InstanceKey key
        ]
        {
            get
            {
                if (present != null)
                {
                    context.EnsureAccess();
                    int slot = idSource.GetIndex(key.GetId());
                    if (slot != 0)
                    {
                        slot--;
                        if (present[slot])
                        {
                            return values[slot];
                        }
                    }
                    throw new KeyNotFoundException();
                }
                return sparse[key.GetId()];
            }
            set
            {
                context.EnsureAccess();
                Insert(
                    key.GetId(),
                    value,
                    false
                );
            }
        }

        void ICollection<KeyValuePair<InstanceKey, TValue>>.Add(
            KeyValuePair<InstanceKey, TValue> pair
        )
        {
            Add(
                pair.Key,
                pair.Value
            );
        }

        /// <summary>
        /// Dense mode keeps its arrays at full size and stays dense, so later inserts still use
        /// slots.
        /// </summary>
        public void Clear()
        {
            if (present != null)
            {
                present.SetAll(false);
                Array.Clear(
                    values,
                    0,
                    values.Length
                );
                denseCount = 0;
                return;
            }
            sparse.Clear();
        }

        /// <summary>
        /// Compares the stored value with the default equality comparer for TValue.
        /// </summary>
        bool ICollection<KeyValuePair<InstanceKey, TValue>>.
            Contains(
            KeyValuePair<InstanceKey, TValue> pair
        )
        {
            TValue value;
            return TryGetValue(
                       pair.Key,
                       out value)
                   && EqualityComparer<TValue>.Default.Equals(
                       value,
                       pair.Value
                   );
        }

        void ICollection<KeyValuePair<InstanceKey, TValue>>.CopyTo(
            KeyValuePair<InstanceKey, TValue>[] array,
            int arrayIndex
        )
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Dense mode reports the hand-kept count; sparse mode reports the dictionary's count.
        /// </summary>
        public int Count
        {
            get
            {
                if (present != null)
                {
                    return denseCount;
                }
                return sparse.Count;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        bool ICollection<KeyValuePair<InstanceKey, TValue>>.
            Remove(
            KeyValuePair<InstanceKey, TValue> pair
        )
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Throws, so foreach and LINQ over this dictionary throw NotSupportedException.
        /// </summary>
        public IEnumerator<KeyValuePair<InstanceKey, TValue>>
            GetEnumerator()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Forwards to the generic enumerator, so non-generic enumeration throws as well.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

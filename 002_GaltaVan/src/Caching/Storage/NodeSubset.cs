using System;
using System.Collections.Generic;

namespace Caching.Storage
{
    /// <summary>
    /// A subset of the nodes of an <see cref="ObjectGraphView"/>.
    /// </summary>
    public partial class NodeSubset : NodeSetBase<GraphNode2>, IGraphSet
    {
        private NodeStorage m_kNodes;
        private ObjectGraphView m_kGraph;
        private Dictionary<ManagedType, EdgeData> m_dictAssignments;
        private int m_uiNumActiveNodes;
        private long m_szTimeStamp;

        #region Constructors
        /// <summary>
        /// Create a subset over the supplied set of nodes.
        /// </summary>
        /// <param name="flags">The flags of this subset.</param>
        /// <param name="nodes">The set of nodes that make up this subset.</param>
        internal NodeSubset(EdgeFlags flags, NodeStorage nodes)
            : base(flags)
        {
            m_kNodes = nodes;
        }

        /// <summary>
        /// Create a subset that is a copy of the supplied subset
        /// and is a member of the given graph.
        /// </summary>
        /// <param name="connection">The subset to use as the initial state for this subset.</param>
        /// <param name="graph">The graph in which this subset will reside.</param>
        internal NodeSubset(ObjectGraphView graph, NodeSubset connection)
            : base(connection.Flags)
        {
            m_kGraph = graph;

            // The node set is shared with the source subset, not copied, so later changes to one
            // set are seen by both.
            m_kNodes = connection.m_kNodes;
            // The computed edge dictionary is shared too; both subsets keep the same instance
            // until one of them is rebound or invalidated.
            m_dictAssignments = connection.m_dictAssignments;
            m_uiNumActiveNodes = connection.m_uiNumActiveNodes;
            m_szTimeStamp = connection.m_szTimeStamp;
        }

        /// <summary>
        /// Assigns this subset to a graph.
        /// </summary>
        /// <param name="graph">The graph in which this subset resides.</param>
        internal void Rebind(ObjectGraphView graph)
        {
            m_kGraph = graph;
            // Dropping the cached assignments forces them to be recomputed against the new graph
            // on the next read of Edges, NodeCount, Count or Weight.
            m_dictAssignments = null;
        } 
        #endregion

        /// <summary>
        /// Returns whether the supplied node belongs to this subset and is not
        /// held by another item of the graph.
        /// </summary>
        /// <param name="node">The node to test.</param>
        public bool IsOwnedHere(GraphNode2 node)
        {
            if (m_kNodes.Contains(node))
            {
                // A node counts as owned here only when the graph maps it to no item or to this
                // subset itself; a node claimed by any other item is excluded.
                GraphItem<GraphNode2> candidate = ((GraphBase2<GraphNode2>)m_kGraph)[node];
                if (candidate == null || candidate == this)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Access to the set of nodes of this subset.
        /// </summary>
        internal NodeStorage GetNodeSet()
        {
            return m_kNodes;
        }

        #region Properties
        /// <summary>
        /// Enumerates the nodes of this subset that are not held by another item of the graph.
        /// </summary>
        public System.Collections.Generic.IEnumerable<GraphNode2> Nodes
        {
            get
            {
                // Nodes follow the same ownership rule as IsOwnedHere, so a node held by another
                // item of the graph is skipped even though it is in the set.
                foreach (GraphNode2 tag in m_kNodes)
                {
                    GraphItem<GraphNode2> other = ((GraphBase2<GraphNode2>)m_kGraph)[tag];
                    if (other == null || other == this)
                    {
                        yield return tag;
                    }
                }
            }
        }

        /// <summary>
        /// The level of a subset is always the maximum.
        /// </summary>
        override public int MaxLevel
        {
            get { return Int32.MaxValue; }
        }

        /// <summary>
        /// The depth of a subset is always the maximum.
        /// </summary>
        override public int MaxDepth
        {
            get { return Int32.MaxValue; }
        }

        /// <summary>
        /// Access to the kind of node that this subset represents.
        /// </summary>
        override public NodeKind Kind
        {
            get { return NodeKind.Initiative; }
        }

        /// <summary>
        /// A read only collection of the computed edges of this subset.
        /// </summary>
        public System.Collections.Generic.IDictionary<ManagedType, EdgeData> Edges
        {
            get
            {
                computeAssignments();
                return m_dictAssignments;
            }
        }

        /// <summary>
        /// Access to the number of nodes of this subset.
        /// </summary>
        override public int NodeCount
        {
            get
            {
                computeAssignments();
                return m_uiNumActiveNodes;
            }
        }

        /// <summary>
        /// Returns the only node of this subset that is not held by another item of the graph,
        /// or <see cref="GraphNode2.None"/> when there isn't exactly one node.
        /// </summary>
        public GraphNode2 SoleNode
        {
            get
            {
                // The cached count is brought up to date by computeAssignments before it is read.
                computeAssignments();
                if (m_uiNumActiveNodes == 1)
                {
                    // With exactly one owned node, the first node passing the ownership test is
                    // that node; a node held elsewhere is passed over.
                    foreach (GraphNode2 tag in m_kNodes)
                    {
                        GraphItem<GraphNode2> other = ((GraphBase2<GraphNode2>)m_kGraph)[tag];
                        if (other == null || other == this)
                        {
                            return tag;
                        }
                    }
                }
                return GraphNode2.None;
            }
        }

        /// <summary>
        /// Returns the key of the only computed edge. <b>null</b> when there isn't exactly one edge.
        /// </summary>
        public ManagedType SoleEdge
        {
            get
            {
                computeAssignments();
                // The dictionary is known to be non-null here because computeAssignments has just
                // run.
                if (m_dictAssignments.Count == 1)
                {
                    using (System.Collections.Generic.Dictionary<ManagedType, EdgeData>.KeyCollection.Enumerator
                        enumerator = m_dictAssignments.Keys.GetEnumerator())
                    {
                        // With Count equal to 1, the first MoveNext always succeeds, so Current is
                        // the only key.
                        enumerator.MoveNext();
                        return enumerator.Current;
                    }
                }
                return null;
            }
        }


        /// <summary>
        /// Access to the number of nodes of this subset.
        /// </summary>
        public int Count
        {
            get
            {
                computeAssignments();
                return m_uiNumActiveNodes;
            }
        }

        /// <summary>
        /// The computed weight of this subset.
        /// </summary>
        public long? Weight
        {
            get
            {
                computeAssignments();
                // The cached value is always wrapped, so this property never returns null even
                // though its type allows it.
                return new long?(m_szTimeStamp);
            }
        }
        #endregion

        #region Internal Methods
        internal override bool InvalidateForAdd(GraphEntity<GraphNode2> n)
        {
            GraphNode<GraphNode2> node = n as GraphNode<GraphNode2>;
            // Only plain graph nodes whose key is in this subset matter; label nodes and unrelated
            // nodes leave the cache intact and return false.
            if (node != null && m_kNodes.Contains(node.Key))
            {
                // The computed assignments associated with this node are invalid.
                m_dictAssignments = null;
                return true;
            }
            return false;
        }

        internal override bool InvalidateForRemove(GraphEntity<GraphNode2> n)
        {
            GraphNode<GraphNode2> node = n as GraphNode<GraphNode2>;
            if (node != null && m_kNodes.Contains(node.Key))
            {
                // The computed assignments associated with this node are invalid.
                m_dictAssignments = null;
                return true;
            }
            return false;
        }

        #endregion

        #region GraphNode<ITag> Members
        /// <summary>
        /// Returns the graph node for a node of this subset. When the graph holds no
        /// such node, a new one is created.
        /// </summary>
        /// <returns><b>null</b> if the node is not part of this subset.</returns>
        public override GraphEntity<GraphNode2> ResolveEdge(GraphNode2 tag)
        {
            if (m_kNodes.Contains(tag))
            {
                // The graph's own node is preferred so that callers see its level, depth and
                // flags.
                GraphNode<GraphNode2> ic = ((GraphBase2<GraphNode2>)m_kGraph).GraphNodes[tag];
                if (ic != null)
                {
                    return ic;
                }
                else
                {
                    // A node not yet in the graph gets a fresh node with this subset's flags and
                    // the maximum level, matching MaxLevel, and is not added to the graph.
                    return new GraphNode<GraphNode2>(Flags, tag, Int32.MaxValue);
                }
            }
            return null;
        } 
        #endregion

        /// <summary>
        /// Duplicates the computed state from another subset with the same set of nodes.
        /// </summary>
        /// <param name="con">The subset source.</param>
        /// <exception cref="InvalidOperationException">The subsets have
        /// different sets of nodes.</exception>
        internal void CopyFrom(NodeSubset con)
        {
            // This is a reference comparison: the two subsets must share the very same node set
            // instance, not merely equal contents.
            if (m_kNodes != con.m_kNodes)
            {
                throw new InvalidOperationException();
            }

            SetState(con.Flags, con.Bound);
            // The source's cached dictionary is shared by reference, not copied.
            m_dictAssignments = con.m_dictAssignments;
            m_uiNumActiveNodes = con.m_uiNumActiveNodes;
            m_szTimeStamp = con.m_szTimeStamp;
        }
    }
}

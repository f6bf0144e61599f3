/*
 * GraphNode<TNode> holds a node's key, its level range from startLevel to endLevel, and its
 * Incoming and Outgoing lists, and passes its flags and maximum level to its base constructor. For
 * a node with R, int.MaxValue in either bound marks the range for recalculation through
 * needsRecalc. SetStartLevel and SetEndLevel clear that mark, and Graph.PropagateTimes uses them.
 * LeafNode presents an InstanceKey node as an IEntrySet whose only member is its own key, with
 * weight 1 and no metadata, cost or properties.
 */
using System;
using System.Collections.Generic;

#pragma warning disable 1591

namespace GraphLib
{
    public partial class GraphNode<TNode> : IGraphNode<TNode> where TNode : System.IEquatable<TNode>
    {
        #region Identity

        public TNode Key { get { return this.key; } }

        #endregion

        #region Constructors

        /// <summary>
        /// Single-level form: start and end are both level, the maximum level is int.MaxValue, and
        /// needsRecalc is never set, even with R.
        /// </summary>
        internal GraphNode(NodeFlags features, TNode nodeKey, int level)
            : base(features, int.MaxValue)
        {
            this.key = nodeKey;
            this.startLevel = endLevel = level;
        }

        /// <summary>
        /// needsRecalc is set only when features contain R and start or end is int.MaxValue.
        /// </summary>
        internal GraphNode(NodeFlags features, TNode nodeKey, int start, int end, int maxLevel)
            : base(features, maxLevel)
        {
            this.key = nodeKey;
            this.startLevel = start;
            endLevel = end;

            if ((features & NodeFlags.R) != 0)
            {
                if (start == int.MaxValue || end == int.MaxValue)
                    needsRecalc = true;
            }
        }

        /// <summary>
        /// Flags and maxLevel merge through base.W first; p is read beforehand, so the l test uses
        /// the flags from before this update. Bounds are replaced, not widened, and only when the
        /// node lacked l and the new features contain R. Example: a node at 2..4 updated with R,
        /// start 3 and end int.MaxValue becomes int.MaxValue..int.MaxValue, gets needsRecalc, and
        /// returns true. The result is true if W reported a change or either bound moved.
        /// </summary>
        internal bool UpdateBounds(NodeFlags features, int start, int end, int maxLevel)
        {
            var curFeats = p;
            var featuresChanged = base.W(features, maxLevel);

            if ((curFeats & NodeFlags.l) == 0)
            {
                if ((features & NodeFlags.R) != 0)
                {
                    if (start == int.MaxValue || end == int.MaxValue)
                    {
                        start = int.MaxValue;
                        end = int.MaxValue;
                        needsRecalc = true;
                    }

                    if (this.startLevel != start)
                    {
                        this.startLevel = start;
                        featuresChanged = true;
                    }
                    if (endLevel != end)
                    {
                        endLevel = end;
                        featuresChanged = true;
                    }
                }
            }

            return featuresChanged;
        }
        #endregion
        #region Properties

        public override int StartLevel { get { return this.startLevel; } }

        internal void SetStartLevel(int level)
        {
            needsRecalc = false; this.startLevel = level;
        }

        public override int EndLevel { get { return endLevel; } }

        internal void SetEndLevel(int level)
        {
            needsRecalc = false; endLevel = level;
        }

        public override IList<IGraphItem<TNode>> Incoming
        {
            get
            {
                return incomingList;
            }
            internal set
            {
                // The setter wraps the given collection in a new ListWrapper, replacing the old
                // list rather than adding to it.
                incomingList = new ListWrapper<IGraphItem<TNode>>((ICollection<IGraphItem<TNode>>)value);
            }
        }

        internal override void AddIncoming(GraphNode<TNode> node)
        {
            incomingList.Add((IGraphNode<TNode>)node);
        }

        internal override void RemoveIncoming(GraphNode<TNode> node)
        {
            incomingList.Remove((IGraphNode<TNode>)node);
        }

        public override IList<IGraphItem<TNode>> Outgoing
        {
            get
            {
                return outgoingList.N;
            }
            internal set
            {
                outgoingList = new ListWrapper<IGraphItem<TNode>>((ICollection<IGraphItem<TNode>>)value);
            }
        }

        internal void AddOutgoing(IGraphNode<TNode> node) { outgoingList.Add(node); }
        internal void RemoveOutgoing(IGraphNode<TNode> node) { outgoingList.Remove(node); }
        #endregion
        #region Methods

        public override string ToString()
        {
            return "NodeId = " + this.Key.ToString();
        }
        #endregion
    }

    public class LeafNode : GraphNode<InstanceKey>, IEntrySet
    {
        #region Constructors
        internal LeafNode(NodeFlags features, InstanceKey nodeKey, int start, int end, int maxLevel)
            : base(features, nodeKey, start, end, maxLevel)
        { }
        #endregion

        #region Properties

        public ManagedType Metadata
        {
            get { return null; }
        }

        public InstanceKey Value { get { return Key; } }

        /// <summary>
        /// A new one-element array is built on each read.
        /// </summary>
        public IEnumerable<InstanceKey> Members { get { return new InstanceKey[] { this.Key }; } }

        public bool IsSelf(InstanceKey nodeId)
        {
            return nodeId == Key;
        }

        public int Weight { get { return 1; } }

        public long? Cost { get { return null; } }

        public IDictionary<ManagedType, Binding> Properties { get { return null; } }
        #endregion
    }
}

/*
 * Groups graph entries into group nodes, one per distinct item type, and supplies the matching,
 * comparison and cache-key rules the base graph calls. Initialize stores the item collection and
 * flags, and Rebuild later turns them into the group array: it reuses or creates a group for each
 * item, merges the item's flags into the group's member entries, moves entries that belong to
 * another group, and removes groups no item kept. SelectBestMatch and CountDifferences compare
 * value nodes by the symbol keys of the values they report for the shared context. CreateResult
 * and AreEquivalent build and compare signatures, and MakeCacheKey turns an element's parent,
 * name, kind and index into a hashable key.
 */
namespace Layout
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public sealed partial class LayoutGraph : GraphBase<NodeKey>
    {
        /// <summary>
        /// Selects bits 5 to 7 of a Flags value; FindByFlags treats two flag values as matching
        /// when these bits agree, whatever the other bits hold.
        /// </summary>
        private const short KindMask = 0xE0;

        /// <summary>
        /// Yields only groups that currently have members, lazily and in array order.
        /// </summary>
        public override IEnumerable<IGroup<NodeKey>> Partitions
        {
            get
            {
                // The array is read into a local when enumeration starts, so a Rebuild that
                // replaces the field partway through does not change what this loop walks.
                var nodegroups = this.groups;
                for (int index = 0; index < nodegroups.Length; index++)
                {
                    var nodegroup = nodegroups[index];
                    if (nodegroup.MemberCount != 0)
                    {
                        yield return nodegroup;
                    }
                }
            }
        }

        /// <summary>
        /// Counts every group in the array, including empty ones that Partitions skips.
        /// </summary>
        public override int NodeCount
        {
            get { return this.groups.Length; }
        }

        public Context Context
        {
            get { return this.context; }
        }

        /// <summary>
        /// Stores the items and flags that the next Rebuild consumes; the change opened here is
        /// closed by the EndChange at the end of Rebuild.
        /// </summary>
        public void Initialize(ICollection<ItemInfo> items, Flags flags)
        {
            ((GraphState<NodeKey>)this).BeginChange();
            this.items = items;
            this.flags = flags;
        }

        /// <summary>
        /// Returns the first group whose kind bits equal those of the argument, or null. For
        /// example, 0x25 and 0x3F both give 0x20 under the mask, so they match.
        /// </summary>
        internal override NodeBase<NodeKey> FindByFlags(Flags flags)
        {
            foreach (GroupNode nodeGroup in this.groups)
            {
                if (((short)nodeGroup.Flags & KindMask) == ((short)flags & KindMask))
                {
                    return nodeGroup;
                }
            }
            return null;
        }

        /// <summary>
        /// Replaces the group array with one group per item, in item order, and returns the flags
        /// stored by Initialize.
        /// </summary>
        protected override Flags Rebuild()
        {
            ((GraphState<NodeKey>)this).BeginChange();

            var items = this.items;
            var result = new List<GroupNode>();
            if (items != null)
            {
                foreach (var item in items)
                {
                    GroupNode nodegroup = null;
                    if (this.groups != null)
                    {
                        // A group is reused only when its type info is the same object as the
                        // item's Type; a second item with the same type finds the same group and
                        // adds it to the result again.
                        var existing = Array.Find(this.groups, g => (object)g.GetTypeInfo() == (object)item.Type);
                        if (existing != null)
                        {
                            result.Add(existing);
                            nodegroup = existing;
                        }
                    }

                    if (nodegroup == null)
                    {
                        nodegroup = new GroupNode(this, item.Flags, item.Type);
                        this.AddGroup(nodegroup);
                        result.Add(nodegroup);
                    }

                    // Entries missing from the table are skipped; every other member gets the
                    // item's flags and is settled into this group.
                    foreach (NodeKey key in nodegroup.Keys)
                    {
                        Entry<NodeKey> entry = base.Entries[key];
                        if (entry == null)
                            continue;

                        // Runs only when some item flag is not yet set on the entry. For example,
                        // entry 0x05 and item 0x06 give 0x05 & 0x06 = 0x04, which differs from
                        // 0x06, so the entry becomes 0x07 and listeners are told about 0x06.
                        if ((short)((short)entry.Flags & (short)item.Flags) != (short)item.Flags)
                        {
                            entry.Flags = (Flags)(short)((short)entry.Flags | (short)item.Flags);
                            this.NotifyFlagsChanged(entry, item.Flags);
                        }

                        NodeBase<NodeKey> actualNodegroup = this.FindOwnerGroup(entry, true);
                        // When the entry's current owner is another node, it is attached here;
                        // only a previous owner that is itself a GroupNode is also detached and
                        // the element moved.
                        if ((object)actualNodegroup != (object)nodegroup)
                        {
                            nodegroup.Attach(entry);
                            var previousGroup = actualNodegroup as GroupNode;
                            if (previousGroup != null)
                            {
                                DetachMember(previousGroup, entry);
                                MoveElement(nodegroup, entry, false);
                            }
                        }
                        else
                        {
                            // The entry already belongs to this group, so it is only refreshed.
                            nodegroup.Refresh(entry);
                        }
                    }
                }
            }

            // Dispose all old nodegroups that are not updated
            if (this.groups != null)
            {
                foreach (GroupNode nodegroup in this.groups)
                {
                    // Any old group that no item kept is removed from the graph before the array
                    // is replaced.
                    if (!result.Contains(nodegroup))
                    {
                        this.RemoveGroup(nodegroup);
                    }
                }
            }

            this.groups = result.ToArray();

            ((GraphState<NodeKey>)this).EndChange(this.flags);

            return this.flags;
        }

        /// <summary>
        /// Maps a source's category to an element kind. For types, the modifiers are tested in the
        /// order enumeration, interface, struct, so the first flag set wins and a type with none of
        /// them counts as a class. Unknown categories give None.
        /// </summary>
        internal static ElementKind ToKind(Source source)
        {
            switch (source.Category)
            {
                case Category.Field:
                case Category.Property:
                case Category.Constant:
                    return ElementKind.Member;
                case Category.Method:
                    return ElementKind.Method;
                case Category.Type:
                    if ((source.Modifiers & Modifier.Enumeration) != 0)
                    {
                        return ElementKind.Enumeration;
                    }
                    if ((source.Modifiers & Modifier.Interface) != 0)
                    {
                        return ElementKind.Interface;
                    }
                    if ((source.Modifiers & Modifier.Struct) != 0)
                    {
                        return ElementKind.Struct;
                    }
                    return ElementKind.Class;
                case Category.Event:
                    return ElementKind.Event;
                case Category.Namespace:
                    return ElementKind.Namespace;
                default:
                    return ElementKind.None;
            }
        }

        internal override Edge<NodeKey> CreateBinding(Owner owner)
        {
            return new BindingEdge(owner, this);
        }

        internal override Link<NodeKey> CreateLink(Owner owner)
        {
            return new Link<NodeKey>(owner, this);
        }

        /// <summary>
        /// Resets each group; does nothing before the first Rebuild has set the array.
        /// </summary>
        internal override void ResetNodes()
        {
            var nodegroups = this.groups;
            if (nodegroups != null)
            {
                foreach (var nodeGroup in nodegroups)
                {
                    nodeGroup.Reset();
                }
            }
        }

        /// <summary>
        /// Picks the candidate most like the element, never the element itself. For atomic
        /// elements, the candidate must have the same kind and the lowest level wins. For value
        /// nodes, the ranking is: fewest of the element's symbols missing from the candidate, then
        /// fewest values, then lowest level. For example, with element symbols {a,b}, candidate {a}
        /// scores 1 and {a,b,c} scores 0, so the second wins. Any other element gives null.
        /// </summary>
        internal override IElement<NodeKey> SelectBestMatch(IElement<NodeKey> element, ICollection<IElement<NodeKey>> candidates)
        {
            IElement<NodeKey> result = null;
            int minDifference = 0;
            int minValueCount = 0;
            int minLevelNum = 0;
            if (element.IsAtomic)
            {
                var kind = GetKind(element);
                foreach (var otherNode in candidates)
                {
                    if (otherNode != element)
                    {
                        var otherKind = GetKind(otherNode);
                        if (otherKind == kind)
                        {
                            var edge = otherNode as Edge<NodeKey>;
                            // Candidates that are not edges count as level 1.
                            var current = edge != null ? edge.Level : 1;
                            if (result != null)
                            {
                                // The comparison is strict, so on equal levels the earliest
                                // candidate is kept.
                                if (current < minLevelNum)
                                {
                                    result = otherNode;
                                    minLevelNum = current;
                                }
                            }
                            else
                            {
                                result = otherNode;
                                minLevelNum = current;
                            }
                        }
                    }
                }
                return result;
            }

            var valueNode = element as ValueNode;
            if (valueNode != null)
            {
                var values = valueNode.GetValues(this.context);
                foreach (var otherNode in candidates)
                {
                    if (otherNode == element)
                        continue;

                    var otherValueNode = otherNode as ValueNode;
                    int valueDiff = 0;
                    if (otherValueNode == null)
                        continue;

                    var otherValues = otherValueNode.GetValues(this.context);
                    // Only symbols of the element are checked, so extra symbols on the candidate
                    // do not add to the difference; they only weigh through the value count below.
                    foreach (var key in values.Keys)
                    {
                        if (!otherValues.ContainsKey(key))
                            valueDiff += 1;
                    }

                    var changeResult = false;
                    if (result != null)
                    {
                        if (valueDiff < minDifference)
                        {
                            changeResult = true;
                        }
                        else if (valueDiff == minDifference)
                        {
                            var otherValueCount = otherValues.Count;
                            if (otherValueCount < minValueCount)
                                changeResult = true;
                            else if (otherValueCount == minValueCount)
                                changeResult = otherValueNode.Level < minLevelNum;
                        }
                    }
                    else
                    {
                        changeResult = true;
                    }

                    if (!changeResult)
                        continue;

                    result = otherNode;
                    minDifference = valueDiff;
                    minValueCount = otherValues.Count;
                    minLevelNum = otherValueNode.Level;
                }

                return result;
            }

            return null;
        }

        /// <summary>
        /// Counts symbols present in exactly one of the two value nodes. For example, {a,b} against
        /// {b,c} gives 1 + 1 = 2. If either element is not a value node, the result is 0.
        /// </summary>
        internal override int CountDifferences(IElement<NodeKey> first, IElement<NodeKey> second)
        {
            var firstNode = first as ValueNode;
            var secondNode = second as ValueNode;
            if (firstNode != null && secondNode != null)
            {
                IDictionary<Symbol, Value> values1 = firstNode.GetValues(this.context);
                int valueDiff = 0;
                IDictionary<Symbol, Value> values2 = secondNode.GetValues(this.context);
                foreach (var symbol in values1.Keys)
                {
                    if (!values2.ContainsKey(symbol))
                    {
                        valueDiff += 1;
                    }
                }

                foreach (var symbol in values2.Keys)
                {
                    if (!values1.ContainsKey(symbol))
                    {
                        valueDiff += 1;
                    }
                }

                return valueDiff;
            }

            return 0;
        }

        /// <summary>
        /// Two queries are equivalent only when both resolve to signatures that carry the same
        /// non-empty name.
        /// </summary>
        internal override bool AreEquivalent(Query<NodeKey> first, Query<NodeKey> second)
        {
            var signature = (Signature)(object)ResolveResult(first);
            var signature2 = (Signature)(object)ResolveResult(second);
            return signature != null && signature2 != null && !String.IsNullOrEmpty(signature.Name) && signature.Name == signature2.Name;
        }

        /// <summary>
        /// Creates a signature whose flags are Valid combined with the flags of any group at either
        /// end of the query. A comparison key is assigned only when the source is a value node; it
        /// is built from that node's keys and the target.
        /// </summary>
        internal override Result<NodeKey> CreateResult(Query<NodeKey> query)
        {
            Flags validity = Flags.Valid;

            IElement<NodeKey> source = this.Resolve(query.From);
            var sourceValueNode = source as ValueNode;
            IEnumerable<NodeKey> keys = null;
            if (sourceValueNode != null)
            {
                keys = sourceValueNode.Keys;
            }

            var sourceGroup = source as GroupNode;
            if (sourceGroup != null)
            {
                validity = (Flags)(short)((short)validity | (short)sourceGroup.Flags);
            }

            IElement<NodeKey> target = this.Resolve(query.To);
            var targetGroup = target as GroupNode;
            if (targetGroup != null)
            {
                validity = (Flags)(short)((short)validity | (short)targetGroup.Flags);
            }

            var signature = (Signature)(object)base.Entries.Create(validity);

            if (keys != null)
            {
                int? position;
                string partName;
                ComparisonKey comparisonKey =
                    this.BuildComparisonKey(
                        keys,
                        target,
                        false,
                        out partName, out position);
                signature.Assign(comparisonKey, partName, position, ElementKind.Named);
            }

            return signature;
        }

        /// <summary>
        /// Wrappers take their kind from their source's category and links report their own kind;
        /// every other element gives None.
        /// </summary>
        private static ElementKind GetKind(IElement<NodeKey> element)
        {
            ElementKind kind = ElementKind.None;
            var wrapper = element as Wrapper<NodeKey>;
            if (wrapper != null)
            {
                kind = ToKind(wrapper.Source);
            }
            else
            {
                var link = element as Link<NodeKey>;
                if (link != null)
                {
                    kind = link.GetKind();
                }
            }
            return kind;
        }

        /// <summary>
        /// Returns null when a required part is unusable: a signature whose kind is None, a Named
        /// signature with an empty name, or a missing parent. When names are not used or the result
        /// is not a signature, the key carries a null name and kind None.
        /// </summary>
        internal override object MakeCacheKey(IElement<NodeKey> element,
                                              Result<NodeKey> result,
                                              int index,
                                              GraphBase<NodeKey>.Options options)
        {
            string partName = null;
            ElementKind labelPosition = ElementKind.None;
            if (options.UseName)
            {
                var descriptor = result as Signature;
                if (descriptor != null)
                {
                    labelPosition = descriptor.GetKind();
                    if (labelPosition == ElementKind.None)
                    {
                        return null;
                    }
                    if (labelPosition == ElementKind.Named)
                    {
                        partName = descriptor.Name;
                        if (String.IsNullOrEmpty(partName))
                        {
                            return null;
                        }
                    }
                }
            }
            object parentNode = null;
            if (options.UseParent)
            {
                parentNode = this.GetParent(element);
                if (parentNode == null)
                {
                    return null;
                }
            }
            return new LayoutGraph.CacheKey(parentNode, partName, labelPosition, index);
        }

        /// <summary>
        /// Returns the first group whose type info contains the key, or null when none does.
        /// </summary>
        internal override IGroup<NodeKey> FindContaining(NodeKey key)
        {
            foreach (GroupNode nodeGroup in this.groups)
            {
                if (nodeGroup.GetTypeInfo().Contains(key))
                {
                    return nodeGroup;
                }
            }

            return null;
        }

        protected override void ReleaseAll()
        {
            this.context.Release();
        }

        /// <summary>
        /// Builds a new graph from this one and the given scope through the copying constructor.
        /// </summary>
        public override GraphBase<NodeKey> CreateCopy(Scope<NodeKey> scope)
        {
            return new LayoutGraph(this, scope);
        }

        protected override void DisposeContext()
        {
            this.context.Dispose();
        }

        /// <summary>
        /// Immutable key with value equality over parent, name, kind and index, used as what
        /// MakeCacheKey returns.
        /// </summary>
        private sealed class CacheKey
        {
            private readonly object parent;

            private readonly string name;

            private readonly ElementKind kind;

            private readonly int index;

            internal CacheKey(object parent, string name, ElementKind kind, int index)
            {
                this.parent = parent;
                this.name = name;
                this.index = index;
                this.kind = kind;
            }

            public override bool Equals(object obj)
            {
                return Equals(obj as CacheKey);
            }

            /// <summary>
            /// Parents and names are compared with object.Equals, so two null parents count as
            /// equal.
            /// </summary>
            public bool Equals(CacheKey other)
            {
                return other != null
                       && object.Equals(parent, other.parent)
                       && object.Equals(name, other.name)
                       && index == other.index
                       && kind == other.kind;
            }

            /// <summary>
            /// Sums the part hashes, with the kind's low byte shifted into bits 8 to 15 and the
            /// index shifted 16 bits. For example, a null parent and name with kind 3 and index 2
            /// give 768 + 131072 = 131840.
            /// </summary>
            public override int GetHashCode()
            {
                return (parent != null ? parent.GetHashCode() : 0)
                       + (name != null ? name.GetHashCode() : 0)
                       + ((byte)kind << 8)
                       + (index << 16);
            }
        }
    }
}

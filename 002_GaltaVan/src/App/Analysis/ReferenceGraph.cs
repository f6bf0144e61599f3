/*
 * Builds a reference graph of heap items whose groups are DifferenceSet instances, one per
 * ScopeState source supplied through SetSources. Rebuild reconciles the groups with those sources.
 * It reuses or creates groups, tags member entries with each source's context flags, links their
 * references, referrers and handles, moves entries claimed by other groups and drops groups whose
 * source is gone. A single reference iterator then serves CollectForNode, CollectForGroup,
 * ExtendPath and member-name resolution. SelectBestMatch, CountDifferences and SameLabel compare
 * nodes by root kind, weight and DictNode type maps. CreateInfo turns nodes into ResultKey values
 * that compare by value, label, kind and depth.
 */
using System;
using System.Collections.Generic;

namespace App.Analysis;

/// <summary>
///     Directed graph representing the reference graph of all objects in the heap.
/// </summary>
public sealed class ReferenceGraph : GraphBase<ItemId>
{
    /// <summary>
    /// Selects the flag bits FindGroup compares; every other bit of a group's flags is ignored when
    /// locating a group.
    /// </summary>
    private const int GroupFlagMask = 0xE0;

    private readonly AnalysisContext context;

    /// <summary>
    /// One iterator per graph instance, shared by every method here that walks outgoing references;
    /// each restarts it with Start for the item it inspects.
    /// </summary>
    private readonly ReferenceIterator referenceIterator;

    /// <summary>
    /// One DifferenceSet per source after Rebuild. Starts empty so the group queries work before
    /// the first Rebuild.
    /// </summary>
    private DifferenceSet[] groups = new DifferenceSet[0];

    /// <summary>
    /// Held by reference and read on the next Rebuild; copies made through the private constructor
    /// share the same collection.
    /// </summary>
    private ICollection<ScopeState> sources;

    private NodeFlags sourceFlags;

    public ReferenceGraph(AnalysisContext context, EntryFactory factory, TypeIndex typeIndex) : base(factory, typeIndex)
    {
        this.context = context;
        this.referenceIterator = this.context.GetObjectGraph().CreateReferenceIterator(this.context.Snapshot);
    }

    /// <summary>
    /// Rebuilds each group against this graph with the DifferenceSet copy constructor and registers
    /// it through AddGroup, while the sources collection is shared rather than copied. The iterator
    /// is created fresh, so walks on the copy do not move the original's position.
    /// </summary>
    private ReferenceGraph(ReferenceGraph other, IObjectStore<ItemId> store) : base(other, store)
    {
        this.context = other.context;
        this.referenceIterator = this.context.GetObjectGraph().CreateReferenceIterator(this.context.Snapshot);
        this.sources = other.sources;
        this.sourceFlags = other.sourceFlags;
        this.groups = new DifferenceSet[other.groups.Length];
        for (int i = 0; i < this.groups.Length; i++)
        {
            this.groups[i] = new DifferenceSet(this, other.groups[i]);
            this.AddGroup(this.groups[i]);
        }
    }

    /// <summary>
    /// Skips groups whose DifferenceCount is zero, whereas GroupCount counts every group, so the
    /// two can differ.
    /// </summary>
    public override IEnumerable<IGroup<ItemId>> Groups
    {
        get
        {
            foreach (DifferenceSet group in this.groups)
            {
                if (group.DifferenceCount != 0)
                {
                    yield return group;
                }
            }
        }
    }

    public override int GroupCount => this.groups.Length;

    public AnalysisContext Context => this.context;

    /// <summary>
    /// Only records the sources and flags; the graph itself changes when Rebuild next runs.
    /// </summary>
    public void SetSources(ICollection<ScopeState> sources, NodeFlags flags)
    {
        this.CheckAccess();
        this.sources = sources;
        this.sourceFlags = flags;
    }

    /// <summary>
    /// Returns the first group whose masked flags equal the masked requested flags, or null when
    /// none match, including before any Rebuild.
    /// </summary>
    internal override IGraphEntry<ItemId> FindGroup(NodeFlags flags)
    {
        foreach (DifferenceSet group in this.groups)
        {
            if (((int)group.Flags & GroupFlagMask) == ((int)flags & GroupFlagMask))
            {
                return group;
            }
        }

        return null;
    }

    protected override NodeFlags Rebuild()
    {
        this.CheckAccess();
        ICollection<ScopeState> currentSources = this.sources;
        List<DifferenceSet> newGroups = new List<DifferenceSet>();
        if (currentSources != null)
        {
            foreach (ScopeState source in currentSources)
            {
                DifferenceSet group = null;
                if (this.groups != null)
                {
                    // A group is reused when its Source() equals the scope's Source under ==,
                    // keeping its existing state instead of building a new set.
                    DifferenceSet existing = Array.Find(this.groups, candidate => candidate.Source() == source.Source);
                    if (existing != null)
                    {
                        newGroups.Add(existing);
                        group = existing;
                    }
                }

                if (group == null)
                {
                    // New groups are registered with the base through AddGroup before their
                    // members are processed.
                    group = new DifferenceSet(this, source.Context, source.Source);
                    this.AddGroup(group);
                    newGroups.Add(group);
                }

                foreach (ItemId item in group.Members)
                {
                    EntryBase<ItemId> entry = this.Store[item];
                    if (entry != null)
                    {
                        // Context bits are added, and the entry's references linked with them,
                        // only when at least one bit of source.Context is missing. Repeated
                        // Rebuilds with the same source therefore do not connect the same
                        // references again. An entry already holding every bit goes straight to
                        // the group check.
                        if ((entry.Flags & source.Context) != source.Context)
                        {
                            entry.Flags |= source.Context;
                            this.AddEntryReferences(entry, source.Context);
                        }

                        // An entry claimed by another group is excluded from this one. If that
                        // group is a DifferenceSet the entry is also moved here; otherwise it is
                        // only excluded. An entry already in this group is restored.
                        IGraphEntry<ItemId> currentGroup = this.GetGroup(entry, true);
                        if (currentGroup != group)
                        {
                            group.TryExcludeEntry(entry);
                            if (currentGroup is DifferenceSet previousGroup)
                            {
                                this.RemoveFromGroup(previousGroup, entry);
                                this.AddToGroup(group, entry, false);
                            }
                        }
                        else
                        {
                            group.TryRestoreEntry(entry);
                        }
                    }
                }
            }
        }

        // Groups whose source is no longer listed are removed from the base before the array is
        // replaced.
        if (this.groups != null)
        {
            foreach (DifferenceSet group in this.groups)
            {
                if (!newGroups.Contains(group))
                {
                    this.RemoveGroup(group);
                }
            }
        }

        // SetFlags applies the source flags to the graph, and the same value is returned.
        this.groups = newGroups.ToArray();
        this.SetFlags(this.sourceFlags);
        return this.sourceFlags;
    }

    /// <summary>
    /// Connects the entry to neighbors already present in the store, tagging each link with flags.
    /// Outgoing references become entry-to-target links, referrers become referrer-to-entry links,
    /// and handle-table handles for the item become handle-to-entry links. Items with no entry in
    /// the store are passed over.
    /// </summary>
    private void AddEntryReferences(EntryBase<ItemId> entry, NodeFlags flags)
    {
        ObjectGraph graph = this.Context.GetObjectGraph();
        var snapshot = this.Context.Snapshot;
        IObjectStore<ItemId> store = this.Store;
        ItemId item = entry.Item;
        ItemInfo info = graph.GetInfo(item);
        using (ObjectGraph.ObjectCursor cursor = info.GetReferences(snapshot).GetCursor())
        {
            while (cursor.MoveNext())
            {
                EntryBase<ItemId> target = store[cursor.Current];
                if (target != null)
                {
                    store.Connect(entry, target, store.CreateLink(flags));
                }
            }
        }

        using (IEnumerator<ItemId> referrers = info.GetReferrers(snapshot).GetItems())
        {
            while (referrers.MoveNext())
            {
                EntryBase<ItemId> referrer = store[referrers.Current];
                if (referrer != null)
                {
                    store.Connect(referrer, entry, store.CreateLink(flags));
                }
            }
        }

        ReferenceList<ReferenceInfo> secondaryHandles = this.context.GetHandleTable().FindHandles(item.GetKey());
        if (secondaryHandles.Count > 0)
        {
            foreach (ReferenceInfo handle in secondaryHandles)
            {
                ReferenceEntry<ItemId> handleEntry = store.FindReference(handle);
                if (handleEntry != null)
                {
                    NodeFlags linkFlags = flags;
                    // Dependent handles get NodeFlags.Secondary in place of the given flags.
                    if ((handle.Flags & ReferenceFlags.Dependent) != 0)
                    {
                        linkFlags = NodeFlags.Secondary;
                    }

                    store.Connect(handleEntry, entry, store.CreateLink(linkFlags));
                }
            }
        }
    }

    /// <summary>
    /// Arms are tried top to bottom, so for handles Dependent wins over Weak and Weak over Pinned.
    /// A handle flagged both Weak and Pinned becomes WeakHandle. A handle with none of the three
    /// flags is a StrongHandle, and unlisted kinds give None.
    /// </summary>
    internal static NodeKind ClassifyReference(ReferenceInfo reference)
    {
        return reference.Kind switch
        {
            ReferenceKind.StaticField or ReferenceKind.ThreadStatic or ReferenceKind.ContextStatic => NodeKind.Static,
            ReferenceKind.FinalizerQueue => NodeKind.Finalizer,
            ReferenceKind.Handle when (reference.Flags & ReferenceFlags.Dependent) != 0 => NodeKind.DependentHandle,
            ReferenceKind.Handle when (reference.Flags & ReferenceFlags.Weak) != 0 => NodeKind.WeakHandle,
            ReferenceKind.Handle when (reference.Flags & ReferenceFlags.Pinned) != 0 => NodeKind.PinnedHandle,
            ReferenceKind.Handle => NodeKind.StrongHandle,
            ReferenceKind.StackRoot => NodeKind.Stack,
            ReferenceKind.Internal => NodeKind.InternalRoot,
            _ => NodeKind.None
        };
    }

    /// <summary>
    /// Adds the handle of the group that each outgoing reference of the node lands in. For each
    /// reference only the first group that Includes the target counts, so earlier groups take
    /// precedence. Non-entry nodes and a graph without groups add nothing.
    /// </summary>
    internal override void CollectForNode(EntryNode<ItemId> node, ResultSink<EntryRegistry> sink)
    {
        if (this.groups.Length == 0)
        {
            return;
        }

        if (node is EntryBase<ItemId> entry)
        {
            KeyIndex keys = this.Context.TypeKeys;
            ItemInfo info = this.context.GetItemInfo(entry.Item);
            keys.ResolveType(info.TypeKey);
            this.referenceIterator.Start(entry.Item);
            while (this.referenceIterator.MoveNext())
            {
                ObjectReference reference = this.referenceIterator.Current;
                ItemId target = reference.GetTarget();
                foreach (DifferenceSet group in this.groups)
                {
                    if (group.Includes(target))
                    {
                        sink.Add(group.Handle);
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Adds the handle of every graph node a member of the group references, other than the group
    /// itself; targets without a node are skipped. A group that is not a DifferenceSet makes the
    /// cast throw InvalidCastException.
    /// </summary>
    internal override void CollectForGroup(IGroup<ItemId> group, ResultSink<EntryRegistry> sink)
    {
        if (this.groups.Length == 0)
        {
            return;
        }

        KeyIndex keys = this.Context.TypeKeys;
        DifferenceSet differenceSet = (DifferenceSet)group;
        foreach (ItemId item in differenceSet.Members)
        {
            ItemInfo info = this.context.GetItemInfo(item);
            keys.ResolveType(info.TypeKey);
            this.referenceIterator.Start(item);
            while (this.referenceIterator.MoveNext())
            {
                ObjectReference reference = this.referenceIterator.Current;
                ItemId target = reference.GetTarget();
                EntryCopyBase<ItemId> node = this[target];
                if (node != null && node != group)
                {
                    sink.Add(node.Handle);
                }
            }
        }
    }

    internal override WeightedNode<ItemId> CreateWeighted(EntryRegistry handle)
    {
        return new FieldNode(handle, this);
    }

    internal override IndexNode<ItemId> CreateHandle(EntryRegistry handle)
    {
        return new IndexNode<ItemId>(handle, this);
    }

    /// <summary>
    /// Clears each group's exclusions; the groups and their members remain.
    /// </summary>
    internal override void ClearGroups()
    {
        if (this.groups != null)
        {
            foreach (DifferenceSet group in this.groups)
            {
                group.ClearExclusions();
            }
        }
    }

    /// <summary>
    /// For root nodes, picks among the other candidates of the same NodeKind the one with the
    /// smallest Weight, counting a non-weighted candidate as 1. Ties keep the earliest, so weights
    /// 3, 1, 1 pick the second. Returns null when no candidate shares the kind.
    /// </summary>
    internal override EntryCopyBase<ItemId> SelectBestMatch(EntryCopyBase<ItemId> node, ICollection<EntryCopyBase<ItemId>> candidates)
    {
        EntryCopyBase<ItemId> best = null;
        int bestMissing = 0;
        int bestCount = 0;
        int bestWeight = 0;
        if (node.IsRootNode)
        {
            NodeKind kind = GetNodeKind(node);
            {
                foreach (EntryCopyBase<ItemId> candidate in candidates)
                {
                    if (candidate == node)
                    {
                        continue;
                    }

                    NodeKind candidateKind = GetNodeKind(candidate);
                    if (candidateKind != kind)
                    {
                        continue;
                    }

                    int weight = (candidate as WeightedNode<ItemId>)?.Weight ?? 1;
                    if (best != null)
                    {
                        if (weight < bestWeight)
                        {
                            best = candidate;
                            bestWeight = weight;
                        }
                    }
                    else
                    {
                        best = candidate;
                        bestWeight = weight;
                    }
                }

                return best;
            }
        }

        // Non-root nodes are matched only as DictNode; any other node returns null.
        if (!(node is DictNode dictNode))
        {
            return null;
        }

        // Ranks DictNode candidates by fewest of this node's type keys missing from theirs, then
        // by smallest type map, then by smallest DifferenceCount, and keeps the earlier candidate
        // on a full tie. For keys {A, B}, a candidate with {A} misses 1 and loses to {A, B, C}.
        // {A, B, C} in turn loses to {A, B}, which has equal misses and a smaller map.
        IDictionary<ManagedType, Accumulator> dictionary = dictNode.BuildMap(this.context);
        foreach (EntryCopyBase<ItemId> candidate in candidates)
        {
            if (candidate == node)
            {
                continue;
            }

            DictNode candidateNode = candidate as DictNode;
            int missing = 0;
            if (candidateNode != null)
            {
                IDictionary<ManagedType, Accumulator> dictionary2 = candidateNode.BuildMap(this.context);
                foreach (ManagedType key in dictionary.Keys)
                {
                    if (!dictionary2.ContainsKey(key))
                    {
                        missing++;
                    }
                }

                bool flag = false;
                if (best != null)
                {
                    if (missing < bestMissing)
                    {
                        flag = true;
                    }
                    else if (missing == bestMissing)
                    {
                        int count = dictionary2.Count;
                        if (count < bestCount)
                        {
                            flag = true;
                        }
                        else if (count == bestCount)
                        {
                            // On this path bestWeight holds the best candidate's DifferenceCount,
                            // not a Weight.
                            flag = candidateNode.DifferenceCount < bestWeight;
                        }
                    }
                }
                else
                {
                    flag = true;
                }

                if (flag)
                {
                    best = candidate;
                    bestMissing = missing;
                    bestCount = dictionary2.Count;
                    bestWeight = candidateNode.DifferenceCount;
                }
            }
        }

        return best;
    }

    /// <summary>
    /// Counts type keys found in only one of the two maps, so {A, B} against {B, C} gives 2. Any
    /// pair that is not two DictNodes gives 0.
    /// </summary>
    internal override int CountDifferences(EntryCopyBase<ItemId> first, EntryCopyBase<ItemId> second)
    {
        if (first is DictNode firstNode && second is DictNode secondNode)
        {
            IDictionary<ManagedType, Accumulator> dictionary = firstNode.BuildMap(this.context);
            int num = 0;
            IDictionary<ManagedType, Accumulator> dictionary2 = secondNode.BuildMap(this.context);
            foreach (ManagedType key in dictionary.Keys)
            {
                if (!dictionary2.ContainsKey(key))
                {
                    num++;
                }
            }

            foreach (ManagedType key2 in dictionary2.Keys)
            {
                if (!dictionary.ContainsKey(key2))
                {
                    num++;
                }
            }

            return num;
        }

        return 0;
    }

    /// <summary>
    /// Labels match only when both slot entries exist and share the same non-empty label, so two
    /// empty labels do not match. A slot entry that is not a SetEntry makes the cast throw.
    /// </summary>
    internal override bool SameLabel(ISlot<ItemId> first, ISlot<ItemId> second)
    {
        SetEntry firstEntry = (SetEntry)this.GetSlotEntry(first);
        SetEntry secondEntry = (SetEntry)this.GetSlotEntry(second);
        return firstEntry != null && secondEntry != null && !string.IsNullOrEmpty(firstEntry.Label) && firstEntry.Label == secondEntry.Label;
    }

    /// <summary>
    /// Link flags are the union of the Flags of whichever endpoints are DifferenceSets. When the
    /// source is a DictNode, the link also receives the member, name and reference count resolved
    /// from the source's members into the target, marked NodeKind.Member.
    /// </summary>
    internal override EntryRef<ItemId> BuildResult(ISlot<ItemId> slot)
    {
        NodeFlags flags = NodeFlags.None;
        EntryCopyBase<ItemId> source = this.FindNode(slot.Source);
        DictNode sourceNode = source as DictNode;
        IEnumerable<ItemId> items = null;
        if (sourceNode != null)
        {
            items = sourceNode.Members;
        }

        if (source is DifferenceSet sourceGroup)
        {
            flags |= sourceGroup.Flags;
        }

        EntryCopyBase<ItemId> target = this.FindNode(slot.Target);
        if (target is DifferenceSet targetGroup)
        {
            flags |= targetGroup.Flags;
        }

        SetEntry entry = (SetEntry)this.Store.CreateLink(flags);
        if (items != null)
        {
            MemberEntry member = this.ResolveMember(items, target, out string name, out int? count);
            entry.SetMember(member, name, count, NodeKind.Member);
        }

        return entry;
    }

    /// <summary>
    /// The root check comes first, so a root yields its NodeKind, or null for None, even when it is
    /// also an entry. Other entries yield their resolved type key, field nodes their Value, and
    /// anything else null.
    /// </summary>
    internal override object GetValue(EntryCopyBase<ItemId> node)
    {
        object result = null;
        switch (node)
        {
            case var _ when node.IsRootNode:
            {
                NodeKind kind = GetNodeKind(node);
                if (kind != NodeKind.None)
                {
                    result = kind;
                }

                break;
            }

            case EntryBase<ItemId> entry:
            {
                ItemInfo info = this.context.GetItemInfo(entry.Item);
                result = this.context.TypeKeys.ResolveTypeKey(info.TypeKey);

                break;
            }

            case FieldNode field:
                result = field.Value;
                break;
        }

        return result;
    }

    /// <summary>
    /// Reference entries are classified from their reference and index nodes report their own kind;
    /// every other node is None.
    /// </summary>
    private static NodeKind GetNodeKind(EntryCopyBase<ItemId> node)
    {
        NodeKind result = NodeKind.None;
        switch (node)
        {
            case ReferenceEntry<ItemId> referenceEntry:
                result = ClassifyReference(referenceEntry.Reference);
                break;
            case IndexNode<ItemId> indexNode:
                result = indexNode.GetKind();
                break;
        }

        return result;
    }

    /// <summary>
    /// A null result leaves the node out. With labels on, that happens when the link kind is None
    /// or a member link has an empty label. With values on, it happens when GetValue gives null.
    /// Links that are not SetEntry keep kind None and no label.
    /// </summary>
    internal override object CreateInfo(EntryCopyBase<ItemId> node, EntryRef<ItemId> link, int depth, BuildOptions options)
    {
        object label = null;
        NodeKind kind = NodeKind.None;
        if (options.IncludeLabels)
        {
            switch (link)
            {
                case SetEntry entry:
                    kind = entry.GetKind();
                    if (kind == NodeKind.None)
                    {
                        return null;
                    }

                    if (kind == NodeKind.Member)
                    {
                        label = entry.Label;
                        if (string.IsNullOrEmpty((string)label))
                        {
                            return null;
                        }
                    }

                    break;
            }
        }

        object value = null;
        if (options.IncludeValues)
        {
            value = this.GetValue(node);
            if (value == null)
            {
                return null;
            }
        }

        return new ResultKey(value, (string)label, kind, depth);
    }

    /// <summary>
    /// Returns the first group whose source contains the item, or null.
    /// </summary>
    internal override IGroup<ItemId> FindGroupOf(ItemId item)
    {
        foreach (DifferenceSet group in this.groups)
        {
            if (group.Source().Contains(item))
            {
                return group;
            }
        }

        return null;
    }

    /// <summary>
    /// Links a non-root entry to neighbors already in the factory. Outgoing references become field
    /// links named from the field index, and referrers become member links resolved from that
    /// single referrer. Self-references are skipped in both directions. Path roots throw, and
    /// non-entry nodes are ignored.
    /// </summary>
    internal override void ExtendPath(EntryNode<ItemId> node)
    {
        EntryBase<ItemId> entry = node as EntryBase<ItemId>;
        if (entry == null)
        {
            return;
        }

        if (entry.IsPathRoot)
        {
            throw new InvalidOperationException("Root path nodes cannot be dynamically added");
        }

        NodeFlags flags = entry.Flags;
        EntryFactory factory = (EntryFactory)this.Store;
        ItemInfo info = this.context.GetItemInfo(entry.Item);
        this.referenceIterator.Start(entry.Item);
        while (this.referenceIterator.MoveNext())
        {
            ObjectReference reference = this.referenceIterator.Current;
            if (reference.GetTarget() != entry.Item)
            {
                EntryBase<ItemId> target = factory[reference.GetTarget()];
                if (target != null)
                {
                    EntryRef<ItemId> link = this.CreateFieldLink(flags, ref info, reference.GetFieldIndex());
                    factory.Connect(entry, target, link);
                }
            }
        }

        using IEnumerator<ItemId> enumerator = info.GetReferrers(this.context.Snapshot).GetItems();
        while (enumerator.MoveNext())
        {
            ItemId referrer = enumerator.Current;
            if (referrer != entry.Item)
            {
                EntryBase<ItemId> source = factory[referrer];
                if (source != null)
                {
                    MemberEntry member = this.ResolveMember(new ItemId[1]
                    {
                        referrer
                    }, entry, out string name, out int? count);
                    factory.Connect(source, entry, factory.CreateNamed(flags, member, name, count, NodeKind.Member));
                }
            }
        }
    }

    /// <summary>
    /// Forwards the scan start to the context; EndScan below forwards the end the same way.
    /// </summary>
    protected override void BeginScan()
    {
        this.context.BeginScan();
    }

    /// <summary>
    /// The clone shares this graph's sources and gets copies of its groups over the given store.
    /// </summary>
    public override GraphBase<ItemId> CloneFor(IObjectStore<ItemId> store)
    {
        return new ReferenceGraph(this, store);
    }

    protected override void EndScan()
    {
        this.context.EndScan();
    }

    /// <summary>
    /// Both null match and exactly one null does not. Until generalized is set, exact equality is
    /// tried first. Once two members match only through SharesDefinition, generalized stays true
    /// and later pairs are compared only that way.
    /// </summary>
    private static bool MembersMatch(MemberEntry first, MemberEntry second, ref bool generalized)
    {
        if (first == null || second == null)
        {
            return object.ReferenceEquals(first, second);
        }

        if (!generalized && first.Equals(second))
        {
            return true;
        }

        if (first.SharesDefinition(second))
        {
            generalized = true;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Resolves the member at fieldIndex from the item's type and layout and wraps it in a
    /// Member-kind link from the factory.
    /// </summary>
    private EntryRef<ItemId> CreateFieldLink(NodeFlags flags, ref ItemInfo info, int fieldIndex)
    {
        KeyIndex keys = this.context.TypeKeys;
        MemberEntry member = ObjectReference.GetMemberAt(fieldIndex, keys.ResolveType(info.TypeKey), keys, info.GetLayout(), true);
        EntryRef<ItemId> result = ((EntryFactory)this.Store).CreateConfigured(flags, member, NodeKind.Member);
        return result;
    }

    /// <summary>
    /// Walks every outgoing reference of items that lands inside target and tries to agree on one
    /// member. The first hit sets member and name, and a later hit that fails MembersMatch sets
    /// member to null. name survives only while each non-matching hit's definition name equals it,
    /// and count is the number of such references. If a third hit fails to match but has the same
    /// definition name, member ends null, name is kept and count is 3.
    /// </summary>
    private MemberEntry ResolveMember(IEnumerable<ItemId> items, EntryCopyBase<ItemId> target, out string name, out int? count)
    {
        AnalysisContext analysisContext = this.context;
        count = 0;
        MemberEntry member = null;
        name = null;
        bool found = false;
        bool generalized = false;
        KeyIndex keys = analysisContext.TypeKeys;
        foreach (ItemId item in items)
        {
            ItemInfo info = analysisContext.GetItemInfo(item);
            TypeDef type = keys.ResolveType(info.TypeKey);
            this.referenceIterator.Start(item);
            while (this.referenceIterator.MoveNext())
            {
                ObjectReference reference = this.referenceIterator.Current;
                if (this.ContainsItem(target, reference.GetTarget()))
                {
                    MemberEntry candidate = reference.GetMember(type, keys, info.GetLayout(), true);
                    if (!found)
                    {
                        member = candidate;
                        name = candidate?.GetName(NameFormat.Default);
                        found = true;
                    }
                    else
                    {
                        bool matched = false;
                        if (member != null)
                        {
                            if (!MembersMatch(member, candidate, ref generalized))
                            {
                                member = null;
                            }
                            else
                            {
                                matched = true;
                                // Once generalized, member and name move to the definition so
                                // later comparisons start from it.
                                if (generalized)
                                {
                                    member = member.GetDefinition();
                                    name = member.GetName(NameFormat.Default);
                                }
                            }
                        }

                        if (!matched && name != null)
                        {
                            string candidateName = candidate?.GetDefinition().GetName(NameFormat.Default);
                            if (!string.Equals(candidateName, name))
                            {
                                name = null;
                            }
                        }
                    }

                    count++;
                }
            }
        }

        if (member != null)
        {
            if (generalized)
            {
                member = member.GetDefinition();
            }
        }

        return member;
    }

    /// <summary>
    /// Equality key for a result node: value, label, kind and depth must all be equal.
    /// </summary>
    private sealed class ResultKey
    {
        private readonly object value;
        private readonly string label;
        private readonly int depth;
        private readonly NodeKind kind;

        internal ResultKey(object value, string label, NodeKind kind, int depth)
        {
            this.value = value;
            this.label = label;
            this.depth = depth;
            this.kind = kind;
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as ResultKey);
        }

        public bool Equals(ResultKey other)
        {
            return other != null && object.Equals(this.value, other.value) && object.Equals(this.label, other.label) && this.depth == other.depth && this.kind == other.kind;
        }

        /// <summary>
        /// Adds the value and label hashes to kind shifted by 8 and depth shifted by 16, so keys
        /// equal under Equals hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return (this.value != null ? this.value.GetHashCode() : 0) + (this.label != null ? this.label.GetHashCode() : 0) + ((int)this.kind << 8) + (this.depth << 16);
        }
    }
}

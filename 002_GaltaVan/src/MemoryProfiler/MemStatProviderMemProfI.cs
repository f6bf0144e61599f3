/*
 * Pairs an InstanceScope with an InstanceIdSet in a plain value type. It also specializes the
 * generic selection base for InstanceRecord, so that its item filters are ValueFilter objects and
 * its entries are SingleItemSet objects.
 */
#pragma warning disable 1591

using GaltaVan.NetMemProfiler.Core;
using GaltaVan.NetMemProfiler.Core.Serialization;

namespace MemoryProfiler
{
    /// <summary>
    /// Mutable struct, so copies made by assignment carry the same InstanceIdSet reference.
    /// </summary>
    public struct ContextPair
    {
        private InstanceScope scope;
        private InstanceIdSet instances;

        public InstanceScope Scope
        {
            get { return this.scope; }
            set { this.scope=value; }
        }

        public InstanceIdSet Instances
        {
            get { return this.instances; }
            set { this.instances=value; }
        }
    }

    public class IdSelection
        : IdSelectionBase<InstanceRecord>
    {
        public IdSelection(InstanceRecord val, object extra)
            : base(val, extra)
        { }

        public IdSelection(IdSelection iset)
            : base(iset)
        { }

        /// <summary>
        /// Cloning goes through the copy constructor, so a clone is again an IdSelection.
        /// </summary>
        public override IdSelectionBase<InstanceRecord> Clone()
        {
            return new IdSelection(this);
        }

        internal override IFilter<InstanceRecord> CreateItem(InstanceScope newIndex, int pos)
        {
            return new ValueFilter(newIndex, pos);
        }

        internal IFilter<InstanceRecord> ApplyFilter(InstanceScope state, FilterOptions ic, FilterMode validInstances)
        {
            // R's result is cast to ValueFilter, so any other filter type throws
            // InvalidCastException. The filter is configured through w and then returned.
            ValueFilter newSet=(ValueFilter)this.R(state);
            newSet.w(ic, validInstances);
            return newSet;
        }

        internal IFilter<InstanceRecord> ApplyNamedFilter(InstanceScope state, FilterOptions call, string p, int? timestamp, FilterMode validInstances)
        {
            // Same as ApplyFilter, but configures the filter through b with the extra string and
            // an optional timestamp.
            ValueFilter newSet=(ValueFilter)this.R(state);
            newSet.b(call, p, timestamp, validInstances);
            return newSet;
        }

        internal override FilterSetBase<InstanceRecord> CreateEntry(ScopeHost state, InstanceScope index, InstanceRecord val, int level, int extent, int pos)
        {
            return new SingleItemSet(state, index, val, level, extent, pos);
        }
    }
}

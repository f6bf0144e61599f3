/*
 * Supplies an IInstanceFilter that rejects every query: each inclusion check returns false or
 * AllocationInclusion.P, and IsTypeExcluded returns true. Instance is a shared ready-made object,
 * though the public constructor still allows new ones.
 */
namespace Metadata
{
    /// <summary>
    /// A filter that includes nothing.
    /// </summary>
    internal sealed class NullAllocationFilter : InstanceFilterRoot, IInstanceFilter
    {
        internal static readonly NullAllocationFilter Instance = new NullAllocationFilter();

        public NullAllocationFilter()
        {
        }

        public bool IsInstanceIncluded(InstanceId instanceId, ManagedType type, CallStack callStack, int index)
        {
            return false;
        }

        public bool IsInstanceKindIncluded(ResourceInstanceId resourceId)
        {
            return false;
        }

        public bool IsAnyInstanceIncluded
        {
            get { return false; }
        }

        public bool IsTypeIncluded(ManagedType type)
        {
            return false;
        }

        public bool IsAnyTypeIncluded
        {
            get { return false; }
        }

        /// <summary>
        /// This is the reverse of the other answers: every type counts as excluded, consistent with
        /// IsTypeIncluded returning false.
        /// </summary>
        public bool IsTypeExcluded(ManagedType type)
        {
            return true;
        }

        public AllocationInclusion IsAllocationIncluded(ManagedType type, CallStack callStack, PartialCallStackInfo partialInfo)
        {
            return AllocationInclusion.P;
        }

        public bool IsAllocationIncluded(ModuleRecord module, CallStack callStack, uy info)
        {
            return false;
        }

        public AllocationInclusion AllocationsIncluded
        {
            get { return AllocationInclusion.P; }
        }

        /// <summary>
        /// Explicitly implemented, so it is reachable only through an InstanceFilterRoot reference;
        /// it returns false even though the filter admits nothing.
        /// </summary>
        bool InstanceFilterRoot.IsFilterEmpty
        {
            get { return false; }
        }

        public FilterDefinition Definition
        {
            // No definition backs this filter, so null is returned.
            get { return null; }
        }
    }
}

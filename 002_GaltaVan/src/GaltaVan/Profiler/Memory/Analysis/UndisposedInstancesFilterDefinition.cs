/*
 * Describes a memory filter that can be narrowed by an issue and by a profiled type, and can be
 * merged, compared, hashed and saved as attributes. Combining it with a single-type filter or with
 * another filter of this kind intersects the types and reconciles the issues. Any other filter is
 * left to the base class. The nested Filter puts no instance or type in directly. It only excludes
 * types outside an issue's type set and decides which allocations count, based on call-stack
 * depth.
 */
using System;
using System.Collections.Generic;
using Metadata;

namespace GaltaVan.Profiler.Memory.Analysis
{
    public class UndisposedInstancesFilterDefinition : FilterDefinition
    {
        /// <summary>
        /// The issue object is kept only in memory: ReadCore restores the id but never assigns this
        /// field.
        /// </summary>
        private Issue m_issue;

        /// <summary>
        /// NullId means "no issue". Equality, hashing, combining and saving all go by this id, not
        /// by the issue object.
        /// </summary>
        private IssueIdentifier m_issueId;

        private ProfiledType m_type;

        /// <summary>
        /// With no issue and no type, the id becomes NullId and the title is "Undisposed
        /// instances".
        /// </summary>
        public UndisposedInstancesFilterDefinition()
            : this(null, null)
        {
        }

        internal UndisposedInstancesFilterDefinition(DefinitionReader reader)
            : base(reader)
        {
        }

        internal UndisposedInstancesFilterDefinition(Issue issue, ProfiledType type)
            : base(GetTitle(issue, type))
        {
            m_issue = issue;
            m_issueId = issue != null ? issue.Id : IssueIdentifier.NullId;
            m_type = type;
        }

        public IssueIdentifier IssueId
        {
            get { return m_issueId; }
        }

        /// <summary>
        /// The title comes from the issue when there is one, otherwise from the short type name
        /// without generic parameters, otherwise a fixed text. The type is ignored for the title
        /// when an issue exists.
        /// </summary>
        private static string GetTitle(Issue issue, ProfiledType type)
        {
            if (issue != null)
            {
                return AnalysisInstancesFilterDefinition.GetTitle((IIssue)issue, type);
            }
            else if (type != null)
            {
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, 
                    "Undisposed instances of Type {0}", 
                    type.Format(TypeNameStyle.Short, TypeNameParts.ShortName | TypeNameParts.TrimGenericParameters));
            }
            else
            {
                return "Undisposed instances";
            }
        }

        /// <summary>
        /// Must stay in step with CombineWith: only these two kinds get a merge of their own, and
        /// every other kind goes to the base class.
        /// </summary>
        public override bool HasOptimizedCombine(FilterDefinition other)
        {
            return other is SingleTypeInstancesFilterDefinition || other is UndisposedInstancesFilterDefinition;
        }

        protected override FilterDefinition CombineWith(FilterDefinition other, string combinedName)
        {
            // A single-type filter brings only a type, so the result keeps this filter's issue and
            // the compatible type. Incompatible types give an empty filter.
            SingleTypeInstancesFilterDefinition std = other as SingleTypeInstancesFilterDefinition;
            if (std != null)
            {
                ProfiledType combinedType;
                if (!ProfiledType.AreCompatible(m_type, std.Type, out combinedType))
                {
                    return new EmptyTypeInstancesFilterDefinition(combinedName);
                }
                else
                {
                    return new UndisposedInstancesFilterDefinition(m_issue, combinedType);
                }
            }
            UndisposedInstancesFilterDefinition huifd = other as UndisposedInstancesFilterDefinition;
            if (huifd != null)
            {
                ProfiledType combinedType;
                bool typeOk = ProfiledType.AreCompatible(m_type, huifd.m_type, out combinedType);
                Issue issue = m_issue;

                // Issue rules: equal ids keep this issue; when this id is NullId, the other's
                // issue is taken. Two different non-null ids conflict and give an empty filter.
                // Example: NullId with issue X gives a filter for X; X with Y gives an empty
                // filter.
                if (typeOk && m_issueId != huifd.m_issueId)
                {
                    if (m_issueId == IssueIdentifier.NullId)
                    {
                        // The combined definition carries the other filter's issue; this one
                        // stays as it is.
                        issue = huifd.m_issue;
                    }
                    else if (huifd.m_issueId != IssueIdentifier.NullId)
                    {
                        typeOk = false;
                    }
                }
                
                if (!typeOk)
                    return new EmptyTypeInstancesFilterDefinition(combinedName);
                else
                    return new UndisposedInstancesFilterDefinition(issue, combinedType);
            }
            else
            {
                return base.CombineWith(other, combinedName);
            }
        }

        protected override bool EqualsNoBase(FilterDefinition other)
        {
            // The cast throws if other is of another class, so callers must only pass a definition
            // of this same kind.
            UndisposedInstancesFilterDefinition hufid = (UndisposedInstancesFilterDefinition)other;

            return m_issueId == hufid.m_issueId
                && Object.Equals(m_type, hufid.m_type);
        }

        protected override int GetHashCodeNoBase()
        {
            // A null type adds nothing to the hash. This matches Equals, which treats two null
            // types as equal.
            int hashCode = m_issueId.GetHashCode();
            if (m_type != null)
            {
                hashCode += m_type.GetHashCode();
            }
            return hashCode;
        }

        public override bool DisallowAllocationStackTraces
        {
            // Stack traces are disallowed only when a specific type is set that cannot have
            // instances.
            get { return m_type != null && !m_type.CanHaveInstances; }
        }

        public override bool RequiresAllocationStackTraces
        {
            // Stack traces are needed whenever no type narrows the filter, or when the type
            // reports ConstructorsOnFinalizer.
            get { return m_type == null || m_type.ConstructorsOnFinalizer; }
        }

        internal override void WriteCore(DefinitionWriter writer)
        {
            // IssueId is always written, TypeName only when a type is set. ReadCore mirrors this
            // and resets the type to null when the attribute is missing. On reading, the type is
            // rebuilt from its name alone.
            writer.WriteAttribute("IssueId", m_issueId.ToString());
            if (m_type != null)
            {
                writer.WriteAttribute("TypeName", m_type.Name);
            }
        }

        internal override void ReadCore(DefinitionReader reader)
        {
            m_issueId = new IssueIdentifier(reader.ReadAttribute("IssueId"));

            if (reader.HasAttribute("TypeName"))
            {
                m_type = new ProfiledType(reader.ReadAttribute("TypeName"));
            }
            else
            {
                m_type = null;
            }
        }

        /// <summary>
        /// Works as a filter applied during analysis; issueTypes may be null, and then no type is
        /// narrowed out.
        /// </summary>
        private sealed class Filter : IInstanceFilter
        {
            private UndisposedInstancesFilterDefinition m_definition;
            private Issue m_issue;
            private ICollection<ManagedType> m_issueTypes;

            internal Filter(UndisposedInstancesFilterDefinition definition, ICollection<ManagedType> issueTypes)
            {
                m_definition = definition;
                m_issue = definition.m_issue;
                m_issueTypes = issueTypes;
            }

            public FilterDefinition Definition
            {
                get { return m_definition; }
            }

            /// <summary>
            /// No instance or type is ever included directly. The filter only narrows through
            /// IsTypeExcluded and IsAllocationIncluded.
            /// </summary>
            public bool IsInstanceIncluded(InstanceId instanceId, ManagedType type, CallStack callStack, int generation)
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

            public bool IsTypeExcluded(ManagedType type)
            {
                // With a null set nothing is excluded; otherwise a type is excluded when it is not
                // in the set.
                return m_issueTypes != null && !m_issueTypes.Contains(type);
            }

            public AllocationInclusion IsAllocationIncluded(ManagedType type, CallStack callStack, PartialCallStackInfo partialCallStackInfo)
            {
                // An allocation counts only with partial call-stack info of depth above zero.
                // Example: depth 0 or null info gives None; depth 2 with a type in the set, or
                // with no set, gives Full.
                if (partialCallStackInfo != null && partialCallStackInfo.Depth > 0)
                {
                    if (m_issueTypes != null)
                    {
                        if (!m_issueTypes.Contains(type))
                            return AllocationInclusion.None;
                        else
                            return AllocationInclusion.Full;
                    }
                    else
                    {
                        return AllocationInclusion.Full;
                    }
                }
                else
                {
                    return AllocationInclusion.None;
                }
            }

            public AllocationInclusion AllocationsIncluded
            {
                // Full is reported here no matter what type sets or call-stack depths the other
                // members see.
                get { return AllocationInclusion.Full; }
            }
        }
    }
}

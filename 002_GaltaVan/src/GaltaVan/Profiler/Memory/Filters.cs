/*
 * Defines three filter definitions that each identify their target by an assembly's full name, two
 * of them also by a namespace, and one also by a function visibility level and an instance
 * inclusion mode. Each builds a readable description for the base class, compares and hashes only
 * its own fields, and writes and reads those fields under fixed keys so that a stored definition
 * restores the same values. Each also nests a private Filter that takes its namespace and modes
 * from the definition but holds the AssemblyIdentity object passed to it.
 */
using System;
using Metadata;


namespace GaltaVan.Profiler.Memory
{

    public class AssemblyAndNamespaceAllocationFilterDefinition : FilterDefinition
    {
        private string m_assemblyName;
        private string m_namespace;

        private InstanceInclusionMode m_includeAllocations;
        private FunctionVisibilityLevel m_functionVisibilityLevel;

        /// <summary>
        /// The description handed to base reads assembly.FullName before Guard.l runs, because base
        /// constructor arguments are evaluated before the constructor body.
        /// </summary>
        public AssemblyAndNamespaceAllocationFilterDefinition(AssemblyIdentity assembly, string @namespace, InstanceInclusionMode includeAllocations, FunctionVisibilityLevel functionVisibilityLevel) :
            base(string.Format("Allocations by methods in namespace '{0}, {1}'", @namespace, assembly.FullName))
        {
            Guard.l(assembly, "assembly");

            // Only the full name is kept, so two AssemblyIdentity objects with the same FullName
            // give equal definitions.
            m_assemblyName = assembly.FullName;
            m_namespace = @namespace;
            m_functionVisibilityLevel = functionVisibilityLevel;
            m_includeAllocations = includeAllocations;
        }

        /// <summary>
        /// Sets none of the four fields itself; ReadCore is the only other place in this class that
        /// assigns them.
        /// </summary>
        internal AssemblyAndNamespaceAllocationFilterDefinition(DefinitionReader reader) : base(reader)
        {
        }

        protected override bool EqualsNoBase(FilterDefinition other)
        {
            // other must be this type or derived from it; any other type makes the cast throw
            // InvalidCastException.
            AssemblyAndNamespaceAllocationFilterDefinition actual = (AssemblyAndNamespaceAllocationFilterDefinition)other;

            return actual.m_assemblyName == m_assemblyName && actual.m_namespace == m_namespace && m_functionVisibilityLevel == actual.m_functionVisibilityLevel && m_includeAllocations == actual.m_includeAllocations;
        }
        protected override int GetHashCodeNoBase()
        {
            // Uses only the assembly name and namespace, so definitions that differ only in the
            // two modes share a hash but still compare unequal; the sum wraps on overflow in C#'s
            // default unchecked context.
            return m_assemblyName.GetHashCode() + m_namespace.GetHashCode();
        }

        public override bool c
        {
            get { return true; }
        }

        internal override void WriteCore(DefinitionWriter writer)
        {
            // Key names here must match those in ReadCore exactly; both enums are stored as their
            // int values.
            writer.o("AssemblyName", m_assemblyName);
            writer.o("Namespace", m_namespace);
            writer.N("FunctionVisibility", (int)m_functionVisibilityLevel);
            writer.N("IncludeAllocations", (int)m_includeAllocations);
        }

        internal override void ReadCore(DefinitionReader reader)
        {
            m_assemblyName = reader.q("AssemblyName");
            m_namespace = reader.q("Namespace");
            // Casting the stored int back does no range check, so any stored number becomes an
            // enum value.
            m_functionVisibilityLevel = (FunctionVisibilityLevel)reader.K("FunctionVisibility");
            m_includeAllocations = (InstanceInclusionMode)reader.K("IncludeAllocations");
        }

        /// <summary>
        /// Keeps the AssemblyIdentity object it is given rather than the definition's assembly name
        /// string.
        /// </summary>
        private sealed class Filter : InstanceFilterBase
        {
            private AssemblyIdentity m_assembly;
            private string m_namespace;
            private InstanceInclusionMode m_includeAllocations;
            private FunctionVisibilityLevel m_functionVisibilityLevel;

            internal Filter(AssemblyAndNamespaceAllocationFilterDefinition definition, FilterComparison comparison, AssemblyIdentity assembly) :
                base(comparison, definition)
            {
                m_assembly = assembly;
                m_namespace = definition.m_namespace;
                m_includeAllocations = definition.m_includeAllocations;
                m_functionVisibilityLevel = definition.m_functionVisibilityLevel;
            }

            public override bool g
            {
                get { return true; }
            }
        }
    }

    public class AssemblyInstancesFilterDefinition : FilterDefinition
    {
        private string m_assemblyName;

        public AssemblyInstancesFilterDefinition(AssemblyIdentity assembly) :
            base(string.Format("Instances and allocations of types in assembly '{0}'", assembly.FullName))
        {
            Guard.l(assembly, "assembly");
            m_assemblyName = assembly.FullName;
        }

        internal AssemblyInstancesFilterDefinition(DefinitionReader reader) : base(reader)
        {
        }

        protected override bool EqualsNoBase(FilterDefinition other)
        {
            return ((AssemblyInstancesFilterDefinition)other).m_assemblyName == m_assemblyName;
        }

        protected override int GetHashCodeNoBase()
        {
            return m_assemblyName.GetHashCode();
        }

        public override bool c
        {
            get { return true; }
        }

        internal override void WriteCore(DefinitionWriter writer)
        {
            writer.o("AssemblyName", m_assemblyName);
        }

        internal override void ReadCore(DefinitionReader reader)
        {
            m_assemblyName = reader.q("AssemblyName");
        }


        private sealed class Filter : InstanceFilterBase
        {
            private AssemblyIdentity m_assembly;

            internal Filter(AssemblyInstancesFilterDefinition definition, FilterComparison comparison, AssemblyIdentity assembly) :
                base(comparison, definition)
            {
                m_assembly = assembly;
            }

            /// <summary>
            /// Matches by reference, so a type whose Assembly is a different AssemblyIdentity
            /// object with the same name is not included.
            /// </summary>
            public override bool IsTypeIncluded(ManagedType type)
            {
                return object.ReferenceEquals(type.Assembly, m_assembly);
            }

            public override bool X
            {
                get { return true; }
            }
        }
    }

    public class AssemblyAndNamespaceInstancesFilterDefinition : FilterDefinition
    {
        private string m_assemblyName;
        private string m_namespace;

        public AssemblyAndNamespaceInstancesFilterDefinition(AssemblyIdentity assembly, string @namespace) :
            base(string.Format("Instances and allocations of types in namespace '{0}, {1}'", @namespace, assembly.FullName))
        {
            Guard.l(assembly, "assembly");
            // Here the namespace goes through Guard.l as well as the assembly.
            Guard.l(@namespace, "namespace");

            m_assemblyName = assembly.FullName;
            m_namespace = @namespace;
        }

        protected override bool EqualsNoBase(FilterDefinition other)
        {
            AssemblyAndNamespaceInstancesFilterDefinition actual = (AssemblyAndNamespaceInstancesFilterDefinition)other;

            return actual.m_assemblyName == m_assemblyName && actual.m_namespace == m_namespace;
        }

        protected override int GetHashCodeNoBase()
        {
            return m_assemblyName.GetHashCode() + m_namespace.GetHashCode();
        }

        public override bool c
        {
            get { return true; }
        }

        internal override void WriteCore(DefinitionWriter writer)
        {
            writer.o("AssemblyName", m_assemblyName);
            writer.o("Namespace", m_namespace);
        }

        internal override void ReadCore(DefinitionReader reader)
        {
            m_assemblyName = reader.q("AssemblyName");
            m_namespace = reader.q("Namespace");
        }

        private sealed class Filter : InstanceFilterBase
        {
            private AssemblyIdentity m_assembly;
            private string m_namespace;

            internal Filter(AssemblyAndNamespaceInstancesFilterDefinition definition, FilterComparison comparison, AssemblyIdentity assembly) :
                base(comparison, definition)
            {
                m_assembly = assembly;
                // The namespace comes from the definition, while the assembly comes from the
                // caller.
                m_namespace = definition.m_namespace;
            }

            public override bool X
            {
                get { return true; }
            }
        }
    }
}

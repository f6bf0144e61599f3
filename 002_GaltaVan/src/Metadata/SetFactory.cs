/*
 * Makes the node and entry objects for instance sets: CreateNode builds a yc with a capacity,
 * CreateCountedNode and CreateNamedNode cast V(scope) to yc and pass their arguments to g or h,
 * and CreateEntry builds a SingleInstanceSet.
 */
using System;
namespace Metadata {
    /// <summary>
    /// Creates the nodes and entries of instance sets.
    /// </summary>
    public class SetFactory : WX<InstanceId> {
        public SetFactory(InstanceId instance, object state) : base(instance, state) {
        }
        public SetFactory(SetFactory other) : base(other) {
        }
        /// <summary>
        /// The clone comes from the copy constructor, which passes this to the base.
        /// </summary>
        public override WX<InstanceId> CloneSet() {
            return new SetFactory(this);
        }

        #region Private Interface

        internal override INode<InstanceId> CreateNode(Scope scope, int capacity) {
            return new yc(scope, capacity);
        }
        /// <summary>
        /// The cast throws InvalidCastException if V returns a node that is not a yc.
        /// </summary>
        internal INode<InstanceId> CreateCountedNode(Scope scope, ChildKind kind, CountClass countClass) {
            yc node = (yc)V(scope);
            node.g(kind, countClass);
            return node;
        }
        internal INode<InstanceId> CreateNamedNode(Scope scope, ChildKind kind, string name, System.Nullable<int> limit, CountClass countClass) {
            yc node = (yc)V(scope);
            node.h(kind, name, limit, countClass);
            return node;
        }
        internal override InstanceNode<InstanceId> CreateEntry(SetContext context, Scope scope, InstanceId instance, int first, int second, int third) {
            return new SingleInstanceSet(context, scope, instance, first, second, third);
        }

        #endregion
    }
}

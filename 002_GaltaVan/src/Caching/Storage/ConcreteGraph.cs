/*
 * Specializes the generic graph for GraphNode2 keys by overriding its factories, so the nodes it
 * creates are ObservedNode and the edge states it creates are ObservedEdgeState. It also adds
 * helpers that build a default state and then set a filter, or a filter and a limit, on it.
 */
using Caching.Storage;
namespace Caching.Storage
{
    /// <summary>
    /// A graph of <see cref="GraphNode2"/> items with observed nodes and edge states.
    /// </summary>
    public class ConcreteGraph : Graph<GraphNode2>
    {
        public ConcreteGraph(GraphNode2 root) : base (root) {}

        public ConcreteGraph(ConcreteGraph graph) : base((Graph<GraphNode2>)graph) {}

        public override Graph<GraphNode2> Clone()
        {
            // Goes through the copy constructor, so the clone keeps this subclass and its
            // factories.
            return new ConcreteGraph(this);
        }

        protected override GraphNode<GraphNode2> CreateNode(EdgeFlags type, GraphNode2 key, int level, int depth, int bound)
        {
            return new ObservedNode(type, key, level, depth, bound);
        }

        internal override EdgeState<GraphNode2> CreateEdgeState(EdgeFlags type, int id)
        {
            return new ObservedEdgeState(type, id);
        }

        internal EdgeState<GraphNode2> CreateFilteredState(EdgeFlags type, SearchFilter filter)
        {
            // The cast holds because CreateDefaultEdgeState calls the overridden CreateEdgeState,
            // which returns an ObservedEdgeState.
            ObservedEdgeState con = (ObservedEdgeState)CreateDefaultEdgeState(type);
            con.SetFilter(filter);
            return con;
        }

        internal EdgeState<GraphNode2> CreateLimitedState(EdgeFlags type, SearchFilter filter,
            int? limit)
        {
            ObservedEdgeState con = (ObservedEdgeState)CreateDefaultEdgeState(type);
            con.SetFilterAndLimit(filter, limit);
            return con;
        }
    }
}

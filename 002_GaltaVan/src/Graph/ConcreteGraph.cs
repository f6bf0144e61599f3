/*
 * Specializes GraphBase for NodeKeyType so that its node and edge factories produce NodeInfo and
 * EdgeInfo objects, and Clone keeps that concrete type through the copy constructor.
 */
namespace Graph
{
    public class ConcreteGraph: GraphBase<NodeKeyType>
    {
        public ConcreteGraph(NodeKeyType u) : 
                base(u)
        {
        }
        public ConcreteGraph(ConcreteGraph u) : 
                base(((GraphBase<NodeKeyType>)(u)))
        {
        }
        public override GraphBase<NodeKeyType> Clone()
        {
            return new ConcreteGraph(this);
        }
        protected override SingleNode<NodeKeyType> CreateNode(EdgeFlags u, NodeKeyType w, int y, int ab, int ac)
        {
            return new NodeInfo(u, w, y, ab, ac);
        }
        internal override GraphEdge<NodeKeyType> CreateEdge(EdgeFlags u, int w)
        {
            return new EdgeInfo(u, w);
        }
        /// <summary>
        /// Both helpers only build an EdgeInfo with the default weight from CreateEdge(u) and fill
        /// it with data or a link; neither stores it in the graph.
        /// </summary>
        internal GraphEdge<NodeKeyType> AddGraphEdge(EdgeFlags u, EdgeData w)
        {
            EdgeInfo result = ((EdgeInfo)(CreateEdge(u)));
            result.SetData(w);
            return result;
        }
        internal GraphEdge<NodeKeyType> AddGraphNode(EdgeFlags u, EdgeData w, int? y)
        {
            EdgeInfo result = ((EdgeInfo)(CreateEdge(u)));
            result.SetLink(w, y);
            return result;
        }
    }
}

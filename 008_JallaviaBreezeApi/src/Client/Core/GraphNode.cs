using System.Collections.Generic;

namespace Jallavia.Breeze.Client.Core
{
    /// <summary>
    /// One function node of a workflow graph as sent to clients, with its parameters and children.
    /// </summary>
    public class GraphNode
    {
        public string Name { get; set; }
        public string Alias { get; set; }
        public string Id { get; set; }
        public int? Index { get; set; }
        public List<NodeParam> Params { get; set; } = [];
        public List<GraphNode> Nodes { get; set; } = [];
    }

    public class NodeParam
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}

// Stand-in for the DorleMex Peak camera SDK (namespaces DorleMex.Peak.API.Core and .Core.Nodes): a
// GenICam-like node map of typed feature nodes. Integer and float nodes refuse values outside their
// range (and integers off their increment); nodes whose access is not read/write refuse writes.
using DorleMex.Peak.API.Core.Nodes;

namespace DorleMex.Peak.API.Core
{
    public class NodeMap
    {
        private readonly Dictionary<string, Node> _nodes = new();

        internal NodeMap(IEnumerable<Node> nodes)
        {
            foreach (var node in nodes)
            {
                _nodes.Add(node.Name(), node);
            }
        }

        public bool HasNode(string name)
        {
            Library.EnsureInitialized();
            return _nodes.ContainsKey(name);
        }

        public T FindNode<T>(string name) where T : Node
        {
            Library.EnsureInitialized();
            if (!_nodes.TryGetValue(name, out var node))
            {
                throw new KeyNotFoundException($"PEAK_RETURN_CODE_NOT_FOUND: node {name} does not exist");
            }

            return node as T ?? throw new InvalidCastException(
                $"PEAK_RETURN_CODE_INVALID_ARGUMENT: node {name} is a {node.Type()}, not a {typeof(T).Name}");
        }

        /// <summary>The integer node of that name, or null where there is none.</summary>
        public IntegerNode TryFindNodeInteger(string name)
        {
            Library.EnsureInitialized();
            return _nodes.GetValueOrDefault(name) as IntegerNode;
        }
    }
}

namespace DorleMex.Peak.API.Core.Nodes
{
    public enum NodeType
    {
        IntegerNode,
        FloatNode,
        BooleanNode,
        StringNode,
        CommandNode,
        EnumerationNode,
        EnumerationEntryNode
    }

    public enum NodeAccessStatus
    {
        NotImplemented,
        NotAvailable,
        ReadOnly,
        ReadWrite
    }

    public enum NodeIncrementType
    {
        NoIncrement,
        FixedIncrement
    }

    public abstract class Node
    {
        private readonly string _name;
        private readonly NodeType _type;

        internal Node(string name, NodeType type)
        {
            _name = name;
            _type = type;
        }

        /// <summary>Gives the node's current access; read/write unless set.</summary>
        internal Func<NodeAccessStatus> Access { get; init; } = () => NodeAccessStatus.ReadWrite;

        public NodeType Type() => _type;

        public NodeAccessStatus AccessStatus() => Access();

        public string Name() => _name;

        private protected void CheckWritable()
        {
            if (AccessStatus() != NodeAccessStatus.ReadWrite)
            {
                throw new InvalidOperationException($"PEAK_RETURN_CODE_ACCESS_DENIED: node {_name} is not writable");
            }
        }

        private protected Exception OutOfRange(object value) =>
            new ArgumentOutOfRangeException(_name, value, $"PEAK_RETURN_CODE_OUT_OF_RANGE: {value} is not valid for node {_name}");
    }

    public class IntegerNode : Node
    {
        private long _value;

        internal IntegerNode(string name, long value, Func<long> minimum, Func<long> maximum, long increment = 1)
            : base(name, NodeType.IntegerNode)
        {
            _value = value;
            MinimumOf = minimum;
            MaximumOf = maximum;
            IncrementOf = increment;
        }

        private Func<long> MinimumOf { get; }

        private Func<long> MaximumOf { get; }

        private long IncrementOf { get; }

        /// <summary>Computes the value from other nodes instead of storing it.</summary>
        internal Func<long> Computed { get; init; }

        internal Action<long> Changed { get; init; }

        public long Value() => Computed?.Invoke() ?? _value;

        public void SetValue(long value)
        {
            CheckWritable();
            if (value < Minimum() || value > Maximum() || (value - Minimum()) % IncrementOf != 0)
            {
                throw OutOfRange(value);
            }

            _value = value;
            Changed?.Invoke(value);
        }

        public long Minimum() => MinimumOf();

        public long Maximum() => MaximumOf();

        public long Increment() => IncrementOf;

        public NodeIncrementType IncrementType() => NodeIncrementType.FixedIncrement;

        internal void Reset(long value) => _value = value;
    }

    public class FloatNode : Node
    {
        private double _value;

        internal FloatNode(string name, double value, Func<double> minimum, Func<double> maximum)
            : base(name, NodeType.FloatNode)
        {
            _value = value;
            MinimumOf = minimum;
            MaximumOf = maximum;
        }

        private Func<double> MinimumOf { get; }

        private Func<double> MaximumOf { get; }

        /// <summary>Reads and writes the value elsewhere, e.g. per selected gain channel.</summary>
        internal Func<double> Getter { get; init; }

        internal Action<double> Setter { get; init; }

        public double Value() => Getter?.Invoke() ?? _value;

        public void SetValue(double value)
        {
            CheckWritable();
            if (double.IsNaN(value) || value < Minimum() || value > Maximum())
            {
                throw OutOfRange(value);
            }

            if (Setter != null)
            {
                Setter(value);
            }
            else
            {
                _value = value;
            }
        }

        public double Minimum() => MinimumOf();

        public double Maximum() => MaximumOf();

        public double Increment() => 0;

        public NodeIncrementType IncrementType() => NodeIncrementType.NoIncrement;

        public bool HasConstantIncrement() => false;

        internal void Reset(double value)
        {
            if (Setter != null)
            {
                Setter(value);
            }
            else
            {
                _value = value;
            }
        }
    }

    public class BooleanNode : Node
    {
        private bool _value;

        internal BooleanNode(string name, bool value) : base(name, NodeType.BooleanNode) => _value = value;

        public bool Value() => _value;

        public void SetValue(bool value)
        {
            CheckWritable();
            _value = value;
        }
    }

    public class StringNode : Node
    {
        private readonly string _value;

        internal StringNode(string name, string value) : base(name, NodeType.StringNode) => _value = value;

        public string Value() => _value;
    }

    public class CommandNode : Node
    {
        private readonly Action _action;

        internal CommandNode(string name, Action action) : base(name, NodeType.CommandNode) => _action = action;

        public void Execute()
        {
            CheckWritable();
            _action();
        }

        /// <summary>Commands of the emulated camera complete within Execute.</summary>
        public void WaitUntilDone()
        {
        }
    }

    public class EnumerationNode : Node
    {
        private readonly string[] _entries;
        private EnumerationEntryNode _current;

        internal EnumerationNode(string name, string current, params string[] entries)
            : base(name, NodeType.EnumerationNode)
        {
            _entries = entries;
            _current = new EnumerationEntryNode(name, current);
        }

        internal Action<string> Changed { get; init; }

        public EnumerationEntryNode CurrentEntry() => _current;

        public void SetCurrentEntry(string symbolicValue)
        {
            CheckWritable();
            if (!_entries.Contains(symbolicValue))
            {
                throw OutOfRange(symbolicValue);
            }

            _current = new EnumerationEntryNode(Name(), symbolicValue);
            Changed?.Invoke(symbolicValue);
        }

        internal void Reset(string symbolicValue) => _current = new EnumerationEntryNode(Name(), symbolicValue);
    }

    public class EnumerationEntryNode : Node
    {
        private readonly string _symbolicValue;

        internal EnumerationEntryNode(string enumerationName, string symbolicValue)
            : base(enumerationName + "_" + symbolicValue, NodeType.EnumerationEntryNode) =>
            _symbolicValue = symbolicValue;

        public string SymbolicValue() => _symbolicValue;
    }
}

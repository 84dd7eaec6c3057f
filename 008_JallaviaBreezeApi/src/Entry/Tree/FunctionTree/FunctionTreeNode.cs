using System.Xml;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.Entry.Tree.FunctionTree;

/// <summary>
/// One node of the analysis tree: a function with its children. The node reads and writes its own
/// attributes (alias, enabled, index); the function reads and writes its parameters.
/// </summary>
public class FunctionTreeNode : ObjectWithChildrenAndParent<FunctionTreeNode, FunctionTreeNode>
{
    private readonly HashSet<ObjectMode> _objectModes = new();

    public FunctionTreeNode()
    {
        ChildList = new List<FunctionTreeNode>();
    }

    public override FunctionTreeNode Parent { get; set; }

    public override IList<FunctionTreeNode> ChildList { get; protected set; }

    public string Alias { get; set; }

    /// <summary>
    /// The alias when one is set, otherwise the function's output name for this node's index.
    /// </summary>
    public string AliasOrNodeString => !string.IsNullOrEmpty(Alias) ? Alias : NodeString;

    protected virtual string NodeString => Function == null ? string.Empty
        : Function.Outputs.Count > Index ? Function.GetName(Index) : Function.Name;

    public AbstractBreezeFunction Function { get; set; }

    public int Index { get; set; }

    public bool Enabled { get; set; } = true;

    public Analyse Analyse => Function?.Analyse;

    public string AnalyseUid => Function?.AnalyseUid;

    public string AnalyseUidForHandler => Function?.AnalyseUidForHandler(Index);

    public Factor Factor => Function?.Factor(Index);

    public string FactorUid => Factor?.Uid;

    public bool HasResult => Function?.HasResult(Index) ?? false;

    /// <summary>
    /// True when a segmentation node is anywhere below this node.
    /// </summary>
    public bool HasSegmentation => ChildList.Any(c => c is SegmentationNode || c.HasSegmentation);

    public FunctionTreeNode Root
    {
        get
        {
            var node = this;
            while (node.Parent != null)
                node = node.Parent;
            return node;
        }
    }

    public FunctionTreeNode AddChild(FunctionTreeNode child)
    {
        child.Parent = this;
        ChildList.Add(child);
        return child;
    }

    public FunctionTreeNode GetChild(int i) => ChildList[i];

    /// <summary>
    /// Deep copy: the function is cloned with its parameters, the children are cloned recursively.
    /// </summary>
    public virtual FunctionTreeNode Clone(bool keepUid)
    {
        var function = Function.Clone();
        var node = function.CreateNode();
        function.Node = node;
        node.CopyFrom(this, keepUid);
        foreach (var child in ChildList)
            node.AddChild(child.Clone(keepUid));
        return node;
    }

    protected virtual void CopyFrom(FunctionTreeNode other, bool keepUid)
    {
        Alias = other.Alias;
        Index = other.Index;
        Enabled = other.Enabled;
        foreach (var mode in other._objectModes)
            _objectModes.Add(mode);
    }

    public void ForEvery(Action<FunctionTreeNode> action)
    {
        action(this);
        foreach (var child in ChildList.ToList())
            child.ForEvery(action);
    }

    /// <summary>
    /// The other descriptor nodes under the same parent (the node itself only when includeSelf).
    /// </summary>
    public List<DescriptorTreeNode> GetSiblingNodes(bool includeSelf = false)
    {
        var list = new List<DescriptorTreeNode>();
        if (Parent == null)
            return list;
        foreach (var child in Parent.ChildList)
        {
            if (child is DescriptorTreeNode d && (includeSelf || child != this))
                list.Add(d);
        }
        return list;
    }

    /// <summary>
    /// True when this node comes after the other in a depth-first walk from the root.
    /// </summary>
    public bool IsAfter(FunctionTreeNode other)
    {
        int position = 0, mine = -1, theirs = -1;
        Root.ForEvery(n =>
        {
            if (n == this) mine = position;
            if (n == other) theirs = position;
            position++;
        });
        return mine > theirs;
    }

    /// <summary>
    /// Adds or removes an object mode on this node and every node below it.
    /// </summary>
    public void ChangeObjectMode(ObjectMode mode, bool add)
    {
        ForEvery(n =>
        {
            if (add) n._objectModes.Add(mode);
            else n._objectModes.Remove(mode);
        });
    }

    protected void AddNodeObjectModes(ISet<ObjectMode> modes)
    {
        foreach (var mode in _objectModes)
            modes.Add(mode);
    }

    /// <summary>
    /// Reads the node attributes and lets the function read its parameters.
    /// </summary>
    public virtual void Parse(XmlNode node)
    {
        Alias = XmlParserHelper.GetAttribute(node, "alias");
        Enabled = XmlParserHelper.GetBoolAttribute(node, "enabled", true);
        Index = XmlParserHelper.GetIntAttribute(node, "index");
        Function?.Parse(node);
    }

    /// <summary>
    /// Writes this node as a function element under the given node and returns it, so the children
    /// are written inside.
    /// </summary>
    public virtual XmlNode Save(XmlNode node)
    {
        var element = XmlParserHelper.AddElement(node, "function");
        Function.Save(element);
        SaveAttributes(element);
        return element;
    }

    protected virtual void SaveAttributes(XmlElement element)
    {
        if (!string.IsNullOrEmpty(Alias))
            element.SetAttribute("alias", Alias);
        if (!Enabled)
            element.SetAttribute("enabled", "false");
        if (Index != 0)
            element.SetAttribute("index", Index.ToString());
    }

    /// <summary>
    /// Puts the other node in this node's place: it takes over the parent link and the children.
    /// </summary>
    public virtual void ReplaceWith(FunctionTreeNode updateNode)
    {
        var parent = Parent;
        if (parent != null)
        {
            var i = parent.ChildList.IndexOf(this);
            parent.ChildList[i] = updateNode;
            updateNode.Parent = parent;
        }
        foreach (var child in ChildList)
            updateNode.AddChild(child);
        ChildList = new List<FunctionTreeNode>();
        Parent = null;
    }

    /// <summary>
    /// Computes the descriptors below this node for one sample: each function is performed once
    /// (results are cached per function), and each descriptor node stores the output at its index.
    /// Segmentation nodes are left to the evaluation, which runs them per object.
    /// </summary>
    public virtual void CalculateDescriptors(Dictionary<AbstractBreezeFunction, float[]> resultHashMap, Sample sample,
        RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        foreach (var child in ChildList)
        {
            if (child.Enabled)
                child.CalculateDescriptors(resultHashMap, sample, framesAndRefs, spatialObject);
        }
    }

    public virtual List<DescriptorTreeNode> GetDescriptorNodes(bool recursive = true, bool allLevels = false)
    {
        var list = new List<DescriptorTreeNode>();
        foreach (var child in ChildList)
        {
            if (child is DescriptorTreeNode d)
                list.Add(d);
            if (recursive && (allLevels || child is not SegmentationNode))
                list.AddRange(child.GetDescriptorNodes(recursive, allLevels));
        }
        return list;
    }

    /// <summary>
    /// Collects the descriptors that belong to the given segmentation level (and below it when
    /// includeChildObjects); each segmentation node adds one level.
    /// </summary>
    public virtual void GetDescriptors(List<DescriptorTreeNode> descriptors, int currentLevel, int level, bool includeChildObjects)
    {
        foreach (var child in ChildList)
        {
            if (child is DescriptorTreeNode d && (currentLevel == level || (includeChildObjects && currentLevel > level)))
                descriptors.Add(d);
            child.GetDescriptors(descriptors, currentLevel, level, includeChildObjects);
        }
    }
}

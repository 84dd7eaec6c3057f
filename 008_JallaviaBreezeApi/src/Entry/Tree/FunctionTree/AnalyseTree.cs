/*
 * Holds the root of a function-node tree built from XML. The first "function" child becomes the
 * root, and nested "function" elements are attached under their parent recursively; afterwards
 * every segmentation node rebuilds its ports. Save writes the tree under a new "graph" element of
 * type evaluation, and each node saves into the element its parent's Save returned. Lookups walk
 * depth-first from Root, and Clone copies the name together with a cloned root.
 */
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.XmlProperties;
using System.Xml;

namespace Jallavia.Breeze.Api.Entry.Tree.FunctionTree;

public sealed class AnalyseTree(string name = null)
{
    public FunctionTreeNode Root { get; set; }
    private readonly string Name = name;

    public AnalyseTree(XmlNode node) : this(XmlParserHelper.GetName(node))
    {
        var functionNodes = XmlParserHelper.GetNodeList(node, "function");
        // With no function element, Root stays null.
        if (functionNodes.Count > 0)
        {
            var function = functionNodes[0];

            var functionNode = ParseDefaultFunction(function);
            ParseTree(functionNode, function);
            // Ports are not in the file: each segmentation gets its ports, with its steps under the last.
            functionNode?.ForEvery(n => (n as SegmentationNode)?.RecreateSegmentationPorts());

            Root = functionNode;
        }
    }

    private static void ParseTree(FunctionTreeNode parent, XmlNode functionElement)
    {
        var functionElements = XmlParserHelper.GetNodeList(functionElement, "function");
        foreach (XmlNode child in functionElements)
        {
            var functionNode = ParseDefaultFunction(child);
            // If a type cannot be created, the node is null. Its child elements are still parsed,
            // but with a null parent they are never attached.
            if (parent != null && functionNode != null)
            {
                parent.AddChild(functionNode);
            }

            ParseTree(functionNode, child);
        }
    }

    private static FunctionTreeNode ParseDefaultFunction(XmlNode functionElement)
    {
        var functionName = XmlParserHelper.GetAttribute(functionElement, "type");
        var functionNode = FunctionHelper.CreateDefaultFunction(functionName);
        if (functionNode == null)
        {
            return null;
        }

        functionNode.Parse(functionElement);

        return functionNode;
    }

    public List<DescriptorTreeNode> GetDescriptorNodes(int level, bool includeChildObjects)
    {
        var createdDsecriptors = new List<DescriptorTreeNode>();
        if (Root != null)
        {
            // Guarded because the public overload dereferences Root.
            GetDescriptorNodes(createdDsecriptors, level, includeChildObjects);
        }
        return createdDsecriptors;
    }
    public List<FunctionTreeNodeWithId> GetNodesById(List<string> ids)
    {
        var foundNodes = new List<FunctionTreeNodeWithId>();
        foreach (string id in ids)
        {
            // One entry per id, in order, with null for ids that are not found.
            foundNodes.Add(GetNodeById(id));
        }
        return foundNodes;
    }

    public FunctionTreeNodeWithId GetNodeById(string id)
    {
        return GetNodeById(Root, id);
    }

    private static FunctionTreeNodeWithId GetNodeById(FunctionTreeNode node, string id)
    {
        // Preorder search in which the first match wins. Root must not be null.
        if (node is FunctionTreeNodeWithId idNode && idNode.Id == id)
        {
            return idNode;
        }
        foreach(var n in node.ChildList)
        {
            var tn = GetNodeById(n, id);
            if (tn != null)
                return tn;
        }
        return null;
    }


    public void GetDescriptorNodes(List<DescriptorTreeNode> createdDescriptors, int level, bool includeChildObjects)
    {
        // Descriptor depth starts at 0 at the root.
        Root.GetDescriptors(createdDescriptors, 0, level, includeChildObjects);
    }


    public XmlNode Save(XmlNode node)
    {
        var graphNode = node.AddElement("graph");
        XmlParserHelper.SetAttribute(graphNode, "type", "evaluation");
        if (Name?.Length > 0)
        {
            XmlParserHelper.SetAttribute(graphNode, "name", Name);
        }
        if (Root != null)
        {
            SaveTree(graphNode, Root);
        }

        // Always returns null; the new graph element is reached only through node.
        return null;
    }

    public bool KeepFramesOnPool() => Root.HasSegmentation || IsCalculateAverageOnRootDescriptors();

    public bool IsCalculateAverageOnRootDescriptors()
    {
        // Starts from an empty set. Only direct descriptor children of the root add their modes.
        var modes = new ObjectModes(Array.Empty<ObjectMode>());
        foreach (var node in Root.ChildList)
        {
            if (node is DescriptorTreeNode descriptorTreeNode)
            {
                descriptorTreeNode.AddObjectModes(modes);
            }
        }
        return modes.IsAverage;
    }

    public AnalyseTree Clone(bool keepUid)
    {
        return new AnalyseTree(Name)
        {
            Root = Root?.Clone(keepUid)
        };
    }

    public FunctionTreeNode GetBaseNode(int segmentationLevel)
    {
        return SegmentationNode.GetSegmentationNode(Root, segmentationLevel);
    }

    private static void SaveTree(XmlNode node, FunctionTreeNode fnode)
    {
        // Children nest inside the element returned by their parent's Save.
        node = fnode.Save(node);
        foreach (FunctionTreeNode n in fnode.ChildList)
        {
            SaveTree(node, n);
        }
    }
}

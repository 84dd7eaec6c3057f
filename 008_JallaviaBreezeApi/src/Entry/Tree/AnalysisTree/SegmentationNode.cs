/*
 * Represents a segmentation step whose children are ports, one per class of its segmentation
 * function. The last child acts as the default port that holds the descriptor steps.
 * RecreateSegmentationPorts keeps these ports in line with the function's class list. It either
 * renames the existing ports or builds new ones and moves the earlier steps under the last of
 * them. Static helpers walk the tree downward to nested segmentation nodes, upward to the
 * enclosing segmentation or root, and count segmentation levels.
 */
using System.Collections.Generic;
using System.Linq;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree.AbstractNodes;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Segmentation;
using Jallavia.Breeze.Api.RealTime.Segmentation.Model;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;

public class SegmentationNode : FunctionTreeNodeWithId
{
    /// <summary>
    /// Casts Function to AbstractSegmentation, so any other function type throws
    /// InvalidCastException.
    /// </summary>
    public virtual bool CalculateAverages => ((AbstractSegmentation)Function).CalculateAverages;

    /// <summary>
    /// Null when there are no children or the last child is not a port, as after a rebuild with no
    /// classes.
    /// </summary>
    public SegmentationPort GetDefaultPort() => LastTreeNode as SegmentationPort;

    private FunctionTreeNode LastTreeNode => ChildCount > 0 ? GetChild(ChildCount - 1) : null;

    public virtual void RecreateSegmentationPorts()
    {
        // Runs before Classes is read below, so model segmentations have their defaults in place
        // first.
        if (Function is AbstractModelSegmentation modelSegmentation)
            modelSegmentation.SetDefaultAnalyseParameterValueIfNeeded();

        // Keeps a reference to the old children before ChildList is replaced, so they can be
        // re-added afterwards.
        var childList = ChildList;
        var classes = ((AbstractSegmentation)Function).Classes;
        //check if port amount is equal to class amount. If so reuse the ports
        if (classes.Length > 0 && classes.Length == childList.Count && childList[0] is SegmentationPort)
        {
            // Renames ports by index; reuse only checks that the first child is a port.
            for (var i = 0; i < classes.Length; i++)
                childList[i].Alias = classes[i].ToString();
        }
        else
        {
            //Recreate child list match to correct number of port nodes
            ChildList = new List<FunctionTreeNode>();
            // After the loop this holds the last created port, which GetDefaultPort then returns.
            FunctionTreeNode newPortNode = null;
            foreach (var cls in classes)
            {
                var newNode = new DefaultSegmentationPort.Info();
                newPortNode = newNode.CreateNode();
                newPortNode.Function = newNode.CreateFunction();
                newPortNode.Alias = cls.ToString();
                AddChild(newPortNode);
            }

            // With no classes, no port is created and the dependent steps move to this node itself.
            if (newPortNode == null)
                newPortNode = this;
            //Add all descriptors again (different number of children)
            foreach (var child in childList)
            {
                // Old ports are flattened: e.g. two old ports holding steps A and B, rebuilt for
                // three classes, leave A and B both under the third new port.
                if (child is SegmentationPort)
                {
                    foreach (var child2 in child.ChildList)
                        newPortNode.AddChild(child2);
                }
                else
                {
                    // Non-port children, as on a node that had no ports, move over directly.
                    newPortNode.AddChild(child);
                }
            }
        }
        
    }

    public override void ReplaceWith(FunctionTreeNode updateNode)
    {
        if (updateNode is not SegmentationNode)
        {
            //move model node to default port
            var defaultPort = GetDefaultPort();
            // Lifts the default port's children up to this node before the base replacement; the
            // other ports and their children drop out of ChildList.
            if (defaultPort != null)
                ChildList = defaultPort.ChildList;
        }
        base.ReplaceWith(updateNode);
        
    }

    /// <summary>
    /// Left empty: the segmentation node produces no descriptors of its own.
    /// </summary>
    public override void CalculateDescriptors(Dictionary<AbstractBreezeFunction, float[]> resultHashMap, Sample sample,
        RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        
    }

    public override List<DescriptorTreeNode> GetDescriptorNodes(bool recursive = true, bool allLevels = false)
    {
        var defaultPort = GetDefaultPort();
        // Only the default port contributes descriptors; other ports are ignored, and a node
        // without one yields an empty list.
        return defaultPort != null ? defaultPort.GetDescriptorNodes(recursive, allLevels) : new List<DescriptorTreeNode>();
    }

    public override void GetDescriptors(List<DescriptorTreeNode> descriptors, int currentLevel, int level, bool includeChildObjects)
    {
        // Children of a segmentation count one level deeper than the node itself.
        base.GetDescriptors(descriptors, currentLevel +1, level, includeChildObjects);
    }

    public static SegmentationNode CreateDefault()
    {
        // The cast assumes FunctionHelper.CreateNew returns a SegmentationNode for this info;
        // ports are built right after.
        var functionTreeNode = (SegmentationNode)FunctionHelper.CreateNew(new ModelSegmentation.ModelSegmentationInfo());
        functionTreeNode.RecreateSegmentationPorts();
        return functionTreeNode;
    }
    
    /// <summary>
    /// currentLevel starts at 0 and only grows, so -1 never matches and the walk runs to the
    /// deepest segmentation node found.
    /// </summary>
    public static FunctionTreeNode GetLastSegmentationNode(FunctionTreeNode node) => GetSegmentationNode(node, -1);

    /// <summary>
    /// Level 0 returns node itself. For root, S1, S2, level 1 returns S1, and any level above 2
    /// returns S2, the last one found.
    /// </summary>
    public static FunctionTreeNode GetSegmentationNode(FunctionTreeNode node, int segmentationLevel)
    {
        var result = node;
        var currentLevel = 0;
        while (result != null)
        {
            var nextNode = GetNextSegmentationNode(result);
            if (currentLevel == segmentationLevel || nextNode == null)
                break;
            result = nextNode;
            currentLevel++;
        }

        return result;
    }

    /// <summary>
    /// Depth-first in child order; it returns the first match and never searches inside a matched
    /// node.
    /// </summary>
    public static SegmentationNode GetNextSegmentationNode(FunctionTreeNode node)
    {
        foreach (var child in node.ChildList)
        {
            if (child is SegmentationNode segmentationNode)
                return segmentationNode;

            var result = GetNextSegmentationNode(child);
            if (result != null)
                return result;
        }

        return null;
    }

    public static List<SegmentationNode> GetChildSegmentationNodes(FunctionTreeNode node)
    {
        var result = new List<SegmentationNode>();

        // Looks only at direct children of the default port, or of the node itself when it is not
        // a segmentation.
        foreach (var child in GetPortOrNode(node).ChildList)
        {
            if (child is SegmentationNode segmentationNode)
                result.Add(segmentationNode);
        }

        return result;
    }

    public static FunctionTreeNode GetPortOrNode(FunctionTreeNode node)
    {
        return node is SegmentationNode segmentationNode ? segmentationNode.GetDefaultPort() : node;
    }

    /// <summary>
    /// The starting node is not tested; the walk stops at the first ancestor that is a port under a
    /// segmentation node and returns that segmentation node, or the root.
    /// </summary>
    public static FunctionTreeNode ParentSegmentationNode(FunctionTreeNode node)
    {
        var result = node;
        while (true)
        {
            var parent = result.Parent;
            if (parent == null)
                return result;

            if (parent is SegmentationPort { Parent: SegmentationNode segmentationNode })
                return segmentationNode;

            result = parent;
        }
    }

    /// <summary>
    /// Starts from the parent, so a port passed in is not returned itself; a node with no parent is
    /// returned unchanged.
    /// </summary>
    public static FunctionTreeNode GetFirstSegmentationPortOrRoot(FunctionTreeNode node)
    {
        var result = node;
        do
        {
            if (result.Parent == null)
                break;
            result = result.Parent;
        } while (result is not SegmentationPort);

        return result;
    }

    public static int GetSegmentationLevel(FunctionTreeNode node)
    {
        var result = 0;
        if (node == null)
            return result;
        var parent = node;
        while (true)
        {
            var nextParent = parent.Parent;
            if (nextParent == null)
                break;
            // The root counts once even when it is not a segmentation. For root, S1, port, step,
            // the count for step is 2 (S1 plus root), and for root it is 0.
            if (nextParent is SegmentationNode || nextParent.Parent == null)
                result++;
            parent = nextParent;
        }
        return result;
    }

    /// <summary>
    /// Adds one per segmentation node on the deepest path: root, S1, port, S2 with level 0 gives 2.
    /// </summary>
    public static int GetMaxLevel(FunctionTreeNode node, int level) =>
        node.ChildList.Select(child => GetMaxLevel(child, level)).Concat(new[] {level}).Max() + (node is SegmentationNode ? 1 : 0);
}

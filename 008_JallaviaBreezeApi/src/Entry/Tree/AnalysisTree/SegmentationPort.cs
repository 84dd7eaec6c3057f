using System.Xml;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;

namespace Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;

public class SegmentationPort : FunctionTreeNode
{
    /// <summary>
    /// The cast requires the parent to be a SegmentationNode and throws for any other parent type.
    /// </summary>
    public virtual SegmentationNode SegmentationNode => (SegmentationNode)Parent;
    public virtual bool CalculateAverages => SegmentationNode.CalculateAverages;

    /// <summary>
    /// Ports are not written: their steps are written under the segmentation, and reading the
    /// file recreates the ports.
    /// </summary>
    public override XmlNode Save(XmlNode node) => node;
}

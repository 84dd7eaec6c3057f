/*
 * Collects, once at construction, the band indexes that segmentation needs, and trims frame stacks
 * to them. Each segmentation node with a result adds its optimizer's IncIdxArray, the RGB bands
 * are added, and the union is sorted and deduplicated: [5, 2] with RGB [2, 9] gives [2, 5, 9]. The
 * predictor's AnalyseTree must be set before construction.
 */
using System.Collections.Generic;
using System.Linq;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.RealTime;

public class RtFrameStackOptimizer
{
    public readonly int[] IndexesUsedForSegmentation;
    
    public RtFrameStackOptimizer(RtFramePredictor predictor)
    {
        var root = predictor.AnalyseTree;
        var rgb = predictor.WorkflowInfo.RgbBands;
        var incIdxList = new List<int>();
        RtOptimizer.ForEachNode(root.Root, (node, opt) =>
        {
            if (!node.HasResult || node is not SegmentationNode) return;
            var incIdxArray = opt.IncIdxArray;
            if (incIdxArray != null) incIdxList.AddRange(incIdxArray);
        });
        IndexesUsedForSegmentation =
            incIdxList.Concat(rgb.Array()).Order().Distinct().ToArray();
    }
    
    public void OptimizeFrameStackList(RtFrameStackList frameStackList)
    {
        foreach (var fs in frameStackList)
        {
            OptimizeFrameStack(fs);
        }
    }

    public void OptimizeFrameStack(RtFrameStack frameStack)
    {
        frameStack.Optimize(IndexesUsedForSegmentation);
    }
    
}

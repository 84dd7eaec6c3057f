/*
 * Groups a flattened float mask with a list of stability values and a list of boxes, the record
 * that SegmentAnything's batch routine builds per point and merges.
 */
using System.Collections.Generic;
using Jallavia.Breeze.Api.RealTime.Segmentation.Onnx;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.ONNX;

public class MaskData
{
    public float[] Mask {get;set;}
    public List<float> Stability {get;set;}
    public List<IModelProcessing.Box> Box {get;set;}

    public void Cat(MaskData other)
    {

    }

    public void Filter(float iouThresh, float stabilityScoreThresh)
    {

    }

    public IEnumerable<IModelProcessing.Box> BatchedMaskToBox()
    {
        return new List<IModelProcessing.Box>();
    }
}

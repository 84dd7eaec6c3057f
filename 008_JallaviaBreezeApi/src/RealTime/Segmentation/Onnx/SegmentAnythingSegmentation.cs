/*
 * Exposes the segmentation model as a function: its nested Info creates instances and names itself
 * after the class. The constructor just passes the info to OnnxSegmentation.
 */
using Jallavia.Breeze.Api.Entry.Tree;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.Onnx;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;
using Jallavia.Breeze.Api.Util;
using Tomlyn.Model;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.ONNX;

public class SegmentAnythingSegmentation : OnnxSegmentation
{

    public class Info : AbstractSegmentationInfo
    {

        /// <summary>
        /// Each call builds a new instance tied to this Info.
        /// </summary>
        public override Entry.Tree.FunctionTree.AbstractBreezeFunction CreateFunction ()
        {
            return new SegmentAnythingSegmentation(this);
        }


        public override string Name {get;} = nameof(SegmentAnythingSegmentation);
    }

    public SegmentAnythingSegmentation (AbstractSegmentationInfo info) : base(info)
    {
    }
}

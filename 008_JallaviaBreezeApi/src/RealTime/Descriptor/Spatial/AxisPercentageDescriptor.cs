/*
 * Places an object along its parent object's axis. The value is the percentage position of the
 * object's centre relative to the parent's axis start and end points and angle. The parent's axis
 * data is computed once, from its pixel presence and bounding-box size, and stored on the parent
 * spatial object, so sibling objects reuse it.
 */
using System.Drawing;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Spatial
{
    public sealed class AxisPercentageDescriptor : AbstractDescriptor
    {
        public class Info : AbstractDescriptorInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return new AxisPercentageDescriptor(this);
            }

            public override string Name
            {
                get
                {
                    return "AxisPercentageDescriptor";
                }
            }
        }


        public AxisPercentageDescriptor(AbstractBreezeFunctionInfo info) : base(info)
        {
            AddOutput("value");
        }

        public override float[] Perform(DescriptorTreeNode node, Sample sample,
            RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
        {
            var parentSpatialObject = sample.Parent.SpatialObject;
            var rectangle = parentSpatialObject.BoundingBox;
            // Lazy cache on the parent: only the first call for that parent computes it, and later
            // calls, including those for other children, reuse it.
            if (parentSpatialObject.AxisPercentages == null)
            {
                parentSpatialObject.AxisPercentages = AxisPercentageSegmentation
                    .CalculateAxisPercentages(parentSpatialObject.PixelPresence(), rectangle.Width, rectangle.Height);
            }

            var axisPercentages = parentSpatialObject.AxisPercentages;
            var centerPoint = spatialObject.CenterPoint;
            // The centre is truncated to whole pixels and shifted by the bounding-box origin,
            // making it relative to the parent's box.
            var p = AxisPercentageSegmentation.CalculatePositionPercentage(new Point((int)centerPoint.X - rectangle.X,
                (int)centerPoint.Y - rectangle.Y), axisPercentages.StartPoint, axisPercentages.EndPoint, axisPercentages.Rad);
            return new[] {(float) p};
        }
    }
}

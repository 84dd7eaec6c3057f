/*
 * Summarises one band of the frames over an object's pixels as average, min, max and std,
 * delegating the arithmetic to PlsPredSpatialDescriptor.CalculateStatistics. The band comes from
 * the "band" parameter, default 1. It is read once in Init, so a change to the parameter takes
 * effect only at the next Init.
 */
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Spatial
{
    public sealed class PixelStatisticsDescriptor : AbstractDescriptor
    {
        public class Info : AbstractDescriptorInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return new PixelStatisticsDescriptor(this);
            }

            public override string Name
            {
                get { return "PixelStatistics"; }
            }
        }

        private readonly NumberParameter _bandParameter;
        private int _index;

        public PixelStatisticsDescriptor(AbstractDescriptorInfo info) : base(info)
        {
            AddParameter(_bandParameter = new NumberParameter("band", 1));
            AddOutput("average");
            AddOutput("min");
            AddOutput("max");
            AddOutput("std");
        }

        public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo,
            Entry.Tree.FunctionTree.FunctionTreeNode node, RtModuleHolder holder)
        {
            base.Init(workflow, workflowInfo, node, holder);
            // Cached here because Perform reads _index, not the parameter.
            _index = _bandParameter.GetValueInt();
        }

        public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
        {
            var realtimeFrameList = framesAndRefs.Frames.ReferenceOrRawFrameList();
            // Frames come from ReferenceOrRawFrameList, and 0.05 is passed through unchanged.
            return PlsPredSpatialDescriptor.CalculateStatistics(spatialObject, realtimeFrameList, _index, 0.05);
        }
    }
}

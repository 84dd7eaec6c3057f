/*
 * Returns the label and confidence of the nearest sample, starting with the given one and moving
 * up through its parents, whose spatial object carries them. The frames and the spatial object
 * argument are not read.
 */
using Jallavia.Breeze.Api.Entry.Analyses;
using static Jallavia.Breeze.Api.Entry.Analyses.Analyse;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.Onnx;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor;

public class SegmentationLabelDescriptor : AbstractDescriptor
{
    public class Info : AbstractDescriptorInfo
    {
        public override string Name => "LabelDescriptor";

        public override AbstractBreezeFunction CreateFunction()
        {
            return new SegmentationLabelDescriptor(this);
        }
    }

    public SegmentationLabelDescriptor(AbstractBreezeFunctionInfo info) 
        : base(info)
    {
        AddParameter(new FileParameter("file", ""));
        AddParameter(new AnalyseParameter("analyse", [Analyse.ModelType.Classification]));
        AddOutput("value");
        AddOutput("confidence");
    }     

    public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        // A do-while reads sample.SpatialObject before any null check, so the first sample must
        // not be null.
        do
        {
            // The ONNX rectangle type is tested before RtIdentifiedObject, so it wins if an object
            // matched both.
            if (sample.SpatialObject is OnnxSegmentation.SpatialRectangleObjectWithLabel labelObject)
            {
                return new float[] { labelObject.Label, labelObject.Confidence };
            }

            if (sample.SpatialObject is RtIdentifiedObject identifiedObject)
            {
                return new float[] { identifiedObject.Label, identifiedObject.Confidence };
            }
            
            sample = sample.Parent;
        } while (sample != null);
        // Reached when no sample up the parent chain holds a labelled object; callers get null
        // rather than an array.
        return null;
    }
}

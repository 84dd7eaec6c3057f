/*
 * Reports summary statistics of the dark or white spectral reference in the same order as the
 * outputs are declared.
 */
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Summary;

public class ReferenceDescriptor : AbstractDescriptor
{
    private readonly TextParameter _typeParameter;

    public class DescriptorInfo : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new ReferenceDescriptor(this);

        // The name of the function, what will be display in the editor
        public override string Name => "Reference";
    }

    public ReferenceDescriptor(AbstractBreezeFunctionInfo info) : base(info)
    {
        AddParameter(_typeParameter = new TextParameter("type", ""));
        AddOutput("min");
        AddOutput("mean");
        AddOutput("median");
        AddOutput("max");
        AddOutput("std");
        AddOutput("stderr");
    }

    public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        // Only the exact text "dark" selects the dark reference; any other value, including the
        // empty default, selects white.
        var refSpat = _typeParameter.ValueStr.Equals("dark") ? (Util.Measure.SpectralReference)framesAndRefs.DarkReference : framesAndRefs.WhiteReference;
        // A missing reference yields null rather than an array of outputs.
        if (refSpat == null)
            return null;
        // Uses the camera's maximum signal, or 65535 when there is no camera.
        var max = new MaxSignal(framesAndRefs.Camera?.MaxSignal ?? 65535);
        // Stored quality maxima take precedence; otherwise statistics are computed from the
        // reference and their Top95Stats are used.
        var summary = refSpat.Quality?.MaxValues ?? refSpat.Stastistics(max).Top95Stats;
        return [
            summary.Min
            , summary.Mean
            , summary.Median
            , summary.Max
            , summary.Std, summary.StdError
        ];
    }

}

/*
 * Reports the largest value at wavelength 0 and the largest value at wavelength 1 across the
 * spatial object's pixels in the analyse's model frames. These are returned in that order as the
 * intensity and saturation outputs.
 */
using Jallavia.Breeze.Api.Entry.Analyses;
using static Jallavia.Breeze.Api.Entry.Analyses.Analyse;
using Jallavia.Breeze.Api.Entry.Factors;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor;

public class SaturationDescriptor : AbstractDescriptor
{
    public class Info : AbstractDescriptorInfo
    {
        public override string Name => "SaturationDescriptor";

        public override AbstractBreezeFunction CreateFunction()
        {
            return new SaturationDescriptor(this);
        }
    }

    private readonly AnalyseParameter _analyseParameter;
    /// <summary>
    /// Kept between calls and passed back to ModelFrameArray, which receives the previous array on
    /// each Perform.
    /// </summary>
    private RtModelFrame[] _modelFrames;

    /// <summary>
    /// Read directly, not through TryGetAnalyse, so Perform and Factor expect an analyse to be set.
    /// </summary>
    public override Analyse Analyse => _analyseParameter.Analyse;
    
    public override Factor Factor(int index)
    {
        return Analyse.CategoryFactor;
    }
    public SaturationDescriptor(AbstractBreezeFunctionInfo info) 
        : base(info)
    {
        AddParameter(new TextParameter("type", ""));
        AddParameter(_analyseParameter = new AnalyseParameter("analyse", [Analyse.ModelType.Quantification]));
        AddParameter(new TextParameter("smooth", ""));
        AddOutput("intensity");
        AddOutput("saturation");
    }

    public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        _modelFrames = framesAndRefs.Frames.ModelFrameArray(Analyse, _modelFrames);
        // Starting at 0 means an object with no pixels, or with only negative values, yields [0,
        // 0].
        float maxValue = 0;
        float maxPercent = 0;
        spatialObject.ForEveryPixel((x, y) =>
        {
            // Frames are indexed by row y, then by wavelength and column x.
            maxValue = MathF.Max(_modelFrames[y][WavelengthIndex.FirstIndex, new PixelIndex(x)], maxValue);
            maxPercent = MathF.Max(_modelFrames[y][new WavelengthIndex(1), new PixelIndex(x)], maxPercent);
        });
        return [maxValue, maxPercent];
    }

    public override void AddObjectModes(ISet<ObjectMode> modes, int index)
    {
        // Only the Averages mode is offered, whatever the index.
        modes.Add(ObjectMode.Averages);
    }

    public override bool HasResult(int index)
    {
        return true;
    }

    public override bool HasThumbnail(int index)
    {
        return true;
    }
}

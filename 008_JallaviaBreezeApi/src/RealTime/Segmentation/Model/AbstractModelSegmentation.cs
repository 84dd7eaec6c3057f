using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Model;

/// <summary>
/// Picks which trained model's frame feeds this segmentation through the "analyse" parameter.
/// </summary>
public abstract class AbstractModelSegmentation : AbstractHolderSegmentation
{
    private readonly AnalyseParameter _analyseParameter;
    public abstract IList<Analyse.ModelType> ModelTypes { get; }

    protected AbstractModelSegmentation(AbstractSegmentationInfo info)
        : base(info, 50)
    {
        // Reads the abstract ModelTypes from the base constructor, so overrides must not depend on
        // derived-class fields set in their own constructors.
        AddParameter(_analyseParameter = new AnalyseParameter("analyse", ModelTypes));
    }

    public override Analyse Analyse
    {
        get => _analyseParameter.Analyse;
        set => _analyseParameter.SetValue(value);
    }

    public override string AnalyseUid => _analyseParameter.ValueStr;

    public override RtFrame GetRealtimeFrame(RtFrameStack frameStack)
    {
        // The frame is looked up by the chosen analyse's value string, so an unset parameter
        // decides which frame is returned.
        return frameStack.ModelFrame(_analyseParameter.ValueStr);
    }

    /// <summary>
    /// Sets the default analyse parameter value if it hasn't been set already.
    /// This is necessary for AI models and for masking needing to check referenced analyses before they run.
    /// </summary>
    public virtual void SetDefaultAnalyseParameterValueIfNeeded()
    {
        _analyseParameter.SetDefaultValueIfNeeded();
    }
}

/*
 * Adds a "correction" number parameter (default 1), a "method" number parameter (default 0) and an
 * unmixing expression parameter to the function. The base constructor has already registered the
 * analyse, end-member and range parameters. The properties read the current values back as
 * integers.
 */
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Segmentation;

namespace Jallavia.Breeze.Api.RealTime.Unmixing;

public class ConstrainedSpectralUnmixerSetting : MembersSetting
{
    private readonly NumberParameter _scatterCorrectionParameter;
    private readonly NumberParameter _methodParameter;

    public ConstrainedSpectralUnmixerSetting(AbstractBreezeFunction function) : base(function)
    {
        function.AddParameter(_scatterCorrectionParameter = new NumberParameter("correction", 1));
        function.AddParameter(_methodParameter = new NumberParameter("method", 0));
        function.AddParameter(ExpressionParameter = new ConstrainedSpectralUnmixerSegmentation.UnxmixingExpressionParameter(true));
    }

    public ConstrainedSpectralUnmixerSegmentation.UnxmixingExpressionParameter ExpressionParameter { get; }

    /// <summary>
    /// Both values are read from the parameter each time the property is accessed, so they reflect
    /// the parameter's current setting.
    /// </summary>
    public int ScatterCorrection => _scatterCorrectionParameter.ValueInt;
    public int Method => _methodParameter.ValueInt;

    public interface IContrainedUnmixingInterface
    {
        ConstrainedSpectralUnmixerSetting GetSetting();
    }
}

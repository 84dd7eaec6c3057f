/*
 * A PLS classification descriptor that has two modes, chosen by its type parameter. In object mode
 * it adds averaged object data and hands off to the base prediction. In pixel mode it uses a
 * PixelClassification built in Init from the cached analysis, the category factor and the weights
 * read from the "weight" text, whose default is "2;5;10". It adds a "confidence" output on top of
 * the base outputs. When the model frame is missing, a pixel run logs a warning and returns 0
 * instead of failing.
 */
using System;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using System.Collections.Generic;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Entry.Samples;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Model;

public sealed class PlsPredClassificationDescriptor : PlsPredDescriptor
{
    public class Info : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new PlsPredClassificationDescriptor(this);
        }

        public override string Name => "PlsClassification";
    }

    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    private readonly TypeParameter _typeParameter;
    private readonly BoolParameter _calcPixelParameter;
    private readonly TextParameter _weightParameter;
    private readonly TextParameter _parentClassParameter;
    /// <summary>
    /// Taken from Weights once in Init, and used to build the pixel classifier.
    /// </summary>
    private float[] _factorValues;
    private PixelClassification _pixelClassification;

    public PlsPredClassificationDescriptor(AbstractDescriptorInfo info) : base(info)
    {
        AddOutput("confidence");
        AddParameter(_typeParameter = new TypeParameter());
        AddParameter(_weightParameter = new TextParameter("weight", "2;5;10"));
        AddParameter(_calcPixelParameter = new BoolParameter("pixel", true));
        AddParameter(_parentClassParameter = new TextParameter("class", ""));
    }

    public override void Init(RtWorkflow rtWorkflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(rtWorkflow, workflowInfo, node, holder);
        _factorValues = Weights;
        _pixelClassification = new PixelClassification(CachedAnalyse, (CategoryFactor)CachedFactor, _factorValues);
    }

    public override void AddObjectModes(ISet<ObjectMode> modes, int index)
    {
        if (_typeParameter.Object)
        {
            modes.Add(ObjectMode.Averages);
        }
    }

    public override float[] Perform(DescriptorTreeNode node, Entry.Samples.Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        // Object mode skips pixel classification completely.
        if (_typeParameter.Object)
        {
            return base.Perform(node, sample, framesAndRefs, spatialObject);
        }

        try
        {
            Result[0] = _pixelClassification.Analyse(framesAndRefs, spatialObject);
        }
        catch (RtFrameStack.ModelNotFoundException e)
        {
            Logger.Warn(e);
            Result[0] = 0;
        }

        return Result;
    }

    public TypeParameter Type => _typeParameter;

    public string ConnectionClass => _parentClassParameter.ValueStr;

    public override Analyse.ModelType ModelType => Analyse.ModelType.Classification;
    public float[] Weights => _weightParameter.Values;

    /// <summary>
    /// Taken from the "pixel" parameter, which defaults to true.
    /// </summary>
    public override bool CalculatePixel => _calcPixelParameter.ValueBool;
}

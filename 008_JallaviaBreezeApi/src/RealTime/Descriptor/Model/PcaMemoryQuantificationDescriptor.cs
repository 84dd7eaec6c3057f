/*
 * Runs a principal component analysis over the pixels of a spatial object and writes each pixel's
 * component scores into that analysis's model frames. Init copies the component count and point
 * limit. Perform passes the analysis frames to BreezePca.WithPca, whose callback first writes the
 * training scores. It then streams the remaining points through Predict in blocks, zeroes the
 * points reported as having no variance, and records each component's explained variance as
 * metadata. SetData maps a score matrix onto pixel positions, and the matrix layout depends on the
 * block offset.
 */
using System.Collections.Generic;
using MathNet.Numerics.LinearAlgebra;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Model;

public class PcaMemoryQuantificationDescriptor : AbstractDescriptor, TransformationParameter.ITransformationParameter
{
    private readonly AnalyseParameter _analyseParameter;
    private readonly TransformationParameter _transformationParameter;
    private readonly NumberParameter _componentsParameter;
    /// <summary>
    /// Both values are copied in Init, so Perform relies on Init having run.
    /// </summary>
    private int _components;
    private int _maxPoints;
    private readonly NumberParameter _maxPointsParameter;

    protected PcaMemoryQuantificationDescriptor(AbstractDescriptorInfo info) : base(info)
    {
        var param1 = "analyse";
        // Only Quantification analyses are offered; defaults are 3 components and a maxPoints of
        // 0, and both are handed on to BreezePca.
        var param2 = new List<Analyse.ModelType>(1) { Analyse.ModelType.Quantification };
        AddParameter(_analyseParameter = new AnalyseParameter(param1, param2));
        AddParameter(_componentsParameter = new NumberParameter("components", 3));
        AddParameter(_maxPointsParameter = new NumberParameter("maxPoints",0)); // default = 0
        AddParameter(_transformationParameter = new TransformationParameter());
        AddParameter(new TextParameter("smooth", ""));
        AddOutput("value");
    }

    public override Analyse Analyse => _analyseParameter.Analyse;

    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        _components = _componentsParameter.GetValueInt();
        _maxPoints = _maxPointsParameter.GetValueInt();
    }

    public IList<IRtModule> Modules(int blocks)
    {
        return _transformationParameter.Modules(blocks);
    }

    public override void AddObjectModes(ISet<ObjectMode> modes, int index)
    {
        modes.Add(ObjectMode.Averages);
    }

    public override float[] Perform(DescriptorTreeNode node, Entry.Samples.Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        var frames = framesAndRefs.Frames;
        var analyse = Analyse;
        var analyseUid = Analyse.Uid;
        var preProcessingFrames = frames.GetFrames(analyseUid);
        BreezePca.WithPca(spatialObject, preProcessingFrames, (pca, points, numberTrain, noVariancePoints) =>
        {
            var trainValues = pca.T();
            // Caps the component count at the row count of trainValues: asking for 5 with 3 rows
            // writes 3 components. The same cap bounds the zeroing loop and the metadata keys.
            var components = System.Math.Min(_components, trainValues.RowCount);
            SetData(points, frames, components, numberTrain, 0, trainValues, analyse);
            // Predict delivers later points in blocks, each with its offset into points and its
            // count, which SetData writes starting at that offset.
            pca.Predict(points, preProcessingFrames, (predictValues, offset, numberPredict) =>
            {
                SetData(points, frames, components, numberPredict, offset, predictValues, analyse);
            }, _maxPoints);
            // Points without variance get zero in every written component row of their model
            // frame.
            for (var j = 0; j < noVariancePoints.Count; j++)
            {
                var noVariancePoint = noVariancePoints[j];
                var modelFrame = frames[noVariancePoint.Y].ModelFrame(analyse, false);
                for (var k = 0; k < components; k++)
                {
                    modelFrame[k, noVariancePoint.X] = 0;
                }
            }
            for (var i = 0; i < components; i++)
            {
                // Keys join the analysis uid with a 1-based component index: uid A with 3
                // components gives A_1, A_2 and A_3. ExplainedVariance must hold at least that
                // many entries.
                framesAndRefs.MetaDataProperties.Add($"{analyseUid}_{i + 1}", pca.ExplainedVariance[i]);
            }
        }, _maxPoints);
        return new float[1];
    }
    /// <summary>
    /// Writes number points starting at points[offset]; component j goes to row j, column X of the
    /// model frame for the frame stack at row Y.
    /// </summary>
    private static void SetData(List<BreezePca.PointValue> points, RtFrameStackList frames, int components, int number, int offset, Matrix<float> values, Analyse analyse)
    {
        for (var i = 0; i < number; i++)
        {
            var point = points[i + offset];
            var modelFrame = frames[point.Y].ModelFrame(analyse, false);
            // At offset 0 the matrix is read as components by points (values[j, i]); at any other
            // offset it is read as points by components (values[i, j]).
            if (offset == 0)
            {
                for (var j = 0; j < components; j++)
                {
                    modelFrame[j, point.X] = values[j, i]; // Because Math.net sucks
                }
            }
            else
            {
                for (var j = 0; j < components; j++)
                {
                    modelFrame[j, point.X] = values[i, j]; // Because Math.net sucks
                }
            }
        }
    }

    public override bool HasResult(int index) => true;

    public override bool HasThumbnail(int index) => true;

    public override bool AddAnalysisToOutput => false;

    public class Info : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new PcaMemoryQuantificationDescriptor(this);
        }

        public override string Name => "PcaMemoryQuantification";
    }
}

/*
 * Clusters the pixels of a spatial area by their per-band values and writes each pixel's cluster
 * label into a model result frame. Init builds the model holder from the node and holder and reads
 * the cluster count. Perform then gathers one value vector per pixel from the selected analysis
 * frames and drops flat vectors. It runs k-means, GMM or k-medoids as chosen by the model text,
 * then writes the labels back by pixel position. CleanUp releases the holder, so Init must run
 * again before the next Perform.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.ML.Clustering;
using Jallavia.Breeze.Api.ML.Clustering.Utils;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Model;

public class ClusterClassificationDescriptor : AbstractDescriptor, RtOptimizer.IModelHolderDescriptor, TransformationParameter.ITransformationParameter
{
    private readonly AnalyseParameter _analyseParameter;
    private readonly TransformationParameter _transformationParameter;
    private readonly NumberParameter _clusterParameter;
    private readonly TextParameter _modelParameter;
    /// <summary>
    /// Cluster count copied from the cluster parameter in Init; Perform uses this copy.
    /// </summary>
    private int _cluster;

    protected ClusterClassificationDescriptor(AbstractDescriptorInfo info) : base(info)
    {
        var param1 = "analyse";
        // Only Classification analyses are offered; defaults are 3 clusters and the k-means model.
        var param2 = new List<Analyse.ModelType>(1) { Analyse.ModelType.Classification };
        AddParameter(_analyseParameter = new AnalyseParameter(param1, param2));
        AddParameter(_clusterParameter = new NumberParameter("cluster", 3));
        AddParameter(_modelParameter = new TextParameter("model", "k-means"));
        AddParameter(_transformationParameter = new TransformationParameter());
        AddOutput("value");
    }

    public override Analyse Analyse => _analyseParameter.Analyse;

    public RtModuleHolder ModelHolder { get; set; }

    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        // The holder passed in must be an RtModelModuleHolder or the cast throws; the resulting
        // ModelHolder supplies the result frames Perform writes into.
        ModelHolder = RtWorkflowHelper.CreateModelModuleHolderObject(Analyse, node, (RtModelModuleHolder)holder);
        _cluster = _clusterParameter.GetValueInt();
    }

    public class Info : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new ClusterClassificationDescriptor(this);
        }

        public override string Name => "ClusterClassification";
    }

    public IList<IRtModule> Modules(int blocks)
    {
        return _transformationParameter.Modules(blocks);
    }

    public override void AddObjectModes(ISet<ObjectMode> modes, int index)
    {
        modes.Add(ObjectMode.Averages);
    }

    public override float[] Perform(DescriptorTreeNode node, Entry.Samples.Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject baseArea)
    {
        var frames = framesAndRefs.Frames;
        var frameList = frames.GetFrames(_analyseParameter.ValueStr);
        // Band count comes from the row count of the first frame; each frame in the list is
        // indexed by y and read as frame[band, x].
        var bands = frameList[0].Rows.Value;
        var points = new List<ClusterXYArray>(baseArea.PixelCount);
        baseArea.ForEveryPixel((x, y) =>
            {
                var frame = frameList[y];
                var pointValues = new float[bands];
                // Pixels whose bands all hold the same value are left out: with 3 bands, [5,5,5]
                // is skipped while [5,5,6] is kept, and a pixel with fewer than 2 bands is never
                // kept.
                var hasDifference = false;
                if (bands > 0)
                {
                    pointValues[0] = frame[0, x];
                }
                for (var i = 1; i < bands; i++)
                {
                    var value = frame[i, x];
                    pointValues[i] = value;
                    if (!hasDifference && value != pointValues[i - 1])
                    {
                        hasDifference = true; // If there is no difference, don't add it!
                    }
                }
                if (hasDifference)
                {
                    points.Add(new ClusterXYArray(x, y, pointValues));
                }
            }
        );
        // Receives one cluster label per point, in the same order as points.
        var arr = new int[points.Count];

        // An unknown model text throws NotImplementedException before any result frame is written.
        switch (_modelParameter.Text)
        {
            case "k-means":
                KMeans.Compute(_cluster, points, arr, CancellationToken.None);
                break;
            case "gmm":
                GmmClustering.Compute(_cluster, points, arr, CancellationToken.None);
                break;
            case "k-medoids":
                KMedoid.Compute(_cluster, points, arr, CancellationToken.None);
                break;
            default:
                throw new NotImplementedException(_modelParameter.Text + ": Not implemented yet");
        }
        // Label i goes to row 0, column X of the result frame for the frame stack at row Y;
        // skipped pixels keep whatever that frame already held.
        for (var i = 0; i < points.Count; i++)
        {
            var point = points[i];
            var resultFrame = ModelHolder.GetResultFrame(frames[point.Y]);
            resultFrame[0, point.X] = arr[i];
        }
        // The labels live in the result frames; the returned one-element array holds only zero.
        return new float[1];
    }

    public override bool HasResult(int index) => true;

    public override bool HasThumbnail(int index) => true;

    public override bool AddAnalysisToOutput => false;

    public override void CleanUp()
    {
        base.CleanUp();
        ModelHolder?.CleanUp();
        ModelHolder = null;
    }
}

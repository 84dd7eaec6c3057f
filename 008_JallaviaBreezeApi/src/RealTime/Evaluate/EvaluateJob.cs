/*
 * Runs one workflow evaluation over a set of captured frames and passes the finished evaluation to
 * a callback. The constructor stores the frames, a base area, a frame number and the callback.
 * DoJob builds a WorkflowEvaluation from the root of the workflow's analysis tree, runs it,
 * invokes the callback and then drops every stored reference. The nested root job passes frame
 * number 0 and calls AnalyseRoot instead of Analyse. Because CleanUp nulls the callback, each job
 * is run once.
 */
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.RealTime.Evaluate;

public class EvaluateJob
{
    private long _frameNumber;
    private RtFramesAndRefs _framesAndRefs;
    private ISpatialObject _baseArea;
    private Action<WorkflowEvaluation> _onMeasurementAnalysedCb;

    public EvaluateJob(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, long frameNumber, Action<WorkflowEvaluation> onMeasurementAnalysedCb)
    {
        _frameNumber = frameNumber;
        _framesAndRefs = framesAndRefs;
        _baseArea = baseArea;
        _onMeasurementAnalysedCb = onMeasurementAnalysedCb;
    }

    public virtual void DoJob(Resolution resolution, WorkflowInfo workflowInfo)
    {
        var workflowEvaluation = new WorkflowEvaluation(workflowInfo.AnalyseTree.Root, resolution, workflowInfo);

        workflowEvaluation.Analyse(_framesAndRefs, _frameNumber, _baseArea);
        _onMeasurementAnalysedCb(workflowEvaluation);

        // CleanUp comes after the callback, so the evaluation is delivered before the frames and
        // area references are released.
        CleanUp();
    }

    public void CleanUp()
    {
        _framesAndRefs = null;
        _baseArea = null;
        _onMeasurementAnalysedCb = null;
    }

    /// <summary>
    /// Root variant: the frame number is fixed at 0 and is not passed to AnalyseRoot.
    /// </summary>
    public class EvaluateJobRoot(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, Action<WorkflowEvaluation> onMeasurementAnalysedCb)
        : EvaluateJob(framesAndRefs, baseArea, 0, onMeasurementAnalysedCb)
    {
        public override void DoJob(Resolution resolution, WorkflowInfo workflowInfo)
        {
            var workflowEvaluation = new WorkflowEvaluation(workflowInfo.AnalyseTree.Root, resolution, workflowInfo);

            workflowEvaluation.AnalyseRoot(_framesAndRefs, _baseArea);
            _onMeasurementAnalysedCb(workflowEvaluation);

            CleanUp();
        }
    }
}

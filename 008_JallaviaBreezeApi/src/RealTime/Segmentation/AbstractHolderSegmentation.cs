/*
 * Turns a per-pixel decision into found objects. GetSegmentationValue is applied on the frame that
 * subclasses return from GetRealtimeFrame. Perform takes a matrix kept for each segmentation id,
 * writes 1 or 0 for every base-area pixel, then finds connected areas (shrink, min and max area)
 * and hands them to MergeHelper with the separate operation and the optional object expression.
 * Init must run before Perform, because it copies the parameter values into the fields that the
 * area search reads. PixelCountWithSampleInLine fills a SampleInLine with the same per-pixel
 * decision for line-by-line detection.
 */
using System.Xml;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;
using Jallavia.Breeze.Api.RealTime.Strategy;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Polynomial;
using static Jallavia.Breeze.Api.Entry.Samples.SamplePool;

namespace Jallavia.Breeze.Api.RealTime.Segmentation;

/// <summary>
/// A segmentation that decides per pixel (GetSegmentationValue on its realtime frame) and then finds
/// the connected areas: areas smaller than "minarea" or larger than "maxarea" (0 = no limit) are
/// dropped, "shrink" erodes them first, "separate" merges them, and "objectexpression" filters the
/// objects by their properties. It can also detect samples line by line in real time.
/// </summary>
public abstract class AbstractHolderSegmentation : AbstractSegmentation, IRealtimeSampleDetectionSegmentation
{
    /// <summary>
    /// Copied from the parameters in Init. The constructor sets only _minArea, so _maxArea and
    /// _shrink stay 0 until Init runs.
    /// </summary>
    protected int _minArea;
    protected int _maxArea;
    protected int _shrink;
    private readonly NumberParameter _minAreaParameter;
    private readonly NumberParameter _maxAreaParameter;
    private readonly NumberParameter _shrinkParameter;
    private readonly NumberParameter _overlapParameter;
    private readonly SegmentationParameter _separateParameter;
    private readonly ObjectExpressionParameter _objectExpressionParameter;
    /// <summary>
    /// Keyed by segmentation id, with null mapped to the empty string. Both GetOrCreate and CleanUp
    /// lock on this dictionary.
    /// </summary>
    private readonly Dictionary<string, SegmentationMatrix> _matrices = new();
    /// <summary>
    /// Kept so that CreateCloneForThreadSafety can initialise its clone with the same workflow.
    /// </summary>
    private RtWorkflow _workflow;

    protected AbstractHolderSegmentation(AbstractSegmentationInfo info, int defaultMinArea)
        : base(info)
    {
        // Each parameter is kept in a field so that Init and the properties can read its value
        // later.
        AddParameter(_minAreaParameter = new NumberParameter("minarea", defaultMinArea));
        AddParameter(_maxAreaParameter = new NumberParameter("maxarea", 0));
        AddParameter(_shrinkParameter = new NumberParameter("shrink", 0));
        AddParameter(_overlapParameter = new NumberParameter("overlap", 0));
        AddParameter(_separateParameter = new SegmentationParameter("separate"));
        AddParameter(_objectExpressionParameter = new ObjectExpressionParameter());
        _minArea = defaultMinArea;
    }

    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        _workflow = workflow;
        _minArea = _minAreaParameter.GetValueInt();
        _maxArea = _maxAreaParameter.GetValueInt();
        _shrink = _shrinkParameter.GetValueInt();
        _objectExpressionParameter.Prepare(node);
    }

    /// <summary>
    /// Reads the parameter itself rather than _minArea, so the value is current even before Init.
    /// </summary>
    public int MinArea => _minAreaParameter.GetValueInt();

    public int Overlap => _overlapParameter.GetValueInt();

    /// <summary>
    /// The frame (raw, reference or model) the pixel decisions are made on.
    /// </summary>
    public abstract override RtFrame GetRealtimeFrame(RtFrameStack frameStack);

    public virtual void PixelCountWithSampleInLine(RtFrameStack frameStack, SampleInLine line)
    {
        var frame = GetRealtimeFrame(frameStack);
        if (frame != null)
            PixelCountWithSampleInLine(frameStack, frame, line);
    }

    protected virtual void PixelCountWithSampleInLine(RtFrameStack frameStack, RtFrame frame, SampleInLine line)
    {
        // Bounded by both the frame width and the line size. For example, with 640 columns and a
        // line of 512, only entries 0 to 511 are set.
        var length = Math.Min(frame.Columns.Value, line.Size);
        for (var i = 0; i < length; i++)
            line[i] = GetSegmentationValue(frameStack, frame, i);
    }

    public virtual IRealtimeSampleDetectionSegmentation CreateCloneForThreadSafety(WorkflowInfo workflowInfo, FunctionTreeNode node)
    {
        // Init on the clone reads the parameters again and prepares the clone's object expression.
        var clone = (AbstractHolderSegmentation)Clone();
        clone.Init(_workflow, workflowInfo, node, Holder);
        return clone;
    }

    public override bool SupportSegmentationList() => true;

    /// <summary>
    /// Marks the pixels of the base area that belong to a sample and finds the objects.
    /// </summary>
    public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId)
    {
        // Order matters: the matrix is sized first, then marked, and only then searched for areas.
        var matrix = GetOrCreate(segmentationId, framesAndRefs.Frames);
        MarkBaseArea(matrix, baseArea, framesAndRefs.Frames);
        return IdentifyAndAnalyseObjects(matrix);
    }

    /// <summary>
    /// The segmentation matrix of this segmentation id, sized to the frames (one row per frame)
    /// and cleared.
    /// </summary>
    protected SegmentationMatrix GetOrCreate(string segmentationId, RtFrameStackList frames)
    {
        var rows = frames.Count;
        // With no frames the width is 0 and frames.Width is not read.
        var columns = frames.Empty ? 0 : frames.Width.Value;
        lock (_matrices)
        {
            // A null id and an empty id share one entry, although a new matrix is still given the
            // id as passed.
            if (!_matrices.TryGetValue(segmentationId ?? string.Empty, out var matrix))
            {
                matrix = new SegmentationMatrix(CameraId, segmentationId, rows, columns);
                _matrices[segmentationId ?? string.Empty] = matrix;
            }
            else
            {
                // A reused matrix takes the current frame count as rows and the current width as
                // columns.
                matrix.Resize(rows, columns);
            }
            return matrix;
        }
    }

    /// <summary>
    /// Sets 1 in the matrix for each pixel of the base area that GetSegmentationValue accepts.
    /// </summary>
    protected void MarkBaseArea(SegmentationMatrix matrix, ISpatialObject baseArea, RtFrameStackList frames)
    {
        // Pixel (x, y) is stored at data[y + padding][x + padding]; with padding 1, pixel (0, 0)
        // lands at data[1][1]. Cells outside the base area are not written here.
        var padding = matrix.Padding;
        var data = matrix.Data;
        // Cache of the last frame stack and its frame, so GetRealtimeFrame runs only when the
        // row's stack changes, not once per pixel.
        RtFrameStack currentStack = null;
        RtFrame currentFrame = null;
        baseArea.ForEveryPixel((x, y) =>
        {
            var frameStack = frames[y];
            if (frameStack != currentStack)
            {
                currentStack = frameStack;
                currentFrame = GetRealtimeFrame(frameStack);
            }
            // A row whose stack has no realtime frame is marked 0 throughout.
            data[y + padding][x + padding] = currentFrame != null && GetSegmentationValue(frameStack, currentFrame, x) ? 1 : 0;
        });
    }

    protected RtObjectIdentificationHelper.RtIdentifiedObjectList IdentifyAndAnalyseObjects(SegmentationMatrix matrix)
    {
        // Connected areas are found with the shrink, minimum area and maximum area values copied
        // in Init.
        var list = RtObjectIdentificationHelper.IdentifyAreas(matrix, _shrink, _minArea, _maxArea);
        return AnalyseObjects(matrix.GetPool(), list);
    }

    protected RtObjectIdentificationHelper.RtIdentifiedObjectList AnalyseObjects(IdentifiedObjectPool pool,
        RtObjectIdentificationHelper.RtIdentifiedObjectList list)
    {
        // A blank expression is passed as null, so MergeHelper applies no object filter.
        var expression = _objectExpressionParameter.IsEmpty ? null : _objectExpressionParameter;
        return MergeHelper.AnalyseObjects(pool, list, _separateParameter.Op.Value, ObjectModes, expression);
    }

    public override void CleanUp()
    {
        base.CleanUp();
        // Same lock as GetOrCreate, so clearing cannot overlap a lookup.
        lock (_matrices)
        {
            foreach (var matrix in _matrices.Values)
                matrix.CleanUp();
            _matrices.Clear();
        }
    }

    /// <summary>
    /// A condition on the found objects, e.g. "PIXELCOUNT &gt; 100 &amp; ROUNDNESS &gt; 0.5"; objects
    /// for which it is false are dropped. Variables: PIXELCOUNT, WIDTH, HEIGHT, CIRCUMFERENCE,
    /// REGULARITY, ROUNDNESS, ORIENTATION, D1, D2, X, Y (centre).
    /// </summary>
    public class ObjectExpressionParameter : ExpressionParameter<ObjectExpression, ISpatialObject>
    {
        /// <summary>
        /// Starts with one blank expression, so a new parameter counts as empty.
        /// </summary>
        public ObjectExpressionParameter() : base("objectexpression", "id")
        {
            Add(new ObjectExpression());
        }

        /// <summary>
        /// True when every expression is blank, including the single default one.
        /// </summary>
        public bool IsEmpty => ExpressionLists.All(e => string.IsNullOrWhiteSpace(e.GetExpression));

        protected internal override ObjectExpression CreateList(XmlNode node) => new(node);

        public void Prepare(FunctionTreeNode node)
        {
            // Variables are prepared only when some expression text exists.
            if (!IsEmpty)
                PrepareVariables(0, node, null);
        }

        /// <summary>
        /// An object passes only if every expression list accepts it.
        /// </summary>
        public bool Evaluate(ISpatialObject spatialObject) => ExpressionLists.All(e => e.Inside(spatialObject, 0));
    }

    public class ObjectExpression : Expression<ISpatialObject>
    {
        public ObjectExpression()
        {
        }

        public ObjectExpression(XmlNode node) : base(node)
        {
        }

        public override bool Inside(ISpatialObject obj, int i)
        {
            // No parsed root means no condition, so the object is kept.
            if (Root == null)
                return true;
            foreach (var node in Parser.IdList)
            {
                // Names are upper-cased first, so matching ignores case, and AREA is an alias of
                // PIXELCOUNT. Unknown or null names keep their current Num.
                node.Num = node.Variable?.ToUpperInvariant() switch
                {
                    "PIXELCOUNT" or "AREA" => obj.PixelCount,
                    "WIDTH" => obj.Width,
                    "HEIGHT" => obj.Height,
                    "CIRCUMFERENCE" => obj.Circumference,
                    "REGULARITY" => obj.Regularity,
                    "ROUNDNESS" => obj.Roundness,
                    "ORIENTATION" => obj.Orientation,
                    "D1" => obj.D1,
                    "D2" => obj.D2,
                    "X" => obj.CenterPoint.X,
                    "Y" => obj.CenterPoint.Y,
                    _ => node.Num
                };
            }
            // The relation is evaluated only after every identifier has been filled from this
            // object.
            return Parser.EvaluateRelation();
        }
    }
}

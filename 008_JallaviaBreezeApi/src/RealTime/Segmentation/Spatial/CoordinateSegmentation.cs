/*
 * Builds one polygon-shaped object from a fixed list of coordinates placed relative to a chosen
 * anchor point of the parent area. Init parses the coordinate text into an integer path and, when
 * centering is on, computes the integer mean of its points. Perform shifts every path point by the
 * anchor minus that mean, clamps it to the parent's bounding box and emits a single shape. The
 * setters only write parameters, so their values are used only after the next Init. The nested
 * option parameter maps its selected index to an anchor: box corner, box center or mass center.
 */
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;

public class CoordinateSegmentation: AbstractSegmentation
{
    private readonly TextParameter _coordinateParameter;
    private readonly BoolParameter _centerParameter;
    private readonly OrigoParameter _origoParamter;

    /// <summary>
    /// Integer mean of the path points, or (0,0) when centering is off or the path is empty; it is
    /// subtracted from each point so the path's center lands on the anchor.
    /// </summary>
    private int[] _center;
    /// <summary>
    /// Parsed path with one [x, y] pair per semicolon-separated entry, kept in input order.
    /// </summary>
    private int[][] _path;

    /// <summary>
    /// Option index copied at Init; Perform uses this copy, not the live parameter.
    /// </summary>
    private int _origoType;

    public CoordinateSegmentation(AbstractSegmentationInfo info) : base(info)
    {
        AddParameter(_origoParamter = new OrigoParameter("origo"));
        // The default is a 50 by 50 square with one corner at the origin.
        AddParameter(_coordinateParameter = new TextParameter("coordinate", "0,0;50,0;50,50;0,50"));
        AddParameter(_centerParameter = new BoolParameter("center", true));

        AddOutput("value");
    }

    public override void Init(RtWorkflow rtWorkflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(rtWorkflow, workflowInfo, node, holder);

        var content = StringHelper.Split(_coordinateParameter.ValueStr, ";");

        _path = RectangularArrays.ReturnRectangularIntArray(content.Length, 2);
        for (var i = 0; i < content.Length; i++)
        {
            var cordPath = StringHelper.Split(content[i], ",");
            // Each entry needs at least two comma-separated numbers, and the values are truncated
            // to int.
            _path[i][0] = (int) RtDataFormat.ToNumber(cordPath[0]);
            _path[i][1] = (int) RtDataFormat.ToNumber(cordPath[1]);
        }

        _origoType = _origoParamter.Index;

        // Reallocated on each Init so sums from an earlier run do not carry over.
        _center = new int[2];
        if (_centerParameter.ValueBool && _path.Length > 0)
        {
            foreach (var pxl in _path)
            {
                _center[0] += pxl[0];
                _center[1] += pxl[1];
            }
            // Integer division: the default square gives (0+50+50+0)/4 = 25 on both axes, so the
            // square is centered on the anchor.
            _center[0] /= _path.Length;
            _center[1] /= _path.Length;
        }

    }

    public virtual int OrigoType
    {
        // Write-only, and Perform keeps using the index copied at Init until Init runs again.
        set => _origoParamter.Index = value;
    }

    public virtual RtPixel[] Coordinates
    {
        set
        {
            // Writes the pixels back in the "x,y;x,y" form that Init parses, so (1,2),(3,4)
            // becomes "1,2;3,4".
            var builder = new System.Text.StringBuilder();
            foreach (var pxl in value)
            {
                if (builder.Length > 0)
                {
                    builder.Append(";");
                }

                builder.Append(pxl.X);
                builder.Append(",");
                builder.Append(pxl.Y);
            }

            _coordinateParameter.ValueStr = builder.ToString();
        }
    }

    public void CenterCoordinates(bool bValue)
    {
        // The flag is read only at Init.
        _centerParameter.ValueBool = bValue;
    }

    public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId)
    {
        var origo = _origoParamter.getOrigo(baseArea, _origoType);
        var pixels = new List<(int, int)>();
        var box = baseArea.BoundingBox;
        var inside = false;
        
        for (var i = 0; i < _path.Length; i++)
        {
            // Example: with anchor (100,100) and the default square centered at 25, the first
            // point (0,0) maps to (75,75).
            var x = origo.X + _path[i][0] - _center[0];
            var y = origo.Y + _path[i][1] - _center[1];
            // Inside is checked before clamping, so the shape is kept if at least one unclamped
            // point lies in the box, even when others are pulled to its edge.
            if (box.IsInside(x,y))
            {
                inside = true;
            }

            pixels.Add((box.ClampedX(x), box.ClampedY(y)));
        }

        // A polygon needs at least three points; otherwise, or when no point fell inside, an empty
        // list is returned.
        if (inside && pixels.Count >= 3)
        {
            return new SpatialObjectList(new RtIdentifiedShapeObject(pixels));
        }

        return new SpatialObjectList(Array.Empty<ISpatialObject>());
    }

    public new class Info : AbstractSegmentationInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new CoordinateSegmentation(this);
        }

        public override string Name => "CoordinateSegmentation";
    }

    private sealed class OrigoParameter : OptionParameter
    {
        public OrigoParameter(string name) : base(name, "")
        {
            Add(new Option("upperleft", "Upper left corner"));
            Add(new Option("center", "Parent object center"));
            Add(new Option("mass", "Parent object mass center"));
        }

        public RtPixel getOrigo(ISpatialObject parent, int type)
        {
            // Index 0 uses the box's top-left corner, 1 the box midpoint with integer halving, and
            // 2 the parent's center point truncated to int; any other value throws.
            switch (type)
            {
                case 0:
                    return new RtPixel(parent.BoundingBox.X, parent.BoundingBox.Y);
                case 1:
                    var box = parent.BoundingBox;
                    return new RtPixel(box.X + box.Width / 2, box.Y + box.Height / 2);
                case 2:
                    var center = parent.CenterPoint;
                    return new RtPixel((int) center.X, (int) center.Y);
                default:
                    throw new Exception("No such origo type: " + type);
            }
        }
    }

}

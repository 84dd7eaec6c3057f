/*
 * Measures how much of a spatial object is assigned to one chosen class in classification model
 * frames, where each pixel's class index is stored in wavelength 0. Init resolves the class from
 * the cached category factor and widens it to a predicate that also accepts the class's grouped
 * members. It also chooses which index percentages exclude and loads depth weights from the parent
 * node. Perform then returns, in order of precedence, the largest connected region of matching
 * pixels, the weighted matching fraction, or the plain matching count. The static helpers take
 * either a single index or a predicate.
 */
using System;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Descriptor.Spatial.expression;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Segmentation;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Analyses;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Model;

public class PlsPredClassificationAreaDescriptor : AbstractModelDescriptor, IClassParameterDescriptorInterface
{
    public class Info : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new PlsPredClassificationAreaDescriptor(this);
        }

        public override string Name => "PlsClassificationArea";
    }

    private readonly ClassParameter _classParameter;
    private readonly BoolParameter _percentParameter;
    private readonly BoolParameter _noClassParameter;
    private readonly BoolParameter _connectedParameter;

    public PlsPredClassificationAreaDescriptor(AbstractDescriptorInfo info) : base(info)
    {
        AddParameter(_classParameter = new ClassParameter("class", "id", this));
        AddParameter(_percentParameter = new BoolParameter("percent", false));
        AddParameter(_noClassParameter = new BoolParameter("noclass", false));
        AddParameter(_connectedParameter = new BoolParameter("connected", false));
        AddOutput("value");
    }

    /// <summary>
    /// Set to -1 when "noclass" is true. Otherwise it holds the factor's no-class index, and
    /// CalcPercent leaves pixels of that class out of both totals.
    /// </summary>
    private int _excludeClassIndex;

    public override Analyse.ModelType ModelType => Analyse.ModelType.Classification;
    public ClassParameter ClassParameter => _classParameter;
    public BoolParameter PercentParameter => _percentParameter;
    public BoolParameter ConnectedParameter => _connectedParameter;

    private RtModelFrame[] _modelFrames;
    private SegmentationMatrix _segmentationMatrix;
    private float[] _weights;
    /// <summary>
    /// Built in Init. It tests a pixel's class index against the chosen class or its group.
    /// </summary>
    private Func<int, bool> _condition;

    public override bool CalculatePixel => true;

    public override string AnalyseUidForHandler(int index)
    {
        return null;
    }

    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        // A null cached factor casts to null and reaches the throw. A factor of another type makes
        // the cast throw instead.
        var categoryFactor = (CategoryFactor)CachedFactor ?? throw new Exception("Cannot find category: " + _classParameter.ValueStr);
        var catClass = GetCatClass(categoryFactor.ToGroupedClasses()) ?? throw new Exception("Cannot find class: " + _classParameter.ValueStr);
        int classIndex = catClass.ValueIdx;
        if (_noClassParameter.ValueBool)
        {
            _excludeClassIndex = -1;
        }
        else
        {
            _excludeClassIndex = categoryFactor.GetNoClassIndex();
        }

        _weights = ExpressionUpdateClassificationDescriptor.GetWeights(node?.Parent);

        // The groups are indexed by class index. When the chosen class has a group entry, the
        // predicate accepts the class plus every member of that group; otherwise it needs an exact
        // match.
        var groups = GroupedClassificationHelper.GetGroups(categoryFactor);
        if (groups != null && groups[classIndex] != null)
        {
            var hashSet = new System.Collections.Generic.HashSet<int> { classIndex };
            foreach (var i in groups[classIndex])
            {
                hashSet.Add(i);
            }

            _condition = hashSet.Contains;
        }
        else
        {
            _condition = (value) => value == classIndex;
        }
    }

    public override float[] Perform(DescriptorTreeNode node, Entry.Samples.Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        // The previous array is passed back in, which lets ModelFrameArray reuse it between calls.
        _modelFrames = framesAndRefs.Frames.ModelFrameArray(CachedAnalyse, _modelFrames);
        if (_connectedParameter.ValueBool)
        {
            // The connected mode is checked first, so it wins over "percent" when both are set.
            int i = CalcMaxConnectedPixels(GetOrCreate(spatialObject), spatialObject, _modelFrames, _condition);
            return new float[] { i };
        }

        if (_percentParameter.ValueBool)
        {
            float i = (float)CalcPercent(spatialObject, _modelFrames, _condition, _excludeClassIndex, _weights);
            return new float[] { i };
        }
        else
        {
            long i = CalcNumber(spatialObject, _modelFrames, _condition);
            return new float[] { i };
        }
    }

    public static long CalcNumber(ISpatialObject spatialObject, RtModelFrame[] modelFrames, int classIndex)
    {
        return CalcNumber(spatialObject, modelFrames, (value) => value == classIndex);
    }

    public static long CalcNumber(ISpatialObject spatialObject, RtModelFrame[] modelFrames, Func<int, bool> condition)
    {
        long countHolder = 0;
        spatialObject.ForEveryPixel((x, y) =>
        {
            // The class index is read from wavelength 0 and cast to int, which drops any fraction.
            int value = (int)modelFrames[y][(WavelengthIndex)0, (PixelIndex)x];
            if (condition.Invoke(value))
            {
                countHolder++;
            }
        });

        return countHolder;
    }

    public static int CalcMaxConnectedPixels(SegmentationMatrix segmentationMatrix, ISpatialObject baseArea, RtModelFrame[] modelFrames, int classIndex)
    {
        return CalcMaxConnectedPixels(segmentationMatrix, baseArea, modelFrames, (value) => value == classIndex);
    }

    /// <summary>
    /// Marks each matching object pixel with 1 in the segmentation matrix, shifted by one so that
    /// the box origin (bb.X, bb.Y) maps to data[1][1]. It then finds connected areas and returns
    /// the largest pixel count. The identified objects are handed back to the matrix's pool, and an
    /// object with no matching pixels gives 0.
    /// </summary>
    public static int CalcMaxConnectedPixels(SegmentationMatrix segmentationMatrix, ISpatialObject baseArea, RtModelFrame[] modelFrames, Func<int, bool> condition)
    {
        var bb = baseArea.BoundingBox;
        var data = segmentationMatrix.Data;
        baseArea.ForEveryPixel((x, y) =>
        {
            var value = (int)modelFrames[y][(WavelengthIndex)0, (PixelIndex)x];
            if (condition.Invoke(value))
            {
                data[y - bb.Y + 1][x - bb.X + 1] = 1;
            }
        });

        var list = new Util.Image.RtObjectIdentificationHelper.RtIdentifiedObjectList(null);
        Util.Image.RtObjectIdentificationHelper.IdentifyAreas(segmentationMatrix, 0, 0, 0, list);
        var max = 0;
        var pool = segmentationMatrix.GetPool();
        for (int i = 0; i < list.Count; i++)
        {
            max = Math.Max(list[i].PixelCount, max);
            pool.Return(list[i]);
        }

        return max;
    }

    public static double CalcPercent(ISpatialObject spatialObject, RtModelFrame[] modelFrames, int classIndex, int noClassIndex, float[] weights)
    {
        return CalcPercent(spatialObject, modelFrames, (value) => value == classIndex, noClassIndex, weights);
    }

    /// <summary>
    /// Weights are chosen by depth z: index z - 1, capped at the last entry. With weights [2, 5,
    /// 10], z = 1 weighs 2 and z = 5 weighs 10. Without weights, each pixel counts 1. Pixels of the
    /// no-class index count in neither total, and a zero total returns 0 instead of dividing.
    /// </summary>
    public static double CalcPercent(ISpatialObject spatialObject, RtModelFrame[] modelFrames, Func<int, bool> condition, int noClassIndex, float[] weights)
    {
        double classWeight = 0;
        double totalWeight = 0;

        var maxZ = weights != null ? weights.Length - 1 : 0;
        spatialObject.ForEveryPixelWithZ((x, y, z) =>
        {
            var value = (int)modelFrames[y][(WavelengthIndex)0, (PixelIndex)x];
            if (value == noClassIndex)
            {
                return;
            }

            if (weights != null)
            {
                float weight = weights[Math.Min(z - 1, maxZ)];
                totalWeight += weight;
                if (condition.Invoke(value))
                {
                    classWeight += weight;
                }
            }
            else
            {
                totalWeight++;
                if (condition.Invoke(value))
                {
                    classWeight++;
                }
            }
        });

        if (totalWeight > 0)
        {
            return classWeight / totalWeight;
        }

        return 0;
    }

    /// <summary>
    /// Keeps one matrix for the descriptor and resizes it for each object. The first call creates
    /// it with this descriptor's camera id.
    /// </summary>
    public SegmentationMatrix GetOrCreate(ISpatialObject spatialObject)
    {
        if (_segmentationMatrix != null)
        {
            _segmentationMatrix.Resize(spatialObject.Height, spatialObject.Width);
        }
        else
        {
            _segmentationMatrix = new SegmentationMatrix(CameraId, Util.UniqueUid.UniqueId, spatialObject.Height, spatialObject.Width, 1);
        }

        return _segmentationMatrix;
    }

    private CatClass GetCatClass(CategoryFactor factor)
    {
        return _classParameter.GetCatClass(factor);
    }

    /// <summary>
    /// Always returns factor 0, whatever node is passed.
    /// </summary>
    public virtual CategoryFactor GetCategoryFactor(FunctionTreeNode node)
    {
        return (CategoryFactor)Factor(0);
    }

    public override bool HasThumbnail(int index)
    {
        return false;
    }
}

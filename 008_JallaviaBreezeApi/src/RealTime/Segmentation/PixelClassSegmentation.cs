/*
 * Splits a base area into objects by class, using a per-pixel class-index map read from a raw
 * file. Init loads the map from the file parameter and resolves the category factor. Perform then
 * handles one class index at a time. For each, it writes a 0/1 mask of that class into a
 * segmentation matrix and identifies objects in it. Each object is tagged with its class in a
 * SpatialObjectCategoryList, which writes that class into the sample's factor value when the
 * sample is initialised.
 */
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Raw;

namespace Jallavia.Breeze.Api.RealTime.Segmentation;

public partial class PixelClassSegmentation : AbstractHolderSegmentation
{
    private readonly WorkflowFactorParameter factorParameter;
    private readonly FileParameter fileParameter;
    /// <summary>
    /// Indexed as [y][x]; each cell holds a class index compared against the loop counter in
    /// Perform.
    /// </summary>
    private int[][] indexMatrix;

    private CategoryFactor factor;

    public PixelClassSegmentation(AbstractSegmentationInfo info) : base(info, 50)
    {
        factorParameter = new WorkflowFactorParameter("factor");
        fileParameter = new FileParameter("file", "");
        AddParameter(factorParameter);
        AddParameter(fileParameter);
        AddOutput("value");
    }

    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        // A direct cast, so a factor that is not a CategoryFactor throws InvalidCastException here
        // rather than later in Perform.
        factor = (CategoryFactor)factorParameter.Factor;
        string usingConstants = fileParameter.GetFileUsingConstants(workflow);
        indexMatrix = GetIndexMatrixFromFile(usingConstants);
    }

    /// <summary>
    /// Each frame becomes one row, and the column count comes from the first frame, so an empty
    /// file throws on frames[0]. Each cell is the value at wavelength index 0, truncated to int.
    /// </summary>
    private static int[][] GetIndexMatrixFromFile(string file)
    {
        RawFile mostRecentFile = new RawFile(file);
        var frames = mostRecentFile.ReadFrames();
        int numberOfRows = frames.Count;
        int numberOfColumns = frames[0].Columns.Value;
        var jaggedArray = new int[numberOfRows][];
        for (int i = 0; i < numberOfRows; i++)
        {
            jaggedArray[i] = new int[numberOfColumns];
            for (int j = 0; j < numberOfColumns; j++)
            {
                jaggedArray[i][j] = (int)frames[i][new WavelengthIndex(0), new PixelIndex(j)];
            }
        }
        return jaggedArray;
    }

    /// <summary>
    /// SetIndexMatrix and SetFactor let the map and factor be supplied without Init; Perform needs
    /// both to be non-null.
    /// </summary>
    public void SetIndexMatrix(int[][] indexMatrix)
    {
        this.indexMatrix = indexMatrix;
    }

    public void SetFactor(CategoryFactor factor)
    {
        this.factor = factor;
    }

    public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId)
    {
        SpatialObjectCategoryList objectList = new SpatialObjectCategoryList(factor);
        // Starts at 1, so pixels with class index 0 never produce objects; one full identification
        // pass runs per remaining class.
        for (int i = 1; i < factor.ClassCount; i++)
        {
            SegmentationMatrix segmentationMatrix = GetOrCreate(segmentationId, framesAndRefs.Frames);
            int[][] data = segmentationMatrix.Data;
            baseArea.ForEveryPixel((x, y) =>
            {
                // Pixels of the base area that lie beyond the map's rows or row length are skipped
                // and leave their matrix cell unchanged.
                if (y < indexMatrix.Length && x < indexMatrix[y].Length)
                {
                    // The +1 shifts into the matrix's one-cell padding border; for example, pixel
                    // (x=0, y=0) writes Data[1][1].
                    data[y + 1][x + 1] = indexMatrix[y][x] == i ? 1 : 0;
                }
            });
            RtObjectIdentificationHelper.RtIdentifiedObjectList foundObjects = IdentifyAndAnalyseObjects(segmentationMatrix);
            foreach (ISpatialObject item in foundObjects)
            {
                // Dictionary.Add throws ArgumentException if the same object is registered twice.
                objectList.SetClassIndex(item, i);
            }
            objectList.AddRange(foundObjects);
        }
        return objectList;
    }

    public override RtFrame GetRealtimeFrame(RtFrameStack frameStack)
    {
        return frameStack.ReferenceOrRawFrame;
    }

    public partial class SpatialObjectCategoryList : SpatialObjectList
    {
        private readonly Dictionary<ISpatialObject, int> indexHashMap;
        private readonly CategoryFactor factor;

        public SpatialObjectCategoryList(CategoryFactor factor)
        {
            this.factor = factor;
            indexHashMap = new Dictionary<ISpatialObject, int>();
        }

        public void SetClassIndex(ISpatialObject obj, int i)
        {
            indexHashMap.Add(obj, i);
        }

        public int GetClassIndex(ISpatialObject obj)
        {
            return indexHashMap[obj];
        }

        /// <summary>
        /// Throws KeyNotFoundException for a sample whose spatial object was never given a class
        /// index by Perform.
        /// </summary>
        public override void Init(Sample sample)
        {
            sample.SampleValues.SetValue(factor, GetClassIndex(sample.SpatialObject));
        }
    }

    public class PixelClassSegmentationInfo : AbstractSegmentationInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new PixelClassSegmentation(this);
        }

        public override string Name => "PixelMaskSegmentation";
    }
}

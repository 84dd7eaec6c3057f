/*
 * Segments objects inside a base area by turning each masked pixel's band values into
 * PCA-projected, locally contrasted features and letting an ONNX model decide which masked pixels
 * to keep; each frame holds one image row, indexed by band and pixel. Init must run first: it
 * loads PCA coefficients and means from a text model file, builds two distance-weighted filters,
 * reads the normalisation values and opens the inference session. Perform builds a
 * pixel-by-component matrix with KernelPca or PcaKernel, cuts it into strided square patches for
 * one batched model run, and clears the mask pixels the model did not flag before objects are
 * identified. CleanUp releases the native resources and the tensor pool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Buffers;
using NLog;
using OpenCvSharp;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Type;
using System.Threading.Tasks;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Jallavia.Breeze.Api.ML;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Caching;

namespace Jallavia.Breeze.Api.RealTime.Segmentation;

public partial class NematodeSegmentation : AbstractHolderSegmentation
{
    /// <summary>
    /// Step in pixels between patch origins in both directions; when the model's patch size is
    /// larger than this, neighbouring patches overlap.
    /// </summary>
    private const int stride = 224;
    /// <summary>
    /// Float copy so patch counts are divided without integer truncation before being rounded up.
    /// </summary>
    private const float strideAsFloat = 224f;
   
    private readonly FileParameter _modelFileParameter;
    private readonly FileParameter _onnxFileParameter;
    
    
    /// <summary>
    /// PCA projection with one row per band and one column per component, so an N x bands matrix
    /// multiplied by it gives N x components.
    /// </summary>
    private Mat _pcaCoefficents;
    /// <summary>
    /// Column vector of per-band means, read with Get&lt;float&gt;(band).
    /// </summary>
    private Mat _pcaMean;
    /// <summary>
    /// Kernel for the local neighbourhood sum, built from r1 with only the centre zeroed.
    /// </summary>
    private Mat _localFilter;
    /// <summary>
    /// Kernel for the surrounding ring, built from r3 as radius and r2 as the half-width of the
    /// zeroed centre square.
    /// </summary>
    private Mat _backgroundFilter;
    
    private float _mean;
    /// <summary>
    /// Stored as a reciprocal so the per-pixel normalisation multiplies instead of dividing.
    /// </summary>
    private float _oneDivStd;
    private float _threshold;
    
    private readonly BoolParameter _orderParameter;
    private readonly NumberParameter _meanParameter;
    private readonly NumberParameter _stdParameter;
    
    
    private InferenceSession _inferenceSession;
    private SessionOptions _sessionOptions;
    /// <summary>
    /// Side length of the square patches fed to the model, taken from the second dimension of its
    /// input shape.
    /// </summary>
    private int _patchSize;

    /// <summary>
    /// Replaced in Init; its degree sets the thread count for band work and the patch loops.
    /// </summary>
    private ParallelOptions _parallelOptions = new ParallelOptions();
    /// <summary>
    /// True runs KernelPca (filter each band, then project); false runs PcaKernel (project, then
    /// filter each component).
    /// </summary>
    private bool _kernelPcaFirst;
    private readonly NumberParameter _onnxThreadsParameter;
    private readonly NumberParameter _thresholdParameter;
    private readonly NumberParameter _r1Parameter;
    private readonly NumberParameter _r2Parameter;
    private readonly NumberParameter _r3Parameter;

    /// <summary>
    /// Input and output tensors are rented and returned per InferSegmentationPatches call, so
    /// buffers can be reused across calls.
    /// </summary>
    private readonly ThreadLocalTensorPool<float> _tensorPool = new(TimeSpan.FromSeconds(20));
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Names of the model's first input and output, used to bind the tensors passed to Run.
    /// </summary>
    private string _onnxInputName;
    private string _onnxOutputName;
   
    
    /// <summary>
    /// Registers the tunable parameters with their defaults and a single "value" output.
    /// </summary>
    public NematodeSegmentation(AbstractSegmentationInfo info): base(info, 50)
    {
        AddParameter(_orderParameter = new BoolParameter("order", true));  
        AddParameter(_modelFileParameter  = new FileParameter("modelfile", ""));
        AddParameter(_meanParameter = new NumberParameter("mean", 0));
        AddParameter(_stdParameter = new NumberParameter("std", 0));
        AddParameter(_r1Parameter = new NumberParameter("r1", 1));
        AddParameter(_r2Parameter = new NumberParameter("r2", 2));
        AddParameter(_r3Parameter = new NumberParameter("r3", 5));
        AddParameter(_thresholdParameter = new NumberParameter("threshold", 0.9f));
        AddParameter(_onnxFileParameter  = new FileParameter("onnxfile", ""));
        AddParameter(_onnxThreadsParameter = new NumberParameter("onnxthreads", 0));
        AddOutput("value");
    }
    
   
    
    public BoolParameter Order => _orderParameter;
    public FileParameter ModelFile => _modelFileParameter;
    public NumberParameter Mean => _meanParameter;
    public NumberParameter Std => _stdParameter;
    public NumberParameter R1 => _r1Parameter;
    public NumberParameter R2 => _r2Parameter;
    public NumberParameter R3 => _r3Parameter;
    public FileParameter OnnxFile => _onnxFileParameter;
    public NumberParameter OnnsThreads => _onnxThreadsParameter;
    

    //override because this function has different parameters than AbstractSegmentation
    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        // Base initialisation runs before any parameter values are read.
        base.Init(workflow, workflowInfo, node, holder);
        workflow.EnsureSampleAverageSupportedForSegmentation();
        _kernelPcaFirst = _orderParameter.ValueBool;
        (_pcaCoefficents, _pcaMean) = ParseCoefficientsAndMean(_modelFileParameter.GetFileUsingConstants(workflow));
        _localFilter = CreateFilter(_r1Parameter.ValueInt);
        // With the defaults r3=5 and r2=2 the kernel is 11x11 and zero inside its central 5x5
        // square.
        _backgroundFilter = CreateFilter(_r3Parameter.ValueInt, _r2Parameter.ValueInt);
        _mean = _meanParameter.GetValueFloat();
        // For example std 0.5 gives 2, so each normalised value is (val - mean) * 2.
        _oneDivStd = 1 / _stdParameter.GetValueFloat();
        _threshold = _thresholdParameter.GetValueFloat();
        var fileName = _onnxFileParameter.GetFileUsingConstants(workflow);
        _sessionOptions = OnnxUtils.GetPreFilledSessionOptions(
            workflowInfo.UseHardwareAcceleration,
            null,
            new OnnxUtils.FineTuningParameters(_onnxThreadsParameter.GetValueInt()));
        _inferenceSession = new InferenceSession(fileName, _sessionOptions);
        _onnxInputName = _inferenceSession.InputMetadata.First().Key;
        _onnxOutputName = _inferenceSession.OutputMetadata.First().Key;
        // The code takes the input as [batch, height, width, channels], the order ProcessBatch
        // fills, so index 1 is the patch height.
        _patchSize = _inferenceSession.InputMetadata.Values.First().Dimensions[1];

        var totalProcessorCount = Environment.ProcessorCount;
        var threadCount = workflowInfo.NumberOfThreads;
        // Integer division with a floor of one: 16 processors and 4 workflow threads give 4, while
        // 2 processors and 4 threads still give 1.
        var processorCountPerThread = Math.Max(1, totalProcessorCount / threadCount);

        _parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = processorCountPerThread
        };
    }

    public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId)
    {
        // One frame per image row, reference or raw, matching GetRealtimeFrame.
        var frames = framesAndRefs.Frames.ReferenceOrRawFrameList();
        var bb = baseArea.BoundingBox;
        var numberOfBands = frames[0].Rows.Value;
        // The mask rows and columns sit one position past image coordinates, which is why every
        // lookup below adds 1.
        var mainMatrix = GetOrCreate(segmentationId, framesAndRefs.Frames);
        MarkBaseArea(mainMatrix, baseArea, framesAndRefs.Frames);

        var data = mainMatrix.Data;
        // One row per bounding-box pixel in row-major order (index = column + row * width) and one
        // column per PCA component; it is disposed when Perform returns.
        using var unfoldedImage = _kernelPcaFirst ? KernelPca(frames, bb, numberOfBands, data) : PcaKernel(frames, bb, numberOfBands, data);

          int boundingBoxX = bb.X;
        int boundingBoxY = bb.Y;
        int boundingBoxWidth = bb.Width;
        int boundingBoxHeight = bb.Height;
        // A rented array can be longer than requested and hold earlier values, so only the width *
        // height part that is used gets cleared.
        bool[] patches = ArrayPool<bool>.Shared.Rent(boundingBoxHeight * boundingBoxWidth);
        patches.AsSpan(0, boundingBoxHeight * boundingBoxWidth).Clear();
        InferSegmentationPatches(
            unfoldedImage, 
            boundingBoxHeight, 
            boundingBoxWidth,
            patches);
        
         for (int i = 0; i < boundingBoxHeight; i++)
        {
            // Example: box at X=10, Y=20, width 50; pixel i=2, j=3 reads data[23][14] and flag
            // index 103.
            var rows = data[boundingBoxY + i + 1];
            for (int j = 0; j < boundingBoxWidth; j++)
            {
                var idx = j + i * boundingBoxWidth;
                int colIndex = j + boundingBoxX + 1;
                // Only pixels marked 1 in the mask are considered; every other mask value is kept
                // as it is.
                if (rows[colIndex] != 1)
                    continue;
                if (patches[idx])
                    continue;
                // Masked pixels the model did not flag are removed before objects are identified.
                rows[colIndex] = 0;
            }
        }
        // Returned without clearing; the next Perform clears the part it uses.
        ArrayPool<bool>.Shared.Return(patches, false);
       
        return IdentifyAndAnalyseObjects(mainMatrix);
    }

    /// <summary>
    /// Builds the features band by band: RtThreader hands each worker a [start, end) range of
    /// bands, and each worker keeps its own science and background Mats, so threads share only the
    /// output matrix and write to separate columns of it.
    /// </summary>
    private unsafe Mat KernelPca(RtFrameStackList.RealtimeFrameList frames, RtRectangle bb, int bandCount, int[][] data)
    {
        int bbX = bb.X;
        int bbY = bb.Y;
        int bbWidth = bb.Width;
        int bbHeight = bb.Height;
        
        // Zero-filled so pixels outside the mask stay zero in every band.
        using (var matrix = new Mat(new []{bbWidth * bbHeight , bandCount}, MatType.CV_32FC1, Scalar.All(0)))
        {
            int matrixCols = matrix.Cols;
            new RtThreader((_, start, end) =>
            {
                using (var science = new Mat(bbHeight, bbWidth, MatType.CV_32FC1))
                using (var background = new Mat(bbHeight, bbWidth, MatType.CV_32FC1))
                {
                    for (int j = start; j < end; j++)
                    {
                        float mean = _pcaMean.Get<float>(j);
                        // Raw pointers walk the freshly allocated Mats row by row, one float per
                        // pixel.
                        float* scienceDataPtr = (float*)science.Ptr(0, 0).ToPointer();
                        float* backgroundDataPtr = (float*)background.Ptr(0, 0).ToPointer();
                        for (int x = 0; x < bbHeight; x++)
                        {
                            RtFrame frame = frames[x + bbY];
                            var dataRow = data[x + bbY + 1];
                            for (int y = 0; y < bbWidth; y++)
                            {
                                int pixelIndex = y + bbX;
                                // Unmasked pixels are written as zero so they add nothing to the
                                // neighbourhood sums.
                                if (dataRow[pixelIndex + 1] == 1)
                                {
                                    float val = frame[j, pixelIndex];
                                    *scienceDataPtr = val;
                                    *backgroundDataPtr = val;
                                }
                                else
                                {
                                    *scienceDataPtr = 0;
                                    *backgroundDataPtr = 0;
                                }

                                scienceDataPtr++;
                                backgroundDataPtr++;
                            }
                        }

                        // Constant border means zeros outside the box; each output is the sum of
                        // neighbours weighted by 1/d², with the centre excluded, or the central
                        // square excluded for the ring.
                        Cv2.Filter2D(science, science, MatType.CV_32FC1, _localFilter, borderType: BorderTypes.Constant);
                        Cv2.Filter2D(background, background, MatType.CV_32FC1, _backgroundFilter, borderType: BorderTypes.Constant);

                        scienceDataPtr = (float*)science.Ptr(0, 0).ToPointer();
                        backgroundDataPtr = (float*)background.Ptr(0, 0).ToPointer();
                        // Ptr(0, j) is the top of column j; adding matrixCols per pixel moves down
                        // that column.
                        float* unfoldedImageDataPtr = (float*)matrix.Ptr(0, j).ToPointer();
                        for (int x = 0; x < bbHeight; x++)
                        {
                            var dataRow = data[x + bbY + 1];
                            for (int y = 0; y < bbWidth; y++)
                            {
                                int pixelIndex = y + bbX;
                                if (dataRow[pixelIndex + 1] == 1)
                                {
                                    // The ratio of the local average to the surrounding ring
                                    // average is taken in log10, so a pixel equal to its
                                    // surroundings maps to 0. Pixels outside the mask are left
                                    // untouched in the matrix and keep the zero it was filled with.
                                    var val = MathF.Log10(*scienceDataPtr / *backgroundDataPtr);
                                    *unfoldedImageDataPtr = ((val - _mean) * _oneDivStd) - mean;
                                }
                                scienceDataPtr++;
                                backgroundDataPtr++;
                                // The pointers advance for unmasked pixels too, so every pixel
                                // stays on its own matrix row.
                                unfoldedImageDataPtr += matrixCols;
                            }
                        }
                    }
                }
            }, _parallelOptions.MaxDegreeOfParallelism).Execute(bandCount);
            // Projects the N x bands features onto the components; the input matrix is disposed
            // when the using block ends, while the product is returned to the caller.
            var res = matrix.Multiply(_pcaCoefficents).ToMat();
            
            return res;
        }
    }
    
    /// <summary>
    /// Reverses the KernelPca order: bands are centred and projected first, then each component
    /// gets the neighbourhood contrast, computed as a difference rather than a log ratio, with no
    /// mean subtracted afterwards.
    /// </summary>
    private unsafe Mat PcaKernel(RtFrameStackList.RealtimeFrameList frames, RtRectangle bb, int bandCount, int[][] data)
    {
        int bbX = bb.X;
        int bbY = bb.Y;
        int bbWidth = bb.Width;
        int bbHeight = bb.Height;

        using (var matrix = new Mat(new []{bbWidth * bbHeight , bandCount}, MatType.CV_32FC1, Scalar.All(0)))
        {
            int matrixCols = matrix.Cols;
            new RtThreader((_, start, end) =>
            {
                for (int j = start; j < end; j++)
                {
                    float mean = _pcaMean.Get<float>(j);
                    // Each band fills its own column of the zeroed matrix, stepping one row per
                    // pixel.
                    float* dataPtr = (float*)matrix.Ptr(0, j).ToPointer();
                    for (int x = 0; x < bbHeight; x++)
                    {
                        RtFrame frame = frames[x + bbY];
                        var dataRow = data[x + bbY + 1];
                        for (int y = 0; y < bbWidth; y++)
                        {
                            int pixelIndex = y + bbX;
                            if (dataRow[pixelIndex + 1] == 1)
                            {
                                float val = frame[j, pixelIndex];
                                *dataPtr = val - mean;
                            }
                            dataPtr += matrixCols;
                        }
                    }
                }
            }, _parallelOptions.MaxDegreeOfParallelism).Execute(bandCount);

            // Unmasked rows are zero before projection, so their component values are zero too.
            var res = matrix.Multiply(_pcaCoefficents).ToMat();
            int pcaCols = res.Cols;

            // Second pass over components; this one is given a fixed count of 8 rather than the
            // configured degree.
            new RtThreader((_, start, end) =>
            {
                using (var science = new Mat(bbHeight, bbWidth, MatType.CV_32FC1))
                using (var background = new Mat(bbHeight, bbWidth, MatType.CV_32FC1))
                {
                    for (int j = start; j < end; j++)
                    {
                        float* scienceDataPtr = (float*)science.Ptr(0, 0).ToPointer();
                        float* backgroundDataPtr = (float*)background.Ptr(0, 0).ToPointer();
                        float* resPtr = (float*)res.Ptr(0, j).ToPointer();
                        for (int x = 0; x < bbHeight; x++)
                        {
                            var dataRow = data[x + bbY + 1];
                            for (int y = 0; y < bbWidth; y++)
                            {
                                int pixelIndex = y + bbX;
                                if (dataRow[pixelIndex + 1] == 1)
                                {
                                    var val = *resPtr;
                                    *scienceDataPtr = val;
                                    *backgroundDataPtr = val;
                                }
                                else
                                {
                                    *scienceDataPtr = 0;
                                    *backgroundDataPtr = 0;
                                }
                                scienceDataPtr++;
                                backgroundDataPtr++;
                                resPtr += pcaCols;
                            }
                        }

                        Cv2.Filter2D(science, science, MatType.CV_32FC1, _localFilter, borderType: BorderTypes.Constant);
                        Cv2.Filter2D(background, background, MatType.CV_32FC1, _backgroundFilter, borderType: BorderTypes.Constant);

                        scienceDataPtr = (float*)science.Ptr(0, 0).ToPointer();
                        backgroundDataPtr = (float*)background.Ptr(0, 0).ToPointer();
                        resPtr = (float*)res.Ptr(0, j).ToPointer();
                        for (int x = 0; x < bbHeight; x++)
                        {
                            var dataRow = data[x + bbY + 1];
                            for (int y = 0; y < bbWidth; y++)
                            {
                                int pixelIndex = y + bbX;
                                if (dataRow[pixelIndex + 1] == 1)
                                {
                                    // Local sum minus ring sum, normalised and written over the
                                    // projected value at the same place.
                                    var val = (*scienceDataPtr) - (*backgroundDataPtr);
                                    *resPtr = (val - _mean) * _oneDivStd;
                                }
                                scienceDataPtr++;
                                backgroundDataPtr++;
                                resPtr += pcaCols;
                            }
                        }
                    }
                }
            }, 8).Execute(pcaCols);
            return res;
        }
    }

    /// <summary>
    /// Cuts the unfolded image into square patches at stride intervals, fills one batched tensor,
    /// runs the model once and passes each patch's output to ProcessOutput together with the
    /// caller's flag array.
    /// </summary>
    public void InferSegmentationPatches(Mat unfoldedImage, int orgRowSize, int origColSize, bool[] yMatrix)
    {
        // Example: width 500 gives ceil(2.23) = 3 patches starting at columns 0, 224 and 448.
        int numColPatches = (int)Math.Ceiling(origColSize / strideAsFloat);
        int numRowPatches = (int)Math.Ceiling(orgRowSize / strideAsFloat);

        // Patches are numbered row-major: index = patchRow * numColPatches + patchCol.
        int numMacroPatches = numColPatches * numRowPatches;
        Span<int> dims = stackalloc int[4];
        dims[0] = numMacroPatches;
        dims[1] = _patchSize;
        dims[2] = _patchSize;
        dims[3] = unfoldedImage.Cols;
        int imgRows = unfoldedImage.Rows;
        int imgCols = unfoldedImage.Cols;
        // Shape [patches, patchSize, patchSize, components].
        var inputTensor = _tensorPool.Rent(dims);
        // 1.Initialise
        if (numMacroPatches < _parallelOptions.MaxDegreeOfParallelism)
        {
            // Runs serially when there are fewer patches than allowed threads.
            for (int b = 0; b < numMacroPatches; b++)
            {
                ProcessBatch(in unfoldedImage, orgRowSize, origColSize, b, numColPatches, imgCols, imgRows, in inputTensor);
            }
        }
        else
        {
            // Each call writes only its own batch slice, so the parallel writes never overlap.
            Parallel.For(0, numMacroPatches, _parallelOptions, batchIndex =>
            {
                ProcessBatch(in unfoldedImage, orgRowSize, origColSize, batchIndex, numColPatches, imgCols, imgRows, in inputTensor);    
            });    
        }
        
        // 2.Inference
        dims[3] = 1;
        // Same shape with a single channel per pixel.
        var outputTensor = _tensorPool.Rent(dims);
        var inputValue = NamedOnnxValue.CreateFromTensor(_onnxInputName, inputTensor);
        var outputValue = NamedOnnxValue.CreateFromTensor(_onnxOutputName, outputTensor);

        // One inference call covers every patch of this Perform.
        _inferenceSession.Run([inputValue], [outputValue]);

        // 3.Finalize
        if (numMacroPatches < _parallelOptions.MaxDegreeOfParallelism)
        {
            for (int b = 0; b < numMacroPatches; b++)
            {
                ProcessOutput(orgRowSize, origColSize, in yMatrix,b, numColPatches, in outputTensor);
            }
        
        }
        else
        {
            Parallel.For(0, numMacroPatches, _parallelOptions, batch =>
            {
                ProcessOutput(orgRowSize, origColSize, in yMatrix, batch, numColPatches, in outputTensor);   
            });    
        }
        
        
        // Both tensors go back to the pool for later calls.
        _tensorPool.Return(outputTensor);
        _tensorPool.Return(inputTensor);
    }

    /// <summary>
    /// Copies one patch window of every component from the unfolded image into batch slot
    /// batchIndex.
    /// </summary>
    private unsafe void ProcessBatch(in Mat unfoldedImage, int orgRowSize, int origColSize, int batchIndex, int numColPatches, int imgCols, int imgRows, in DenseTensor<float> inputTensor)
    {
        // Example: with 3 patches per row, batch 4 starts at column 224 and row 224.
        int colPatchStartIdx = (batchIndex % numColPatches) * stride;
        int rowPatchStartIdx = (batchIndex / numColPatches) * stride;
        // Edge patches are cut short: height 300 with a row start of 224 copies 76 rows, and the
        // rest of that slot is not written here.
        int numRowPatchesInBatch = Math.Min(_patchSize, orgRowSize - rowPatchStartIdx);
        int numColPatchesInBatch = Math.Min(_patchSize, origColSize - colPatchStartIdx);
        
        Span<int> tensorIdx = stackalloc int[4];
        tensorIdx[0] = batchIndex;
        for (int bandIdx = 0; bandIdx < imgCols; bandIdx++)
        {
            tensorIdx[3] = bandIdx;
            for (int row = 0; row < numRowPatchesInBatch; row++)
            {
                tensorIdx[1] = row;
                var imgRowIdx = rowPatchStartIdx + row;
                if (imgRowIdx >= imgRows)
                    break;
                
                // Points at pixel (imgRowIdx, colPatchStartIdx) in this band's column; adding
                // imgCols steps to the next pixel in the same image row.
                var imageDataPtr = (float*)unfoldedImage.Ptr(imgRowIdx * origColSize + colPatchStartIdx, bandIdx).ToPointer();
                for (int col = 0; col < numColPatchesInBatch; col++)
                {
                    if ((colPatchStartIdx + col) >= origColSize)
                        break;
                        
                    tensorIdx[2] = col;
                    inputTensor[tensorIdx] = *imageDataPtr;
                    imageDataPtr += imgCols;
                }
            }
        }
    }
    
    /// <summary>
    /// Example r=1, z=0: a 3x3 kernel with 0 at the centre, 1 at the edge neighbours and 0.5 at the
    /// corners.
    /// </summary>
    private static Mat CreateFilter(int r, int z = 0)
    {
        int size = (r * 2) + 1; // odd size to have center pixel
        var filter = new Mat(size, size, MatType.CV_32FC1);
        for (int i = 0; i < size; i++)
        {
            var xdist = Math.Abs(r - i);
            for (int j = 0; j < size; j++)
            {
                var ydist = Math.Abs(r - j);

                // Cells outside the central square of half-width z get 1/d² by Euclidean distance;
                // the kernel is symmetric, so the Set(j, i) order makes no difference.
                if (xdist > z  || ydist > z)
                {
                    var ld2Norm = MathF.Sqrt(MathF.Pow(i - r, 2) + MathF.Pow(j - r, 2));
                    filter.Set(j, i, 1.0f / MathF.Pow(ld2Norm, 2));
                }
                else
                {
                    filter.Set(j, i, 0);
                }
            }
        }

        return filter;
    }
    
    /// <summary>
    /// The text must hold exactly two blocks, each ending in "]]", coefficients first and means
    /// second; for example "[[1 2][3 4]][[5 6]]" splits into "[[1 2][3 4" and "[[5 6". Any other
    /// count throws.
    /// </summary>
    private static (Mat coefficents, Mat means) ParseCoefficientsAndMean(string modelFile)
    {
        var content = File.ReadAllText(modelFile);
        var split = content.Replace("\r", "").Replace("\n", "").Split("]]", StringSplitOptions.RemoveEmptyEntries);
        if(split.Length != 2)
            throw new Exception("Cannot found mean values in pca model file");
        return (ParseMat(split[0]), ParseMat(split[1]));
    }
    
    private static Mat ParseMat(string text)
    {
        // "[[1 2][3 4" becomes the groups "1 2" and "3 4"; the values are separated by spaces.
        var rows = text.Replace("]","").Split("[", StringSplitOptions.RemoveEmptyEntries);
        var rowValues = new List<float[]>();
        for(int i =0;i<rows.Length;i++)
        {
            var row = rows[i];
            var values = row.Split(" ", StringSplitOptions.RemoveEmptyEntries);
            var rowValue = new float[values.Length];
            for(int j=0;j<values.Length;j++)
            {
                rowValue[j] = values[j].ToNumberFloat();
            }
            rowValues.Add(rowValue);
        }
        // Each bracket group becomes a column, so the example gives a 2x2 Mat whose column 0 holds
        // 1 and 2; the row count comes from the first group.
        var mat = new Mat(rowValues[0].Length, rowValues.Count, MatType.CV_32FC1);
        for(int j=0;j<rowValues.Count;j++)
        {
            var rowValue = rowValues[j];
            for(int i=0;i<rowValue.Length;i++)
            {
                mat.Set(i, j, rowValue[i]);
            }
        }
        return mat;
    }
    
    /// <summary>
    /// Uses the reference frame when there is one, otherwise the raw frame, as Perform does.
    /// </summary>
    public override RtFrame GetRealtimeFrame(RtFrameStack frameStack)
    {
        return frameStack.ReferenceOrRawFrame;
    }
    
    /// <summary>
    /// Console dump of a Mat for inspection, each value formatted by RtDataFormat.
    /// </summary>
    private static void Print(Mat mat, string description = "")
    {
        Console.WriteLine(description);
        int rows = mat.Rows;
        int cols = mat.Cols;
        for (int i = 0; i < rows; i++)
        {
            for (int j = 0; j < cols; j++)
            {
                Console.Write(RtDataFormat.ToString(mat.Get<float>(i, j), 4) + ",");
            }
            Console.WriteLine("");
        }
    }
    
    /// <summary>
    /// Prints channel b of one batch slot; each printed line holds a fixed third index, so the
    /// patch appears transposed.
    /// </summary>
    private static void Print(Tensor<float> tensor, int b = 0, int batch = 0, string description = "")
    {
        Console.WriteLine(description);
        var dims =  tensor.Dimensions;
        for (int i = 0; i < dims[1]; i++)
        {
            for (int j = 0; j < dims[2]; j++)
            {
                Console.Write(RtDataFormat.ToString(tensor[[batch, j, i, b]], 4) + ",");
            }
            Console.WriteLine("");
        }
    }
    
    /// <summary>
    /// Prints true as X; each printed line walks the first index for a fixed second index.
    /// </summary>
    private static void Print(bool[,] matrix, string description = "")
    {
        Console.WriteLine(description);
        for (int i = 0; i < matrix.GetLength(1); i++)
        {
            for (int j = 0 ; j < matrix.GetLength(0); j++)
            {
                Console.Write((matrix[j, i] ? "X" :  " ")  + ",");
            }
            Console.WriteLine("");
        }
    }

    /// <summary>
    /// The null checks cover a function that is cleaned up without Init having run; the pool's
    /// state is logged before the pool is disposed.
    /// </summary>
    public override void CleanUp()
    {
        base.CleanUp();
        _pcaCoefficents?.Dispose();
        _pcaMean?.Dispose();
        _localFilter?.Dispose();
        _backgroundFilter?.Dispose();
        _inferenceSession?.Dispose();
        _sessionOptions?.Dispose();
        _tensorPool.PrintCacheState(Logger);
        _tensorPool.Dispose();
    }

    /// <summary>
    /// Factory that registers this function under the name NematodeSegmentation.
    /// </summary>
    public class Info : AbstractSegmentationInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new NematodeSegmentation(this);
        }

        public override string Name => "NematodeSegmentation";
    }
}

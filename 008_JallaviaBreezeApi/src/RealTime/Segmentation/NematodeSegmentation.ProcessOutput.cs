using Microsoft.ML.OnnxRuntime.Tensors;

namespace Jallavia.Breeze.Api.RealTime.Segmentation;

public partial class NematodeSegmentation
{
    /// <summary>
    /// Reads the scores of one tile (the first output channel) back into the row-major mask of the
    /// area: a pixel is kept when its score is above the threshold. Tiles start every stride pixels
    /// (as in ProcessBatch); each tile writes only its first stride rows and columns, so every pixel
    /// is written by exactly one tile.
    /// </summary>
    private void ProcessOutput(int orgRowSize, int origColSize, in bool[] yMatrix, int batchIndex, int numColPatches,
        in DenseTensor<float> outputTensor)
    {
        int colPatchStartIdx = (batchIndex % numColPatches) * stride;
        int rowPatchStartIdx = (batchIndex / numColPatches) * stride;
        int size = Math.Min(_patchSize, stride);
        int rows = Math.Min(size, orgRowSize - rowPatchStartIdx);
        int cols = Math.Min(size, origColSize - colPatchStartIdx);

        Span<int> tensorIdx = stackalloc int[4];
        tensorIdx[0] = batchIndex;
        tensorIdx[3] = 0;
        for (int row = 0; row < rows; row++)
        {
            tensorIdx[1] = row;
            var offset = (rowPatchStartIdx + row) * origColSize + colPatchStartIdx;
            for (int col = 0; col < cols; col++)
            {
                tensorIdx[2] = col;
                yMatrix[offset + col] = outputTensor[tensorIdx] > _threshold;
            }
        }
    }
}

/*
 * Describes one unit of parallel work: the frame stack, chunk, thread and block it covers. It also
 * carries per-block saturation flags used to blank saturated pixel columns in a result matrix.
 */
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime.Worker
{
    public record BlockInfo( RtFrameStack FrameStack, int Chunk, int Thread, int Block,
                             int Chunks = 1 )
    {
        // ReSharper disable once InconsistentNaming
        public bool ShouldProgress => Block == 0;

        public int[] Saturated;
        public int NumberSaturatedPixelsInBlock;

        /// <summary>
        /// Each positive entry i in Saturated zeroes the matrix's i-th run of Rows values, which is
        /// its column i. The method does nothing when the saturated count is zero.
        /// </summary>
        public void ResetSaturated(FloatMatrix matrix)
        {
            if (NumberSaturatedPixelsInBlock == 0) return;

            int targetRows = matrix.Rows;
            float[] data = matrix.Data;
            int[] saturated = Saturated;
            for (int i = 0; i < saturated.Length; i++)
            {
                var s = saturated[i];
                if (s <= 0)
                    continue;
                Array.Clear(data, i * targetRows, targetRows);
            }
        }
    }
}

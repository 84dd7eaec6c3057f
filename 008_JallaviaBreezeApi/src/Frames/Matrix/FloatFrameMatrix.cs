/*
 * Builds a bands-by-pixels FloatMatrix, either left empty or filled from a float buffer laid out
 * as BSQ (band-major) or BIL (pixel-major). The flipped paths and BIL copy in order through one
 * shared read index. Unflipped BSQ is split across RtThreader workers by row, and each source
 * index is computed as row × columns + col, so no cursor is shared between threads.
 */
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Frames.Matrix
{
    public class FloatFrameMatrix : FloatMatrix
    {
        /// <summary>
        /// Only sizes the matrix; the contents are whatever FloatMatrix's own construction leaves.
        /// </summary>
        public FloatFrameMatrix(BandCount rows, LineWidth columns) : base(rows.Value, columns.Value)
        {

        }

        public FloatFrameMatrix(BandCount rows, LineWidth columns, float[] buffer, Interleave interleave, bool flip = false) :
            base(rows.Value, columns.Value)
        {
            int i = 0;
            // Interleave values other than BSQ and BIL write nothing.
            switch (interleave)
            {
                case Interleave.BSQ:
                    if (flip)
                    {
                        for (int row = 0; row < rows.Value; row++)
                        {
                            for (int col = 0; col < columns.Value; col++)
                            {
                                Put(row, columns.Value - col - 1, buffer[i++]);
                            }
                        }

                        return;
                    }

                    // Each worker gets its own row range [start, end), so no two workers write the
                    // same row. For example, with 3 columns row 2 reads buffer[6..8].
                    new RtThreader((_, start, end) => { for (int row = start; row < end; row++) { int mat = row * columns.Value; for (int col = 0; col < columns.Value; col++) { Put(row, col, buffer[mat + col]); } } }).Execute(rows.Value);

                    break;

                case Interleave.BIL:
                    if (flip)
                    {
                        for (int col = 0; col < columns.Value; col++)
                        {
                            for (int row = 0; row < rows.Value; row++)
                            {
                                // The column index is mirrored, so the last pixel read for each
                                // band lands in column 0.
                                Put(row, columns.Value - col - 1, buffer[i++]);
                            }
                        }

                        return;
                    }

                    for (int col = 0; col < columns.Value; col++)
                    {
                        for (int row = 0; row < rows.Value; row++)
                        {
                            Put(row, col, buffer[i++]);
                        }
                    }

                    break;
            }
        }
    }
}

/*
 * Fills a FloatMatrix of bands by pixels from a byte buffer. Each byte becomes one float element
 * in the range 0–255. One shared counter walks the buffer in order, so the loop order decides
 * which layout is read. BSQ reads band after band, and BIL reads pixel after pixel with all bands
 * of a pixel together. Flipping mirrors the pixel axis.
 */
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Frames.Matrix
{
    public class ByteFrameMatrix : FloatMatrix
    {
        public ByteFrameMatrix(BandCount rows, LineWidth columns, byte[] buffer, Interleave interleave, bool flip = false) :
            base(rows.Value, columns.Value)
        {
            // Single read cursor into buffer. The buffer must hold at least rows × columns bytes,
            // or indexing throws.
            int i = 0;
            // Interleave values other than BSQ and BIL match no case and write nothing.
            switch (interleave)
            {
                case Interleave.BSQ:
                    if (flip)
                    {
                        for (int row = 0; row < rows.Value; row++)
                        {
                            for (int col = 0; col < columns.Value; col++)
                            {
                                // Mirrors the pixel axis: with 4 columns, buffer byte 0 lands in
                                // column 3 and byte 3 lands in column 0.
                                Put(row, columns.Value - col - 1, buffer[i++]);
                            }
                        }

                        return;
                    }

                    for (int row = 0; row < rows.Value; row++)
                    {
                        for (int col = 0; col < columns.Value; col++)
                        {
                            Put(row, col, buffer[i++]);
                        }
                    }

                    break;

                case Interleave.BIL:
                    if (flip)
                    {
                        // The outer loop runs over pixels because BIL data here stores all bands
                        // of one pixel consecutively.
                        for (int col = 0; col < columns.Value; col++)
                        {
                            for (int row = 0; row < rows.Value; row++)
                            {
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

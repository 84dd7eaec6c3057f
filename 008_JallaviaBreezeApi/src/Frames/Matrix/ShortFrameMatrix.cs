/*
 * Fills a bands-by-pixels FloatMatrix from a byte buffer of 16-bit unsigned values, two bytes per
 * element, low byte first. Every layout and flip combination runs through RtThreader. BSQ is split
 * by rows, with source element row × columns + col. BIL is split by columns, with source element
 * col × rows + row. Each work item owns whole rows or whole columns, so concurrent writes go to
 * distinct cells.
 */
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Frames.Matrix
{
    public class ShortFrameMatrix : FloatMatrix
    {
        public ShortFrameMatrix(BandCount rows, LineWidth columns, byte[] buffer, Interleave interleave, bool flip = false) :
            base(rows.Value, columns.Value)
        {
            // The buffer must hold 2 × rows × columns bytes; interleave values other than BSQ and
            // BIL write nothing.
            switch (interleave)
            {
                case Interleave.BSQ:
                    if (flip)
                    {
                        // Decodes the byte pair at 2 × element: bytes 0x34 then 0x12 give 0x1234 =
                        // 4660. The column is mirrored, so the first pixel lands in the last
                        // column.
                        new RtThreader((_, start, end) => { for (int row = start; row < end; row++) { int mat = row * columns.Value; for (int col = 0; col < columns.Value; col++) { int i = 2 * (mat + col); Put(row, columns.Value - col - 1, ((buffer[i + 1] << 8) | (0xff & buffer[i])) & 0xffff); } } }).Execute(rows.Value);
                        return;
                    }

                    new RtThreader((_, start, end) => { for (int row = start; row < end; row++) { int mat = row * columns.Value; for (int col = 0; col < columns.Value; col++) { int i = 2 * (mat + col); Put(row, col, ((buffer[i + 1] << 8) | (0xff & buffer[i])) & 0xffff); } } }).Execute(rows.Value);
                    break;

                case Interleave.BIL:
                    if (flip)
                    {
                        // In BIL the work is split over columns, and the bands of each column sit
                        // next to each other. With 3 rows, column 1 reads elements 3–5, which are
                        // bytes 6–11.
                        new RtThreader((_, start, end) => { for (int col = start; col < end; col++) { int mat = col * rows.Value; for (int row = 0; row < rows.Value; row++) { int i = 2 * (mat + row); Put(row, columns.Value - col - 1, ((buffer[i + 1] << 8) | (0xff & buffer[i])) & 0xffff); } } }).Execute(columns.Value);
                        return;
                    }

                    new RtThreader((_, start, end) => { for (int col = start; col < end; col++) { int mat = col * rows.Value; for (int row = 0; row < rows.Value; row++) { int i = 2 * (mat + row); Put(row, col, ((buffer[i + 1] << 8) | (0xff & buffer[i])) & 0xffff); } } }).Execute(columns.Value);
                    break;
            }
        }
    }
}

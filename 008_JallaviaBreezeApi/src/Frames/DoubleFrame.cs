/*
 * Reads frames whose camera data arrives as 64-bit doubles but keeps them in the inherited float
 * storage, so every FloatFrame operation works on them unchanged; the incoming bytes are widened
 * into a temporary double array and then narrowed value by value.
 */
using System;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Frames
{
    public class DoubleFrame : FloatFrame
    {
        public DoubleFrame(BandCount rows, LineWidth lineWidth, BandNames bandNames) : base(rows, lineWidth, bandNames)
        {

        }

        /// <summary>
        /// The raw bytes are block-copied into Rows*Columns doubles, then each value is cast to
        /// float, with NaN stored as -1.
        /// </summary>
        protected override void CopyDataFromBufferIntoLine(DataBuffer buffer, float[] line)
        {
            var d = new double[Rows.Value * Columns.Value];
            Buffer.BlockCopy(buffer.Data, buffer.DataStart, d, 0, buffer.DataSize);

            for (int i = 0; i < d.Length; i++)
            {
                if (double.IsNaN(d[i]))
                    line[i] = -1f;
                else
                    line[i] = (float)d[i];
            }
        }

        /// <summary>
        /// Builds a frame from the listed bands of a band-major array, in list order: source value
        /// array[band*spatialSize + p] lands in row newBandNo, column p.
        /// </summary>
        public static DoubleFrame CreateFrame(double[] array, int spectralSize, int spatialSize, int[] bands)
        {
            var bandCount = new BandCount(bands.Length);
            var frame2 = new DoubleFrame(bandCount, new LineWidth(spatialSize), BandNames.FromIndex(bandCount.Value));
            for (int newBandNo = 0; newBandNo < bands.Length; newBandNo++)
            {
                var srcBandIndex = bands[newBandNo];
                for (int pixelIndex = 0; pixelIndex < spatialSize; pixelIndex++)
                {
                    frame2.OrigLine[newBandNo * spatialSize + pixelIndex] =
                        (float)array[srcBandIndex * spatialSize + pixelIndex];
                }
            }

            return frame2;
        }
    }
}

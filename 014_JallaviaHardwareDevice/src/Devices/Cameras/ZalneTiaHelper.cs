/*
 * Array writers emit zeros of the requested size only for null input; a non-null array is written
 * at its own length and size is ignored. Readers take the element count from the caller, so a
 * header reads back correctly only when write and read use the same sizes and order.
 * GetBadPixelMap turns one-based linear pixel indices into grid coordinates, each with its nearest
 * good neighbour in four directions. AddHeaderValuesToDescription renders header fields as
 * indented lines ending in "\n".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Jallavia.Hardware.Device.Devices.Cameras
{
    /// <summary>
    /// Static helpers for ZalneTia binary headers: fixed-size field writing and reading, background
    /// change checks and the bad-pixel neighbour map.
    /// </summary>
    public class ZalneTiaHelper
    {
        /// <summary>
        /// X is the column within spatialSize and Y the row within spectralSize. Each neighbour
        /// field holds a good pixel's column or row, or -1 when none exists on either side.
        /// </summary>
        public record BadPixel

        {
            public int X { get; set; }

            public int Y { get; set; }

            public int XLeft { get; set; }

            public int XRight { get; set; }

            public int YUp { get; set; }

            public int YDown { get; set; }
        }

        /// <summary>
        /// Scans background's length and returns at the first index that differs. backgroundLast
        /// therefore needs at least as many elements as background.
        /// </summary>
        public static bool BackgroundDifferent(ZalneTiaHeader zalneTiaHeader)
        {
            for (int i = 0; i < zalneTiaHeader.background.Length; i++)
            {
                if (zalneTiaHeader.background[i] != zalneTiaHeader.backgroundLast[i])
                    return true;
            }
            return false;
        }

        public static void PutIntArray(BinaryWriter buffer, int[] value, int size)
        {
            // For example, with size 4 a null array writes 16 zero bytes, since BinaryWriter
            // writes each int as 4 little-endian bytes.
            value ??= new int[size];
            for (int i = 0; i < value.Length; i++)
            {
                buffer.Write(value[i]);
            }
        }

        public static void PutDoubleArray(BinaryWriter buffer, double[] value, uint size)
        {
            // Each double takes 8 bytes, so a null array with size 3 writes 24 zero bytes.
            value ??= new double[size];
            for (int i = 0; i < value.Length; i++)
            {
                buffer.Write(value[i]);
            }
        }

        public static void PutBytes(BinaryWriter buffer, string value, int size)
        {
            var e = Encoding.UTF8;
            var bytes = value != null ? e.GetBytes(value) : Array.Empty<byte>();
            // For example, "abc" with size 5 writes 3 bytes and then 2 zero bytes, while longer
            // text is cut at size bytes, which can split a multi-byte UTF-8 character. Null writes
            // size zero bytes, and size must not be negative.
            var n = Math.Min(bytes.Length, size);

            buffer.Write(bytes, 0, n);

            var padding = size - n;
            if (padding > 0)
                buffer.Write(new byte[padding]);
        }


        public static int[] ReadIntArray(BinaryReader buffer, int size)
        {
            var array = new int[size];

            for (var i = 0; i < array.Length; i++)
            {
                // ReadInt32 consumes 4 bytes each and throws EndOfStreamException if the stream
                // ends early.
                array[i] = buffer.ReadInt32();
            }

            return array;
        }

        public static double[] ReadDoubleArray(BinaryReader buffer, uint size)
        {
            var array = new double[size];

            for (var i = 0; i < array.Length; i++)
            {
                array[i] = buffer.ReadDouble();
            }

            return array;
        }

        /// <summary>
        /// From badPixels array create a List of BadPixel with extra info for each BadPixel.
        /// Extra info is the closest non BadPixel next to each BadPixel.
        /// </summary>
        /// <param name="badPixels"></param>
        /// <param name="nobp"></param>
        /// <param name="spatialSize"></param>
        /// <param name="spectralSize"></param>
        public static List<BadPixel> GetBadPixelMap(int[] badPixels, int nobp, int spatialSize, int spectralSize)
        {
            var badPixelMap = new List<BadPixel>();
            // Flag grid laid out row by row, with spatial position as the fast index: a cell is 1
            // where a listed bad pixel sits and 0 otherwise.
            var findLinearIndexFast = new int[spatialSize * spectralSize];
            //Fill array with 1 where there are bad pixels
            for (var i = 0; i < nobp; i++)
            {
                // Indices are one-based, hence the -1. Entries past the end of the grid are left
                // unflagged.
                var bp = badPixels[i] - 1;
                if (bp < findLinearIndexFast.Length)
                    findLinearIndexFast[bp] = 1;
            }
            for (var i = 0; i < nobp; i++)
            {
                // For example, with spatialSize 640, index 1283 becomes 1282, giving X = 2 and Y =
                // 2.
                var bp = new BadPixel { X = (badPixels[i] - 1) % spatialSize, Y = (badPixels[i] - 1) / spatialSize };
                // Entries whose row falls beyond spectralSize are left out of the map.
                if (bp.X < spatialSize && bp.Y < spectralSize)
                {
                    bp.YUp = -1;
                    // Walks toward row 0 in the same column and stops at the first unflagged
                    // pixel; YDown, XLeft and XRight repeat this search downward, left and right.
                    for (var y = bp.Y - 1; y >= 0; y--)
                        if (findLinearIndexFast[y * spatialSize + bp.X] == 0)
                        {
                            bp.YUp = y;
                            break;
                        }

                    bp.YDown = -1;
                    for (var y = bp.Y + 1; y < spectralSize; y++)
                        if (findLinearIndexFast[y * spatialSize + bp.X] == 0)
                        {
                            bp.YDown = y;
                            break;
                        }

                    bp.XLeft = -1;
                    for (var x2 = bp.X - 1; x2 >= 0; x2--)
                        if (findLinearIndexFast[bp.Y * spatialSize + x2] == 0)
                        {
                            bp.XLeft = x2;
                            break;
                        }

                    bp.XRight = -1;
                    for (var x2 = bp.X + 1; x2 < spatialSize; x2++)
                        if (findLinearIndexFast[bp.Y * spatialSize + x2] == 0)
                        {
                            bp.XRight = x2;
                            break;
                        }

                    // When one side has no good pixel, it reuses the other side's. For example, a
                    // bad pixel in row 0 with row 1 good gets YUp = YDown = 1; if both sides are
                    // missing, both stay -1.
                    if (bp.YUp == -1 && bp.YDown != -1)
                        bp.YUp = bp.YDown;
                    else if (bp.YDown == -1 && bp.YUp != -1)
                        bp.YDown = bp.YUp;

                    if (bp.XLeft == -1 && bp.XRight != -1)
                        bp.XLeft = bp.XRight;
                    else if (bp.XRight == -1 && bp.XLeft != -1)
                        bp.XRight = bp.XLeft;

                    badPixelMap.Add(bp);
                }
            }

            return badPixelMap;
        }

        public static bool HasData(double[] array)
        {
            if (array == null || array.Length <= 0)
                return false;
            // True only for a non-empty array whose values are all strictly positive; a single
            // zero or negative value gives false.
            return array.All((value) => value > 0);
        }

        public static void AddHeaderValuesToDescription(StringBuilder sb, ZalneTiaHeader header, string cameraMode)
        {
            // A null header leaves the builder unchanged.
            if (header == null) return;
            sb.Append($"  Frameperiod = {header.frameperiod}\n");
            sb.Append($"  Binning = {header.binning}\n");
            sb.Append($"  Number of frames = {header.numberOfFrames}\n");
            // The fields formatted with InvariantCulture always use "." as the decimal separator,
            // for example 2.5 rather than 2,5.
            sb.Append($"  Aperture size = {header.apertureSize.ToString(CultureInfo.InvariantCulture)}\n");
            sb.Append($"  dw = {header.dw}\n");
            sb.Append($"  EQ = {header.mEQ}\n");
            sb.Append($"  Lens = {header.lens}\n");
            sb.Append($"  Camera configuration (lens/filter/gain) = {cameraMode}\n");
            sb.Append($"  HSNR = {header.hsnr}\n");
            // Any positive calibAvailable prints as 1; zero or a negative value prints as 0.
            if (header.calibAvailable > 0)
                sb.Append($"  CalibAvailable = {1}\n");
            else
                sb.Append($"  CalibAvailable = {0}\n");
            sb.Append($"  Number of background = {header.numberOfBackground}\n");
            sb.Append($"  Pixelsize x = {header.pixelSizeX.ToString(CultureInfo.InvariantCulture)}\n");
            sb.Append($"  Pixelsize y = {header.pixelSizeY.ToString(CultureInfo.InvariantCulture)}\n");
            sb.Append($"  Working distance = {header.working_distance.ToString(CultureInfo.InvariantCulture)}\n");
            sb.Append($"  ID = {header.ID}\n");
            sb.Append($"  Serialnumber = {header.serialNumber}\n");
        }
    }
}

/*
 * Allocates jagged arrays of the requested sizes for several element types, with each inner array
 * allocated separately and zero-filled. The sizes go straight to array creation: a zero size gives
 * empty arrays and a negative one makes the runtime throw. The two-dimensional int and float
 * versions wrap their allocations in a zone from GCUtil.StartNoGcCollectionZone, sized by a byte
 * estimate and disposed when the method returns.
 */
namespace Jallavia.Breeze.Api.Util
{
    /// <summary>
    /// Factory that make returning of rectangular arrays simpler.
    /// </summary>
    public static class RectangularArrays
    {
        /// <summary>
        /// The estimate allows 16 bytes for the outer array, 16 for each inner array header and 4
        /// per element; 100 by 50 gives 16 + 1600 + 20000 = 21616.
        /// </summary>
        public static int[][] ReturnRectangularIntArray(int size1, int size2)
        {
            using var gcControl = GCUtil.StartNoGcCollectionZone(
                16 + // First array header
                size1 * 16 + // size1 header
                size1 * size2 * 4 // Data size
            );
            var newArray = new int[size1][];

            for (var array = 0; array < size1; ++array)
            {
                newArray[array] = new int[size2];
            }

            return newArray;
        }

        /// <summary>
        /// Builds size1 times size2 inner arrays of size3 ints each; sizes 2, 3, 4 give six arrays
        /// of four elements.
        /// </summary>
        public static int[][][] ReturnRectangularIntArray3d(int size1, int size2, int size3)
        {
            var newArray = new int[size1][][];

            for (var array = 0; array < size1; ++array)
            {
                newArray[array] = new int[size2][];
                for (var array2 = 0; array2 < size2; ++array2)
                {
                    newArray[array][array2] = new int[size3];
                }
            }

            return newArray;
        }

        public static ushort[][][] ReturnRectangularUShortArray(int size1, int size2, int size3)
        {
            var newArray = new ushort[size1][][];

            for (var array = 0; array < size1; ++array)
            {
                newArray[array] = new ushort[size2][];
                for (var array2 = 0; array2 < size2; ++array2)
                {
                    newArray[array][array2] = new ushort[size3];
                }
            }

            return newArray;
        }

        public static byte[][] ReturnRectangularByteArray(int size1, int size2)
        {
            var newArray = new byte[size1][];

            for (var array = 0; array < size1; ++array)
            {
                newArray[array] = new byte[size2];
            }

            return newArray;
        }

        public static byte[][][] ReturnRectangularByteArray3d(int size1, int size2, int size3)
        {
            var newArray = new byte[size1][][];

            for (var array = 0; array < size1; ++array)
            {
                newArray[array] = new byte[size2][];
                for (var array2 = 0; array2 < size2; ++array2)
                {
                    newArray[array][array2] = new byte[size3];
                }
            }

            return newArray;
        }

        public static float[][] ReturnRectangularFloatArray(int size1, int size2)
        {
            // This estimate counts only the 4-byte elements, so 100 by 50 gives 20000, with
            // nothing added for array headers.
            using var gcControl = GCUtil.StartNoGcCollectionZone(size1 * size2 * 4);
            var newArray = new float[size1][];

            for (var array = 0; array < size1; ++array)
            {
                newArray[array] = new float[size2];
            }

            return newArray;
        }

        public static bool[][] ReturnRectangularBoolArray(int size1, int size2)
        {
            var newArray = new bool[size1][];

            for (var array = 0; array < size1; ++array)
            {
                newArray[array] = new bool[size2];
            }

            return newArray;
        }

        /// <summary>
        /// RtPerfectSpread uses this for its 900 by 3 Rainbow table.
        /// </summary>
        public static char[][] ReturnRectangularCharArray(int size1, int size2)
        {
            var newArray = new char[size1][];

            for (var array = 0; array < size1; ++array)
            {
                newArray[array] = new char[size2];
            }

            return newArray;
        }

        public static long[][] ReturnRectangularLongArray(int size1, int size2)
        {
            var newArray = new long[size1][];

            for (var array = 0; array < size1; ++array)
            {
                newArray[array] = new long[size2];
            }

            return newArray;
        }
    }
}

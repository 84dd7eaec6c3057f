/*
 * Maps element byte sizes to DataSize and DataSize to header data-type codes, and parses
 * Interleave names; unsupported input throws.
 */
using System;
using Jallavia.BreezeDevice.Util;

namespace Jallavia.Hardware.Device.Devices.Cameras
{
    public static class CameraHelper
    {
        /// <summary>
        /// The argument is bytes per element, e.g. 2 gives Short; sizes other than 1, 2, 4 and 8
        /// throw.
        /// </summary>
        public static DataSize FromEvinceDataSize(int dataTypeSize) => dataTypeSize switch
        {
            1 => DataSize.Byte,
            2 => DataSize.Short,
            4 => DataSize.Float,
            8 => DataSize.Double,
            _ => throw new Exception($"Unsupported data size: {dataTypeSize}")
        };

        public static int ToHdrDataType(this DataSize dataSize) => dataSize switch
        {
            DataSize.Byte => 1, //1-byte unsigned integers
            DataSize.Short => 12, //16-bit unsigned int
            DataSize.Float => 4, //single precision float
            DataSize.Double => 5, //double precision float
            _ => throw new Exception($"Unsupported data size: {dataSize}")
        };

        /// <summary>
        /// Matching ignores case; Enum.TryParse also accepts numeric strings.
        /// </summary>
        public static Interleave ParseInterleave(string value) =>
            Enum.TryParse(value, true, out Interleave result) ? result : throw new ArgumentException(value);
    }
}

/*
 * Writes and reads 32-bit and 16-bit integers as bytes in a fixed order: big-endian, with one
 * little-endian writer for 16-bit values. The buffer writers return the index just past the bytes
 * they wrote, so calls can be chained to fill a record field by field.
 */
namespace Jallavia.Hardware.Device.Util
{
    using System;

    public static class ByteHandler
    {
        public static int ToBytesIntBigEndian(byte[] buffer, int pos, uint value)
        {
            buffer[pos++] = (byte)(value >> 24);
            buffer[pos++] = (byte)(value >> 16);
            buffer[pos++] = (byte)(value >> 8);
            buffer[pos++] = (byte)value;
            return pos;
        }

        /// <summary>
        /// The cast to uint keeps the bit pattern, so -1 becomes FF FF FF FF and ToIntBigEndian
        /// reads it back as -1.
        /// </summary>
        public static byte[] ToBytesIntBigEndian(int value)
        {
            var data = new byte[4];
            ToBytesIntBigEndian(data, 0, (uint)value);
            return data;
        }

        public static int ToIntBigEndian(byte[] data, int pos = 0)
        {
            return (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
        }

        public static int ToBytesShortBigEndian(byte[] buffer, int pos, Int16 value)
        {
            buffer[pos++] = (byte)(value >> 8);
            buffer[pos++] = (byte)value;
            return pos;
        }

        public static int ToBytesShortLittleEndian(byte[] buffer, int pos, Int16 value)
        {
            buffer[pos++] = (byte)value;
            buffer[pos++] = (byte)(value >> 8);
            return pos;
        }

        public static byte[] ToBytesShortBigEndian(Int16 value)
        {
            var data = new byte[2];
            ToBytesShortBigEndian(data, 0, value);
            return data;
        }

        /// <summary>
        /// The cast to short restores the sign, so bytes FF FE give -2.
        /// </summary>
        public static Int16 ToShortBigEndian(byte[] data, int pos = 0)
        {
            return (short)((data[pos] << 8) | data[pos + 1]);
        }
    }
}

/*
 * Translates the numeric ENVI "data type" code from a .hdr file into an internal type index, a
 * sample size in bytes and a signedness flag, and throws for any code it does not list.
 */
using System;

namespace Jallavia.Breeze.Api.Util.Raw
{
    public class RtHdrDataType
    {
        private const int TypeByte = 0;
        private const int TypeShort = 1;
        private const int TypeInt = 2;
        private const int TypeLong = 3;
        private const int TypeFloat = 4;
        private const int TypeDouble = 5;

        public RtHdrDataType(int dt)
        {
            // Example: code 12 gives TypeShort, 2 bytes, unsigned, while code 2 gives the same
            // size but signed. RawHeader.ReadProperties uses only SampleSize, so codes 3, 4 and 13
            // all end up as the same 4-byte DataSize.
            switch (dt)
            {
                case 1:
                    FileDataType = TypeByte;
                    SampleSize = 1;
                    FileUnsigned = true;
                    break;
                case 2:
                    FileDataType = TypeShort;
                    SampleSize = 2;
                    FileUnsigned = false;
                    break;
                case 3:
                    FileDataType = TypeInt;
                    SampleSize = 4;
                    FileUnsigned = false;
                    break;
                case 4:
                    FileDataType = TypeFloat;
                    SampleSize = 4;
                    FileUnsigned = true;
                    break;
                case 5:
                    FileDataType = TypeDouble;
                    SampleSize = 8;
                    FileUnsigned = true;
                    break;
                case 12:
                    FileDataType = TypeShort;
                    SampleSize = 2;
                    FileUnsigned = true;
                    break;
                case 13:
                    FileDataType = TypeInt;
                    SampleSize = 4;
                    FileUnsigned = true;
                    break;
                case 14:
                    FileDataType = TypeLong;
                    SampleSize = 8;
                    FileUnsigned = false;
                    break;
                case 15:
                    FileDataType = TypeLong;
                    SampleSize = 8;
                    FileUnsigned = true;
                    break;
                // Any other code, such as 0 or 6, throws here, so RawHeader cannot read a header
                // with such a type.
                default:
                    throw new Exception("Unknown image data type");
            }
        }

        /// <summary>
        /// Holds one of the constants above, not the code from the file.
        /// </summary>
        public int FileDataType { get; }
        public int SampleSize { get; }
        public bool FileUnsigned { get; }
    }
}

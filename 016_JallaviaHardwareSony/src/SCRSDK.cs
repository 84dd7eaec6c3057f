using System;

namespace Jallavia.Hardware.Sony
{
    public static partial class SCRSDK
    {
        /// <summary>
        /// The underlying type of each enum sets the value's width across the native boundary.
        /// Changing a base type changes the size read or written.
        /// </summary>
        public enum CrDataType : uint
        {
            CrDataType_Undefined = 0x00,    ///<Undefined type
            CrDataType_UInt8 = 0x01,        ///<1 byte unsigned integer
            CrDataType_UInt16 = 0x02,       ///<2 byte unsigned integer
            CrDataType_UInt32 = 0x03,       ///<4 byte unsigned integer
            CrDataType_UInt64 = 0x04,       ///<8 byte unsigned integer
            CrDataType_UInt128 = 0x05,      ///<16 byte unsigned integer
            /// <summary>
            /// Type codes are built from flags. The low bits give the element width (1 to 5 for 1
            /// to 16 bytes), 0x1000 marks signed, 0x2000 array and 0x4000 range. For example,
            /// Int16Array is 0x2000 | 0x1000 | 0x02 = 0x3002.
            /// </summary>
            CrDataType_SignBit = 0x1000,    ///<Sign part
            CrDataType_Int8 = 0x1001,       ///<1 byte signed integer 
            CrDataType_Int16 = 0x1002,      ///<2 byte signed integer 
            CrDataType_Int32 = 0x1003,      ///<4 byte signed integer
            CrDataType_Int64 = 0x1004,      ///<8 byte signed integer
            CrDataType_Int128 = 0x1005,     ///< 16 byte signed integer
            CrDataType_ArrayBit = 0x2000,   ///<Array part
            CrDataType_UInt8Array = 0x2001, ///<1byte unsigned integer array
            CrDataType_UInt16Array = 0x2002,///<2byte unsigned integer array
            CrDataType_UInt32Array = 0x2003,///<4byte unsigned integer array
            CrDataType_UInt64Array = 0x2004,///<8byte unsigned integer array
            CrDataType_UInt128Array = 0x2005,///<16byte unsigned integer array
            CrDataType_Int8Array = 0x3001,  ///<1byte signed integer array
            CrDataType_Int16Array = 0x3002, ///<2byte signed integer array
            CrDataType_Int32Array = 0x3003, ///<4byte signed integer array
            CrDataType_Int64Array = 0x3004, ///<8byte signed integer array
            CrDataType_Int128Array = 0x3005,///<16byte signed integer array
            CrDataType_RangeBit = 0x4000,   ///<Range part
            CrDataType_UInt8Range = 0x4001, ///<1byte unsigned integer for Range type
            CrDataType_UInt16Range = 0x4002,///<2byte unsigned integer for Range type
            CrDataType_UInt32Range = 0x4003,///<4byte unsigned integer for Range type
            CrDataType_UInt64Range = 0x4004,///<8byte unsigned integer for Range type
            CrDataType_UInt128Range = 0x4005,///<16byte unsigned integer for Range type
            CrDataType_Int8Range = 0x5001,  ///<1byte signed integer for Range type
            CrDataType_Int16Range = 0x5002, ///<2byte signed integer for Range type
            CrDataType_Int32Range = 0x5003, ///<4byte signed integer for Range type
            CrDataType_Int64Range = 0x5004, ///<8byte signed integer for Range type
            CrDataType_Int128Range = 0x5005,///<16byte signed integer for Range type
            /// <summary>
            /// This value sets every flag bit, so it must be compared on its own before any sign,
            /// array or range mask test.
            /// </summary>
            CrDataType_STR = 0xFFFF         ///<Character string type
        };

        /// <summary>
        /// Values start at 1, so a zero-initialised field matches no named member.
        /// </summary>
        public enum CrDebugMode : byte
        {
            CrDebugMode_OFF = 1,
            CrDebugMode_Pseudo_update_with_Fake_Firmware = 2
        };
        public enum CrDeleteUserBaseLook : ushort
        {
            /// <summary>
            /// Only 0x0000 and 0xFFFF are named. Any other ushort casts without error, so range
            /// checks must be done by the caller.
            /// </summary>
            CrDeleteUserBaseLook_Invalid = 0x0000,

            CrDeleteUserBaseLook_All = 0xFFFF,
        };

        public enum CrDepthOfFieldAdjustmentInterlockingMode : byte
        {
            CrDepthOfFieldAdjustmentInterlockingMode_NDInterlockingMode = 1,
            CrDepthOfFieldAdjustmentInterlockingMode_GainInterlockingMode = 2
        };
        public enum CrDepthOfFieldAdjustmentMode : byte
        {
            CrDepthOfFieldAdjustmentMode_OFF = 1,
            CrDepthOfFieldAdjustmentMode_ON = 2
        };
        public enum CrDeviceOverheatingState : byte
        {
            /// <summary>
            /// Unlike the other enums here, this one starts at 0, so a default value reads as
            /// NotOverheating.
            /// </summary>
            CrDeviceOverheatingState_NotOverheating = 0,
            CrDeviceOverheatingState_PreOverheating = 1,
            CrDeviceOverheatingState_Overheating = 2
        };

    }
}

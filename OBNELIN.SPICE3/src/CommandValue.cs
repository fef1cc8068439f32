using System;
using System.Diagnostics.CodeAnalysis;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3
{
    /// <summary>
    /// Full description of naming convention: 
    /// 
    /// CommandValueType[4]/[xbit][value type][dimensions][x]
    /// e.g. Byte                   : UInt8, 3 bits = Byte, 0 dimensions, 
    /// e.g. Double                 : Floatingpoint, 3 bits = Double, 0 dimensions
    /// e.g. Point2D      : Floatingpoint, 3 bits = Double, 1 dimension
    ///
    /// CommandValueFlags
    /// 000 - Array flag
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public enum CommandValueType : byte
    {
        /// <summary>
        /// Invalid value placeholder
        /// </summary>
        Invalid = 0xFF,

        /// <summary>
        /// UInt8
        /// </summary>
        Byte =       0b00100100,

        /// <summary>
        /// Bool
        /// </summary>
        Bool =       0b00000001,

        /// <summary>
        /// Int8
        /// </summary>
        SByte =      0b00100000,

        /// <summary>
        /// Int16
        /// </summary>
        Int16 =      0b00100001,

        /// <summary>
        /// UInt16
        /// </summary>
        UInt16 =     0b00100101,

        /// <summary>
        /// Int32
        /// </summary>
        Int32 =      0b00100010,

        /// <summary>
        /// UInt32
        /// </summary>
        UInt32 =     0b00100110,

        /// <summary>
        /// Int64
        /// </summary>
        Int64 =      0b00100011,

        /// <summary>
        /// UInt64
        /// </summary>
        UInt64 =     0b00100111,

        /// <summary>
        /// Float
        /// </summary>
        Float =      0b00101010,

        /// <summary>
        /// Double
        /// </summary>
        Double =     0b00101011,

        /// <summary>
        /// 2D point of floating point accuracy
        /// </summary>
        Point2D =    0b01101011,

        /// <summary>
        /// 3D point of floating point accuracy
        /// </summary>
        Point3D =    0b10101011,

        /// <summary>
        /// 4D point of floating point accuracy
        /// </summary>
        Point4D =    0b11101011,

        /// <summary>
        /// 2D point of integer accuracy
        /// </summary>
        Point2DInt = 0b01100010,

        /// <summary>
        /// 3D point of integer accuracy
        /// </summary>
        Point3DInt = 0b10100010,

        /// <summary>
        /// 4D point of integer accuracy
        /// </summary>
        Point4DInt = 0b11100010,

        /// <summary>
        /// Array of bytes
        /// </summary>
        ByteArr =       0b00110100,

        /// <summary>
        /// Array of bools
        /// </summary>
        BoolArr =       0b00010001,

        /// <summary>
        /// Array of int8
        /// </summary>
        SByteArr =      0b00110000,

        /// <summary>
        /// Array of int16
        /// </summary>
        Int16Arr =      0b00110001,

        /// <summary>
        /// Array of UInt16
        /// </summary>
        UInt16Arr =     0b00110101,

        /// <summary>
        /// Array of int32
        /// </summary>
        Int32Arr =      0b00110010,

        /// <summary>
        /// Array of UInt32
        /// </summary>
        UInt32Arr =     0b00110110,

        /// <summary>
        /// Array of int64
        /// </summary>
        Int64Arr =      0b00110011,

        /// <summary>
        /// Array of UInt64
        /// </summary>
        UInt64Arr =     0b00110111,

        /// <summary>
        /// Array of floats
        /// </summary>
        FloatArr =      0b00111010,

        /// <summary>
        /// Array of doubles
        /// </summary>
        DoubleArr =     0b00111011,

        /// <summary>
        /// Array of 2D points with floating point accuracy
        /// </summary>
        Point2DArr =    0b01111011,

        /// <summary>
        /// Array of 3D points with floating point accuracy
        /// </summary>
        Point3DArr =    0b10111011,

        /// <summary>
        /// Array of 4D points with floating point accuracy
        /// </summary>
        Point4DArr =    0b11111011,

        /// <summary>
        /// Array of 2D points with integer accuracy
        /// </summary>
        Point2DIntArr = 0b01110010,

        /// <summary>
        /// Array of 3D points with integer accuracy
        /// </summary>
        Point3DIntArr = 0b10110010,

        /// <summary>
        /// Array of 4D points with integer accuracy
        /// </summary>
        Point4DIntArr = 0b11110010,

        // Names CommandValidator's argument map uses for the same types.
        Double2D = Point2D,
        Double3D = Point3D,
        DoubleArray = DoubleArr,
        DoubleArray2D = Point2DArr,
        DoubleArray3D = Point3DArr,
        Int32Array2D = Point2DIntArr,
        Int32Array3D = Point3DIntArr,
        UInt16Array = UInt16Arr,
        UInt8Array = ByteArr,
        // Names the host plug-in (067) compares values with; CommandList and MailBox are its own.
        Empty = Invalid, ByteArray = ByteArr, Point2DArray = Point2DArr, Point3DArray = Point3DArr,
        Point2DIntArray = Point2DIntArr, Point3DIntArray = Point3DIntArr,
        CommandList = 0b00001110, MailBox = 0b00001111
    }

    /// <summary>
    /// Helpers that turn a value type into its short acronym form and back. The acronym enum is
    /// cast to and from CommandValueType by its underlying value, so the two enums must keep
    /// matching byte values.
    /// </summary>
    public static class CommandValue
    {
        /// <summary>
        /// Returns the acronym name for this type. If the acronym enum has no member with this
        /// value, Enum.ToString yields the number as text.
        /// </summary>
        public static String ToAcronym(this CommandValueType type)
        {
            return ((CommandValueTypeAcronym)type).ToString();
        }

        /// <summary>
        /// Accepts either an acronym or a full CommandValueType name and returns null when neither
        /// parses. Enum.TryParse also accepts numeric strings, so "36" parses as whatever member
        /// holds that value.
        /// </summary>
        public static CommandValueType? ParseType(string s)
        {
            // Acronyms are tried first, so a string that is valid in both enums resolves through
            // the acronym mapping.
            if (!Enum.TryParse(s, out CommandValueTypeAcronym result))
            {
                if (!Enum.TryParse(s, out CommandValueType fullResult))
                {
                    return null;
                }

                return fullResult;
            }

            return (CommandValueType)result;
        }
    }
}
